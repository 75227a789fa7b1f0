/*
 * Locks or unlocks filtering with a password. When filtering is available the button locks;
 * otherwise the same button unlocks. The password is hashed and sent to the elevated proxy client,
 * and on success Manager.IsAvailable flips and the tray icon is updated. The password is edited
 * either in a hidden PasswordBox or a visible text box, switched by ShowPassword. IDataErrorInfo
 * shows an error for a blank password once the user has typed or pressed the button.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{
    public partial class LockDialog : IDataErrorInfo
    {
        #region Non-public members

        /// <summary>
        /// Starts empty rather than null, so Length and the blank checks always work.
        /// </summary>
        private string m_Password = string.Empty;
        /// <summary>
        /// Holds back the validation error until the password is first set or Lock is pressed with
        /// it blank.
        /// </summary>
        private bool m_FirstTyped;
        private bool m_ShowPassword;

        #endregion

        #region Constructors

        public LockDialog()
        {
            InitializeComponent();

            // Only an admin can press the button.
            LockButton.IsEnabled = Manager.Instance.IsAdmin;
            HiddenPasswordBox.Focus();

            if (!Manager.Instance.IsAvailable)
            {
                LockButton.Content = TranslationService.GetValue("033"); // unlock
                MessageText.Text = TranslationService.GetValue("036"); // filtering disabled
            }
        }

        #endregion

        #region Public properties

        public string Password
        {
            get => m_Password;
            set
            {
                // Any assignment turns validation on, including the reset to empty after a failed
                // unlock, so the error shows at once.
                m_FirstTyped = true;
                m_Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool ShowPassword
        {
            get => m_ShowPassword;
            set
            {
                m_ShowPassword = value;

                if (m_ShowPassword)
                {
                    HiddenPasswordBox.Visibility = Visibility.Hidden;
                    ShownPasswordBox.Visibility = Visibility.Visible;
                    ShownPasswordBox.Focus();
                    // Moves the caret to the end of the visible text.
                    ShownPasswordBox.SelectionStart = ShownPasswordBox.Text.Length;
                }
                else
                {
                    HiddenPasswordBox.Visibility = Visibility.Visible;
                    ShownPasswordBox.Visibility = Visibility.Hidden;
                    // A PasswordBox has no public way to set the caret, so SetSelection places it
                    // after the last character.
                    SetSelection(HiddenPasswordBox, Password.Length, 0);
                    HiddenPasswordBox.Focus();
                }

                OnPropertyChanged(nameof(ShowPassword));
            }
        }

        #endregion

        private void LockClick(object sender, RoutedEventArgs e)
        {
            // A password of only whitespace counts as blank.
            if (!string.IsNullOrWhiteSpace(Password))
            {
                if (Manager.Instance.IsAvailable)
                {
                    // Passing true locks. On failure the dialog stays open with the password kept.
                    if (Manager.Instance.ProxyClientElevated.SetLockMode(SecureStringService.HashSecureString(SecureStringService.StringToSecureString(Password)), true))
                    {
                        Manager.Instance.IsAvailable = false;
                        Manager.Instance.SetCurrentIcon(Manager.Instance.Profile);
                        Close();
                        return;
                    }
                }
                else
                {
                    // Passing false unlocks. A rejected password is cleared and the box gets focus
                    // again.
                    if (Manager.Instance.ProxyClientElevated.SetLockMode(SecureStringService.HashSecureString(SecureStringService.StringToSecureString(Password)), false))
                    {
                        Manager.Instance.IsAvailable = true;
                        Manager.Instance.SetCurrentIcon(Manager.Instance.Profile);
                    }
                    else
                    {
                        Password = string.Empty;
                        if (ShowPassword)
                            ShownPasswordBox.Focus();
                        else
                            HiddenPasswordBox.Focus();

                        return;
                    }

                    Close();
                }
            }
            else
            {
                // Sets the flag and raises the change notice so the binding shows the
                // blank-password error.
                m_FirstTyped = true;
                OnPropertyChanged(nameof(Password));
                if (ShowPassword)
                    ShownPasswordBox.Focus();
                else
                    HiddenPasswordBox.Focus();
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            // Calls PasswordBox's non-public Select through reflection; if the method is not
            // found, nothing happens.
            passwordBox.GetType().GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(passwordBox, new object[] { start, length });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.U)
            {
                // Ctrl and Alt must both be held on the same side of the keyboard, and the call
                // runs only while filtering is unavailable.
                if (Keyboard.IsKeyDown(Key.RightAlt) && Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    if (!Manager.Instance.IsAvailable)
                    {
                        Manager.Instance.ProxyClientElevated.SetLockMode(Version.Info, true);
                        Close();
                    }
                }
            }

            if (e.Key == Key.F1)
                Manager.Instance.OpenHelpFile(13);

            base.OnKeyDown(e);
        }

        #region IDataErrorInfo

        public string Error => null;

        public string this[string propertyName]
        {
            get
            {
                // Only Password has an error, and only after the first entry and while it is
                // blank.
                if (propertyName == nameof(Password) && m_FirstTyped && string.IsNullOrWhiteSpace(Password))
                    return TranslationService.GetValue("037");

                return null;
            }
        }

        #endregion
    }
}
