/*
 * Copies a rule's fields into editable, change-notifying properties, checks them through
 * IDataErrorInfo and, on Apply, writes them back into the same rule before passing it on according
 * to the purpose. Every setter goes through Changed, so CanApply is re-evaluated after each edit,
 * and CanApply reads the indexer for each name in ValidatedProperties. The dialog shares
 * Manager.Instance.Response with its caller: the constructor clears it and only a successful
 * ApplyClick sets it. A Modify that the service rejects keeps the dialog open after reloading the
 * panel, while Create and Merge always close.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Helpers;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Validations;

namespace WindowsFirewallControl.Views
{
    /// <summary>
    /// Edits a rule for the Rules Panel: a new rule (Create), an existing one (Modify) or the rule
    /// made from merged rules (Merge).
    /// </summary>
    internal partial class RulePropertiesDialog : IDataErrorInfo
    {
        #region Non-public members

        /// <summary>
        /// These are the names whose indexer errors block CanApply. A check added to the indexer
        /// stops Apply only once its name is also listed here.
        /// </summary>
        private static readonly string[] ValidatedProperties =
        {
            nameof(EditName), nameof(EditLocalPorts), nameof(EditRemotePorts), nameof(EditLocalAddresses), nameof(EditRemoteAddresses)
        };

        /// <summary>
        /// This is the rule being edited; ApplyClick writes into it in place, and nothing touches
        /// it before then.
        /// </summary>
        private readonly RuleData m_RuleData;
        private readonly ViewPurpose m_Purpose;

        /// <summary>
        /// These are working copies of the rule's fields, so Cancel leaves the rule unchanged.
        /// </summary>
        private string m_EditName;
        private string m_EditDescription;
        private string m_EditProgram;
        private string m_EditServiceName;
        private string m_EditGroup;
        private int m_EditDirection;
        private int m_EditAction;
        private bool m_EditEnabled;
        private int m_EditProtocol;
        private string m_EditLocalPorts;
        private string m_EditRemotePorts;
        private string m_EditLocalAddresses;
        private string m_EditRemoteAddresses;
        private string m_EditIcmpTypesAndCodes;
        private bool m_IsDomain;
        private bool m_IsPrivate;
        private bool m_IsPublic;

        /// <summary>
        /// Raises the change of an edited value and of CanApply, which depends on all of them.
        /// </summary>
        private void Changed(string propertyName)
        {
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(CanApply));
        }

        private void ApplyClick(object sender, RoutedEventArgs e)
        {
            // Applying is refused, whatever raised the click, unless the rule is editable, has a
            // profile and passes every check.
            if (!CanApply)
                return;

            var rule = m_RuleData.Rule;

            // Null edits become empty strings, so the rule never receives null for these fields.
            rule.Name = EditName ?? string.Empty;
            rule.Program = EditProgram ?? string.Empty;
            rule.ServiceName = EditServiceName ?? string.Empty;
            rule.Direction = (RuleDirection)EditDirection;
            rule.Protocol = EditProtocol;
            // Ports belong to TCP and UDP only, ICMP types to ICMPv4 and ICMPv6 only.
            rule.LocalPorts = IsPortEnabled ? EditLocalPorts ?? string.Empty : string.Empty;
            rule.RemotePorts = IsPortEnabled ? EditRemotePorts ?? string.Empty : string.Empty;
            rule.IcmpTypesAndCodes = IsIcmpEnabled ? EditIcmpTypesAndCodes ?? string.Empty : string.Empty;
            rule.LocalAddresses = EditLocalAddresses ?? string.Empty;
            rule.RemoteAddresses = EditRemoteAddresses ?? string.Empty;
            // Domain, Private and Public are bits 1, 2 and 4; all three are int.MaxValue.
            rule.Location = IsDomain && IsPrivate && IsPublic
                ? int.MaxValue
                : (IsDomain ? LocationCode.Domain : 0) | (IsPrivate ? LocationCode.Private : 0) | (IsPublic ? LocationCode.Public : 0);

            // Action, Enabled, Group and Description go on m_RuleData rather than on rule. All
            // writes finish before the switch, so whatever is created, modified or handed over
            // carries every edit.
            m_RuleData.Action = (RuleAction)EditAction;
            m_RuleData.Enabled = EditEnabled ? RuleEnabled.Yes : RuleEnabled.No;
            m_RuleData.Group = EditGroup ?? string.Empty;
            m_RuleData.Description = EditDescription ?? string.Empty;

            switch (m_Purpose)
            {
                case ViewPurpose.Create:
                    Manager.Instance.ProxyClientElevated.CreateRule(rule);
                    break;

                case ViewPurpose.Modify:
                    var result = Manager.Instance.ProxyClientElevated.ModifyRule(rule);

                    // On refusal the method returns before Response and Close, so the dialog stays
                    // open with the user's values.
                    if (!result.Value)
                    {
                        // The rule in the panel now holds values the service refused: reload it.
                        Manager.Instance.ViewManager.RulesPanel?.ViewModel.Refresh();
                        MessageBox.Show(this, result.Message, Title);
                        return;
                    }

                    break;

                case ViewPurpose.Merge:
                    // The panel deletes the merged rules, then creates this one.
                    Manager.Instance.ViewManager.RulesPanel.ViewModel.MergedRule = m_RuleData;
                    break;
            }

            // Create, Merge and an accepted Modify reach this line; Cancel and Escape leave the
            // false set by the constructor.
            Manager.Instance.Response = true;
            Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// ruleData must not be null, because its Rule is read at once; ruleData is then kept for
        /// ApplyClick.
        /// </summary>
        public RulePropertiesDialog(RuleData ruleData, ViewPurpose purpose)
        {
            m_RuleData = ruleData;
            m_Purpose = purpose;

            // Response tells the caller that this dialog applied its rule.
            Manager.Instance.Response = false;

            var rule = ruleData.Rule;

            m_EditName = rule.Name;
            m_EditDescription = rule.Description;
            m_EditProgram = rule.Program;
            m_EditServiceName = rule.ServiceName;
            m_EditGroup = rule.Group;
            m_EditDirection = (int)rule.Direction;
            m_EditAction = (int)rule.Action;
            m_EditEnabled = rule.Enabled == RuleEnabled.Yes;
            m_EditProtocol = rule.Protocol;
            m_EditLocalPorts = rule.LocalPorts;
            m_EditRemotePorts = rule.RemotePorts;
            m_EditLocalAddresses = rule.LocalAddresses;
            m_EditRemoteAddresses = rule.RemoteAddresses;
            m_EditIcmpTypesAndCodes = rule.IcmpTypesAndCodes;
            // int.MaxValue has every low bit set, so a rule for all profiles reads back with all
            // three boxes checked, while Domain alone sets only m_IsDomain.
            m_IsDomain = (rule.Location & LocationCode.Domain) != 0;
            m_IsPrivate = (rule.Location & LocationCode.Private) != 0;
            m_IsPublic = (rule.Location & LocationCode.Public) != 0;

            // The choices are the known protocol numbers ordered by their key. A protocol the rule
            // uses but the list lacks is appended last, so the rule's own value is still offered.
            ProtocolList = Manager.Instance.Protocols.OrderBy(x => x.Key).Select(x => x.Value).ToList();

            if (!ProtocolList.Contains(rule.Protocol))
                ProtocolList.Add(rule.Protocol);

            // Locked, or without the rights to change rules, the rule is only shown.
            CanEdit = !ruleData.IsReadOnly && Manager.Instance.IsAvailable && Manager.Instance.IsAdmin;
            // Inbound rules whose edge traversal defers to the user (3) keep their direction.
            IsDirectionEnabled = rule.EdgeTraversal != 3;
            // The panel gives the merged rule the action of the merged rules.
            IsActionEnabled = purpose != ViewPurpose.Merge;

            // Modify, and any purpose other than Create and Merge, uses the same title.
            var titleKey = purpose switch
            {
                ViewPurpose.Create => "750",
                ViewPurpose.Merge => "830",
                _ => "766"
            };

            Title = App.ApplicationName + " - " + TranslationService.GetValue(titleKey);

            // A read-only dialog says so in its title; CanEdit also holds CanApply false, so Apply
            // does nothing.
            if (!CanEdit)
                Title += " (" + TranslationService.GetValue("044") + ")";

            // Every field and flag is set before InitializeComponent, so the view starts from the
            // rule's values.
            InitializeComponent();
        }

        #endregion

        #region Public properties

        public bool CanEdit { get; }

        public bool IsDirectionEnabled { get; }

        public bool IsActionEnabled { get; }

        public List<int> ProtocolList { get; }

        /// <summary>
        /// True only while editing is allowed, at least one profile is checked and no validated
        /// property reports an error, where null and empty both count as no error. Unchecking all
        /// three profiles, for example, disables Apply, so Location is never written as 0.
        /// </summary>
        public bool CanApply => CanEdit
                                && (IsDomain || IsPrivate || IsPublic)
                                && ValidatedProperties.All(x => string.IsNullOrEmpty(this[x]));

        /// <summary>
        /// Protocol numbers 6 and 17 are TCP and UDP. For any other protocol, the port text is
        /// neither validated nor applied.
        /// </summary>
        public bool IsPortEnabled => EditProtocol == 6 || EditProtocol == 17;

        /// <summary>
        /// Protocol numbers 1 and 58 are ICMPv4 and ICMPv6. For any other protocol, the ICMP text
        /// is cleared on apply.
        /// </summary>
        public bool IsIcmpEnabled => EditProtocol == 1 || EditProtocol == 58;

        public string EditName
        {
            get => m_EditName;
            set
            {
                m_EditName = value;
                Changed(nameof(EditName));
            }
        }

        public string EditDescription
        {
            get => m_EditDescription;
            set
            {
                m_EditDescription = value;
                Changed(nameof(EditDescription));
            }
        }

        public string EditProgram
        {
            get => m_EditProgram;
            set
            {
                m_EditProgram = value;
                Changed(nameof(EditProgram));
            }
        }

        public string EditServiceName
        {
            get => m_EditServiceName;
            set
            {
                m_EditServiceName = value;
                Changed(nameof(EditServiceName));
            }
        }

        public string EditGroup
        {
            get => m_EditGroup;
            set
            {
                m_EditGroup = value;
                Changed(nameof(EditGroup));
            }
        }

        public int EditDirection
        {
            get => m_EditDirection;
            set
            {
                m_EditDirection = value;
                Changed(nameof(EditDirection));
            }
        }

        public int EditAction
        {
            get => m_EditAction;
            set
            {
                m_EditAction = value;
                Changed(nameof(EditAction));
            }
        }

        public bool EditEnabled
        {
            get => m_EditEnabled;
            set
            {
                m_EditEnabled = value;
                Changed(nameof(EditEnabled));
            }
        }

        public int EditProtocol
        {
            get => m_EditProtocol;
            set
            {
                m_EditProtocol = value;
                Changed(nameof(EditProtocol));
                // IsPortEnabled and IsIcmpEnabled are computed from the protocol and have no
                // setters, so their changes are announced here.
                OnPropertyChanged(nameof(IsPortEnabled));
                OnPropertyChanged(nameof(IsIcmpEnabled));
                // The ports are validated only while the protocol has ports.
                OnPropertyChanged(nameof(EditLocalPorts));
                OnPropertyChanged(nameof(EditRemotePorts));
            }
        }

        public string EditLocalPorts
        {
            get => m_EditLocalPorts;
            set
            {
                m_EditLocalPorts = value;
                Changed(nameof(EditLocalPorts));
            }
        }

        public string EditRemotePorts
        {
            get => m_EditRemotePorts;
            set
            {
                m_EditRemotePorts = value;
                Changed(nameof(EditRemotePorts));
            }
        }

        public string EditLocalAddresses
        {
            get => m_EditLocalAddresses;
            set
            {
                m_EditLocalAddresses = value;
                Changed(nameof(EditLocalAddresses));
            }
        }

        public string EditRemoteAddresses
        {
            get => m_EditRemoteAddresses;
            set
            {
                m_EditRemoteAddresses = value;
                Changed(nameof(EditRemoteAddresses));
            }
        }

        public string EditIcmpTypesAndCodes
        {
            get => m_EditIcmpTypesAndCodes;
            set
            {
                m_EditIcmpTypesAndCodes = value;
                Changed(nameof(EditIcmpTypesAndCodes));
            }
        }

        /// <summary>
        /// Each profile flag becomes one LocationCode bit when the rule is applied.
        /// </summary>
        public bool IsDomain
        {
            get => m_IsDomain;
            set
            {
                m_IsDomain = value;
                Changed(nameof(IsDomain));
            }
        }

        public bool IsPrivate
        {
            get => m_IsPrivate;
            set
            {
                m_IsPrivate = value;
                Changed(nameof(IsPrivate));
            }
        }

        public bool IsPublic
        {
            get => m_IsPublic;
            set
            {
                m_IsPublic = value;
                Changed(nameof(IsPublic));
            }
        }

        #endregion

        #region Overrides

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape closes like Cancel, leaving Response false, and still passes the key to the
            // base handler.
            if (e.Key == Key.Escape)
                Close();

            base.OnKeyDown(e);
        }

        #endregion

        #region IDataErrorInfo

        /// <summary>
        /// There is no object-level error; all checks run per property through the indexer.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Empty ports and addresses mean any and are accepted; ports are checked only while the
        /// protocol has ports.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case nameof(EditName):
                        // A name of only spaces counts as empty and is rejected.
                        return string.IsNullOrWhiteSpace(EditName) ? TranslationService.GetValue("920") : null;

                    case nameof(EditLocalPorts):
                        // With protocol 1, for example, bad port text is not an error, since
                        // ApplyClick discards it anyway.
                        return IsPortEnabled && !string.IsNullOrEmpty(EditLocalPorts) ? RuleValidation.ValidatePorts(EditLocalPorts) : null;

                    case nameof(EditRemotePorts):
                        return IsPortEnabled && !string.IsNullOrEmpty(EditRemotePorts) ? RuleValidation.ValidatePorts(EditRemotePorts) : null;

                    case nameof(EditLocalAddresses):
                        // The second argument is true for local addresses and false for remote
                        // ones; RuleValidation decides what that changes.
                        return string.IsNullOrEmpty(EditLocalAddresses) ? null : RuleValidation.ValidateIpAddresses(EditLocalAddresses, true);

                    case nameof(EditRemoteAddresses):
                        return string.IsNullOrEmpty(EditRemoteAddresses) ? null : RuleValidation.ValidateIpAddresses(EditRemoteAddresses, false);

                    // EditIcmpTypesAndCodes and the other unlisted fields are never reported as
                    // errors here.
                    default:
                        return null;
                }
            }
        }

        #endregion
    }
}
