/*
 * Code-behind for the About tab; it only loads its XAML.
 */
namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabAbout
    {
        public TabAbout()
        {
            this.InitializeComponent();
        }
    }
}
