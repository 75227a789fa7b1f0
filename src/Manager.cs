/*
 * Holds the client's single live state and acts as its hub. Start reads the client settings from
 * the registry, creates the two service proxies and the tray icon, registers hot keys, connects to
 * the service and starts a heart beat; Stop ends all of these. Settings owned by the service are
 * changed through the elevated proxy and kept locally only when it accepts them, while client
 * settings are written to the registry. The service calls back through ProfileChanged, SendUpdates
 * and OpenNotification, which queue their UI work on the WPF dispatcher. The tray menu and the
 * Actions methods turn user choices into proxy calls, shell commands and balloon tips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Microsoft.Win32;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Logger;
using WindowsFirewallControl.Proxy;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Update;
using WindowsFirewallControl.Views;
using Forms = System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace WindowsFirewallControl
{
    /// <summary>
    /// The live state of the program: the connection to the service, the tray icon, the settings
    /// of the service (sent there when set) and of the client (kept in the registry).
    /// </summary>
    internal class Manager
    {
        #region Non-public members

        /// <summary>
        /// The open dialog offers policy files first and all files second.
        /// </summary>
        private const string PolicyFileFilter = "Policy files (*.wfw)|*.wfw|All files (*.*)|*.*";

        /// <summary>
        /// Sets the order of the profile entries in the tray menu; each entry is tied to its menu
        /// item through the item's Tag.
        /// </summary>
        private static readonly Profile[] m_Profiles = { Profile.High, Profile.Medium, Profile.Low, Profile.Disabled };

        /// <summary>
        /// Filled once by CreateNotifyIcon and walked by UpdateMenu to set texts, checks and
        /// enabled states.
        /// </summary>
        private readonly List<Forms.ToolStripMenuItem> m_ProfileMenuItems = new List<Forms.ToolStripMenuItem>();
        private Forms.ToolStripMenuItem m_MainPanelMenuItem;
        private Forms.ToolStripMenuItem m_RulesPanelMenuItem;
        private Forms.ToolStripMenuItem m_ConnectionsPanelMenuItem;
        private Forms.ToolStripMenuItem m_LockMenuItem;
        private Forms.ToolStripMenuItem m_ExitMenuItem;
        /// <summary>
        /// A one-shot timer that is restarted after each beat, so beats never overlap.
        /// </summary>
        private Timer m_HeartBeatTimer;
        /// <summary>
        /// Read on the timer's thread and set by Stop on another thread, hence volatile; once it is
        /// true, neither a heart beat nor a new connection runs.
        /// </summary>
        private volatile bool m_IsExiting;

        private Profile m_Profile;
        /// <summary>
        /// Starts true so the client counts as unlocked until the service's lock state has been
        /// read.
        /// </summary>
        private bool m_IsAvailable = true;
        private AuditMode m_AuditMode;
        private Notification m_NotificationMode;
        private RuleDirection m_Direction;
        private RuleLocation m_Location;
        private int m_Timeout;
        private int m_Expiration;

        #endregion

        #region Constructors

        /// <summary>
        /// Private, so Instance is the only object. Only the view manager is built here; the
        /// proxies, icon and hot keys come from Start.
        /// </summary>
        private Manager()
        {
            ViewManager = new ViewManager();
        }

        #endregion

        #region Public properties

        public static Manager Instance { get; } = new Manager();

        public ViewManager ViewManager { get; }

        public ProxyClient ProxyClient { get; private set; }

        public ProxyClientElevated ProxyClientElevated { get; private set; }

        public HotKeysService HotKeysService { get; private set; }

        public Forms.NotifyIcon NotifyIcon { get; private set; }

        public ProxyData ProxyInfo { get; private set; }

        /// <summary>
        /// Combo box index of the notification dialog -> protocol number.
        /// </summary>
        public Dictionary<int, int> Protocols { get; } = new Dictionary<int, int>
        {
            { 0, 256 },
            { 1, 6 },
            { 2, 17 },
            { 3, 1 },
            { 4, 58 }
        };

        /// <summary>
        /// Set to true by the rule properties dialog when its changes were applied.
        /// </summary>
        public bool Response { get; set; }

        /// <summary>
        /// Elevated, or Secure Access is off.
        /// </summary>
        public bool IsAdmin { get; private set; }

        /// <summary>
        /// False while the firewall is locked with a password.
        /// </summary>
        public bool IsAvailable
        {
            get => m_IsAvailable;
            set
            {
                // Setting the same value again triggers no refresh.
                if (m_IsAvailable == value)
                {
                    return;
                }

                m_IsAvailable = value;
                // The refresh is queued on the WPF dispatcher so this setter can be used from a
                // thread other than the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(ViewManager.Refresh));
            }
        }

        /// <summary>
        /// The service owns it: the new profile comes back through ProfileChanged.
        /// </summary>
        public Profile Profile
        {
            get => m_Profile;
            set
            {
                // The local value changes only when the service accepts the new profile; a refused
                // profile keeps the old one, which the menu and icon go on showing.
                if (ProxyClientElevated.SetProfile(value))
                {
                    m_Profile = value;
                }
            }
        }

        public AuditMode AuditMode
        {
            get => m_AuditMode;
            set
            {
                // As with Profile, the mode is kept only on success, so the log check boxes that
                // read it show what the service actually uses.
                if (ProxyClientElevated.SetAuditMode(value))
                {
                    m_AuditMode = value;
                }
            }
        }

        /// <summary>
        /// Kept in the registry and sent to the service (again at each connection).
        /// </summary>
        public Notification NotificationMode
        {
            get => m_NotificationMode;
            set
            {
                // Unlike Profile, the value is stored locally and in the registry before the
                // service is told, whatever the service then does with it.
                m_NotificationMode = value;
                RegistryService.SetValue(RegValue.NotificationMode, value);
                ProxyClient.RefreshNotificationMode(value);
            }
        }

        /// <summary>
        /// The callers send these three to the service themselves.
        /// </summary>
        public bool IsAutoUpdate { get; set; }

        public bool IncludeBetaUpdates { get; set; }

        public bool IsSecureBoot { get; set; }

        public RuleDirection Direction
        {
            get => m_Direction;
            set
            {
                m_Direction = value;
                // Client-only setting: the field and the registry change, and nothing is sent to
                // the service.
                RegistryService.SetValue(RegValue.RuleDirection, value);
            }
        }

        public RuleLocation Location
        {
            get => m_Location;
            set
            {
                m_Location = value;
                RegistryService.SetValue(RegValue.RuleLocation, value);
            }
        }

        /// <summary>
        /// Seconds after which a notification closes itself.
        /// </summary>
        public int Timeout
        {
            get => m_Timeout;
            set
            {
                m_Timeout = value;
                // Stored as given; no range is enforced here, and Start uses 30 when nothing is
                // stored.
                RegistryService.SetValue(RegValue.NotificationTimeout, value);
            }
        }

        /// <summary>
        /// Lifetime of a temporary rule.
        /// </summary>
        public int Expiration
        {
            get => m_Expiration;
            set
            {
                m_Expiration = value;
                // Start uses 10 when nothing is stored.
                RegistryService.SetValue(RegValue.RuleExpiration, value);
            }
        }

        /// <summary>
        /// Indexes into the lists of UrlServices. These and the notification settings below are
        /// stored in the registry by the tabs that set them.
        /// </summary>
        public int UrlCheckIp { get; set; }

        public int UrlCheckWhoIs { get; set; }

        public int UrlCheckFile { get; set; }

        /// <summary>
        /// Empty or null plays the default system sound.
        /// </summary>
        public string NotificationSoundFile { get; set; }

        /// <summary>
        /// Off by default; PlayNotificationSound does nothing while it is false.
        /// </summary>
        public bool IsNotificationSound { get; set; }

        /// <summary>
        /// Start defaults this to true.
        /// </summary>
        public bool NotificationOnTop { get; set; }

        #endregion

        #region Start and connection

        /// <summary>
        /// Called once by App: reads the client's settings, shows the tray icon, registers the hot
        /// keys, connects to the service and keeps the connection alive.
        /// </summary>
        internal void Start()
        {
            // Both proxies are given this process id when they are created.
            int processId = Process.GetCurrentProcess().Id;
            ProxyClient = new ProxyClient(processId);
            ProxyClientElevated = new ProxyClientElevated(processId);
            // The service side can ask for the rules list to be reloaded. This arrives off the UI
            // thread, so it is queued on the dispatcher, and it does nothing when no rules panel
            // or view model exists.
            ProxyClientElevated.RefreshRequired = () => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ViewManager.RulesPanel?.ViewModel?.Refresh(false);
            }));

            // Client settings come from the registry, each with a default when the value is
            // missing: notifications displayed, outbound rules, all locations, a 30 second
            // timeout, an expiration of 10, the first lookup site of each list, the system sound,
            // and top-most notifications.
            m_NotificationMode = RegistryService.GetValue(RegValue.NotificationMode, Notification.ModeDisplay);
            m_Direction = RegistryService.GetValue(RegValue.RuleDirection, RuleDirection.Out);
            m_Location = RegistryService.GetValue(RegValue.RuleLocation, RuleLocation.All);
            m_Timeout = RegistryService.GetValue(RegValue.NotificationTimeout, 30);
            m_Expiration = RegistryService.GetValue(RegValue.RuleExpiration, 10);
            UrlCheckIp = RegistryService.GetValue(RegValue.UrlCheckIp, 0);
            UrlCheckWhoIs = RegistryService.GetValue(RegValue.UrlCheckWhoIs, 0);
            UrlCheckFile = RegistryService.GetValue(RegValue.UrlCheckFile, 0);
            NotificationSoundFile = RegistryService.GetValue(RegValue.NotificationSoundFile, string.Empty);
            IsNotificationSound = RegistryService.GetValue(RegValue.NotificationSoundEnabled, false);
            NotificationOnTop = RegistryService.GetValue(RegValue.NotificationTopMost, true);
            // Read before connecting, because the update check below needs it.
            ProxyInfo = ProxyClient.GetProxyConfig();
            // Provisional: ReadServiceState widens it once the service's secure access setting is
            // known.
            IsAdmin = App.IsAdministrator;

            // The icon must exist before connecting, because ConnectToService queues
            // SetCurrentIcon and the balloon tips below use it.
            CreateNotifyIcon();

            HotKeysService = new HotKeysService();
            HotKeysService.Register();

            // IsSecureBoot, Profile and IsAutoUpdate, used below, hold the service's values only
            // after a successful connection.
            if (ConnectToService())
            {
                // Fire and forget; the method logs its own failures, so the discarded task does
                // not fault.
                _ = DeleteTemporaryRules();

                if (IsSecureBoot && Profile == Profile.High)
                {
                    ShowBalloonTip(App.ApplicationName, TranslationService.GetValue("321"));
                }

                if (IsAutoUpdate)
                {
                    // Not awaited, so Start returns while the check runs.
                    _ = CheckForUpdates();
                }
            }
            else
            {
                ShowBalloonTip(App.ApplicationName, TranslationService.GetValue("940"));
            }

            // The heart beat starts whether or not the connection succeeded: one shot every 5000
            // ms, restarted by the handler.
            m_HeartBeatTimer = new Timer(5000) { AutoReset = false };
            m_HeartBeatTimer.Elapsed += HeartBeatElapsed;
            m_HeartBeatTimer.Start();
        }

        /// <summary>
        /// Subscribes to the service's callbacks, reads its state and sends it the notification
        /// settings stored here. Runs at the start and, from the heart beat, after a lost
        /// connection.
        /// </summary>
        public bool ConnectToService()
        {
            // After Stop, no new subscription is made; a failed subscription leaves the local
            // state untouched.
            if (m_IsExiting || !ProxyClient.Subscribe())
            {
                return false;
            }

            try
            {
                ReadServiceState();
                ProxyClient.RefreshNotificationMode(m_NotificationMode);
                // The behavior stored in the registry wins; when none is stored, the service's
                // current behavior is read and sent back as it is.
                ProxyClientElevated.SetNotificationBehavior(
                    RegistryService.GetValue(RegValue.NotificationBehavior, ProxyClient.GetNotificationBehavior()), false);
            }
            catch (Exception ex)
            {
                // Any failure while reading or sending counts as no connection, so Start shows its
                // failure balloon.
                Log.Error(162, "Can't read the state of Draberia Windows Firewall Control service.", "Exception: " + ex.Message);
                return false;
            }

            // The icon and the open views are refreshed on the UI thread after the state was read
            // on the calling thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetCurrentIcon(m_Profile);
                ViewManager.Refresh();
            }));

            return true;
        }

        /// <summary>
        /// Temporary rules last until the program restarts: those of the last run are deleted.
        /// </summary>
        private async Task DeleteTemporaryRules()
        {
            try
            {
                var rulesMessage = new RulesMessage();
                // Only rules of the temporary group are collected; rules in other groups are never
                // touched.
                rulesMessage.Rules.AddRange((await ProxyClient.GetRules()).Where(x => x.Group == ProfilesService.TemporaryGroup));

                // The elevated proxy is not called when there is nothing to delete.
                if (rulesMessage.Rules.Count > 0)
                {
                    await ProxyClientElevated.DeleteRules(rulesMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(168, "The temporary rules could not be deleted.", "Exception: " + ex.Message);
            }
        }

        private void ReadServiceState()
        {
            // The fields are set directly, bypassing the setters, so nothing is sent back to the
            // service and no refresh runs here; callers refresh afterwards.
            m_Profile = ProxyClient.GetProfile();
            m_IsAvailable = !ProxyClient.GetLockMode();
            m_AuditMode = ProxyClient.GetAuditMode();
            IsAutoUpdate = ProxyClient.GetAutoUpdate();
            IncludeBetaUpdates = ProxyClient.GetIncludeBeta();
            IsSecureBoot = ProxyClient.GetSecureBoot();
            // For example, a process that is not elevated gets IsAdmin true when secure access is
            // off, and false when it is on.
            IsAdmin = App.IsAdministrator || !ProxyClient.GetSecureAccess();
        }

        /// <summary>
        /// Called by App when the program exits (by any way): ends the connection and removes the
        /// tray icon.
        /// </summary>
        internal void Stop()
        {
            // Set first, so a heart beat already under way does not restart the timer and
            // ConnectToService refuses to subscribe again.
            m_IsExiting = true;
            // The null-conditional calls let Stop run even if Start never ran or stopped midway.
            m_HeartBeatTimer?.Stop();
            ProxyClient?.Unsubscribe();
            NotifyIcon?.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread of System.Timers.Timer. The timer is restarted only after
        /// HeartBeat returns, so a slow call delays the next beat instead of overlapping it.
        /// </summary>
        private void HeartBeatElapsed(object sender, ElapsedEventArgs e)
        {
            if (m_IsExiting)
            {
                return;
            }

            ProxyClient.HeartBeat();
            m_HeartBeatTimer.Start();
        }

        private async Task CheckForUpdates()
        {
            var updateService = new UpdateService();
            var updateConfig = await updateService.CheckUpdates(ProxyInfo, IncludeBetaUpdates);

            // The dialog is offered only for a new version found without error, and its result
            // says whether to download and install it.
            if (updateConfig.IsNewVersion && !updateConfig.HasError && ViewManager.OpenUpdateDialogResult(updateConfig))
            {
                // The download uses the same proxy settings as the check.
                await updateService.DownloadAndUpdate(updateConfig, ProxyInfo);

                // A failed download or install reuses the same dialog to show the error; success
                // shows nothing more here.
                if (updateConfig.HasError)
                {
                    ViewManager.OpenUpdateDialogResult(updateConfig);
                }
            }
        }

        #endregion

        #region Callbacks of the service

        /// <summary>
        /// Called by the service off the UI thread: the field is updated at once, while the icon,
        /// the profile views and the balloon are handled on the dispatcher.
        /// </summary>
        public void ProfileChanged(Profile profile)
        {
            m_Profile = profile;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetCurrentIcon(profile);
                ViewManager.RefreshProfile();
                ShowBalloonTip(TranslationService.GetValue("019"), GetProfileName(profile));
            }));
        }

        /// <summary>
        /// The service's settings were changed elsewhere: read them again and refresh what is open.
        /// </summary>
        public void SendUpdates()
        {
            // The state is read on the caller's thread; only the UI work is queued.
            ReadServiceState();

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetCurrentIcon(m_Profile);
                ViewManager.Refresh();
            }));
        }

        /// <summary>
        /// A blocked connection: a new notification, or one more for the program already shown.
        /// </summary>
        public void OpenNotification(Rule rule)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The scan runs on the UI thread, where Application.Current.Windows may be read.
                foreach (Window window in Application.Current.Windows)
                {
                    // Program paths are compared without case, so at most one notification per
                    // program is open; a second block by the same program only raises Count, for
                    // example from 1 to 2.
                    if (window is NotificationDialog dialog &&
                        string.Equals(dialog.Data.Rule.Program, rule.Program, StringComparison.OrdinalIgnoreCase))
                    {
                        dialog.Data.Count++;
                        return;
                    }
                }

                new NotificationDialog(new NotificationData(rule)).Show();
            }));
        }

        #endregion

        #region Tray icon

        private void CreateNotifyIcon()
        {
            var menu = new Forms.ContextMenuStrip();

            // The texts start empty and are filled by UpdateMenu.
            m_MainPanelMenuItem = new Forms.ToolStripMenuItem(string.Empty, null, (s, e) => ViewManager.OpenMainPanel());
            m_RulesPanelMenuItem = new Forms.ToolStripMenuItem(string.Empty, null, (s, e) => ViewManager.OpenRulesPanel());
            m_ConnectionsPanelMenuItem = new Forms.ToolStripMenuItem(string.Empty, null, (s, e) => ViewManager.OpenConnectionsPanel());
            menu.Items.Add(m_MainPanelMenuItem);
            menu.Items.Add(m_RulesPanelMenuItem);
            menu.Items.Add(m_ConnectionsPanelMenuItem);
            menu.Items.Add(new Forms.ToolStripSeparator());

            foreach (var profile in m_Profiles)
            {
                // Each foreach iteration has its own profile variable, so every item sets its own
                // profile, and the setter sends it to the service.
                var item = new Forms.ToolStripMenuItem(string.Empty, null, (s, e) => Profile = profile) { Tag = profile };
                m_ProfileMenuItems.Add(item);
                menu.Items.Add(item);
            }

            menu.Items.Add(new Forms.ToolStripSeparator());
            m_LockMenuItem = new Forms.ToolStripMenuItem(string.Empty, null, (s, e) => ViewManager.OpenLockDialog());
            menu.Items.Add(m_LockMenuItem);
            menu.Items.Add(new Forms.ToolStripSeparator());
            // Shutdown leads App to call Stop, which removes the icon.
            m_ExitMenuItem = new Forms.ToolStripMenuItem(string.Empty, null, (s, e) => Application.Current.Shutdown());
            menu.Items.Add(m_ExitMenuItem);

            // Texts, checks and states are set each time the menu opens (language, profile, lock).
            menu.Opening += (s, e) => UpdateMenu();

            // Shield is only the starting icon; SetCurrentIcon replaces it once the state is
            // known.
            NotifyIcon = new Forms.NotifyIcon
            {
                ContextMenuStrip = menu,
                Icon = SystemIcons.Shield,
                Text = App.ApplicationName,
                Visible = true
            };
            NotifyIcon.DoubleClick += (s, e) => ViewManager.OpenMainPanel();
        }

        private void UpdateMenu()
        {
            m_MainPanelMenuItem.Text = TranslationService.GetValue("005");
            m_RulesPanelMenuItem.Text = TranslationService.GetValue("006");
            m_ConnectionsPanelMenuItem.Text = TranslationService.GetValue("721");

            foreach (var item in m_ProfileMenuItems)
            {
                var profile = (Profile)item.Tag;
                item.Text = GetProfileName(profile);
                // Only the current profile is checked.
                item.Checked = profile == m_Profile;
                // Profiles can be changed only while the firewall is unlocked and write access is
                // held.
                item.Enabled = IsAvailable && IsAdmin;
            }

            // The lock item's text follows the lock state.
            m_LockMenuItem.Text = TranslationService.GetValue(IsAvailable ? "030" : "031");
            m_ExitMenuItem.Text = TranslationService.GetValue("004");
        }

        /// <summary>
        /// The tray icon and its tool tip follow the profile and the lock.
        /// </summary>
        public void SetCurrentIcon(Profile profile)
        {
            // A locked firewall shows the application icon whatever the profile; otherwise Low
            // shows the warning icon, Disabled the error icon, and High and Medium keep the
            // shield.
            if (!IsAvailable)
            {
                NotifyIcon.Icon = SystemIcons.Application;
            }
            else
            {
                switch (profile)
                {
                    case Profile.Low:
                        NotifyIcon.Icon = SystemIcons.Warning;
                        break;
                    case Profile.Disabled:
                        NotifyIcon.Icon = SystemIcons.Error;
                        break;
                    default:
                        NotifyIcon.Icon = SystemIcons.Shield;
                        break;
                }
            }

            // A tool tip is limited to 63 characters.
            string text = App.ApplicationName + " - " + GetProfileName(profile);
            // For example, a 70 character text keeps only its first 63 characters.
            NotifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private static string GetProfileName(Profile profile)
        {
            switch (profile)
            {
                case Profile.High:
                    return TranslationService.GetValue("102");
                case Profile.Medium:
                    return TranslationService.GetValue("110");
                case Profile.Low:
                    return TranslationService.GetValue("106");
                // Disabled and any other value share this last text.
                default:
                    return TranslationService.GetValue("108");
            }
        }

        private void ShowBalloonTip(string title, string text)
        {
            NotifyIcon.ShowBalloonTip(3, title, text, Forms.ToolTipIcon.None);
        }

        #endregion

        #region Actions

        internal async Task ImportPolicy(Window owner)
        {
            var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = PolicyFileFilter,
                Title = TranslationService.GetValue("410")
            };

            // Cancelling the file dialog or the confirmation ends the import silently.
            if (openFileDialog.ShowDialog(owner) != true)
            {
                return;
            }

            var actionDialog = new ActionDialog(DialogAction.ImportPolicy)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner
            };
            actionDialog.ShowDialog();

            if (!actionDialog.Action)
            {
                return;
            }

            try
            {
                // Only the chosen path is sent to the elevated service.
                var result = await ProxyClientElevated.ImportPolicy(new FileDataMessage { FilePath = openFileDialog.FileName });

                // A partial import gets a different balloon title than a full one.
                if (result.Value)
                {
                    ShowBalloonTip(TranslationService.GetValue(result.Partial ? "022" : "016"), openFileDialog.FileName);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(163, "The policy file could not be imported.", "File: " + openFileDialog.FileName, "Exception: " + ex.Message);
            }

            // Reached when the service returns false or the call throws; both cases show the same
            // failure balloon.
            ShowBalloonTip(TranslationService.GetValue("024"), TranslationService.GetValue("422"));
        }

        internal void RestorePolicy(Window owner)
        {
            var actionDialog = new ActionDialog(DialogAction.RestorePolicy)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner
            };
            actionDialog.ShowDialog();

            // The service is called only after confirmation; a failure shows nothing.
            if (actionDialog.Action && ProxyClientElevated.RestorePolicy())
            {
                ShowBalloonTip(App.ApplicationName, TranslationService.GetValue("018"));
            }
        }

        internal void RestoreRecommendedRules(Window owner)
        {
            var actionDialog = new ActionDialog(DialogAction.RestoreRecommendedRules)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner
            };
            actionDialog.ShowDialog();

            // The program's own location is sent along with the request.
            if (actionDialog.Action && ProxyClientElevated.CreateRecommendedRules(App.ApplicationLocation))
            {
                ShowBalloonTip(App.ApplicationName, TranslationService.GetValue("418"));
            }
        }

        /// <summary>
        /// Opens the page of the help file (wfc.chm next to the program).
        /// </summary>
        public void OpenHelpFile(int page)
        {
            // When the location has no directory part, the default installation folder is used
            // instead.
            string helpFile = Path.Combine(Path.GetDirectoryName(App.ApplicationLocation) ?? App.AppDefaultInstallationFolder, "wfc.chm");

            if (!File.Exists(helpFile))
            {
                Log.Warning(164, "The help file was not found.", "File: " + helpFile);
                return;
            }

            // hh.exe opens the topic mapped to the number; for example, page 20 gives -mapid 20
            // followed by the quoted file path.
            App.ExecuteCmd("hh.exe", $"-mapid {page} \"{helpFile}\"", false);
        }

        /// <summary>
        /// The system tools of the Tools tab: "1" Windows Firewall with Advanced Security, "2"
        /// Event Viewer, "3" Resource Monitor, "4" the Windows Firewall Control Panel applet.
        /// </summary>
        public void ExecuteTool(string tool)
        {
            // Any other value does nothing.
            switch (tool)
            {
                case "1":
                    App.ExecuteCmd("wf.msc", null, false);
                    break;
                case "2":
                    App.ExecuteCmd("eventvwr.msc", null, false);
                    break;
                case "3":
                    App.ExecuteCmd("perfmon.exe", "/res", false);
                    break;
                case "4":
                    App.ExecuteCmd("control.exe", "firewall.cpl", false);
                    break;
            }
        }

        public void OpenFileLocation(string path)
        {
            // Variables such as %SystemRoot% in the path are expanded before explorer is given it.
            path = Environment.ExpandEnvironmentVariables(path);
            // The /select, switch opens the folder with the file highlighted; the path is quoted
            // in case it holds spaces.
            App.ExecuteCmd("explorer.exe", $"/select,\"{path}\"", false);
        }

        /// <summary>
        /// Looks the file up by its SHA-256 hash on the chosen site.
        /// </summary>
        public void CheckFile(string path)
        {
            path = Environment.ExpandEnvironmentVariables(path);
            string hash;

            try
            {
                using (var stream = File.OpenRead(path))
                using (var sha256 = SHA256.Create())
                {
                    // BitConverter gives pairs such as AB-CD; removing the dashes leaves 64
                    // uppercase hex digits.
                    hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch (Exception ex)
            {
                // An unreadable or missing file is logged, and no site is opened.
                Log.Warning(165, "The file could not be read to compute its hash.", "File: " + path, "Exception: " + ex.Message);
                return;
            }

            // The hash fills the {0} placeholder of the chosen site's URL, which the shell then
            // opens.
            App.ExecuteCmd(string.Format(UrlServices.GetUrlCheckFile(UrlCheckFile), hash), null, false);
        }

        public void PlayNotificationSound()
        {
            if (!IsNotificationSound)
            {
                return;
            }

            if (string.IsNullOrEmpty(NotificationSoundFile))
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            try
            {
                // A missing or invalid wave file throws into the catch below.
                using (var soundPlayer = new SoundPlayer(NotificationSoundFile))
                {
                    soundPlayer.Play();
                }
            }
            catch (Exception ex)
            {
                // A bad file is logged and the system sound plays instead, so the notification
                // still makes a sound.
                Log.Warning(166, "The notification sound could not be played.", "File: " + NotificationSoundFile, "Exception: " + ex.Message);
                SystemSounds.Asterisk.Play();
            }
        }

        /// <summary>
        /// Starts the program again (elevated through "runas" when asked) and exits this instance.
        /// If the new one can't be started (e.g. elevation refused), this instance keeps running.
        /// </summary>
        public void RestartProcedure(string file, string args, bool elevated)
        {
            // The new instance must not find this one's single instance mark.
            App.ReleaseSingleInstance();

            try
            {
                // UseShellExecute is needed for the runas verb, and an empty verb means the
                // default open; the returned process handle is only disposed.
                Process.Start(new ProcessStartInfo(file, args ?? string.Empty)
                {
                    UseShellExecute = true,
                    Verb = elevated ? "runas" : string.Empty
                })?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(167, "The program could not be restarted.", "File: " + file, "Exception: " + ex.Message);
                return;
            }

            // Reached only when starting the new instance did not throw.
            Application.Current.Shutdown();
        }

        #endregion
    }
}
