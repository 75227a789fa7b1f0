namespace WindowsFirewallControl.Services
{
    /// <summary>
    /// Names the program gives its own rules: the group of the rules it creates, the group of
    /// temporary rules, and the two rules that carry the current profile.
    /// </summary>
    internal static class ProfilesService
    {
        internal const string DefaultGroup = "Windows Firewall Control";
        internal const string TemporaryGroup = "Windows Firewall Control - Temporary rules";
        internal const string OutboundRule = "Windows Firewall Control - Outbound profile";
        internal const string InboundRule = "Windows Firewall Control - Inbound profile";
    }
}
