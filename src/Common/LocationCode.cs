namespace WindowsFirewallControl.Common
{
    /// <summary>
    /// Network locations the service reports through GetFirewallLocation: the profile bits 1, 2
    /// and 4, all three, or a mix of two.
    /// </summary>
    internal static class LocationCode
    {
        internal const int MixedLocation = 0;
        internal const int Domain = 1;
        internal const int Private = 2;
        internal const int Public = 4;
        internal const int AllLocation = 7;
    }
}
