namespace WindowsFirewallControl.Interfaces
{
    /// <summary>
    /// What the rest of the program asks of the Rules Panel view model.
    /// </summary>
    public interface IRulesPanelViewModel
    {
        void Refresh(bool bringIntoView = false);

        void ReloadGroups();
    }
}
