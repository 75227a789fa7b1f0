/*
 * Shows a yes/no question chosen by a DialogAction and records the answer in Action, which the
 * caller reads once the dialog has closed. The constructor picks the translated Message, then
 * builds the view and sets the title. Yes sets Action and closes; No and Escape close and leave
 * Action false.
 */
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{
    /// <summary>
    /// Asks the question of an action; Action is true when the user answers yes.
    /// </summary>
    public partial class ActionDialog : DialogBase
    {
        /// <summary>
        /// An action outside the listed cases leaves Message null, since the switch has no default.
        /// </summary>
        public ActionDialog(DialogAction action)
        {
            switch (action)
            {
                case DialogAction.ConfirmSecureRules:
                    Message = TranslationService.GetValue("460");
                    break;
                case DialogAction.ReconfirmSecureRules:
                    Message = TranslationService.GetValue("466");
                    break;
                case DialogAction.ImportPolicy:
                    Message = TranslationService.GetValue("414");
                    break;
                case DialogAction.RestorePolicy:
                    Message = TranslationService.GetValue("415");
                    break;
                case DialogAction.RestoreRecommendedRules:
                    Message = TranslationService.GetValue("423");
                    break;
                case DialogAction.DisableBlockedLogging:
                    Message = TranslationService.GetValue("759");
                    break;
                case DialogAction.RestartSettings:
                    Message = TranslationService.GetValue("329");
                    break;
            }

            // Message is get-only and raises no change notice, so it must hold its final value
            // before InitializeComponent builds the view.
            InitializeComponent();
            Title = App.ApplicationName;
        }

        public string Message { get; }

        /// <summary>
        /// Starts false and only YesClick sets it, so closing the dialog any other way reads as no.
        /// </summary>
        public bool Action { get; private set; }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            Action = true;
            Close();
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape answers no, and the key still goes on to the base handler.
            if (e.Key == Key.Escape)
                Close();

            base.OnKeyDown(e);
        }
    }
}
