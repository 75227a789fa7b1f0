/*
 * Shows the result of an update check held in an UpdateConfig and records whether the user
 * accepted. The constructor picks one layout in priority order (error, custom message, new
 * version, no update), and each layout sets Message and hides or relabels buttons. Message raises
 * change notification so the bound view updates. Callers read Action after the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Update;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{

    public partial class UpdateDialog : DialogBase
    {
        string m_Message;
        readonly UpdateConfig m_UpdateConfig;

        /// <summary>
        /// Stays false unless YesClick runs, so closing by any other route reads as declining.
        /// </summary>
        internal bool Action { get; set; }

        internal UpdateDialog(UpdateConfig updateConfig)
        {
            m_UpdateConfig = updateConfig;
            // Assigned before InitializeComponent so bindings resolve against this instance as
            // soon as they are created.
            DataContext = this;
            InitializeComponent();

            // Only the first matching branch applies, so an error hides any message or new-version
            // information.
            if (updateConfig.HasError)
            {
                ActionButton.Visibility = Visibility.Hidden;
                YesButton.Visibility = Visibility.Hidden;
                NoButton.Content = TranslationService.GetValue("003");
                Message = updateConfig.Exception;
            }
            else if (!string.IsNullOrWhiteSpace(updateConfig.Message))
            {
                // Each '|' becomes a line break; for example "a|b" shows on two lines.
                Message = updateConfig.Message.Replace('|', '\n');
                ActionButton.Content = TranslationService.GetValue("071");
                YesButton.Visibility = Visibility.Hidden;
                NoButton.Content = TranslationService.GetValue("003");
            }
            else if (updateConfig.IsNewVersion)
            {
                var beta = updateConfig.IsBetaVersion ? "beta" : "";
                Message =
                    TranslationService.GetValue("606") + ": " + updateConfig.Version + " " + beta + "\n\n" +
                    TranslationService.GetValue("607") + "\n\n" + updateConfig.InstallerLocation;
            }
            else
            {
                ActionButton.Visibility = Visibility.Hidden;
                YesButton.Visibility = Visibility.Hidden;
                NoButton.Content = TranslationService.GetValue("003");
                Message = TranslationService.GetValue("605");
            }

            Width = 300;
            Height = 160;
            // Places the window near the bottom-right of the work area with a 50 margin; a
            // 1920-wide area gives Left = 1920 - 300 - 50 = 1570.
            Left = SystemParameters.WorkArea.Width - Width - 50;
            Top = SystemParameters.WorkArea.Height - Height - 50;
        }

        public string Message
        {
            get => m_Message;
            set
            {
                m_Message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return confirms only when Yes is showing; in the other layouts it just closes
                // without setting Action.
                if (YesButton.Visibility == Visibility.Visible)
                    YesClick(null, e);
                else NoClick(null, e);
            }

            if (e.Key == Key.Escape)
                NoClick(null, e);

            base.OnKeyDown(e);
        }

        void YesClick(object sender, RoutedEventArgs e)
        {
            Action = true;
            Close();
        }

        void NoClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void ActionButtonClick(object sender, RoutedEventArgs e)
        {
            var url = "https://vendor.example/changelog.txt";
            // A nonblank config message selects the second page, matching the constructor branch
            // that relabels ActionButton.
            if (!string.IsNullOrWhiteSpace(m_UpdateConfig.Message))
                url = "https://store.example/premium?x-source=wfc&ADDITIONAL_x-source=wfc";
            // UseShellExecute is required so the URL opens through the shell's default handler
            // instead of being run as an executable.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }

        void GridOnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
