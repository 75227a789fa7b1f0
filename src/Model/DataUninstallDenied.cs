using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Model
{
    /// <summary>
    /// The view shown instead of the uninstall choices while the program is locked.
    /// </summary>
    internal class DataUninstallDenied
    {
        public string Text => TranslationService.GetValue("958");
    }
}
