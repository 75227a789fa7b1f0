namespace WindowsFirewallControl.Update
{
    /// <summary>
    /// Holds the result of an update check, including error details when HasError is set.
    /// </summary>
    class UpdateConfig
    {
        public bool IsNewVersion { get; set; }
        public bool IsBetaVersion { get; set; }
        public string Version { get; set; }
        public string Url { get; set; }
        public bool HasError { get; set; }
        public string Exception { get; set; }
        public string Message { get; set; }
        public string InstallerLocation { get; set; }
    }
}
