namespace WindowsFirewallControl.Common
{
    /// <summary>
    /// Pages of the help file, as passed to Manager.OpenHelpFile.
    /// </summary>
    internal static class HelpFile
    {
        internal const int lblHome = 10;
        internal const int lblAbout = 33;
    }
}
