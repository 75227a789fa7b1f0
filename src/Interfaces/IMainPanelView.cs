/*
 * Lets code reach the main panel's view model and data context, and reset its scrolling.
 */
using WindowsFirewallControl.Common;

namespace WindowsFirewallControl.Interfaces
{
    public interface IMainPanelView
    {
        BaseViewModel ViewModel { get; set; }

        object DataContext { get; set; }

        void ResetScrollViewer();
    }
}
