using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    /// <summary>
    /// View model for the options tab: the texts of the five global hot keys, such as
    /// "Ctrl+Shift+F5". The tab's key handlers set the texts; the UpdateHotKey methods store them
    /// and register them again.
    /// </summary>
    internal class TabOptionsViewModel : BaseViewModel, ITabViewModel
    {
        private string m_MpHotKeyText;
        private string m_RpHotKeyText;
        private string m_CpHotKeyText;
        private string m_ProfileHotKeyText;
        private string m_ElevateHotKeyText;

        public ICommand HelpCommand { get; } = new RelayCommand(() => Manager.Instance.OpenHelpFile(19));

        internal TabOptionsViewModel()
        {
            m_MpHotKeyText = RegistryService.GetValue(RegValue.HotKeyMainPanel, string.Empty);
            m_RpHotKeyText = RegistryService.GetValue(RegValue.HotKeyRulesPanel, string.Empty);
            m_CpHotKeyText = RegistryService.GetValue(RegValue.HotKeyConnectionsPanel, string.Empty);
            m_ProfileHotKeyText = RegistryService.GetValue(RegValue.HotKeyProfile, string.Empty);
            m_ElevateHotKeyText = RegistryService.GetValue(RegValue.HotKeyElevate, string.Empty);
        }

        public string MpHotKeyText
        {
            get { return m_MpHotKeyText; }
            set
            {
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

        internal void UpdateHotKeyMainPanel() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyMainPanel, m_MpHotKeyText);

        internal void UpdateHotKeyRulesPanel() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyRulesPanel, m_RpHotKeyText);

        internal void UpdateHotKeyConnectionsPanel() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyConnectionsPanel, m_CpHotKeyText);

        internal void UpdateHotKeyProfileToggle() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyProfile, m_ProfileHotKeyText);

        internal void UpdateHotKeyElevate() => Manager.Instance.HotKeysService.UpdateHotKey(RegValue.HotKeyElevate, m_ElevateHotKeyText);
    }
}
