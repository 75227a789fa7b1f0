/*
 * Backs the firewall rules panel. It loads rules from the proxy client into RuleItems, keeping
 * only those that match the Display and Filter selectors, and then filters, groups and searches
 * them through the WPF default collection view. Each selection change recomputes the Can flags and
 * the menu captions, and most of the flag getters also require IsAdmin. Change commands go to the
 * elevated proxy client and then reload the list or recompute the flags. CanQuery is cleared while
 * a load, delete, duplicate or group change runs. Merge builds one combined rule and shows it in
 * the properties view; on confirmation it deletes the originals before creating MergedRule.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
    /// <summary>
    /// Implements IRulesPanelViewModel on top of BaseViewModel, which supplies IsAdmin, IsAvailable
    /// and OnPropertyChanged. Rule creation, modification, toggling and deletion in this class are
    /// sent through Manager.Instance.ProxyClientElevated.
    /// </summary>
    internal class RulesPanelViewModel : BaseViewModel, IRulesPanelViewModel
    {
        #region Variables

        /// <summary>
        /// One command per toolbar or menu action. None of them is given a can-execute delegate, so
        /// enablement depends on the Can properties and on the guards inside each Execute method.
        /// </summary>
        private RelayCommand m_RefreshCommand;
        private RelayCommand m_FindInvalidRulesCommand;
        private RelayCommand m_FindDuplicateRulesCommand;
        private RelayCommand<string> m_CreateNewRuleCommand;
        private RelayCommand<string> m_BrowseRuleCommand;
        private RelayCommand<string> m_ClickRuleCommand;
        private RelayCommand<string> m_ToggleRuleCommand;
        private RelayCommand<object> m_DeleteRuleCommand;
        private RelayCommand m_ModifyRuleCommand;
        private RelayCommand<object> m_DuplicateRuleCommand;
        private RelayCommand<string> m_PolicyCommand;
        private RelayCommand m_MergeRuleCommand;
        private RelayCommand<string> m_CustomCommand;
        private RelayCommand<string> m_GroupCommand;
        private RelayCommand<string> m_AuthorizeCommand;
        private RelayCommand m_OpenConnectionsPanelCommand;

        /// <summary>
        /// Starts true so the first refresh can run. It is cleared while a load, delete, duplicate
        /// or group change is in progress, and the refresh and modify commands return early while
        /// it is false.
        /// </summary>
        private bool m_CanQuery = true;
        private bool m_CanExecute;
        /// <summary>
        /// Raw flags set by SelectedItemsChanged. Every public getter except CanModifyRule,
        /// CanExportAllRules and CanExecute ANDs its flag with IsAdmin, so a stored true can still
        /// read as false.
        /// </summary>
        private bool m_CanAllowRule;
        private bool m_CanBlockRule;
        private bool m_CanEnableRule;
        private bool m_CanDisableRule;
        private bool m_CanDeleteRule;
        private bool m_CanModifyRule;
        private bool m_CanDuplicateRule;
        private bool m_CanMergeRule;
        private bool m_CanExportAllRules;
        private bool m_CanAuthorizeGroup;
        /// <summary>
        /// Captions start as plain translated text. SelectedItemsChanged appends the selection
        /// count in parentheses when two or more rules are selected.
        /// </summary>
        private string m_DeleteRuleText = TranslationService.GetValue("765");
        private string m_DuplicateRuleText = TranslationService.GetValue("767");
        private string m_MergeRuleText = TranslationService.GetValue("830");
        private string m_ExportSelectedRulesText = TranslationService.GetValue("745");

        /// <summary>
        /// Tallies of the current selection. They are reset on every selection change and only
        /// filled in when two or more rules are selected.
        /// </summary>
        private int m_CountAll;
        private int m_CountAllow;
        private int m_CountBlock;
        private int m_CountEnabled;
        private int m_CountDisabled;

        /// <summary>
        /// Set only by the bool path of ExecuteDeleteRuleCommand. RemoveRules reads it after a
        /// successful delete, creates MergedRule and then clears it.
        /// </summary>
        private bool m_IsMerge;
        /// <summary>
        /// Toggled by the two find commands and reset to false by every refresh, so a reload turns
        /// off the invalid-only and duplicates-only views.
        /// </summary>
        private bool m_ShowInvalidOnly;
        private bool m_ShowDuplicatesOnly;
        /// <summary>
        /// Property name and menu id chosen by ExecuteGroupByCommand. A null name means no user
        /// grouping; ApplyFilters uses both values to build the group description and its comparer.
        /// </summary>
        private string m_GroupByPropertyName;
        private string m_GroupByOptionId;

        private string m_SearchText = string.Empty;
        /// <summary>
        /// Readonly and refilled in place on refresh instead of being replaced, so GetDefaultView
        /// in ApplyFilters returns the same view each time.
        /// </summary>
        private readonly ObservableCollection<RuleData> m_RuleItems = new ObservableCollection<RuleData>();
        private ObservableCollection<string> m_Groups = new ObservableCollection<string>();
        /// <summary>
        /// Raw rules from the last GetRules call. It is set to null once a non-empty result has
        /// been copied into RuleItems.
        /// </summary>
        private List<Rule> m_RuleItemsFromService = new List<Rule>();
        /// <summary>
        /// Current selection as pushed from the view. Assigning it through the property recomputes
        /// every Can flag and caption.
        /// </summary>
        private List<RuleData> m_SelectedItems = new List<RuleData>();

        public ICommand HelpCommand { get; } = new RelayCommand(() => Manager.Instance.OpenHelpFile(31));

        #endregion Variables

        #region Constructors

        /// <summary>
        /// Availability and admin state are copied from Manager once, at construction, and are not
        /// re-read anywhere in this class.
        /// </summary>
        internal RulesPanelViewModel()
        {
            IsAvailable = Manager.Instance.IsAvailable;
            IsAdmin = Manager.Instance.IsAdmin;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Must be set before Refresh(true), ApplyFilters, duplication or selected-rule export run,
        /// because each of them reaches into View or its DataGridContainer directly.
        /// </summary>
        public IRulesPanelView View
        {
            get;
            set;
        }

        /// <summary>
        /// Bound by the view to enable or disable querying. It raises PropertyChanged on every set,
        /// even when the value is unchanged.
        /// </summary>
        public bool CanQuery
        {
            get => m_CanQuery;
            set
            {
                m_CanQuery = value;
                OnPropertyChanged(nameof(CanQuery));
            }
        }

        public ObservableCollection<RuleData> RuleItems => m_RuleItems;

        /// <summary>
        /// The setter raises no PropertyChanged for SelectedItems itself. It only calls
        /// SelectedItemsChanged, which announces the dependent flags and captions.
        /// </summary>
        public List<RuleData> SelectedItems
        {
            get => m_SelectedItems;
            set
            {
                m_SelectedItems = value;
                SelectedItemsChanged();
            }
        }

        public bool CanExecute
        {
            get => m_CanExecute;
            set
            {
                m_CanExecute = value;
                OnPropertyChanged(nameof(CanExecute));
            }
        }

        /// <summary>
        /// The getter hides the stored flag when the user is not an administrator, while the setter
        /// still stores and announces the raw value.
        /// </summary>
        public bool CanAllowRule
        {
            get => m_CanAllowRule && IsAdmin;
            set
            {
                m_CanAllowRule = value;
                OnPropertyChanged(nameof(CanAllowRule));
            }
        }

        public bool CanBlockRule
        {
            get => m_CanBlockRule && IsAdmin;
            set
            {
                m_CanBlockRule = value;
                OnPropertyChanged(nameof(CanBlockRule));
            }
        }

        public bool CanEnableRule
        {
            get => m_CanEnableRule && IsAdmin;
            set
            {
                m_CanEnableRule = value;
                OnPropertyChanged(nameof(CanEnableRule));
            }
        }

        public bool CanDisableRule
        {
            get => m_CanDisableRule && IsAdmin;
            set
            {
                m_CanDisableRule = value;
                OnPropertyChanged(nameof(CanDisableRule));
            }
        }

        public bool CanDeleteRule
        {
            get => m_CanDeleteRule && IsAdmin;
            set
            {
                m_CanDeleteRule = value;
                OnPropertyChanged(nameof(CanDeleteRule));
            }
        }

        /// <summary>
        /// Unlike the other action flags, this one is not combined with IsAdmin, so a rule's
        /// properties can be opened without elevation.
        /// </summary>
        public bool CanModifyRule
        {
            get => m_CanModifyRule;
            set
            {
                m_CanModifyRule = value;
                OnPropertyChanged(nameof(CanModifyRule));
            }
        }

        public bool CanDuplicateRule
        {
            get => m_CanDuplicateRule && IsAdmin;
            set
            {
                m_CanDuplicateRule = value;
                OnPropertyChanged(nameof(CanDuplicateRule));
            }
        }

        public bool CanMergeRule
        {
            get => m_CanMergeRule && IsAdmin;
            set
            {
                m_CanMergeRule = value;
                OnPropertyChanged(nameof(CanMergeRule));
            }
        }

        /// <summary>
        /// Search state derived by DoSearch: the term without its leading "!", and whether matching
        /// rows are kept (true) or excluded (false). FilterPredicate reads _contains from the field
        /// each time the view filters.
        /// </summary>
        private string _searchTerm = string.Empty;
        private bool _contains = true;
        /// <summary>
        /// Delay passed to DeferredAction.Defer on each change of SearchText.
        /// </summary>
        private readonly TimeSpan searchDelay = TimeSpan.FromMilliseconds(500);

        public string SearchText
        {
            get => m_SearchText;
            set
            {
                // An identical value returns before the deferred search is touched, so re-binding
                // the same text starts no search.
                if (m_SearchText == value)
                {
                    return;
                }

                m_SearchText = value;
                // The DeferredAction is created on the first change and then reused. DoSearch is
                // handed to it instead of being called directly, and each change calls Defer again
                // with the delay.
                DeferredAction ??= DeferredAction.Create(DoSearch);
                DeferredAction.Defer(searchDelay);

                OnPropertyChanged(nameof(SearchText));
            }
        }

        /// <summary>
        /// Direction selector read by ExecuteRefreshCommand: 0 keeps every direction, 1 inbound
        /// only and 2 outbound only. Any other value loads no rows.
        /// </summary>
        public int Display
        {
            get;
            set;
        }

        /// <summary>
        /// Second selector for ExecuteRefreshCommand: 0 all rules, 1 enabled only, 2 disabled only,
        /// 3 only rules in the default or temporary profile group. Other values load nothing. Both
        /// selectors take effect only on the next refresh.
        /// </summary>
        public int Filter
        {
            get;
            set;
        }

        /// <summary>
        /// Caption for the delete menu item. SelectedItemsChanged rewrites it with or without a
        /// count suffix.
        /// </summary>
        public string DeleteRuleText
        {
            get => m_DeleteRuleText;
            set
            {
                m_DeleteRuleText = value;
                OnPropertyChanged(nameof(DeleteRuleText));
            }
        }

        public string DuplicateRuleText
        {
            get => m_DuplicateRuleText;
            set
            {
                m_DuplicateRuleText = value;
                OnPropertyChanged(nameof(DuplicateRuleText));
            }
        }

        public string MergeRuleText
        {
            get => m_MergeRuleText;
            set
            {
                m_MergeRuleText = value;
                OnPropertyChanged(nameof(MergeRuleText));
            }
        }

        public string ExportSelectedRulesText
        {
            get => m_ExportSelectedRulesText;
            set
            {
                m_ExportSelectedRulesText = value;
                OnPropertyChanged(nameof(ExportSelectedRulesText));
            }
        }

        /// <summary>
        /// Set from whether RuleItems holds any row, after each refresh and after most selection
        /// changes.
        /// </summary>
        public bool CanExportAllRules
        {
            get => m_CanExportAllRules;
            set
            {
                m_CanExportAllRules = value;
                OnPropertyChanged(nameof(CanExportAllRules));
            }
        }

        /// <summary>
        /// The stored flag is true for one rule that has a group and for any editable
        /// multi-selection. The getter also requires IsAdmin.
        /// </summary>
        public bool CanAuthorizeGroup
        {
            get => m_CanAuthorizeGroup && IsAdmin;
            set
            {
                m_CanAuthorizeGroup = value;
                OnPropertyChanged(nameof(CanAuthorizeGroup));
            }
        }

        /// <summary>
        /// Combined rule created after a merge. ExecuteMergeRuleCommand dereferences it once
        /// Manager.Instance.Response is true, so it must be set by then; RemoveRules clears it
        /// after sending it to CreateRule.
        /// </summary>
        public RuleData MergedRule
        {
            get;
            set;
        }

        /// <summary>
        /// Group picker items rebuilt by ReloadGroups. The first entry is always null.
        /// </summary>
        public ObservableCollection<string> Groups => m_Groups;

        /// <summary>
        /// Helper that runs DoSearch for SearchText. The SearchText setter creates it lazily.
        /// </summary>
        public DeferredAction DeferredAction
        {
            get;
            set;
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Each command getter builds its RelayCommand on first access and returns that same
        /// instance afterwards.
        /// </summary>
        public ICommand RefreshCommand
        {
            get
            {
                return m_RefreshCommand ?? (m_RefreshCommand = new RelayCommand(ExecuteRefreshCommand));
            }
        }

        public ICommand FindInvalidRulesCommand
        {
            get
            {
                return m_FindInvalidRulesCommand ?? (m_FindInvalidRulesCommand = new RelayCommand(ExecuteFindInvalidRulesCommand));
            }
        }

        public ICommand FindDuplicateRulesCommand
        {
            get
            {
                return m_FindDuplicateRulesCommand ?? (m_FindDuplicateRulesCommand = new RelayCommand(ExecuteFindDuplicateRulesCommand));
            }
        }

        public ICommand CreateNewRuleCommand
        {
            get
            {
                return m_CreateNewRuleCommand ?? (m_CreateNewRuleCommand = new RelayCommand<string>(ExecuteCreateNewRuleCommand));
            }
        }

        public ICommand BrowseRuleCommand
        {
            get
            {
                return m_BrowseRuleCommand ?? (m_BrowseRuleCommand = new RelayCommand<string>(ExecuteBrowseRuleCommand));
            }
        }

        public ICommand ClickRuleCommand
        {
            get
            {
                return m_ClickRuleCommand ?? (m_ClickRuleCommand = new RelayCommand<string>(ExecuteClickRuleCommand));
            }
        }

        public ICommand ToggleRuleCommand
        {
            get
            {
                return m_ToggleRuleCommand ?? (m_ToggleRuleCommand = new RelayCommand<string>(ExecuteToggleRuleCommand));
            }
        }

        public ICommand DeleteRuleCommand
        {
            get
            {
                return m_DeleteRuleCommand ?? (m_DeleteRuleCommand = new RelayCommand<object>(ExecuteDeleteRuleCommand));
            }
        }

        public ICommand ModifyRuleCommand
        {
            get
            {
                return m_ModifyRuleCommand ?? (m_ModifyRuleCommand = new RelayCommand(ExecuteModifyRuleCommand));
            }
        }

        public ICommand DuplicateRuleCommand
        {
            get
            {
                return m_DuplicateRuleCommand ?? (m_DuplicateRuleCommand = new RelayCommand<object>(ExecuteDuplicateRuleCommand));
            }
        }

        public ICommand PolicyCommand
        {
            get
            {
                return m_PolicyCommand ?? (m_PolicyCommand = new RelayCommand<string>(ExecutePolicyCommand));
            }
        }

        public ICommand MergeRuleCommand
        {
            get
            {
                return m_MergeRuleCommand ?? (m_MergeRuleCommand = new RelayCommand(ExecuteMergeRuleCommand));
            }
        }

        public ICommand CustomCommand
        {
            get
            {
                return m_CustomCommand ?? (m_CustomCommand = new RelayCommand<string>(ExecuteCustomCommand));
            }
        }

        public ICommand GroupCommand
        {
            get
            {
                return m_GroupCommand ?? (m_GroupCommand = new RelayCommand<string>(ExecuteGroupCommand));
            }
        }

        public ICommand AuthorizeCommand
        {
            get
            {
                return m_AuthorizeCommand ?? (m_AuthorizeCommand = new RelayCommand<string>(ExecuteAuthorizeCommand));
            }
        }

        public ICommand OpenConnectionsPanelCommand
        {
            get
            {
                return m_OpenConnectionsPanelCommand ?? (m_OpenConnectionsPanelCommand = new RelayCommand(ExecuteOpenConnectionsPanelCommand));
            }
        }

        #endregion Commands

        #region Methods

        /// <summary>
        /// Rebuilds the group picker: a leading null, then the non-null groups of the loaded rules
        /// (except those starting with "@{") together with the stored secure groups, sorted and
        /// de-duplicated. Rule groups B, A, B and stored groups C, A give null, A, B, C.
        /// </summary>
        public void ReloadGroups()
        {
            m_Groups.Clear();

            m_Groups.Add(null);

            var groups = m_RuleItems.Select(x => x.Group).Where(x => x != null && !x.StartsWith("@{"));

            var groupsAll = groups.ToList();
            // Secure groups are added even when no loaded rule uses them, so they stay selectable
            // in the picker.
            var groupsStored = Manager.Instance.ProxyClient.GetSecureGroups();

            groupsAll.AddRange(groupsStored);

            var groupList = groupsAll.OrderBy(x => x).Distinct().ToList();

            groupList
                .ForEach(x => m_Groups.Add(x));
        }

        /// <summary>
        /// Reloads the rules. ExecuteRefreshCommand is async void, so with bringIntoView the
        /// UpdateView(1) call runs once the refresh reaches its first await, not after the rules
        /// have arrived.
        /// </summary>
        public void Refresh(bool bringIntoView = false)
        {
            ExecuteRefreshCommand();

            if (bringIntoView)
            {
                View.UpdateView(1);
            }
        }

        /// <summary>
        /// Public entry point that runs the same path as ModifyRuleCommand, including its CanQuery
        /// and empty-selection guards.
        /// </summary>
        public void ModifyRule()
        {
            ExecuteModifyRuleCommand();
        }

        /// <summary>
        /// Passes null instead of a bool, so the deletion goes through the confirmation path and
        /// not the merge path.
        /// </summary>
        public void DeleteRule()
        {
            ExecuteDeleteRuleCommand(null);
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Recomputes every Can flag and caption from SelectedItems. With no rows everything is
        /// off. One editable row offers the opposite of its action and state. Two or more rows are
        /// tallied, and any toggle that would change at least one of them is enabled.
        /// </summary>
        private void SelectedItemsChanged()
        {
            m_CountAll = 0;
            m_CountAllow = 0;
            m_CountBlock = 0;
            m_CountEnabled = 0;
            m_CountDisabled = 0;

            switch (SelectedItems.Count)
            {
                case 0:
                    DeleteRuleText = TranslationService.GetValue("765");
                    DuplicateRuleText = TranslationService.GetValue("767");
                    MergeRuleText = TranslationService.GetValue("830");
                    CanAllowRule = false;
                    CanBlockRule = false;
                    CanEnableRule = false;
                    CanDisableRule = false;
                    CanDeleteRule = false;
                    CanModifyRule = false;
                    CanMergeRule = false;
                    CanDuplicateRule = false;
                    CanAuthorizeGroup = false;
                    break;

                case 1:
                    DeleteRuleText = TranslationService.GetValue("765");
                    DuplicateRuleText = TranslationService.GetValue("767");
                    ExportSelectedRulesText = TranslationService.GetValue("745");
                    MergeRuleText = TranslationService.GetValue("830");
                    CanMergeRule = false;

                    var rule = SelectedItems[0];
                    if (rule.IsReadOnly)
                    {
                        CanAllowRule = false;
                        CanBlockRule = false;
                        CanEnableRule = false;
                        CanDisableRule = false;
                        CanDeleteRule = false;
                        // A read-only rule can still be opened (modify stays true) while every
                        // change action is disabled. The return skips the export-all update below.
                        CanModifyRule = true;
                        CanDuplicateRule = false;
                        CanAuthorizeGroup = false;

                        return;
                    }

                    // For a single editable rule, only the opposite of its current action is
                    // offered: an allowed rule gets Block and a blocked one gets Allow.
                    if (rule.Action == RuleAction.Allow)
                    {
                        CanAllowRule = false;
                        CanBlockRule = true;
                    }
                    else
                    {
                        CanAllowRule = true;
                        CanBlockRule = false;
                    }

                    // The enabled state works the same way: an enabled rule offers Disable and a
                    // disabled rule offers Enable.
                    if (rule.Enabled == RuleEnabled.Yes)
                    {
                        CanEnableRule = false;
                        CanDisableRule = true;
                    }
                    else
                    {
                        CanEnableRule = true;
                        CanDisableRule = false;
                    }

                    CanDeleteRule = true;
                    CanModifyRule = true;
                    CanDuplicateRule = true;

                    // Authorizing needs a group on the rule, so a null or empty group leaves the
                    // option off.
                    CanAuthorizeGroup = !string.IsNullOrEmpty(rule.Group);

                    break;

                default:
                    // The selection is counted before the loop so the captions below can show it;
                    // three rows add the suffix (3).
                    m_CountAll = SelectedItems.Count;

                    foreach (var selected in SelectedItems)
                    {
                        // Any read-only rule in a multi-selection disables all change actions and
                        // returns at once.
                        if (selected.IsReadOnly)
                        {
                            if (SelectedItems.Count == 1)
                            {
                                DeleteRuleText = TranslationService.GetValue("765");
                                DuplicateRuleText = TranslationService.GetValue("767");
                                ExportSelectedRulesText = TranslationService.GetValue("745");
                            }
                            else
                            {
                                DeleteRuleText = $"{TranslationService.GetValue("765")} ({m_CountAll})";
                                DuplicateRuleText = $"{TranslationService.GetValue("767")} ({m_CountAll})";
                                ExportSelectedRulesText = $"{TranslationService.GetValue("745")} ({m_CountAll})";
                            }

                            CanAllowRule = false;
                            CanBlockRule = false;
                            CanEnableRule = false;
                            CanDisableRule = false;
                            CanDeleteRule = false;
                            CanModifyRule = false;
                            CanDuplicateRule = false;
                            CanMergeRule = false;
                            CanAuthorizeGroup = false;

                            return;
                        }

                        if (selected.Action == RuleAction.Allow)
                        {
                            m_CountAllow++;
                        }
                        else
                        {
                            m_CountBlock++;
                        }

                        if (selected.Enabled == RuleEnabled.Yes)
                        {
                            m_CountEnabled++;
                        }
                        else
                        {
                            m_CountDisabled++;
                        }
                    }

                    // Three rules that are all allowed enable only Block. Two allowed and one
                    // blocked enable both Allow and Block.
                    if (m_CountAll == m_CountAllow)
                    {
                        CanAllowRule = false;
                        CanBlockRule = true;
                    }
                    else if (m_CountAll == m_CountBlock)
                    {
                        CanAllowRule = true;
                        CanBlockRule = false;
                    }
                    else
                    {
                        CanAllowRule = true;
                        CanBlockRule = true;
                    }

                    // Uses the same tally rule for Enable and Disable, based on the enabled and
                    // disabled counts.
                    if (m_CountAll == m_CountEnabled)
                    {
                        CanEnableRule = false;
                        CanDisableRule = true;
                    }
                    else if (m_CountAll == m_CountDisabled)
                    {
                        CanEnableRule = true;
                        CanDisableRule = false;
                    }
                    else
                    {
                        CanEnableRule = true;
                        CanDisableRule = true;
                    }

                    CanDeleteRule = true;
                    DeleteRuleText = $"{TranslationService.GetValue("765")} ({m_CountAll})";
                    DuplicateRuleText = $"{TranslationService.GetValue("767")} ({m_CountAll})";
                    ExportSelectedRulesText = $"{TranslationService.GetValue("745")} ({m_CountAll})";
                    MergeRuleText = $"{TranslationService.GetValue("830")} ({m_CountAll})";
                    // Modify works on one rule only, so it is off for every multi-selection.
                    CanModifyRule = false;
                    // Merging needs one program among the rules that have one, compared
                    // case-insensitively (App.exe and APP.EXE match), plus a single direction,
                    // action and protocol. Rules with a null program are left out of the program
                    // test, but if none has a program the distinct count is zero and merge stays
                    // off.
                    CanMergeRule = m_SelectedItems.Where(x => x.Program != null).Select(x => x.Program.ToUpperInvariant()).Distinct().Count() == 1
                          && m_SelectedItems.Select(x => x.Direction).Distinct().Count() == 1
                          && m_SelectedItems.Select(x => x.Action).Distinct().Count() == 1
                          && m_SelectedItems.Select(x => x.Protocol).Distinct().Count() == 1;

                    // Authorize is offered for every editable multi-selection, even when some rows
                    // have no group; ExecuteAuthorizeCommand skips the empty groups.
                    CanAuthorizeGroup = true;

                    break;
            }

            // Reached after the zero-row case and after both editable branches. The two read-only
            // return paths above leave this flag unchanged.
            CanExportAllRules = RuleItems.Any();
        }

         /// <summary>
         /// Splits SearchText into a term and a match mode. "!svchost" searches for svchost and
         /// keeps only the rows where it is not found. A null text counts as empty.
         /// </summary>
         private void DoSearch()
        {
            _contains = true;
            _searchTerm = SearchText ?? string.Empty;

            if (_searchTerm.StartsWith("!", StringComparison.Ordinal))
            {
                _searchTerm = _searchTerm.Substring(1);
                _contains = false;
            }

            ApplyFilters();
        }

        /// <summary>
        /// Rebuilds the collection view's filter and grouping from the two find toggles, the search
        /// term and the group-by choice, all inside one DeferRefresh so the grid refreshes only
        /// once.
        /// </summary>
        private void ApplyFilters()
        {
            var view = CollectionViewSource.GetDefaultView(RuleItems);
            if (view == null) return;

            // Keys of the Duplicate property that appear on two or more loaded rules; keys A, A, B
            // give {A}. The set is built only when the duplicates view is on, the only case in
            // which the filter reads it.
            var duplicateValues = m_ShowDuplicatesOnly
                ? new HashSet<object>(
                    m_RuleItems
                        .GroupBy(x => x.Duplicate)
                        .Where(g => g.Skip(1).Any())
                        .Select(g => (object)g.Key))
                : null;

            // The toggles and the term are copied into locals so the filter lambda uses the values
            // from this call.
            var showInvalid        = m_ShowInvalidOnly;
            var showDuplicates     = m_ShowDuplicatesOnly;
            var searchTerm         = _searchTerm;

            using (view.DeferRefresh())
            {
                // Group descriptions are cleared and rebuilt every time, so duplicate grouping and
                // user grouping never accumulate.
                view.GroupDescriptions.Clear();

                // With both toggles off and a blank term, the filter is removed and every row
                // shows.
                if (!showInvalid && !showDuplicates && string.IsNullOrWhiteSpace(searchTerm))
                    view.Filter = null;
                else
                {
                    view.Filter = item =>
                    {
                        if (!(item is RuleData rd)) return false;
                        if (showInvalid && !rd.IsInvalid) return false;
                        if (showDuplicates && !duplicateValues.Contains(rd.Duplicate)) return false;
                        return FilterPredicate(item, searchTerm);
                    };

                    // In the duplicates view, rows are grouped by their Duplicate key and the
                    // user's group-by choice is not applied.
                    if (showDuplicates)
                        view.GroupDescriptions.Add(new PropertyGroupDescription("Duplicate"));
                }

                if (!showDuplicates && m_GroupByPropertyName != null)
                    view.GroupDescriptions.Add(new PropertyGroupDescription(m_GroupByPropertyName)
                    {
                        CustomSort = new GroupKeyComparer(m_GroupByOptionId)
                    });
            }

            // The grid selection is cleared after every filter change, so rows hidden by the new
            // filter do not stay selected.
            View.DataGridContainer.SelectedItems.Clear();
        }

        /// <summary>
        /// Tests the term, ignoring case, against program, name, group, description, local ports
        /// and addresses, remote ports and addresses, service name, package display name and owner
        /// display name, in that order. The first match returns _contains and no match returns its
        /// inverse. A blank term returns true even in exclude mode.
        /// </summary>
        private bool FilterPredicate(object item, string searchTerm)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return true;
            }

            if (!(item is RuleData rule))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(rule.Program) && StringServices.Contains(rule.Program, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.Name) && StringServices.Contains(rule.Name, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.Group) && StringServices.Contains(rule.Group, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.Description) && StringServices.Contains(rule.Description, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.LocalPorts) && StringServices.Contains(rule.LocalPorts, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.LocalAddresses) && StringServices.Contains(rule.LocalAddresses, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.RemotePorts) && StringServices.Contains(rule.RemotePorts, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.RemoteAddresses) && StringServices.Contains(rule.RemoteAddresses, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.ServiceName) && StringServices.Contains(rule.ServiceName, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            if (!string.IsNullOrEmpty(rule.ApplicationPackageDisplayName) && StringServices.Contains(rule.ApplicationPackageDisplayName, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            // The owner display name is read from the wrapped Rule and not from RuleData.
            if (!string.IsNullOrEmpty(rule.Rule.LocalUserOwnerDisplayName) && StringServices.Contains(rule.Rule.LocalUserOwnerDisplayName, searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                return _contains;
            }

            return !_contains;
        }

        /// <summary>
        /// Acts on the first selected rule's program, so at least one rule must be selected. Ids
        /// other than "OpenFile" and "CheckFile" do nothing.
        /// </summary>
        private void ExecuteCustomCommand(string id)
        {
            if (id == "OpenFile")
            {
                Manager.Instance.OpenFileLocation(SelectedItems[0].Program);
            }
            else if (id == "CheckFile")
            {
                Manager.Instance.CheckFile(SelectedItems[0].Program);
            }
        }

        /// <summary>
        /// Moves each selected editable rule into the given group on a BackgroundWorker and sends
        /// one ModifyRule per changed rule. Rules already in that group are skipped. CanQuery stays
        /// false until the worker completes, and the completion handler then reloads the group
        /// list.
        /// </summary>
        private void ExecuteGroupCommand(string group)
        {
            if (!IsAdmin)
            {
                return;
            }

            CanQuery = false;

            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                foreach (var rule in SelectedItems)
                {
                    if (rule.IsReadOnly)
                    {
                        continue;
                    }

                    if (rule.Group == group)
                    {
                        continue;
                    }

                    rule.Group = group;

                    // When a rule changes group, a description that begins with "Rule valid until"
                    // is blanked.
                    if (rule.Description != null && rule.Description.StartsWith("Rule valid until"))
                    {
                        rule.Description = string.Empty;
                    }

                    Manager.Instance.ProxyClientElevated.ModifyRule(rule.Rule);
                }
            };

            worker.RunWorkerCompleted += (s, e) =>
            {
                CanQuery = true;
                ReloadGroups();
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Adds the distinct non-empty groups of the selected rules to the stored secure group list
        /// and refreshes the shield tab's groups when the main panel exists. It then enables the
        /// selected rules. If every group is already secure, nothing is written and no rule is
        /// enabled.
        /// </summary>
        private void ExecuteAuthorizeCommand(object obj)
        {
            if (!IsAdmin)
            {
                return;
            }

            var groupsToAdd = SelectedItems.Select(x => x.Group).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();

            var secureGroups = Manager.Instance.ProxyClient.GetSecureGroups();

            // Walks backwards so that RemoveAt does not shift the indices that are still to be
            // checked.
            for (var i = groupsToAdd.Count - 1; i >= 0; i--)
            {
                if (secureGroups.Contains(groupsToAdd[i]))
                {
                    groupsToAdd.RemoveAt(i);
                }
            }

            if (groupsToAdd.Count == 0)
            {
                return;
            }

            secureGroups.AddRange(groupsToAdd);

            // The full secure list is written back in its stored order, the new groups last, so the
            // protected first two stay first.
            Manager.Instance.ProxyClientElevated.SetSecureGroups(secureGroups);

            if (Manager.Instance.ViewManager.MainPanel != null)
            {
                var viewModel = (MainPanelViewModel)Manager.Instance.ViewManager.MainPanel.DataContext;
                var tabShieldViewModel = viewModel.TabItems[5].Tab as MainPanel.TabShieldViewModel;
                tabShieldViewModel?.UpdateGroups();
            }

            // Enabling reuses the toggle path, which skips read-only rules and recomputes the
            // flags afterwards.
            ExecuteToggleRuleCommand("Enable");
        }

        private void ExecuteOpenConnectionsPanelCommand()
        {
            Manager.Instance.ViewManager.OpenConnectionsPanel();
        }

        /// <summary>
        /// Loads all rules from the proxy client and copies the ones that match Display and Filter
        /// into RuleItems. A refresh started while another is running returns at once because
        /// CanQuery is false. The invalid-only and duplicates-only views are switched off before
        /// loading.
        /// </summary>
        private async void ExecuteRefreshCommand()
        {
            if (!CanQuery)
            {
                return;
            }

            CanQuery = false;
            m_ShowInvalidOnly = false;
            m_ShowDuplicatesOnly = false;
            m_RuleItemsFromService = await Manager.Instance.ProxyClient.GetRules();

            // Cleared even when the service returns null or no rules, which leaves the grid empty.
            RuleItems.Clear();

            if (m_RuleItemsFromService != null && m_RuleItemsFromService.Any())
            {
                // Display picks the direction and Filter picks the state or group; Display 2 with
                // Filter 1 keeps the outbound enabled rules.
                switch (Display)
                {
                    case 0:
                        switch (Filter)
                        {
                            case 0:
                                m_RuleItemsFromService
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 1:
                                m_RuleItemsFromService
                                    .Where(x => x.Enabled == RuleEnabled.Yes)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 2:
                                m_RuleItemsFromService
                                    .Where(x => x.Enabled == RuleEnabled.No)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 3:
                                m_RuleItemsFromService
                                   .Where(x => x.Group == ProfilesService.DefaultGroup || x.Group == ProfilesService.TemporaryGroup)
                                   .ToList()
                                   .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;
                        }

                        break;

                    case 1:
                        switch (Filter)
                        {
                            case 0:
                                m_RuleItemsFromService
                                    .Where(x => x.Direction == RuleDirection.In)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 1:
                                m_RuleItemsFromService
                                    .Where(x => x.Direction == RuleDirection.In && x.Enabled == RuleEnabled.Yes)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 2:
                                m_RuleItemsFromService
                                    .Where(x => x.Direction == RuleDirection.In && x.Enabled == RuleEnabled.No)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 3:
                                m_RuleItemsFromService
                                    .Where(x => (x.Group == ProfilesService.DefaultGroup || x.Group == ProfilesService.TemporaryGroup) && x.Direction == RuleDirection.In)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;
                        }

                        break;

                    case 2:
                        switch (Filter)
                        {
                            case 0:
                                m_RuleItemsFromService
                                    .Where(x => x.Direction == RuleDirection.Out)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 1:
                                m_RuleItemsFromService
                                    .Where(x => x.Direction == RuleDirection.Out && x.Enabled == RuleEnabled.Yes)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 2:
                                m_RuleItemsFromService
                                    .Where(x => x.Direction == RuleDirection.Out && x.Enabled == RuleEnabled.No)
                                    .ToList()
                                    .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;

                            case 3:
                                m_RuleItemsFromService
                                   .Where(x => (x.Group == ProfilesService.DefaultGroup || x.Group == ProfilesService.TemporaryGroup) && x.Direction == RuleDirection.Out)
                                   .ToList()
                                   .ForEach(x => m_RuleItems.Add(new RuleData(x)));
                                break;
                        }

                        break;
                }

                // Groups are reloaded only when rules came back. Re-enabling queries, ApplyFilters
                // and the export flag run in every case.
                m_RuleItemsFromService = null;
                ReloadGroups();
            }

            CanQuery = true;
            ApplyFilters();

            CanExportAllRules = RuleItems.Any();
        }

        /// <summary>
        /// Each call turns the invalid-only view on or off. ApplyFilters combines it with the
        /// duplicates view and the search term.
        /// </summary>
        private void ExecuteFindInvalidRulesCommand()
        {
            m_ShowInvalidOnly = !m_ShowInvalidOnly;
            ApplyFilters();
        }

        /// <summary>
        /// Each call turns the duplicates-only view on or off. While it is on, rows are grouped by
        /// their Duplicate key instead of by the user's choice.
        /// </summary>
        private void ExecuteFindDuplicateRulesCommand()
        {
            m_ShowDuplicatesOnly = !m_ShowDuplicatesOnly;
            ApplyFilters();
        }

        /// <summary>
        /// Maps a group-by menu id to a RuleData property name. An unknown id leaves the name null,
        /// which removes user grouping. The id is also kept for GroupKeyComparer. Sort descriptions
        /// are cleared before the view is filtered and grouped again.
        /// </summary>
        public void ExecuteGroupByCommand(string id)
        {
            string prop = null;
            switch (id)
            {
                case "701": prop = nameof(RuleData.Name); break;
                case "702": prop = nameof(RuleData.Group); break;
                case "703": prop = nameof(RuleData.Program); break;
                case "704": prop = nameof(RuleData.Location); break;
                case "705": prop = nameof(RuleData.Enabled); break;
                case "706": prop = nameof(RuleData.Action); break;
                case "707": prop = nameof(RuleData.Direction); break;
                case "708": prop = nameof(RuleData.LocalAddresses); break;
                case "709": prop = nameof(RuleData.LocalPorts); break;
                case "710": prop = nameof(RuleData.RemoteAddresses); break;
                case "711": prop = nameof(RuleData.RemotePorts); break;
                case "712": prop = nameof(RuleData.Protocol); break;
                case "713": prop = nameof(RuleData.ServiceName); break;
                case "640": prop = nameof(RuleData.EdgeTraversal); break;
                case "641": prop = nameof(RuleData.IcmpTypesAndCodes); break;
            }

            m_GroupByPropertyName = prop;
            m_GroupByOptionId = id;

            var view = CollectionViewSource.GetDefaultView(RuleItems);
            if (view != null)
                using (view.DeferRefresh())
                    view.SortDescriptions.Clear();

            ApplyFilters();
        }

        /// <summary>
        /// Opens the properties view on a new outbound rule with an empty program, the default
        /// group, the current location and protocol 256. Manager.Instance.Response is reset first
        /// and read as soon as OpenProperties returns; if it is true it is reset again and the list
        /// is refreshed through the dispatcher.
        /// </summary>
        private void ExecuteCreateNewRuleCommand(string action)
        {
            if (!IsAdmin)
            {
                return;
            }

            Manager.Instance.Response = false;

            var rule = new Rule
            {
                Program = string.Empty,
                Location = RuleServices.GetLocation(),
                Direction = RuleDirection.Out,
                Group = ProfilesService.DefaultGroup,
                Protocol = 256
            };

            var newRule = new RuleData(rule);

            Manager.Instance.ViewManager.OpenProperties(newRule, ViewPurpose.Create);

            if (Manager.Instance.Response)
            {
                Manager.Instance.Response = false;
                Application.Current.Dispatcher.Invoke(new Action(() => Refresh()), null);
            }
        }

        /// <summary>
        /// The action string goes through Enum.Parse, so it must be a RuleAction name; any other
        /// text throws ArgumentException.
        /// </summary>
        private void ExecuteBrowseRuleCommand(string action)
        {
            RuleServices.BrowseAndCreateRule(Manager.Instance.ViewManager.RulesPanel, (RuleAction)Enum.Parse(typeof(RuleAction), action));
        }

        private void ExecuteClickRuleCommand(string action)
        {
            RuleServices.ClickAndCreateRule(Manager.Instance.ViewManager.RulesPanel, (RuleAction)Enum.Parse(typeof(RuleAction), action));
        }

        /// <summary>
        /// Applies "Allow", "Block", "Enable" or "Disable" to each editable selected rule and sends
        /// it with ToggleRule. An unknown parameter still sends the rule unchanged. The flags are
        /// recomputed afterwards because the selected rows have changed.
        /// </summary>
        private void ExecuteToggleRuleCommand(string parameter)
        {
            if (!IsAdmin)
            {
                return;
            }

            foreach (var selected in SelectedItems)
            {
                // Read-only is checked on the wrapped Rule here, while SelectedItemsChanged reads
                // RuleData.IsReadOnly.
                if (selected.Rule.IsReadOnly)
                {
                    continue;
                }

                switch (parameter)
                {
                    case "Allow":
                        selected.Action = RuleAction.Allow;
                        break;

                    case "Block":
                        selected.Action = RuleAction.Block;
                        break;

                    case "Enable":
                        selected.Enabled = RuleEnabled.Yes;
                        break;

                    case "Disable":
                        selected.Enabled = RuleEnabled.No;
                        break;
                }

                Manager.Instance.ProxyClientElevated.ToggleRule(selected.Rule);
            }

            SelectedItemsChanged();
        }

        /// <summary>
        /// A bool argument comes from the merge flow: it records the merge flag and deletes without
        /// asking. Otherwise a stored UserConfirmDeletion value of true skips the dialog, and when
        /// it is false the dialog is shown and its Action decides.
        /// </summary>
        private void ExecuteDeleteRuleCommand(object obj)
        {
            if (!IsAdmin)
            {
                return;
            }

            if (obj is bool isMerge)
            {
                m_IsMerge = isMerge;
                RemoveRules();

                return;
            }

            if (RegistryService.GetValue(RegValue.UserConfirmDeletion, false))
            {
                RemoveRules();
            }
            else
            {
                var actionDialogConfirmation = new Views.ActionDialogConfirmation(RegValue.UserConfirmDeletion)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Manager.Instance.ViewManager.RulesPanel
                };

                // The ShowDialog result is discarded; the dialog's Action property carries the
                // answer.
                _ = actionDialogConfirmation.ShowDialog();

                if (actionDialogConfirmation.Action)
                {
                    RemoveRules();
                }
            }
        }

        /// <summary>
        /// Sends every editable selected rule in one DeleteRules request while CanQuery is false.
        /// On success the rows are removed locally and, for a merge, the merged rule is then
        /// created and the list refreshed. On failure a full refresh reloads the list from the
        /// service.
        /// </summary>
        private async void RemoveRules()
        {
            CanQuery = false;

            var rulesToDelete = SelectedItems
                .Where(x => !x.IsReadOnly);

            var rulesMessage = new RulesMessage();
            rulesMessage.Rules.AddRange(rulesToDelete.Select(x => x.Rule));

            var result = await Manager.Instance.ProxyClientElevated.DeleteRules(rulesMessage);

            CanQuery = true;

            if (result)
            {
                // A plain delete updates RuleItems in place, without reloading from the service.
                foreach (var rule in rulesToDelete)
                {
                    RuleItems.Remove(rule);
                }

                SelectedItemsChanged();

                if (m_IsMerge)
                {
                    m_IsMerge = false;
                    // Runs only after the originals were deleted successfully, so a failed delete
                    // never creates the merged rule.
                    Manager.Instance.ProxyClientElevated.CreateRule(MergedRule.Rule);
                    Application.Current.Dispatcher.Invoke(new Action(() => Refresh()), null);
                    MergedRule = null;
                }
            } 
            else
            {
                Refresh();
            }
        }

        /// <summary>
        /// Opens the first selected rule for editing and does nothing while a query runs or when
        /// nothing is selected. A rule whose EdgeTraversal is 3 goes through the UserConfirmRule
        /// check, which skips the dialog when the stored value is true. Flags and groups are
        /// recomputed whether or not the properties view opened.
        /// </summary>
        private void ExecuteModifyRuleCommand()
        {
            if (!CanQuery)
            {
                return;
            }

            var selected = SelectedItems.FirstOrDefault();

            if (selected == null)
            {
                return;
            }

            if (selected.Rule.EdgeTraversal == 3)
            {
                if (RegistryService.GetValue(RegValue.UserConfirmRule, false))
                {
                    Manager.Instance.ViewManager.OpenProperties(selected, ViewPurpose.Modify);
                }
                else
                {
                    var actionDialogConfirmation = new Views.ActionDialogConfirmation(RegValue.UserConfirmRule)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = Manager.Instance.ViewManager.RulesPanel
                    };

                    _ = actionDialogConfirmation.ShowDialog();

                    if (actionDialogConfirmation.Action)
                    {
                        Manager.Instance.ViewManager.OpenProperties(selected, ViewPurpose.Modify);
                    }
                }
            }
            else
            {
                Manager.Instance.ViewManager.OpenProperties(selected, ViewPurpose.Modify);
            }

            SelectedItemsChanged();
            ReloadGroups();
        }

        /// <summary>
        /// Creates a copy of each row selected in the grid by marking its Rule as IsDuplicate and
        /// passing it to CreateRule, then reloads the list. It reads the grid's own Items and
        /// SelectedItems, so only rows visible under the current filter are copied.
        /// </summary>
        private void ExecuteDuplicateRuleCommand(object obj)
        {
            if (!IsAdmin)
            {
                return;
            }

            CanQuery = false;

            for (var i = View.DataGridContainer.Items.Count - 1; i >= 0; i--)
            {
                if (View.DataGridContainer.Items[i] is RuleData data && View.DataGridContainer.SelectedItems.Contains(data))
                {
                    data.Rule.IsDuplicate = true;
                    Manager.Instance.ProxyClientElevated.CreateRule(data.Rule);
                }
            }

            CanQuery = true;
            Refresh();
        }

        /// <summary>
        /// Runs one policy action on behalf of the rules panel: import, export all, export the rows
        /// selected in the grid, restore, or restore recommended. Unknown parameters do nothing.
        /// </summary>
        private async void ExecutePolicyCommand(string parameter)
        {
            if (!IsAdmin)
            {
                return;
            }

            switch (parameter)
            {
                case "Import":
                    await Manager.Instance.ImportPolicy(Manager.Instance.ViewManager.RulesPanel);
                    break;

                case "Export":
                    await PolicyServices.ExportRules(null, true);
                    break;

                case "ExportSelected":
                    var rules = new List<RuleData>();

                    // Walks the grid in display order, so the export keeps that order. Rules named
                    // ProfilesService.OutboundRule or ProfilesService.InboundRule are left out.
                    for (var i = 0; i < View.DataGridContainer.Items.Count; i++)
                    {
                        if (View.DataGridContainer.Items[i] is RuleData data
                            && data.Name != ProfilesService.OutboundRule
                            && data.Name != ProfilesService.InboundRule
                            && View.DataGridContainer.SelectedItems.Contains(data))
                        {
                            rules.Add(data);
                        }
                    }

                    await PolicyServices.ExportRules(rules, false);
                    break;

                case "Restore":
                    Manager.Instance.RestorePolicy(Manager.Instance.ViewManager.RulesPanel);
                    break;

                case "RestoreRecommended":
                    Manager.Instance.RestoreRecommendedRules(Manager.Instance.ViewManager.RulesPanel);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Builds one rule from the selection: program, action, direction and protocol from the
        /// first row, the first name with a translated suffix, every name in the description, and
        /// the unions of addresses and ports. The properties view opens it for merging; on
        /// confirmation MergedRule takes the first row's action and the originals are deleted
        /// before it is created.
        /// </summary>
        private void ExecuteMergeRuleCommand()
        {
            if (!IsAdmin)
            {
                return;
            }

            var firstRule = m_SelectedItems.First();

            var newRule = new Rule
            {
                Program = firstRule.Program,
                Name = $"{firstRule.Name} ({TranslationService.GetValue("831")})",
                Action = firstRule.Action,
                Direction = firstRule.Direction,
                Description = string.Join("\n", m_SelectedItems.Select(x => x.Name)),
                Group = ProfilesService.DefaultGroup,
                Location = RuleServices.GetLocation(),
                Protocol = firstRule.Protocol
            };

            // Address lists are joined, split and de-duplicated, then ordered by length and then
            // by text; inputs x and x,yy give x,yy. With no addresses the join is empty, Split
            // yields one empty item, and the result is an empty string.
            var localAddresses = string.Join(",", m_SelectedItems.Where(x => !string.IsNullOrEmpty(x.LocalAddresses)).Select(x => x.LocalAddresses)).Split(',').Distinct().ToList();
            newRule.LocalAddresses = !string.IsNullOrEmpty(localAddresses.First()) ? string.Join(",", localAddresses.OrderBy(x => x.Length).ThenBy(x => x)) : string.Empty;

            // Ports are sorted as text and then sorted again by length, so 443, 80 and 8080 become
            // 80,443,8080.
            var localPorts = string.Join(",", m_SelectedItems.Where(x => !string.IsNullOrEmpty(x.LocalPorts)).Select(x => x.LocalPorts)).Split(',').Distinct().OrderBy(x => x).ToArray();
            Array.Sort(localPorts, (x1, x2) => x1.Length.CompareTo(x2.Length));
            newRule.LocalPorts = !string.IsNullOrEmpty(localPorts.First()) ? string.Join(",", localPorts) : string.Empty;

            var remoteAddresses = string.Join(",", m_SelectedItems.Where(x => !string.IsNullOrEmpty(x.RemoteAddresses)).Select(x => x.RemoteAddresses)).Split(',').Distinct().ToList();
            newRule.RemoteAddresses = !string.IsNullOrEmpty(remoteAddresses.First()) ? string.Join(",", remoteAddresses.OrderBy(x => x.Length).ThenBy(x => x)) : string.Empty;

            var remotePorts = string.Join(",", m_SelectedItems.Where(x => !string.IsNullOrEmpty(x.RemotePorts)).Select(x => x.RemotePorts)).Split(',').Distinct().OrderBy(x => x).ToArray();
            Array.Sort(remotePorts, (x1, x2) => x1.Length.CompareTo(x2.Length));
            newRule.RemotePorts = !string.IsNullOrEmpty(remotePorts.First()) ? string.Join(",", remotePorts) : string.Empty;

            Manager.Instance.ViewManager.OpenProperties(new RuleData(newRule), ViewPurpose.Merge);

            // Response is set during OpenProperties. The originals are deleted only when it is
            // true, through the bool path that skips the deletion dialog.
            if (Manager.Instance.Response)
            {
                Manager.Instance.Response = false;
                MergedRule.Action = m_SelectedItems.First().Action;
                ExecuteDeleteRuleCommand(true);
            }
        }

        #endregion Private Methods
    }
}
