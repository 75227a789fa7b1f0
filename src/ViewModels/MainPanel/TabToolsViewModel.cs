/*
 * View model for the tools tab. It exposes the UrlServices lists for checking an IP, a file, a
 * WhoIs lookup and a port, and keeps three integer settings for the IP, file and WhoIs lists. Tool
 * action commands are passed, with their string parameter, to Manager.ExecuteTool.
 */
using System.Collections.Generic;
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Interfaces;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    class TabToolsViewModel : BaseViewModel, ITabViewModel
    {
        public ICommand HelpCommand { get; } = new RelayCommand(() => Manager.Instance.OpenHelpFile(29));
        private RelayCommand<string> m_ActionCommand;

        internal TabToolsViewModel() => IsAvailable = Manager.Instance.IsAvailable;

        public ICommand ActionCommand
        {
            get
            {
                // The command is built on first read and reused after that.
                m_ActionCommand ??= new RelayCommand<string>(ExecuteActionCommand);
                return m_ActionCommand;
            }
        }

        public List<string> UrlsCheckIp => UrlServices.UrlCheckIp;

        public List<string> UrlsCheckFile => UrlServices.UrlCheckFile;

        public List<string> UrlsCheckWhoIs => UrlServices.UrlCheckWhoIs;

        public List<string> UrlsCheckPort => UrlServices.UrlCheckPort;

        public int UrlCheckFile
        {
            get { return Manager.Instance.UrlCheckFile; }
            set
            {
                // The value is written to the registry first and then to Manager, which the getter
                // reads, so the two stay in step; UrlCheckIp and UrlCheckWhoIs use the same order.
                RegistryService.SetValue(RegValue.UrlCheckFile, value);
                Manager.Instance.UrlCheckFile = value;
            }
        }

        public int UrlCheckIp
        {
            get { return Manager.Instance.UrlCheckIp; }
            set
            {
                RegistryService.SetValue(RegValue.UrlCheckIp, value);
                Manager.Instance.UrlCheckIp = value;
            }
        }

        public int UrlCheckWhoIs
        {
            get { return Manager.Instance.UrlCheckWhoIs; }
            set
            {
                RegistryService.SetValue(RegValue.UrlCheckWhoIs, value);
                Manager.Instance.UrlCheckWhoIs = value;
            }
        }

        private static void ExecuteActionCommand(string parameter) => Manager.Instance.ExecuteTool(parameter);
    }
}
