/*
 * Code-behind for the Rules tab; it only loads its XAML.
 */
namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabRules
    {
        public TabRules()
        {
            InitializeComponent();
        }
    }
}
