/*
 * Backs the notifications tab. The constructor loads the notification mode, the exception list,
 * the notification behavior, and the sound, timeout, expiration and topmost settings from
 * Manager.Instance. After that, each bound property or command pushes its change straight back
 * out. The exception list and the behavior are read through ProxyClient, but every write of them
 * goes through ProxyClientElevated, and the exception commands do nothing unless IsAdmin is true.
 * The default and custom sound flags guard each other so that one of them stays set, and the
 * display and learning mode setters may raise the audit mode through EnableLogging.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    internal class TabNotificationsViewModel : BaseViewModel, ITabViewModel
    {
        /// <summary>
        /// The three mode flags mirror Manager.Instance.NotificationMode. GetNotificationsLevel
        /// only ever sets one of them to true and never clears the others.
        /// </summary>
        private bool m_IsDisplayMode;
        private bool m_IsLearningMode;
        private bool m_IsDisabledMode;
        /// <summary>
        /// The three behavior flags are summed into one NotificationBehavior value by
        /// GetNotificationBehavior whenever any of them changes.
        /// </summary>
        private bool m_IsBlockBehavior;
        private bool m_IsDisabledBehavior;
        private bool m_IsAllowBehavior;
        private int m_Timeout;
        private int m_Expiration;
        private bool _notificationOnTop;
        private bool m_IsNotificationSound;
        private bool m_IsDefaultSound;
        private bool m_IsCustomSound;
        private string m_NotificationSoundFile;
        private ObservableCollection<string> m_Exceptions;
        private string m_SelectedException;
        private string m_NewException;
        public ICommand HelpCommand { get; } = new RelayCommand(() => Manager.Instance.OpenHelpFile(16));
        private RelayCommand m_ActionCommand;
        private RelayCommand m_AddCommand;
        private RelayCommand m_RemoveCommand;
        private RelayCommand m_EditCommand;
        private RelayCommand m_ToUppercaseCommand;
        private RelayCommand m_ToLowercaseCommand;
        /// <summary>
        /// A non-empty value marks edit mode, where the next add replaces the selected entry
        /// instead of appending. Changing the selection clears it.
        /// </summary>
        private string m_EditedException;
        internal TabNotificationsViewModel()
        {
            IsAvailable = Manager.Instance.IsAvailable;
            IsAdmin = Manager.Instance.IsAdmin;
            GetNotificationsLevel();
            foreach (string exception in Manager.Instance.ProxyClient.GetNotificationExceptions())
            {
                Exceptions.Add(exception);
            }
            // The behavior is matched by searching its text for each name. If the text contains
            // more than one name, more than one flag is set.
            string behavior = Manager.Instance.ProxyClient.GetNotificationBehavior().ToString();
            m_IsAllowBehavior = behavior.Contains("Allow");
            m_IsBlockBehavior = behavior.Contains("Block");
            m_IsDisabledBehavior = behavior.Contains("Disabled");
            m_Timeout = Manager.Instance.Timeout;
            m_Expiration = Manager.Instance.Expiration;
            _notificationOnTop = Manager.Instance.NotificationOnTop;
            m_IsNotificationSound = Manager.Instance.IsNotificationSound;
            // With no stored file the default sound is chosen. The early return is safe because
            // nothing after it is needed in that case.
            if (string.IsNullOrEmpty(Manager.Instance.NotificationSoundFile))
            {
                m_IsDefaultSound = true;
                return;
            }
            m_IsCustomSound = true;
            m_NotificationSoundFile = Manager.Instance.NotificationSoundFile;
        }

        public bool IsDisplayMode
        {
            get { return m_IsDisplayMode; }
            // Setting false leaves Manager.Instance.NotificationMode unchanged; only the mode
            // being switched on is written.
            set
            {
                m_IsDisplayMode = value;
                if (m_IsDisplayMode)
                {
                    Manager.Instance.NotificationMode = Notification.ModeDisplay;
                }
                OnPropertyChanged(nameof(IsDisplayMode));
                // Turning on display mode needs connection auditing, which EnableLogging may
                // switch on.
                EnableLogging();
            }
        }

        public bool IsLearningMode
        {
            get { return m_IsLearningMode; }
            set
            {
                m_IsLearningMode = value;
                if (m_IsLearningMode)
                {
                    Manager.Instance.NotificationMode = Notification.ModeLearning;
                }
                OnPropertyChanged(nameof(IsLearningMode));
                EnableLogging();
            }
        }

        public bool IsDisabledMode
        {
            get { return m_IsDisabledMode; }
            // Unlike the other two mode setters, this one does not call EnableLogging, so
            // disabling notifications never changes the audit mode.
            set
            {
                m_IsDisabledMode = value;
                if (m_IsDisabledMode)
                {
                    Manager.Instance.NotificationMode = Notification.ModeDisabled;
                }
                OnPropertyChanged(nameof(IsDisabledMode));
            }
        }

        public ObservableCollection<string> Exceptions
        {
            // The list is created lazily, so the constructor can add to it before any assignment.
            get { return m_Exceptions ?? (m_Exceptions = new ObservableCollection<string>()); }
            set { m_Exceptions = value; }
        }

        public string SelectedException
        {
            get { return m_SelectedException; }
            set
            {
                m_SelectedException = value;
                // Picking another entry cancels a pending edit and clears the input box, so a
                // later add appends rather than overwriting the new selection.
                m_EditedException = null;
                NewException = null;
                OnPropertyChanged(nameof(SelectedException));
            }
        }

        public string NewException
        {
            get { return m_NewException; }
            set
            {
                m_NewException = value;
                OnPropertyChanged(nameof(NewException));
            }
        }

        public int Timeout
        {
            get { return m_Timeout; }
            set
            {
                // Equal values return early, so a binding echo does not rewrite Manager.Instance
                // or raise PropertyChanged again. Unlike the topmost and sound flags, the value is
                // not written to the registry here.
                if (m_Timeout == value)
                    return;

                m_Timeout = value;
                Manager.Instance.Timeout = m_Timeout;
                OnPropertyChanged(nameof(Timeout));
            }
        }

        public int Expiration
        {
            get { return m_Expiration; }
            set
            {
                if (m_Expiration == value)
                    return;

                m_Expiration = value;
                Manager.Instance.Expiration = m_Expiration;
                OnPropertyChanged(nameof(Expiration));
            }
        }

        public bool NotificationOnTop
        {
            get { return _notificationOnTop; }
            set
            {
                // The value is kept in three places: the field, Manager.Instance and the registry.
                _notificationOnTop = value;
                Manager.Instance.NotificationOnTop = _notificationOnTop;
                RegistryService.SetValue(RegValue.NotificationTopMost, _notificationOnTop);
                OnPropertyChanged(nameof(NotificationOnTop));
            }
        }

        public bool IsNotificationSound
        {
            get { return m_IsNotificationSound; }
            set
            {
                m_IsNotificationSound = value;
                Manager.Instance.IsNotificationSound = value;
                RegistryService.SetValue(RegValue.NotificationSoundEnabled, value);
            }
        }

        public bool IsDefaultSound
        {
            get { return m_IsDefaultSound; }
            set
            {
                // Re-selecting the option that is already on does not change state; it just plays
                // the current sound as a preview.
                if (m_IsDefaultSound == value)
                {
                    Manager.Instance.PlayNotificationSound();
                    return;
                }

                // Clearing default while custom is also off is ignored, so at least one of the
                // pair stays set.
                if (!m_IsCustomSound && !value)
                    return;

                // The field is set before IsCustomSound is cleared below, so that setter's own
                // guard sees default as on and lets custom turn off.
                m_IsDefaultSound = value;

                if (m_IsDefaultSound)
                {
                    // Falling back to the default sound blanks the file everywhere: null in
                    // Manager.Instance and an empty string in the registry and the bound path.
                    Manager.Instance.NotificationSoundFile = null;
                    RegistryService.SetValue(RegValue.NotificationSoundFile, string.Empty);
                    NotificationSoundFile = string.Empty;
                    IsCustomSound = false;
                    Manager.Instance.PlayNotificationSound();
                }

                OnPropertyChanged(nameof(IsDefaultSound));
            }
        }

        public bool IsCustomSound
        {
            get { return m_IsCustomSound; }
            set
            {
                // As with IsDefaultSound, choosing custom again when it is already on only plays
                // the sound, so the file dialog opens only when switching over from default.
                if (m_IsCustomSound == value)
                {
                    Manager.Instance.PlayNotificationSound();
                    return;
                }

                if (!m_IsDefaultSound && !value)
                    return;

                m_IsCustomSound = value;

                // The flag is set to true before the dialog opens, so the IsDefaultSound = false
                // call below passes its guard.
                if (m_IsCustomSound)
                {
                    var dialog = new OpenFileDialog
                    {
                        InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Media"),
                        DefaultExt = @"wav",
                        Multiselect = false,
                        CheckFileExists = true,
                        CheckPathExists = true,
                        Filter = @"Wav files (*.wav)|*.wav",
                        Title = TranslationService.GetValue("216")
                    };

                    // ShowDialog returns a nullable bool, so cancel and close both count as not
                    // chosen.
                    if (dialog.ShowDialog() == true)
                    {
                        NotificationSoundFile = dialog.FileName;
                        Manager.Instance.NotificationSoundFile = dialog.FileName;
                        RegistryService.SetValue(RegValue.NotificationSoundFile, dialog.FileName);
                        IsDefaultSound = false;
                        Manager.Instance.PlayNotificationSound();
                    }
                    else
                    {
                        // On cancel, IsDefaultSound is still true, so this call takes its
                        // equal-value branch and only plays the current sound. The custom flag is
                        // then reset directly.
                        IsDefaultSound = true;
                        m_IsCustomSound = false;
                    }
                }

                OnPropertyChanged(nameof(IsCustomSound));
            }
        }

        public string NotificationSoundFile
        {
            get { return m_NotificationSoundFile; }
            set
            {
                m_NotificationSoundFile = value;
                OnPropertyChanged(nameof(NotificationSoundFile));
            }
        }

        public bool IsAllowBehavior
        {
            get { return m_IsAllowBehavior; }
            set
            {
                m_IsAllowBehavior = value;
                OnPropertyChanged(nameof(IsAllowBehavior));
                // Each behavior toggle sends the recombined value at once, so the service sees
                // every intermediate combination.
                Manager.Instance.ProxyClientElevated.SetNotificationBehavior(GetNotificationBehavior(), true);
            }
        }

        public bool IsBlockBehavior
        {
            get { return m_IsBlockBehavior; }
            set
            {
                m_IsBlockBehavior = value;
                OnPropertyChanged(nameof(IsBlockBehavior));
                Manager.Instance.ProxyClientElevated.SetNotificationBehavior(GetNotificationBehavior(), true);
            }
        }

        public bool IsDisabledBehavior
        {
            get { return m_IsDisabledBehavior; }
            set
            {
                m_IsDisabledBehavior = value;
                OnPropertyChanged(nameof(IsDisabledBehavior));
                Manager.Instance.ProxyClientElevated.SetNotificationBehavior(GetNotificationBehavior(), true);
            }
        }

        /// <summary>
        /// The command is created on first read and cached, so bindings get the same instance every
        /// time. The other commands below follow the same pattern.
        /// </summary>
        public ICommand ActionCommand
        {
            get
            {
                if (m_ActionCommand == null)
                {
                    m_ActionCommand = new RelayCommand(ExecuteActionCommand);
                }
                return m_ActionCommand;
            }
        }

        public ICommand EditCommand
        {
            get
            {
                if (m_EditCommand == null)
                {
                    m_EditCommand = new RelayCommand(ExecuteEditCommand);
                }
                return m_EditCommand;
            }
        }

        public ICommand ToLowercaseCommand
        {
            get
            {
                if (m_ToLowercaseCommand == null)
                {
                    m_ToLowercaseCommand = new RelayCommand(ExecuteToLowercaseCommand);
                }
                return m_ToLowercaseCommand;
            }
        }

        public ICommand ToUppercaseCommand
        {
            get
            {
                if (m_ToUppercaseCommand == null)
                {
                    m_ToUppercaseCommand = new RelayCommand(ExecuteToUppercaseCommand);
                }
                return m_ToUppercaseCommand;
            }
        }

        public ICommand AddCommand
        {
            get
            {
                if (m_AddCommand == null)
                {
                    m_AddCommand = new RelayCommand(ExecuteAddCommand);
                }
                return m_AddCommand;
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                if (m_RemoveCommand == null)
                {
                    m_RemoveCommand = new RelayCommand(ExecuteRemoveCommand);
                }
                return m_RemoveCommand;
            }
        }

        /// <summary>
        /// Only the Disabled and Allowed audit modes are raised; any other audit mode is left
        /// alone. When the connections panel exists, its view model is told to show blocked
        /// connections. Otherwise the audit mode is set directly, to Blocked from Disabled or to
        /// Everything from Allowed.
        /// </summary>
        private void EnableLogging()
        {
            switch (Manager.Instance.AuditMode)
            {
                case AuditMode.Disabled:
                    if (m_IsDisplayMode || m_IsLearningMode)
                    {
                        if (Manager.Instance.ViewManager.ConnectionsPanel != null)
                        {
                            Manager.Instance.ViewManager.ConnectionsPanel.ViewModel.BlockedConnections = true;
                        }
                        else
                        {
                            Manager.Instance.AuditMode = AuditMode.Blocked;
                        }
                    }
                    break;

                case AuditMode.Allowed:
                    if (m_IsDisplayMode || m_IsLearningMode)
                    {
                        if (Manager.Instance.ViewManager.ConnectionsPanel != null)
                        {
                            Manager.Instance.ViewManager.ConnectionsPanel.ViewModel.BlockedConnections = true;
                        }
                        else
                        {
                            Manager.Instance.AuditMode = AuditMode.Everything;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// After setting the matching flag, it raises PropertyChanged with an empty name, which WPF
        /// bindings treat as a change to every property.
        /// </summary>
        internal void GetNotificationsLevel()
        {
            switch (Manager.Instance.NotificationMode)
            {
                case Notification.ModeDisplay:
                    m_IsDisplayMode = true;
                    break;
                case Notification.ModeLearning:
                    m_IsLearningMode = true;
                    break;
                case Notification.ModeDisabled:
                    m_IsDisabledMode = true;
                    break;
            }
            OnPropertyChanged(string.Empty);
        }

        private void ExecuteEditCommand()
        {
            if (!IsAdmin)
            {
                return;
            }
            // Both fields receive the selection: the input box shows the text to edit, and
            // m_EditedException switches the next add into replace mode.
            m_EditedException = SelectedException;
            NewException = SelectedException;
        }

        private void ExecuteToLowercaseCommand()
        {
            if (!IsAdmin)
            {
                return;
            }
            // IndexOf uses exact, case-sensitive matching. If nothing is selected it returns -1,
            // the entry stays unchanged, and the full list is still sent.
            int idx = Exceptions.IndexOf(SelectedException);
            if (idx >= 0)
            {
                Exceptions[idx] = SelectedException.ToLowerInvariant();
            }
            Manager.Instance.ProxyClientElevated.SetNotificationExceptions(Exceptions.ToList());
        }

        private void ExecuteToUppercaseCommand()
        {
            if (!IsAdmin)
            {
                return;
            }
            int idx = Exceptions.IndexOf(SelectedException);
            if (idx >= 0)
            {
                Exceptions[idx] = SelectedException.ToUpperInvariant();
            }
            Manager.Instance.ProxyClientElevated.SetNotificationExceptions(Exceptions.ToList());
        }

        /// <summary>
        /// The three fields are written directly instead of through their setters, so the service
        /// gets one SetNotificationBehavior call instead of three. PropertyChanged is raised
        /// afterwards to update the bindings.
        /// </summary>
        private void ExecuteActionCommand()
        {
            m_IsBlockBehavior = false;
            m_IsDisabledBehavior = false;
            m_IsAllowBehavior = true;
            Manager.Instance.ProxyClientElevated.SetNotificationBehavior(GetNotificationBehavior(), true);
            OnPropertyChanged(nameof(IsAllowBehavior));
            OnPropertyChanged(nameof(IsBlockBehavior));
            OnPropertyChanged(nameof(IsDisabledBehavior));
        }

        private void ExecuteAddCommand()
        {
            if (!IsAdmin)
            {
                return;
            }
            // Blank or whitespace-only input is ignored and the list is not sent.
            if (string.IsNullOrWhiteSpace(NewException))
            {
                return;
            }
            // Duplicates are checked case-insensitively under the current culture. For example,
            // "App.exe" is rejected when "app.exe" is present. An edit that only changes letter
            // case matches the entry itself and is dropped here; the case commands cover that.
            if (Exceptions.Contains(NewException, StringComparer.CurrentCultureIgnoreCase))
            {
                return;
            }
            if (string.IsNullOrEmpty(m_EditedException))
            {
                Exceptions.Add(NewException);
                NewException = null;
            }
            else
            {
                // The entry to replace is found by the current selection, not by
                // m_EditedException. Selecting an entry clears edit mode, so the two hold the same
                // text.
                int exceptionIndex = Exceptions.IndexOf(SelectedException);
                // If the selected text is no longer in the list, nothing is replaced and edit mode
                // stays active, but the unchanged list is still sent below.
                if (exceptionIndex >= 0)
                {
                    Exceptions[exceptionIndex] = NewException;
                    NewException = null;
                    m_EditedException = null;
                }
            }
            Manager.Instance.ProxyClientElevated.SetNotificationExceptions(Exceptions.ToList());
        }

        private void ExecuteRemoveCommand()
        {
            if (!IsAdmin)
            {
                return;
            }
            if (SelectedException == null)
            {
                return;
            }
            // The index is taken before removal so the selection can move to the entry that slides
            // into the same slot.
            int exceptionIndex = Exceptions.IndexOf(SelectedException);
            Exceptions.Remove(SelectedException);
            if (Exceptions.Any())
            {
                // In the list [a, b, c], removing a at index 0 selects b, now at index 0. Removing
                // c at index 2 leaves two items, so 2 < 2 fails and the last item, b, is selected.
                // Assigning the selection also clears NewException and edit mode.
                SelectedException = exceptionIndex < Exceptions.Count ? Exceptions[exceptionIndex] : Exceptions[Exceptions.Count - 1];
            }

            Manager.Instance.ProxyClientElevated.SetNotificationExceptions(Exceptions.ToList());
        }

        /// <summary>
        /// The numeric values of the chosen members are added together; with none chosen the sum is
        /// 0. Enum.TryParse accepts any numeric string, so the sum comes back as that
        /// NotificationBehavior value even when no single member has it.
        /// </summary>
        private NotificationBehavior GetNotificationBehavior()
        {
            int behavior = 0;
            if (m_IsAllowBehavior)
            {
                behavior += (int)NotificationBehavior.Allow;
            }
            if (m_IsBlockBehavior)
            {
                behavior += (int)NotificationBehavior.Block;
            }
            if (m_IsDisabledBehavior)
            {
                behavior += (int)NotificationBehavior.Disabled;
            }
            Enum.TryParse(behavior.ToString(CultureInfo.InvariantCulture), out NotificationBehavior notificationBehavior);
            return notificationBehavior;
        }
    }
}
