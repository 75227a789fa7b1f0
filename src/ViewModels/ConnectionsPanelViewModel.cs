/*
 * Backs the connections panel. It loads logged connections from the service into LogItems,
 * filtered by four combo box values, and lets the user search, group, copy, turn entries into
 * rules, look up addresses and files, and switch logging of blocked and allowed connections. Loads
 * are async and run one at a time through CanQuery, with any requests made during a load merged
 * into one follow-up load. Search and grouping work on the WPF default collection view of
 * LogItems, which ApplyFilters rebuilds after each load, search pause or group change. Lock and
 * write access come from Manager.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Helpers;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

#endregion Using Directives

namespace WindowsFirewallControl.ViewModels
{
    internal class ConnectionsPanelViewModel : BaseViewModel, IConnectionsPanelViewModel
    {
        #region Variables

        private RelayCommand m_RefreshCommand;
        private RelayCommand m_CustomizeRuleCommand;
        private RelayCommand m_CopyCommand;
        private RelayCommand m_ClearLogCommand;
        private RelayCommand<string> m_CustomCommand;

        /// <summary>
        /// False while a load is running.
        /// </summary>
        private bool m_CanQuery = true;
        /// <summary>
        /// Set by the first load; until then, a changed filter does not start a load.
        /// </summary>
        private bool m_IsLoaded;
        /// <summary>
        /// Set when a load is asked for during another one; at most one follow-up load runs.
        /// </summary>
        private bool m_IsRefreshPending;
        private bool m_AutoLoad;
        private string m_StatusText = TranslationService.GetValue("792");

        private int m_LogConnections;
        private int m_LogDirection;
        private int m_LogEntries;
        private int m_LogKind;

        private string m_GroupByPropertyName;
        private string m_GroupByOptionId;

        private string m_SearchText = string.Empty;
        /// <summary>
        /// The filter uses this term, which lags behind the typed SearchText by the search delay.
        /// </summary>
        private string m_SearchTerm = string.Empty;
        private readonly TimeSpan m_SearchDelay = TimeSpan.FromMilliseconds(500);
        private readonly ObservableCollection<RuleData> m_LogItems = new ObservableCollection<RuleData>();
        /// <summary>
        /// Replaced as a whole by the view; the commands act on its first item.
        /// </summary>
        private List<RuleData> m_SelectedItems = new List<RuleData>();

        #endregion Variables

        #region Constructors

        /// <summary>
        /// Lock and write access are copied once here; the Clear log command uses these copies,
        /// while CanCustomize reads Manager each time.
        /// </summary>
        internal ConnectionsPanelViewModel()
        {
            IsAvailable = Manager.Instance.IsAvailable;
            IsAdmin = Manager.Instance.IsAdmin;
            // Off unless a stored value says otherwise.
            m_AutoLoad = RegistryService.GetValue(RegValue.LogAutoLoad, false);
        }

        #endregion Constructors

        #region Properties

        public IConnectionsPanelView View
        {
            get;
            set;
        }

        public bool CanQuery
        {
            get => m_CanQuery;
            set
            {
                m_CanQuery = value;
                // Raised even when the value is unchanged.
                OnPropertyChanged(nameof(CanQuery));
            }
        }

        public string StatusText
        {
            get => m_StatusText;
            set
            {
                m_StatusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public ObservableCollection<RuleData> LogItems => m_LogItems;

        public List<RuleData> SelectedItems
        {
            get => m_SelectedItems;
            set
            {
                m_SelectedItems = value;
                // Only the two derived properties are announced.
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(CanCustomize));
            }
        }

        public bool HasSelection => m_SelectedItems.Count > 0;

        // A rule is created from the first selected entry, which needs the firewall unlocked and
        // write access as they are now.
        public bool CanCustomize => HasSelection && Manager.Instance.IsAvailable && Manager.Instance.IsAdmin;

        // The filters below are set by the combo boxes of the window. Once a list has been loaded,
        // a changed filter loads it again.
        public int LogConnections
        {
            get => m_LogConnections;
            set
            {
                // Selecting the same value again reloads nothing; after a load, changing from 0 to
                // 1 reloads once with the new value.
                if (m_LogConnections == value)
                {
                    return;
                }

                m_LogConnections = value;
                OnPropertyChanged(nameof(LogConnections));
                RefreshIfLoaded();
            }
        }

        public int LogDirection
        {
            get => m_LogDirection;
            set
            {
                // Same rule as LogConnections.
                if (m_LogDirection == value)
                {
                    return;
                }

                m_LogDirection = value;
                OnPropertyChanged(nameof(LogDirection));
                RefreshIfLoaded();
            }
        }

        public int LogEntries
        {
            get => m_LogEntries;
            set
            {
                if (m_LogEntries == value)
                {
                    return;
                }

                m_LogEntries = value;
                OnPropertyChanged(nameof(LogEntries));
                RefreshIfLoaded();
            }
        }

        public int LogKind
        {
            get => m_LogKind;
            set
            {
                if (m_LogKind == value)
                {
                    return;
                }

                m_LogKind = value;
                OnPropertyChanged(nameof(LogKind));
                RefreshIfLoaded();
            }
        }

        public bool AutoLoad
        {
            get => m_AutoLoad;
            set
            {
                m_AutoLoad = value;
                // Saved at once, so the constructor reads this choice at the next start.
                RegistryService.SetValue(RegValue.LogAutoLoad, value);
                OnPropertyChanged(nameof(AutoLoad));
            }
        }

        /// <summary>
        /// Blocked connections are logged in the audit modes Blocked and Everything. Changing it
        /// keeps the logging of allowed connections as it is.
        /// </summary>
        public bool BlockedConnections
        {
            get => Manager.Instance.AuditMode == AuditMode.Blocked || Manager.Instance.AuditMode == AuditMode.Everything;
            set
            {
                // Setting the current value changes nothing.
                if (BlockedConnections == value)
                {
                    return;
                }

                var allowedConnections = Manager.Instance.AuditMode == AuditMode.Allowed || Manager.Instance.AuditMode == AuditMode.Everything;

                if (value)
                {
                    // For example, Allowed becomes Everything, and Disabled becomes Blocked.
                    Manager.Instance.AuditMode = allowedConnections ? AuditMode.Everything : AuditMode.Blocked;
                }
                else
                {
                    // Notifications are of blocked connections: once confirmed, they are turned off too.
                    var actionDialog = new Views.ActionDialog(DialogAction.DisableBlockedLogging)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = Manager.Instance.ViewManager.ConnectionsPanel
                    };
                    actionDialog.ShowDialog();

                    if (actionDialog.Action)
                    {
                        // For example, Everything becomes Allowed, and Blocked becomes Disabled;
                        // the change only takes effect if the service accepts it, as the
                        // Manager.AuditMode setter shows.
                        Manager.Instance.AuditMode = allowedConnections ? AuditMode.Allowed : AuditMode.Disabled;
                        Manager.Instance.NotificationMode = Notification.ModeDisabled;
                        Manager.Instance.ViewManager.Refresh();
                    }
                }

                // Raised also after a refused confirmation, so the check box reads the unchanged
                // mode again and returns to checked.
                OnPropertyChanged(nameof(BlockedConnections));
            }
        }

        /// <summary>
        /// Allowed connections are logged in the audit modes Allowed and Everything. Changing it
        /// keeps the logging of blocked connections as it is.
        /// </summary>
        public bool AllowedConnections
        {
            get => Manager.Instance.AuditMode == AuditMode.Allowed || Manager.Instance.AuditMode == AuditMode.Everything;
            set
            {
                if (AllowedConnections == value)
                {
                    return;
                }

                // No confirmation here. For example, Blocked with true gives Everything, and
                // Everything with false gives Blocked.
                if (value)
                {
                    Manager.Instance.AuditMode = BlockedConnections ? AuditMode.Everything : AuditMode.Allowed;
                }
                else
                {
                    Manager.Instance.AuditMode = BlockedConnections ? AuditMode.Blocked : AuditMode.Disabled;
                }

                // Raised in both cases, so the check box shows what the service accepted.
                OnPropertyChanged(nameof(AllowedConnections));
            }
        }

        public string SearchText
        {
            get => m_SearchText;
            set
            {
                if (m_SearchText == value)
                {
                    return;
                }

                m_SearchText = value;
                // The search runs once typing pauses for the delay.
                DeferredAction ??= DeferredAction.Create(DoSearch);
                // Each change restarts the 500 ms wait, so quickly typing a then b gives a single
                // search for ab.
                DeferredAction.Defer(m_SearchDelay);

                OnPropertyChanged(nameof(SearchText));
            }
        }

        /// <summary>
        /// Created on the first typed change and reused afterwards.
        /// </summary>
        public DeferredAction DeferredAction
        {
            get;
            private set;
        }

        #endregion Properties

        #region Commands

        public ICommand RefreshCommand
        {
            get
            {
                // Each command is created on first read and cached, so bindings always get the
                // same instance.
                return m_RefreshCommand ?? (m_RefreshCommand = new RelayCommand(ExecuteRefreshCommand));
            }
        }

        public ICommand CustomizeRuleCommand
        {
            get
            {
                return m_CustomizeRuleCommand ?? (m_CustomizeRuleCommand = new RelayCommand(ExecuteCustomizeRuleCommand));
            }
        }

        public ICommand CopyCommand
        {
            get
            {
                // The copying itself is done by the view.
                return m_CopyCommand ?? (m_CopyCommand = new RelayCommand(() => View.CopyToClipboard()));
            }
        }

        public ICommand ClearLogCommand
        {
            get
            {
                return m_ClearLogCommand ?? (m_ClearLogCommand = new RelayCommand(ExecuteClearLogCommand));
            }
        }

        public ICommand CustomCommand
        {
            get
            {
                return m_CustomCommand ?? (m_CustomCommand = new RelayCommand<string>(ExecuteCustomCommand));
            }
        }

        #endregion Commands

        #region Methods

        /// <summary>
        /// Entry point for callers outside the panel; it follows the same pending rule as a refresh
        /// the user asks for.
        /// </summary>
        public void Refresh()
        {
            ExecuteRefreshCommand();
        }

        public void ExecuteCustomizeRuleCommand()
        {
            // RelayCommand always reports that it can run, so the check is made here.
            if (!CanCustomize)
            {
                return;
            }

            // Only the first selected entry is used.
            var entry = SelectedItems[0];

            // The new rule turns the logged decision around for the program and the remote
            // address. Ports exist for TCP and UDP only: an outbound connection went to a remote
            // port, an inbound one came to a local port.
            var hasPorts = entry.Protocol == 6 || entry.Protocol == 17;
            var isInbound = entry.Direction == RuleDirection.In;

            // For example, a blocked outbound entry with protocol 6 and remote port 443 gives an
            // Allow rule, outbound, protocol 6, remote port 443 and no local ports, while an entry
            // with protocol 1 gets no ports at all. The rule always covers all interface types and
            // goes into the default group.
            var rule = new Rule
            {
                Name = entry.Name,
                Program = entry.Program,
                ServiceName = entry.ServiceName,
                Action = entry.Action == RuleAction.Block ? RuleAction.Allow : RuleAction.Block,
                Direction = entry.Direction,
                Protocol = entry.Protocol,
                LocalPorts = hasPorts && isInbound ? entry.LocalPorts : string.Empty,
                RemotePorts = hasPorts && !isInbound ? entry.RemotePorts : string.Empty,
                RemoteAddresses = entry.RemoteAddresses,
                InterfaceTypes = "All",
                Group = ProfilesService.DefaultGroup,
                Location = RuleServices.GetLocation(),
                Source = TranslationService.GetValue("231")
            };

            // Response is reset first so that only an applied dialog refreshes the rules.
            Manager.Instance.Response = false;
            Manager.Instance.ViewManager.OpenProperties(new RuleData(rule), ViewPurpose.Create);

            if (Manager.Instance.Response)
            {
                // Cleared again so a later reader does not see this dialog's result.
                Manager.Instance.Response = false;
                Manager.Instance.ViewManager.RulesPanel?.ViewModel?.Refresh(false);
            }
        }

        public void ExecuteGroupByCommand(string id)
        {
            // An empty or unknown id removes the grouping.
            string prop = null;
            // Each option id names the RuleData property whose values form the groups.
            switch (id)
            {
                case "700": prop = nameof(RuleData.ProcessId); break;
                case "701": prop = nameof(RuleData.Name); break;
                case "703": prop = nameof(RuleData.Program); break;
                case "850": prop = nameof(RuleData.LocalAddresses); break;
                case "851": prop = nameof(RuleData.LocalPorts); break;
                case "852": prop = nameof(RuleData.RemoteAddresses); break;
                case "853": prop = nameof(RuleData.RemotePorts); break;
                case "712": prop = nameof(RuleData.Protocol); break;
                case "713": prop = nameof(RuleData.ServiceName); break;
            }

            m_GroupByPropertyName = prop;
            // The id is kept for GroupKeyComparer, which orders the groups.
            m_GroupByOptionId = id;

            // Column sorts are cleared so the group order comes from GroupKeyComparer.
            var view = CollectionViewSource.GetDefaultView(LogItems);
            if (view != null)
                using (view.DeferRefresh())
                    view.SortDescriptions.Clear();

            // ApplyFilters rebuilds the grouping together with the search filter.
            ApplyFilters();
        }

        #endregion Methods

        #region Private Methods

        private void RefreshIfLoaded()
        {
            if (m_IsLoaded)
            {
                ExecuteRefreshCommand();
            }
        }

        /// <summary>
        /// Declared async void, so it is started by commands and setters and nothing awaits it.
        /// </summary>
        private async void ExecuteRefreshCommand()
        {
            // A request during a load is run once that load has finished, so a filter changed
            // meanwhile is not lost.
            if (!CanQuery)
            {
                m_IsRefreshPending = true;
                return;
            }

            CanQuery = false;
            // From here on, filter changes reload the list.
            m_IsLoaded = true;
            StatusText = TranslationService.GetValue("793");

            // LogKind is sent as a flag: 1 gives true, and any other value gives false.
            var entries = await Manager.Instance.ProxyClient.GetLogConnections(LogEntries, LogDirection, LogConnections, LogKind == 1);

            // The old entries are replaced only after the new ones have arrived, so the list stays
            // filled during a load.
            LogItems.Clear();
            entries.ForEach(x => m_LogItems.Add(new RuleData(x)));

            CanQuery = true;
            // For example, 25 entries show 25 followed by the translated word.
            StatusText = $"{LogItems.Count} {TranslationService.GetValue("728")}";
            // The new items get the current search and grouping.
            ApplyFilters();

            // For example, two filter changes during one load set the flag twice but start only
            // one more load, which reads the latest values.
            if (m_IsRefreshPending)
            {
                m_IsRefreshPending = false;
                ExecuteRefreshCommand();
            }
        }

        private void ExecuteClearLogCommand()
        {
            // Uses the copies made at construction, not Manager's current state.
            if (!IsAvailable || !IsAdmin)
            {
                return;
            }

            Manager.Instance.ProxyClientElevated.ClearSecurityEventLog();
            // Reloads so the panel shows the cleared log.
            ExecuteRefreshCommand();
        }

        private void DoSearch()
        {
            // Runs when the search delay ends; only then does the typed text reach the filter.
            m_SearchTerm = SearchText ?? string.Empty;
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            var view = CollectionViewSource.GetDefaultView(LogItems);
            if (view == null) return;

            // The term is copied to a local, so the predicate keeps the term that was in force
            // when it was set.
            var searchTerm = m_SearchTerm;

            // DeferRefresh batches the filter and group changes into one refresh when it is
            // disposed.
            using (view.DeferRefresh())
            {
                // The groups are cleared before being added again, so repeated calls never stack
                // them.
                view.GroupDescriptions.Clear();

                // An empty or whitespace term removes the filter, so every entry shows.
                if (string.IsNullOrWhiteSpace(searchTerm))
                    view.Filter = null;
                else
                    view.Filter = item => item is RuleData ruleData && FilterPredicate(ruleData, searchTerm);

                if (m_GroupByPropertyName != null)
                    view.GroupDescriptions.Add(new PropertyGroupDescription(m_GroupByPropertyName)
                    {
                        CustomSort = new GroupKeyComparer(m_GroupByOptionId)
                    });
            }

            // Rows hidden by the filter are never left selected.
            View.DataGridContainer.SelectedItems.Clear();
        }

        /// <summary>
        /// An entry matches when one of the fields shown in the columns contains the term.
        /// </summary>
        private static bool FilterPredicate(RuleData entry, string searchTerm)
        {
            // Times and numbers go through Convert.ToString and enums give their names, so block
            // finds blocked entries; the protocol is compared as the text GetProtocol returns, not
            // as its number.
            var fields = new[]
            {
                Convert.ToString(entry.TimeGenerated),
                Convert.ToString(entry.ProcessId),
                entry.Name,
                entry.Program,
                entry.Action.ToString(),
                entry.Direction.ToString(),
                entry.LocalAddresses,
                entry.LocalPorts,
                entry.RemoteAddresses,
                entry.RemotePorts,
                RuleServices.GetProtocol(entry.Protocol),
                entry.ServiceName
            };

            // Case is ignored, and one matching field is enough.
            return fields.Any(x => StringServices.Contains(x, searchTerm, StringComparison.OrdinalIgnoreCase));
        }

        private void ExecuteCustomCommand(string id)
        {
            // Only the first selected entry is used; with nothing selected, nothing happens.
            var entry = SelectedItems.FirstOrDefault();

            if (entry == null)
            {
                return;
            }

            // Lookups use the remote address and the file commands use the program path; an
            // unknown id does nothing.
            switch (id)
            {
                case "CheckIp":
                    OpenLookup(UrlServices.GetUrlCheckIp(Manager.Instance.UrlCheckIp), entry.RemoteAddresses);
                    break;

                case "WhoIs":
                    OpenLookup(UrlServices.GetUrlCheckWhoIs(Manager.Instance.UrlCheckWhoIs), entry.RemoteAddresses);
                    break;

                case "CheckFile":
                    Manager.Instance.CheckFile(entry.Program);
                    break;

                case "OpenFile":
                    Manager.Instance.OpenFileLocation(entry.Program);
                    break;
            }
        }

        /// <summary>
        /// Opens the chosen lookup site for the address in the default browser.
        /// </summary>
        private static void OpenLookup(string url, string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            // The address replaces {0} in the site's URL, which the shell then opens.
            App.ExecuteCmd(string.Format(url, address), null, false);
        }

        #endregion Private Methods
    }
}
