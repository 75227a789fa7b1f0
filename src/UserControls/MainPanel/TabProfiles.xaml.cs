/*
 * Code-behind for the Profiles tab; it only loads its XAML.
 */
namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabProfiles
    {
        public TabProfiles()
        {
            InitializeComponent();
        }
    }
}
