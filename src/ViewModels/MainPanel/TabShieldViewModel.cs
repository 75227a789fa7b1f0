/*
 * View model for the shield tab. It reads the secure access, boot, profile and rules flags, the
 * secure rules mode and the secure group list from the service once, at construction. It then
 * sends each user change back through the elevated proxy, and each of the four flag setters keeps
 * its new value only when the service call succeeds. Turning secure rules on takes the user
 * through confirmation dialogs and can first move ungrouped rules into the default group. Group
 * edits rewrite the whole group list on the service and, when the rules panel is open, ask it to
 * reload its groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Views;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Enums;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    class TabShieldViewModel : BaseViewModel, ITabViewModel
    {
        public ICommand HelpCommand { get; } = new RelayCommand(() => Manager.Instance.OpenHelpFile(27));

        private bool m_IsSecureAccess;
        private bool m_IsSecureBoot;
        private bool m_IsSecureProfile;
        private bool m_IsSecureRules;
        private bool m_ModeDisable;
        private bool m_ModeDelete;
        private bool m_ModeWindowsStoreAllowed;

        private RelayCommand<string> m_AddCommand;
        private RelayCommand<string> m_RemoveCommand;
        private RelayCommand<string> m_AddGroupsCommand;

        private string m_NewGroup;
        private ObservableCollection<GroupData> m_Groups;
        private GroupData m_SelectedGroup;

        Action<bool> SecureRulesUpdated;

        /// <summary>
        /// Fields are assigned directly rather than through the setters, so loading the tab sends
        /// nothing back to the service.
        /// </summary>
        internal TabShieldViewModel()
        {
            IsAvailable = Manager.Instance.IsAvailable;
            IsAdmin = Manager.Instance.IsAdmin;

            m_IsSecureAccess = Manager.Instance.ProxyClient.GetSecureAccess();
            m_IsSecureBoot = Manager.Instance.ProxyClient.GetSecureBoot();
            m_IsSecureProfile = Manager.Instance.ProxyClient.GetSecureProfile();
            m_IsSecureRules = Manager.Instance.ProxyClient.GetSecureRules();

            UpdateGroups();

            // Delete and Disable exclude each other, and the Except variants also set the
            // store-allowed flag.
            switch (Manager.Instance.ProxyClient.GetSecureRulesMode())
            {
                case SecureRulesMode.Delete:
                    m_ModeDelete = true;
                    break;

                case SecureRulesMode.Disable:
                    m_ModeDisable = true;
                    break;

                case SecureRulesMode.DeleteExcept:
                    m_ModeDelete = true;
                    m_ModeWindowsStoreAllowed = true;
                    break;

                case SecureRulesMode.DisableExcept:
                    m_ModeDisable = true;
                    m_ModeWindowsStoreAllowed = true;
                    break;
            }

            SecureRulesUpdated += OnSecureRuleUpdated;
        }

        /// <summary>
        /// Enabling needs a first confirmation, and if the user declines nothing changes. After
        /// confirmation, rules with no group get a second prompt that can move them to the default
        /// group and refresh the rules panel. Secure rules are then switched on whether or not that
        /// second prompt is accepted. Disabling skips the dialogs.
        /// </summary>
        private async void OnSecureRuleUpdated(bool value)
        {
            if (value)
            {
                ActionDialog dlgConfirm = new(DialogAction.ConfirmSecureRules)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = (Window)Manager.Instance.ViewManager.MainPanel
                };

                dlgConfirm.ShowDialog();

                if (dlgConfirm.Action)
                {
                    List<Rule> rules = (await Manager.Instance.ProxyClient.GetRules()).Where(x => string.IsNullOrEmpty(x.Group)).ToList();

                    if (rules.Any())
                    {
                        ActionDialog dlg = new(DialogAction.ReconfirmSecureRules)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Owner = (Window)Manager.Instance.ViewManager.MainPanel
                        };

                        dlg.ShowDialog();

                        if (dlg.Action)
                        {
                            // Assign rule to default
                            foreach (Rule rule in rules)
                            {
                                rule.Group = Services.ProfilesService.DefaultGroup;
                                // Each ModifyRule waits for the service; its result is not checked.
                                var _ = Manager.Instance.ProxyClientElevated.ModifyRule(rule);
                            }

                            if (Manager.Instance.ViewManager.RulesPanel != null)
                            {
                                if (Manager.Instance.ViewManager.RulesPanel.ViewModel != null)
                                    Manager.Instance.ViewManager.RulesPanel.ViewModel.Refresh(false);
                            }
                        }
                    }

                    if (Manager.Instance.ProxyClientElevated.SetSecureRules(value))
                        m_IsSecureRules = value;
                }
            }
            else
            {
                // Restore normal settings
                if (Manager.Instance.ProxyClientElevated.SetSecureRules(value))
                    m_IsSecureRules = value;
            }

            // This is raised on every path, including a declined dialog or a failed service call,
            // so a bound toggle re-reads the field and snaps back to the stored value.
            OnPropertyChanged(nameof(IsSecureRules));
        }

        public bool IsSecureAccessAvailable => App.IsAdministrator;

        public bool IsSecureAccess
        {
            get { return m_IsSecureAccess; }
            set
            {
                if (m_IsSecureAccess == value) return;

                if (Manager.Instance.ProxyClientElevated.SetSecureAccess(value))
                {
                    m_IsSecureAccess = value;

                    // When running as administrator, a successful change restarts the wfcs
                    // service, with a one-second pause between stop and start, and then restarts
                    // the application.
                    if (App.IsAdministrator)
                    {
                        // Restart wfcs
                        App.ExecuteCmd("sc.exe", "stop wfcs", hidden: true);
                        App.PauseForMilliSeconds(1000);
                        App.ExecuteCmd("sc.exe", "start wfcs", hidden: true);

                        // Restart application
                        Manager.Instance.RestartProcedure(App.ApplicationLocation, null, !App.IsAdministrator);
                    }
                }
            }
        }

        public bool IsSecureBoot
        {
            get { return m_IsSecureBoot; }
            set
            {
                if (m_IsSecureBoot == value) return;

                if (Manager.Instance.ProxyClientElevated.SetSecureBoot(value))
                {
                    m_IsSecureBoot = value;
                    // The new value is also copied to Manager, so code that reads the flag there
                    // sees the change.
                    Manager.Instance.IsSecureBoot = value;
                }
            }
        }

        public bool IsSecureProfile
        {
            get { return m_IsSecureProfile; }
            set
            {
                if (m_IsSecureProfile == value) return;

                if (Manager.Instance.ProxyClientElevated.SetSecureProfile(value))
                    m_IsSecureProfile = value;
            }
        }

        public bool IsSecureRules
        {
            get { return m_IsSecureRules; }
            set
            {
                if (m_IsSecureRules == value) return;

                // The field is not set here; OnSecureRuleUpdated sets it after its dialogs and
                // service call.
                OnSecureRuleUpdated(value);
            }
        }

        public bool ModeDelete
        {
            get { return m_ModeDelete; }
            set
            {
                if (m_ModeDelete == value) return;

                m_ModeDelete = value;

                // The mode is computed from ModeDisable: setting this flag leaves the push to
                // ModeDisable being cleared, in whichever order the two radio buttons report.
                if (!m_ModeDelete)
                    SetSecureRulesMode();
            }
        }

        public bool ModeDisable
        {
            get { return m_ModeDisable; }
            set
            {
                if (m_ModeDisable == value) return;

                m_ModeDisable = value;

                // Each change to this flag or to the store flag sends the full mode at once.
                SetSecureRulesMode();
            }
        }

        public bool ModeWindowsStoreAllowed
        {
            get { return m_ModeWindowsStoreAllowed; }
            set
            {
                if (m_ModeWindowsStoreAllowed == value) return;

                m_ModeWindowsStoreAllowed = value;
                SetSecureRulesMode();
            }
        }

        /// <summary>
        /// Builds the mode from two bits, Disable as 1 and store-allowed as 2, and casts the sum to
        /// SecureRulesMode: Delete alone gives 0, Disable alone 1, Delete with store 2 and Disable
        /// with store 3. This matches the reverse mapping in the constructor only if the enum
        /// members carry these numbers.
        /// </summary>
        private void SetSecureRulesMode()
        {
            int value = 0;

            if (m_ModeDisable)
                value++;

            if (m_ModeWindowsStoreAllowed)
                value += 2;

            Manager.Instance.ProxyClientElevated.SetSecureRulesMode((SecureRulesMode)value);
        }

        public ObservableCollection<GroupData> Groups
        {
            get
            {
                // The list is created on first read, so UpdateGroups can clear it during
                // construction.
                m_Groups ??= [];
                return m_Groups;
            }
            set => m_Groups = value;
        }

        public GroupData SelectedGroup
        {
            get { return m_SelectedGroup; }
            set
            {
                m_SelectedGroup = value;
                OnPropertyChanged(nameof(SelectedGroup));
            }
        }

        public string NewGroup
        {
            get { return m_NewGroup; }
            set
            {
                m_NewGroup = value;
                OnPropertyChanged(nameof(NewGroup));
            }
        }

        public ICommand AddCommand
        {
            get
            {
                m_AddCommand ??= new RelayCommand<string>(ExecuteAddCommand);
                return m_AddCommand;
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                m_RemoveCommand ??= new RelayCommand<string>(ExecuteRemoveCommand);
                return m_RemoveCommand;
            }
        }

        public ICommand AddGroupsCommand
        {
            get
            {
                m_AddGroupsCommand ??= new RelayCommand<string>(ExecuteAddGroupsCommand);
                return m_AddGroupsCommand;
            }
        }

        /// <summary>
        /// Replaces the list with the service's groups and marks the first two as not deletable, so
        /// the remove command skips them.
        /// </summary>
        public void UpdateGroups()
        {
            Groups.Clear();
            List<string> groups = Manager.Instance.ProxyClient.GetSecureGroups();

            for (int i = 0;  i < groups.Count; i++)
            {
                GroupData item = new(groups[i]);

                if (i == 0 || i == 1)
                    item.CanDelete = false;

                Groups.Add(item);
            }
        }

        private void ExecuteAddCommand(string group)
        {
            if (!IsAdmin) return;

            if (string.IsNullOrWhiteSpace(NewGroup)) return;

            // Duplicates are checked ignoring case, so Work is refused when work exists.
            if (Groups.Any(x => string.Equals(x.Name, NewGroup, StringComparison.OrdinalIgnoreCase))) return;

            // The new group is added at the end and the input is cleared. Then the whole list, not
            // only the new name, is written to the service.
            Groups.Add(new GroupData(NewGroup));
            NewGroup = null;

            // Update
            Manager.Instance.ProxyClientElevated.SetSecureGroups(Groups.Select(x => x.Name).ToList());

            if (Manager.Instance.ViewManager.RulesPanel != null)
                Manager.Instance.ViewManager.RulesPanel.ViewModel.ReloadGroups();
        }

        private void ExecuteRemoveCommand(string group)
        {
            if (!IsAdmin) return;

            // Nothing happens without a selection or when the selected group is one of the
            // undeletable ones.
            if (SelectedGroup is null || !SelectedGroup.CanDelete) return;

            int index = Groups.IndexOf(SelectedGroup);
            Groups.Remove(SelectedGroup);
            // The selection moves to the group that took the removed one's place, or to the last
            // group when the removed one was last: removing index 3 of four groups leaves three,
            // so Groups[2] is selected.
            SelectedGroup = index < Groups.Count ? Groups[index] : Groups[Groups.Count - 1];

            // Update
            Manager.Instance.ProxyClientElevated.SetSecureGroups(Groups.Select(x => x.Name).ToList());

            if (Manager.Instance.ViewManager.RulesPanel != null)
                Manager.Instance.ViewManager.RulesPanel.ViewModel.ReloadGroups();
        }

        private async void ExecuteAddGroupsCommand(string parameter)
        {
            var rules = await Manager.Instance.ProxyClient.GetRules();
            // Rules without a group are skipped. Names must match exactly to count as already
            // present, unlike the add command.
            var ruleGroups = rules.Select(x => x.Group).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x);
            var existGroups = Groups.Select(x => x.Name).ToList();

            // New names from the rules are added after the existing ones in sorted order, and then
            // the full list is saved.
            foreach (var item in ruleGroups)
            {
                if (!existGroups.Contains(item))
                    Groups.Add(new GroupData(item));
            }

            Manager.Instance.ProxyClientElevated.SetSecureGroups(Groups.Select(x => x.Name).ToList());
        }
    }

    /// <summary>
    /// Group entry shown in the list; CanDelete defaults to true, and only UpdateGroups sets it to
    /// false.
    /// </summary>
    public class GroupData(string name) : BasePropertyChanged
    {
        public bool CanDelete { get; set; } = true;
        public string Name { get; set; } = name;
    }
}
