/*
 * Shows a confirmation question picked by the RegValue it is given and records yes in Action. On
 * yes with DoNotShowAgain set, it also writes true to that same registry value. The RegValue is
 * kept in a field because it selects both the message and the setting that is written. No, Escape
 * and closing the window leave Action false and write nothing.
 */
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{
    /// <summary>
    /// Asks to confirm a change; answering yes with "do not show again" stores true in the
    /// RegValue, which makes the caller skip this dialog from then on.
    /// </summary>
    public partial class ActionDialogConfirmation : DialogBase
    {
        private readonly RegValue m_RegValue;

        /// <summary>
        /// Any RegValue besides the three listed leaves Message null.
        /// </summary>
        public ActionDialogConfirmation(RegValue regValue)
        {
            m_RegValue = regValue;

            switch (regValue)
            {
                case RegValue.UserConfirmDeletion:
                    Message = TranslationService.GetValue("046");
                    break;
                case RegValue.UserConfirmRule:
                    Message = TranslationService.GetValue("045");
                    break;
                case RegValue.UserConfirmProfile:
                    Message = TranslationService.GetValue("042");
                    break;
            }

            InitializeComponent();
            Title = App.ApplicationName;
        }

        public string Message { get; }

        public bool DoNotShowAgain { get; set; }

        public bool Action { get; private set; }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            // The choice is stored only on yes; ticking it and answering no changes nothing in the
            // registry.
            if (DoNotShowAgain)
            {
                RegistryService.SetValue(m_RegValue, true);
            }

            Action = true;
            Close();
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();

            base.OnKeyDown(e);
        }
    }
}
