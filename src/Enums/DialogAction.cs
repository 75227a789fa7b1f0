namespace WindowsFirewallControl.Enums
{
    /// <summary>
    /// The questions ActionDialog asks; Action is true when the user answers yes.
    /// </summary>
    public enum DialogAction
    {
        ConfirmSecureRules,
        ReconfirmSecureRules,
        ImportPolicy,
        RestorePolicy,
        RestoreRecommendedRules,
        DisableBlockedLogging,
        RestartSettings
    }
}
