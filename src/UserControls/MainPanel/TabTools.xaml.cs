/*
 * Code-behind for the Tools tab; it only loads its XAML.
 */
namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabTools
    {
        public TabTools()
        {
            InitializeComponent();
        }
    }
}
