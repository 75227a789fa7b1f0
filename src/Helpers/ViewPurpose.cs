namespace WindowsFirewallControl.Helpers
{
    /// <summary>
    /// What the rule properties dialog is opened for.
    /// </summary>
    public enum ViewPurpose
    {
        Create,
        Modify,
        Merge
    }
}
