namespace WindowsFirewallControl.Enums
{
    /// <summary>
    /// Names of the values the client stores under its registry key (RegistryService).
    /// </summary>
    public enum RegValue
    {
        // Placement of the windows
        PlacementMainPanel,
        PlacementRulesPanel,
        PlacementConnectionsPanel,
        PlacementNotification,

        // Connections Log
        LogColumnsFreeze,
        LogColumnsOrder,
        LogColumnsSize,
        LogColumnsVisibility,
        LogConnections,
        LogDays,
        LogDirection,
        LogEntries,
        LogAutoLoad,

        // Notifications
        NotificationMode,
        NotificationBehavior,
        NotificationSoundEnabled,
        NotificationSoundFile,
        NotificationTopMost,
        NotificationTimeout,
        RuleExpiration,

        // Rules
        RuleDirection,
        RuleLocation,

        // Proxy
        ProxyAddress,
        ProxyEnabled,
        ProxyPassword,
        ProxyUsername,

        // Lookup addresses (index into UrlServices)
        UrlCheckFile,
        UrlCheckIp,
        UrlCheckWhoIs,

        // Confirmations ("do not show again")
        UserConfirmDeletion,
        UserConfirmProfile,
        UserConfirmRule,

        // Hot keys
        HotKeyMainPanel,
        HotKeyRulesPanel,
        HotKeyConnectionsPanel,
        HotKeyProfile,
        HotKeyElevate,

        // Updates
        UpdateAddress,
        VendorMessage,

        // Interface language: the file in the "lang" folder, empty for the built-in English texts
        LanguageFile
    }
}
