using System.Windows.Input;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{
    public partial class UserDialog : DialogBase
    {
        public UserDialog(int action)
        {
            DataContext = this;
            // Only action 0 selects the first message; any other action, negative included, selects
            // the second.
            Message = action == 0 ? TranslationService.GetValue("009") : TranslationService.GetValue("010");
            // The same action is also exposed through Action.
            Action = action;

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

        public int Action { get; set; }

        public string Message { get; }
    }

}
