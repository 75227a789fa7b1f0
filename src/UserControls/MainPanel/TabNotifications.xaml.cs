/*
 * User control code-behind whose constructor only loads its XAML-declared layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace WindowsFirewallControl.UserControls.MainPanel
{
    /// <summary>
    /// Interaction logic for TabNotifications.xaml
    /// </summary>
    public partial class TabNotifications : UserControl
    {
        public TabNotifications()
        {
            // Builds the elements declared in the matching XAML markup.
            InitializeComponent();
        }
    }
}
