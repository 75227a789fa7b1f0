/*
 * Backs the About tab by mirroring the update and proxy settings held by Manager.Instance, and
 * runs a string-keyed action command that opens one of two web pages or checks for updates.
 * Settings are copied from Manager once in the constructor, and each setter pushes a change to
 * both ProxyClient and Manager. Changes made elsewhere are not seen until a new instance is built.
 * An update check gets an UpdateConfig from UpdateService and shows it in a dialog. It downloads
 * only when the dialog returns true, and shows the dialog again if the download set HasError.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Update;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    internal class TabAboutViewModel : BaseViewModel, Interfaces.ITabViewModel
    {
        /// <summary>
        /// Created by ActionCommand on its first read and reused on every later read.
        /// </summary>
        private RelayCommand<string> m_ActionCommand = null;

        public System.Windows.Input.ICommand HelpCommand { get; } = new RelayCommand(() =>
        {
            Manager.Instance.OpenHelpFile(HelpFile.About);
        });

        bool m_IsAutoUpdate = false;
        bool m_IncludeBetaUpdates = false;
        bool m_IsUseProxy = false;

        /// <summary>
        /// Takes a snapshot of Manager's current values; the setters compare new values against
        /// these copies, not against Manager.
        /// </summary>
        internal TabAboutViewModel()
        {
            IsAvailable = Manager.Instance.IsAvailable;
            m_IsAutoUpdate = Manager.Instance.IsAutoUpdate;
            m_IncludeBetaUpdates = Manager.Instance.IncludeBetaUpdates;
            m_IsUseProxy = Manager.Instance.ProxyInfo.InUse;
        }

        public System.Windows.Input.ICommand ActionCommand => m_ActionCommand ?? (m_ActionCommand = new RelayCommand<string>(ExecuteActionCommand));

        public bool IsAutoUpdate
        {
            get
            {
                return m_IsAutoUpdate;
            }
            set
            {
                // An equal value returns early, so no call reaches ProxyClient or Manager.
                if (m_IsAutoUpdate == value)
                    return;
                m_IsAutoUpdate = value;
                Manager.Instance.ProxyClient.SetAutoUpdate(value);
                Manager.Instance.IsAutoUpdate = value;
            }
        }

        public bool IncludeBetaUpdates
        {
            get
            {
                return m_IncludeBetaUpdates;
            }
            set
            {
                if (m_IncludeBetaUpdates == value)
                    return;
                m_IncludeBetaUpdates = value;
                Manager.Instance.ProxyClient.SetIncludeBeta(value);
                Manager.Instance.IncludeBetaUpdates = value;
            }
        }

        public bool IsUseProxy
        {
            get
            {
                return m_IsUseProxy;
            }
            set
            {
                if (m_IsUseProxy == value)
                    return;

                // Turning the proxy on opens a dialog that edits the shared ProxyInfo, while
                // turning it off clears InUse directly; in both cases the resulting ProxyInfo is
                // then sent to ProxyClient.
                if (value)
                {
                    Manager.Instance.ViewManager.OpenProxyConfigurationDialog(Manager.Instance.ProxyInfo);
                }
                else
                {
                    Manager.Instance.ProxyInfo.InUse = false;
                }

                // The cached flag is refreshed from ProxyInfo.InUse only when ProxyClient accepts
                // the config, so a rejected config leaves it as it was.
                if (Manager.Instance.ProxyClient.SetProxyConfig(Manager.Instance.ProxyInfo))
                    m_IsUseProxy = Manager.Instance.ProxyInfo.InUse;
            }
        }

        public string Version { get { return App.ApplicationName + " v." + App.ApplicationVersion; } }

        /// <summary>
        /// Parameters "1" and "2" open fixed web pages through the shell; any other value,
        /// including null, starts an update check.
        /// </summary>
        private async void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "1":
                    {
                        Process.Start(new ProcessStartInfo("https://www.vendor.example/support/thirdpartynotices/?x-source=wfc&ADDITIONAL_x-source=wfc") { UseShellExecute = true });
                        break;
                    }
                case "2":
                    {
                        Process.Start(new ProcessStartInfo("https://www.publisher.example/eula") { UseShellExecute = true });
                        break;
                    }
                default:
                    {
                        await CheckForUpdates();
                        break;
                    }
            }
        }

        private async Task CheckForUpdates()
        {
            UpdateService updateService = new UpdateService();
            UpdateConfig updateConfig = await updateService.CheckUpdates(Manager.Instance.ProxyInfo, Manager.Instance.IncludeBetaUpdates);
            // The same dialog shows the check result and returns whether to go on; the second call
            // only shows the outcome of a download that set HasError.
            if (Manager.Instance.ViewManager.OpenUpdateDialogResult(updateConfig))
            {
                await updateService.DownloadAndUpdate(updateConfig, Manager.Instance.ProxyInfo);

                if (updateConfig.HasError)
                {
                    Manager.Instance.ViewManager.OpenUpdateDialogResult(updateConfig);
                }
            }
        }
    }
}
