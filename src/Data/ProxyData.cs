namespace WindowsFirewallControl.Data
{
    /// <summary>
    /// The proxy the update check and download go through when InUse is set.
    /// </summary>
    public class ProxyData
    {
        public string Address { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool InUse { get; set; }
    }
}
