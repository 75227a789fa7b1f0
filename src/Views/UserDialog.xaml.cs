using System.Windows.Input;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{
    public partial class UserDialog : DialogBase
    {
        public UserDialog(int id)
        {
            DataContext = this;
            // Only id 0 selects the first message; any other id, negative included, selects the
            // second.
            Message = id == 0 ? TranslationService.GetValue("009") : TranslationService.GetValue("010");
            // The same id is also exposed through ProgressColor.
            ProgressColor = id;

            InitializeComponent();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();

            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // A mouse-down anywhere on the window closes it.
            Close();
            base.OnMouseDown(e);
        }

        public int ProgressColor { get; set; }

        public string Message { get; }
    }

}
