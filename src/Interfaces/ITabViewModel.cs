namespace WindowsFirewallControl.Interfaces
{
    /// <summary>
    /// The view model of a tab of the Main Panel.
    /// </summary>
    public interface ITabViewModel
    {
    }
}
