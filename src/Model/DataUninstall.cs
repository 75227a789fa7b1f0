using System;
using System.Threading.Tasks;
using System.Windows;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Logger;

namespace WindowsFirewallControl.Model
{
    /// <summary>
    /// The choices of the uninstall view: reset the firewall to its default policy (text 952) or
    /// keep the current rules (954), and whether to disable the firewall logging (956). Action
    /// applies them through the service and then exits the program.
    /// </summary>
    internal class DataUninstall : BasePropertyChanged
    {
        private bool m_RestoreDefaultPolicy;
        private bool m_KeepCurrentPolicy = true;
        private bool m_DisableLogging;

        public bool RestoreDefaultPolicy
        {
            get => m_RestoreDefaultPolicy;
            set
            {
                m_RestoreDefaultPolicy = value;
                m_KeepCurrentPolicy = !value;
                OnPropertyChanged(nameof(RestoreDefaultPolicy));
                OnPropertyChanged(nameof(KeepCurrentPolicy));
            }
        }

        public bool KeepCurrentPolicy
        {
            get => m_KeepCurrentPolicy;
            set
            {
                m_KeepCurrentPolicy = value;
                m_RestoreDefaultPolicy = !value;
                OnPropertyChanged(nameof(KeepCurrentPolicy));
                OnPropertyChanged(nameof(RestoreDefaultPolicy));
            }
        }

        public bool DisableLogging
        {
            get => m_DisableLogging;
            set
            {
                m_DisableLogging = value;
                OnPropertyChanged(nameof(DisableLogging));
            }
        }

        public DataProgress Progress
        {
            get;
            set;
        }

        /// <summary>
        /// Runs off the UI thread so the progress view stays live. A failing service call is
        /// logged and the uninstall goes on, so the installer waiting for this process is never
        /// held up.
        /// </summary>
        public void Action()
        {
            Task.Run(() =>
            {
                Progress.Percentage = 10;

                try
                {
                    if (RestoreDefaultPolicy)
                    {
                        Manager.Instance.ProxyClientElevated.RestorePolicy();
                    }

                    Progress.Percentage = 50;

                    if (DisableLogging)
                    {
                        Manager.Instance.ProxyClientElevated.SetAuditMode(AuditMode.Disabled);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(206, "Applying the uninstall choices has failed.", ex);
                }

                Progress.Percentage = 100;

                Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
            });
        }
    }
}
