/*
 * The options tab reads its starting state once, in the constructor: the shell and startup flags
 * from the service through ProxyClient, the five hot-key texts from the registry, and the language
 * list from the "lang" folder beside the program. A flag change asks ProxyClientElevated to make
 * it and keeps the new value only when that call reports success. Export sends the registry values
 * to the service together with a file name, and import reads such a file back. Import and reset
 * both go through RestartWith, which asks for confirmation, closes every window, applies the
 * change and restarts the process.
 */
using Google.Protobuf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Logger;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Views;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    /// <summary>
    /// View model for the options tab: shell integration and start at logon (read from the service,
    /// changed through the elevated client), export, import and reset of the user settings, the
    /// interface language, and the texts of the five global hot keys, such as "Ctrl+Shift+F5".
    /// The tab's key handlers set the hot-key texts; the UpdateHotKey methods store them and
    /// register them again.
    /// </summary>
    internal class TabOptionsViewModel : BaseViewModel, ITabViewModel
    {
        /// <summary>
        /// Shared by the export and import dialogs; the first pair, JSON, is the filter selected
        /// when a dialog opens.
        /// </summary>
        private const string SettingsFileFilter = "Settings files (*.json)|*.json|All files (*.*)|*.*";

        /// <summary>
        /// These two fields hold the value the service last confirmed, because the setters change
        /// them only when the elevated call succeeds.
        /// </summary>
        private bool m_IsShellIntegration;
        private bool m_IsStartWithWindows;
        private string m_MpHotKeyText;
        private string m_RpHotKeyText;
        private string m_CpHotKeyText;
        private string m_ProfileHotKeyText;
        private string m_ElevateHotKeyText;

        /// <summary>
        /// This is the same help page number that MainPanelViewModel gives the Options tab.
        /// </summary>
        public ICommand HelpCommand { get; } = new RelayCommand(() => Manager.Instance.OpenHelpFile(19));

        public ICommand ExportCommand { get; } = new RelayCommand(ExecuteExportCommand);

        public ICommand ImportCommand { get; } = new RelayCommand(ExecuteImportCommand);

        public ICommand ResetCommand { get; } = new RelayCommand(() => RestartWith(() =>
        {
            // Both resets run only inside RestartWith, after every window has closed. Placement
            // values the closing windows write are therefore deleted as well, rather than written
            // back after the reset.
            Manager.Instance.ProxyClient.ResetUserSettings();
            RegistryService.DeleteValues();
        }));

        internal TabOptionsViewModel()
        {
            // A snapshot taken at construction; this view model never reads these two values
            // again.
            IsAvailable = Manager.Instance.IsAvailable;
            IsAdmin = Manager.Instance.IsAdmin;

            m_IsShellIntegration = Manager.Instance.ProxyClient.GetShellIntegration();
            m_IsStartWithWindows = Manager.Instance.ProxyClient.GetStartWithWindows(App.ApplicationLocation);

            // The built-in English texts (their text 000), then each file of the "lang" folder that
            // TranslationService reads.
            string folder = Path.Combine(Path.GetDirectoryName(App.ApplicationLocation) ?? App.AppDefaultInstallationFolder, "lang");
            // For example, a file "de.lng" with the line "000=Deutsch" adds the pair ("de.lng",
            // "Deutsch"). A missing folder leaves only English. The file order is whatever
            // Directory.GetFiles returns.
            Languages = [new(string.Empty, "English"), .. (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.lng") : []).Select(x => new KeyValuePair<string, string>(Path.GetFileName(x), GetLanguageName(x)))];

            // The default is an empty string when no value is stored, so the hot-key box starts
            // empty.
            m_MpHotKeyText = RegistryService.GetValue(RegValue.HotKeyMainPanel, string.Empty);
            m_RpHotKeyText = RegistryService.GetValue(RegValue.HotKeyRulesPanel, string.Empty);
            m_CpHotKeyText = RegistryService.GetValue(RegValue.HotKeyConnectionsPanel, string.Empty);
            m_ProfileHotKeyText = RegistryService.GetValue(RegValue.HotKeyProfile, string.Empty);
            m_ElevateHotKeyText = RegistryService.GetValue(RegValue.HotKeyElevate, string.Empty);
        }

        public bool IsShellIntegration
        {
            get { return m_IsShellIntegration; }
            set
            {
                // This check skips the elevated call when a binding writes back the value it
                // already holds.
                if (m_IsShellIntegration == value) return;

                // On failure the field keeps its old value, but PropertyChanged still fires, so a
                // bound check box returns to the stored state.
                if (Manager.Instance.ProxyClientElevated.SetShellIntegration(new ShellInfoMessage { Value = value, Path = App.ApplicationLocation }))
                    m_IsShellIntegration = value;

                OnPropertyChanged(nameof(IsShellIntegration));
            }
        }

        public bool IsStartWithWindows
        {
            get { return m_IsStartWithWindows; }
            set
            {
                if (m_IsStartWithWindows == value) return;

                // The pattern matches IsShellIntegration: the value is kept only on success, and
                // the change is always announced.
                if (Manager.Instance.ProxyClientElevated.SetStartWithWindows(value))
                    m_IsStartWithWindows = value;

                OnPropertyChanged(nameof(IsStartWithWindows));
            }
        }

        /// <summary>
        /// File name (the key) and the name shown; an empty file name is the built-in English.
        /// </summary>
        public List<KeyValuePair<string, string>> Languages { get; }

        public string LanguageFile
        {
            get { return TranslationService.LanguageFile; }
            // Setting TranslationService.LanguageFile reloads the texts and the bound texts follow.
            set
            {
                // The choice is stored in the registry, so the next start loads the same file, and
                // it is then applied at once.
                RegistryService.SetValue(RegValue.LanguageFile, value);
                TranslationService.LanguageFile = value;
            }
        }

        public string MpHotKeyText
        {
            get { return m_MpHotKeyText; }
            set
            {
                // There is no equality check, so each assignment raises PropertyChanged. Nothing
                // is registered until UpdateHotKeyMainPanel runs.
                m_MpHotKeyText = value;
                OnPropertyChanged(nameof(MpHotKeyText));
            }
        }

        public string RpHotKeyText
        {
            get { return m_RpHotKeyText; }
            set
            {
                m_RpHotKeyText = value;
                OnPropertyChanged(nameof(RpHotKeyText));
            }
        }

        public string CpHotKeyText
        {
            get { return m_CpHotKeyText; }
            set
            {
                m_CpHotKeyText = value;
                OnPropertyChanged(nameof(CpHotKeyText));
            }
        }

        public string ProfileHotKeyText
        {
            get { return m_ProfileHotKeyText; }
            set
            {
                m_ProfileHotKeyText = value;
                OnPropertyChanged(nameof(ProfileHotKeyText));
            }
        }

        public string ElevateHotKeyText
        {
            get { return m_ElevateHotKeyText; }
            set
            {
                m_ElevateHotKeyText = value;
                OnPropertyChanged(nameof(ElevateHotKeyText));
            }
        }

        /// <summary>
        /// This passes the field's current text, so the matching text property must be set first.
        /// The same holds for the four methods below.
        /// </summary>
        internal void UpdateHotKeyMainPanel() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyMainPanel, m_MpHotKeyText);

        internal void UpdateHotKeyRulesPanel() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyRulesPanel, m_RpHotKeyText);

        internal void UpdateHotKeyConnectionsPanel() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyConnectionsPanel, m_CpHotKeyText);

        internal void UpdateHotKeyProfileToggle() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyProfile, m_ProfileHotKeyText);

        internal void UpdateHotKeyElevate() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyElevate, m_ElevateHotKeyText);

        /// <summary>
        /// Text 000 of a language file, its lines read as TranslationService reads them; the file
        /// name when the file has none.
        /// </summary>
        private static string GetLanguageName(string file)
        {
            // Trace: "000 = Français" gives "Français". "000=a=b" splits into three parts and is
            // skipped. With several non-empty 000 lines, the last one wins. Only empty values
            // gives the file name.
            return File.ReadLines(file).Select(x => x.Split('=')).Where(x => x.Length == 2 && x[0].Trim() == "000")
                .Select(x => x[1].Trim()).LastOrDefault(x => x.Length > 0) ?? Path.GetFileName(file);
        }

        private static void ExecuteExportCommand()
        {
            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = "json",
                Filter = SettingsFileFilter,
                OverwritePrompt = true,
                Title = TranslationService.GetValue("326")
            };

            // The && short-circuits, so nothing is exported on cancel. The balloon shows only when
            // the service reports that the export succeeded.
            if (saveFileDialog.ShowDialog() == true && Manager.Instance.ProxyClient.ExportUserSettings(RegistryService.GetValues(), saveFileDialog.FileName))
                Manager.Instance.NotifyIcon.ShowBalloonTip(3, TranslationService.GetValue("328"), saveFileDialog.FileName, System.Windows.Forms.ToolTipIcon.None);
        }

        /// <summary>
        /// Reads the file Export had the service write (protobuf JSON of a SettingsMessage).
        /// </summary>
        private static void ExecuteImportCommand()
        {
            var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = SettingsFileFilter,
                Title = TranslationService.GetValue("325")
            };

            // Cancelling the dialog leaves the settings untouched and asks for no restart.
            if (openFileDialog.ShowDialog() != true)
                return;

            List<SettingsData> settings;

            try
            {
                // Any failure to read or parse the file is caught below. The settings are copied
                // into a list that the RestartWith lambda captures.
                settings = JsonParser.Default.Parse<SettingsMessage>(File.ReadAllText(openFileDialog.FileName)).Settings.ToList();
            }
            catch (Exception ex)
            {
                // The file name and the exception message are logged, and the user sees a balloon.
                // Nothing is changed and no restart is offered.
                Log.Error(211, "The user settings could not be imported.", "File: " + openFileDialog.FileName, "Exception: " + ex.Message);
                Manager.Instance.NotifyIcon.ShowBalloonTip(3, App.ApplicationName, TranslationService.GetValue("422"), System.Windows.Forms.ToolTipIcon.None);
                return;
            }

            RestartWith(() =>
            {
                // The registry is written first, then the service. Both writes follow the window
                // closing, so placements stored while closing are replaced by the imported values.
                RegistryService.SetValues(settings);
                Manager.Instance.ProxyClient.ImportUserSettings(settings);
            });
        }

        /// <summary>
        /// After confirmation 329: the open windows close first, because they store their placement
        /// (and the connections log its columns) when they close; then the settings change and the
        /// program restarts to read them.
        /// </summary>
        private static void RestartWith(Action changeSettings)
        {
            var actionDialog = new ActionDialog(DialogAction.RestartSettings)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = (Window)Manager.Instance.ViewManager.MainPanel
            };
            actionDialog.ShowDialog();

            // If the user declines, every window stays open and changeSettings never runs.
            if (!actionDialog.Action)
                return;

            foreach (Window window in Application.Current.Windows)
                window.Close();

            // The settings change only after every window has closed; doing it earlier would let
            // the closing windows overwrite the new values.
            changeSettings();
            // The process restarts from the same program path, so the new settings are read at
            // startup.
            Manager.Instance.RestartProcedure(App.ApplicationLocation, null, false);
        }
    }
}
