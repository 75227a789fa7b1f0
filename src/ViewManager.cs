using System.Linq;
using System.Windows;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Helpers;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Update;
using WindowsFirewallControl.ViewModels;
using WindowsFirewallControl.ViewModels.MainPanel;
using WindowsFirewallControl.Views;

namespace WindowsFirewallControl
{
    /// <summary>
    /// Opens the windows of the program, one of each kind: a window already open is brought to
    /// the front. The windows clear their property when they close.
    /// </summary>
    internal class ViewManager
    {
        private LockDialog m_LockDialog;

        public IMainPanelView MainPanel { get; set; }

        public RulesPanel RulesPanel { get; set; }

        public ConnectionsPanel ConnectionsPanel { get; set; }

        public UninstallDialog UninstallDialog { get; set; }

        public void OpenMainPanel()
        {
            if (MainPanel is Window window)
            {
                BringToFront(window);
                return;
            }

            var mainPanel = new Views.MainPanel { ViewModel = new MainPanelViewModel() };
            mainPanel.DataContext = mainPanel.ViewModel;
            MainPanel = mainPanel;
            mainPanel.Show();
        }

        public void OpenRulesPanel()
        {
            if (RulesPanel != null)
            {
                BringToFront(RulesPanel);
                return;
            }

            RulesPanel = new RulesPanel();
            RulesPanel.Show();
        }

        public void OpenConnectionsPanel()
        {
            if (ConnectionsPanel != null)
            {
                BringToFront(ConnectionsPanel);
                return;
            }

            ConnectionsPanel = new ConnectionsPanel();
            ConnectionsPanel.Show();
        }

        public void OpenUninstallDialog()
        {
            if (UninstallDialog != null)
            {
                BringToFront(UninstallDialog);
                return;
            }

            UninstallDialog = new UninstallDialog();
            UninstallDialog.Show();
        }

        public void OpenLockDialog()
        {
            if (m_LockDialog != null)
            {
                BringToFront(m_LockDialog);
                return;
            }

            m_LockDialog = new LockDialog { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            m_LockDialog.Closed += (s, e) => m_LockDialog = null;
            m_LockDialog.Show();
        }

        /// <summary>
        /// The dialog applies the changes itself; it is owned by the window the user works in.
        /// </summary>
        public void OpenProperties(RuleData ruleData, ViewPurpose purpose)
        {
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);

            var dialog = new RulePropertiesDialog(ruleData, purpose)
            {
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The dialog edits proxyInfo in place; the caller stores it.
        /// </summary>
        public void OpenProxyConfigurationDialog(ProxyData proxyInfo)
        {
            var owner = MainPanel as Window;

            var dialog = new ProxyDialog(proxyInfo)
            {
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// True when the user chose to download and run the new version.
        /// </summary>
        public bool OpenUpdateDialogResult(UpdateConfig updateConfig)
        {
            var dialog = new UpdateDialog(updateConfig);
            dialog.ShowDialog();
            return dialog.Action;
        }

        /// <summary>
        /// The profile changed: the tabs that show it read it again.
        /// </summary>
        public void RefreshProfile()
        {
            if (MainPanel?.ViewModel is not MainPanelViewModel viewModel)
            {
                return;
            }

            foreach (var tabItem in viewModel.TabItems)
            {
                switch (tabItem.Tab)
                {
                    case TabDashboardViewModel dashboard:
                        dashboard.UpdateStatus();
                        break;
                    case TabProfilesViewModel profiles:
                        profiles.GetProfile();
                        break;
                }
            }
        }

        /// <summary>
        /// The state of the service or the lock changed: the Main Panel gets new tabs (on the same
        /// tab), the Rules Panel reloads and the Connections Log follows the lock.
        /// </summary>
        public void Refresh()
        {
            if (MainPanel?.ViewModel is MainPanelViewModel oldViewModel)
            {
                var viewModel = new MainPanelViewModel();
                viewModel.SelectedTab = viewModel.TabItems[oldViewModel.TabItems.IndexOf(oldViewModel.SelectedTab)];
                MainPanel.ViewModel = viewModel;
                MainPanel.DataContext = viewModel;
            }

            if (RulesPanel?.ViewModel != null)
            {
                RulesPanel.ViewModel.IsAvailable = Manager.Instance.IsAvailable;
                RulesPanel.ViewModel.IsAdmin = Manager.Instance.IsAdmin;
                RulesPanel.ViewModel.Refresh(false);
            }

            if (ConnectionsPanel?.ViewModel != null)
            {
                ConnectionsPanel.ViewModel.IsAvailable = Manager.Instance.IsAvailable;
                ConnectionsPanel.ViewModel.IsAdmin = Manager.Instance.IsAdmin;
            }
        }

        private static void BringToFront(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }
    }
}
