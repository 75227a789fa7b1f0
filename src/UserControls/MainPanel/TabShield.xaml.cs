/*
 * Code-behind for the Shield tab; it only loads its XAML.
 */
namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabShield
    {
        public TabShield()
        {
            this.InitializeComponent();
        }
    }
}
