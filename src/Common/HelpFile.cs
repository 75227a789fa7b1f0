namespace WindowsFirewallControl.Common
{
    /// <summary>
    /// Pages of the help file, as passed to Manager.OpenHelpFile.
    /// </summary>
    internal static class HelpFile
    {
        internal const int Home = 10;
        internal const int About = 33;
    }
}
