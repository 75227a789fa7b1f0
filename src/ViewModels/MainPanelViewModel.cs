using System.Collections.ObjectModel;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.ViewModels.MainPanel;

namespace WindowsFirewallControl.ViewModels
{
    /// <summary>
    /// View model of the Main Panel: its tabs, in the order Dashboard, Profiles, Notifications,
    /// Options, Rules, Shield (index 5), Tools and About, and the selected one.
    /// </summary>
    internal class MainPanelViewModel : BaseViewModel
    {
        private TabItemData m_SelectedTab;

        public MainPanelViewModel()
        {
            TabItems = new ObservableCollection<TabItemData>
            {
                new TabItemData(TranslationService.GetValue("070"), new TabDashboardViewModel(), HelpFile.Home),
                new TabItemData(TranslationService.GetValue("100"), new TabProfilesViewModel(), 14),
                new TabItemData(TranslationService.GetValue("200"), new TabNotificationsViewModel(), 16),
                new TabItemData(TranslationService.GetValue("300"), new TabOptionsViewModel(), 19),
                new TabItemData(TranslationService.GetValue("400"), new TabRulesViewModel(), 23),
                new TabItemData(TranslationService.GetValue("450"), new TabShieldViewModel(), 27),
                new TabItemData(TranslationService.GetValue("500"), new TabToolsViewModel(), 29),
                new TabItemData(TranslationService.GetValue("600"), new TabAboutViewModel(), HelpFile.About)
            };
            m_SelectedTab = TabItems[0];
        }

        public ObservableCollection<TabItemData> TabItems { get; }

        public TabItemData SelectedTab
        {
            get { return m_SelectedTab; }
            set
            {
                if (m_SelectedTab == value || value == null)
                    return;

                m_SelectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
                // Each tab starts at its top.
                Manager.Instance.ViewManager.MainPanel?.ResetScrollViewer();
            }
        }
    }

    /// <summary>
    /// A tab of the Main Panel: its translated header, its view model and its help file page.
    /// </summary>
    internal class TabItemData(string header, ITabViewModel tab, int helpPage)
    {
        public string Header { get; } = header;

        public ITabViewModel Tab { get; } = tab;

        public int HelpPage { get; } = helpPage;
    }
}
