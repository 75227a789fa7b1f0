using System.Windows.Controls;

namespace WindowsFirewallControl.Interfaces
{
    /// <summary>
    /// The Rules Panel window as its view model sees it.
    /// </summary>
    public interface IRulesPanelView
    {
        DataGrid DataGridContainer { get; }

        void UpdateView(int mode);
    }
}
