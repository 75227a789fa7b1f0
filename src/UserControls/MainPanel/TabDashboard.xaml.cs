/*
 * Code-behind for the Dashboard tab; it only loads its XAML.
 */
namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabDashboard
    {
        public TabDashboard()
        {
            this.InitializeComponent();
        }
    }
}
