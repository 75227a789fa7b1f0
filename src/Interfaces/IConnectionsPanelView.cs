using System.Windows.Controls;

namespace WindowsFirewallControl.Interfaces
{
    /// <summary>
    /// The Connections Log window as its view model sees it.
    /// </summary>
    public interface IConnectionsPanelView
    {
        ContextMenu HeaderContextMenu { get; }

        DataGrid DataGridContainer { get; }

        IConnectionsPanelViewModel ViewModel { get; }

        void CopyToClipboard();

        void UpdateView();
    }
}
