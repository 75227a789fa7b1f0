/*
 * Holds one firewall rule for display in a notification view and as WPF-bindable, validated edit
 * fields for changing it. The constructor starts a background worker that looks up the rule's
 * parent process and checks whether its program is signed. The worker's completion handler stores
 * both results and raises change notifications so the view updates. Turning IsEditing on copies
 * the rule's ports and remote addresses into edit buffers. The IDataErrorInfo indexer then
 * validates those buffers, but only while editing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;
using WindowsFirewallControl.Validations;

namespace WindowsFirewallControl.Data
{
    public class NotificationData : BaseViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Selected protocol index; ProtocolIndex translates it into EditProtocol through the
        /// Manager's protocol map.
        /// </summary>
        private int m_ProtocolIndex;
        private byte m_DirectionIndex;
        private Rule m_Rule;
        private BitmapSource m_ProgramIcon;
        /// <summary>
        /// Shown until the background check completes; it stays like this if the worker fails.
        /// </summary>
        private string m_Signed = "...";
        private bool m_IsEditing;
        private string m_ParentProcess;
        private int m_Count = 1;
        private string m_EditName;
        private string m_EditLocalPorts;
        private string m_EditRemotePorts;
        private string m_EditRemoteAddresses;
        private int m_EditProtocol;
        private bool m_IsDomain;
        private bool m_IsPrivate;
        private bool m_IsPublic;

        /// <summary>
        /// The worker runs while the constructor continues, so Signed and ParentProcess start at
        /// their defaults and get filled in later by WorkerCompleted.
        /// </summary>
        public NotificationData(Rule rule)
        {
            Rule = rule;

            // Start background process
            using (var worker = new BackgroundWorker())
            {
                // Rule is assigned before the worker starts because WorkerDoWork reads m_Rule.
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += WorkerDoWork;
                worker.RunWorkerCompleted += WorkerCompleted;
                worker.RunWorkerAsync();
            }

            IsAvailable = Manager.Instance.IsAvailable;
            IsAdmin = Manager.Instance.IsAdmin;
        }

        public Rule Rule
        {
            get => m_Rule;
            set
            {
                if (m_Rule == value)
                {
                    return;
                }

                m_Rule = value;
                OnPropertyChanged("Rule");
            }
        }

        /// <summary>
        /// Any "x86" in the path, such as a Program Files (x86) folder, adds a suffix: "C:\Program
        /// Files (x86)\App\app.exe" gives "app.exe (x86)". The match is case-sensitive.
        /// </summary>
        public string ProgramFileName
        {
            get
            {
                if (!m_Rule.Program.Contains("x86"))
                {
                    return Path.GetFileName(m_Rule.Program);
                }

                return $"{Path.GetFileName(m_Rule.Program)} (x86)";
            }
        }

        /// <summary>
        /// The icon is extracted on first read and cached. A null result is not cached, so
        /// extraction is tried again on the next read.
        /// </summary>
        public BitmapSource ProgramIcon
        {
            get
            {
                if (m_ProgramIcon != null)
                {
                    return m_ProgramIcon;
                }

                return m_ProgramIcon = Extract.Icon(m_Rule.Program);
            }
        }

        public string Source => m_Rule.LocalAddresses + " : " + m_Rule.LocalPorts;
        public string Remote => m_Rule.RemoteAddresses + " : " + m_Rule.RemotePorts;
        public string Signed => m_Signed;
        public string ParentProcess => m_ParentProcess;

        public bool IsEditing
        {
            get => m_IsEditing;
            set
            {
                if (m_IsEditing == value)
                {
                    return;
                }

                m_IsEditing = value;

                // The buffers are written to the fields directly, bypassing the setters. Rule
                // values therefore keep their spaces and raise no single notifications; Refresh
                // below notifies them together. Leaving edit mode keeps whatever was typed.
                if (m_IsEditing)
                {
                    m_EditLocalPorts = Rule.LocalPorts;
                    m_EditRemotePorts = Rule.RemotePorts;
                    m_EditRemoteAddresses = Rule.RemoteAddresses;
                }

                OnPropertyChanged("IsEditing");
                Refresh();
            }
        }

        public string EditName
        {
            // Built lazily from the rule on first read: Name "Block" with program "C:\x\app.exe"
            // gives "Block (app.exe)". Setting it to null brings this default back on the next
            // read.
            get => m_EditName ?? (m_EditName = m_Rule.Name + " (" + Path.GetFileName(m_Rule.Program) + ")");
            set
            {
                if (m_EditName == value)
                {
                    return;
                }

                m_EditName = value;
                OnPropertyChanged("EditName");
            }
        }

        public string EditLocalPorts
        {
            get => m_EditLocalPorts;
            set
            {
                if (m_EditLocalPorts == value)
                {
                    return;
                }

                // The comparison uses the raw input but the stored value has spaces removed, so
                // "80, 443" is stored as "80,443". Null stays null.
                m_EditLocalPorts = value?.Replace(" ", "");
                OnPropertyChanged("EditLocalPorts");
            }
        }

        public string EditRemotePorts
        {
            get => m_EditRemotePorts;
            set
            {
                if (m_EditRemotePorts == value)
                {
                    return;
                }

                m_EditRemotePorts = value?.Replace(" ", "");
                OnPropertyChanged("EditRemotePorts");
            }
        }

        public string EditRemoteAddresses
        {
            get => m_EditRemoteAddresses;
            set
            {
                if (m_EditRemoteAddresses == value)
                {
                    return;
                }

                m_EditRemoteAddresses = value?.Replace(" ", "");
                OnPropertyChanged("EditRemoteAddresses");
            }
        }

        public int EditProtocol
        {
            get => m_EditProtocol;
            set
            {
                if (m_EditProtocol == value)
                {
                    return;
                }

                m_EditProtocol = value;
                OnPropertyChanged("EditProtocol");
            }
        }

        public RuleDirection EditDirection { get; set; }

        public int ProtocolIndex
        {
            get => m_ProtocolIndex;
            set
            {
                // There is no equality check, so every assignment notifies. The index must be a
                // key of Manager.Instance.Protocols, or the dictionary lookup throws.
                m_ProtocolIndex = value;
                EditProtocol = Manager.Instance.Protocols[m_ProtocolIndex];
                OnPropertyChanged("ProtocolIndex");
                OnPropertyChanged("IsPortEnabled");
            }
        }

        /// <summary>
        /// Maps 0, 1 and 2 to Out, In and BothWays. Any other value updates the index but leaves
        /// EditDirection as it was. EditDirection itself raises no notification.
        /// </summary>
        public byte DirectionIndex
        {
            get => m_DirectionIndex;
            set
            {
                m_DirectionIndex = value;

                switch (m_DirectionIndex)
                {
                    case 0:
                        EditDirection = RuleDirection.Out;
                        break;
                    case 1:
                        EditDirection = RuleDirection.In;
                        break;
                    case 2:
                        EditDirection = RuleDirection.BothWays;
                        break;
                }

                OnPropertyChanged("DirectionIndex");
            }
        }

        /// <summary>
        /// Port fields apply only when the selected protocol index is 1 or 2. Validation skips port
        /// checks otherwise.
        /// </summary>
        public bool IsPortEnabled => m_ProtocolIndex == 1 || m_ProtocolIndex == 2;

        /// <summary>
        /// Each profile setter ignores the change when its own flag is the only one set. Once any
        /// profile is chosen, at least one stays selected. For example, with only IsDomain true,
        /// setting IsDomain to false does nothing. While all three are false, every setter works.
        /// </summary>
        public bool IsDomain
        {
            get => m_IsDomain;
            set
            {
                if (m_IsDomain && !m_IsPrivate && !m_IsPublic)
                {
                    return;
                }

                m_IsDomain = value;
                OnPropertyChanged("IsDomain");
            }
        }

        public bool IsPrivate
        {
            get => m_IsPrivate;
            set
            {
                if (!m_IsDomain && m_IsPrivate && !m_IsPublic)
                {
                    return;
                }

                m_IsPrivate = value;
                OnPropertyChanged("IsPrivate");
            }
        }

        public bool IsPublic
        {
            get => m_IsPublic;
            set
            {
                if (!m_IsDomain && !m_IsPrivate && m_IsPublic)
                {
                    return;
                }

                m_IsPublic = value;
                OnPropertyChanged("IsPublic");
            }
        }

        public Dictionary<int, int> Protocols => Manager.Instance.Protocols;

        /// <summary>
        /// Always notifies, even when the value is unchanged.
        /// </summary>
        public int Count
        {
            get => m_Count;
            set
            {
                m_Count = value;
                OnPropertyChanged("Count");
            }
        }

        /// <summary>
        /// Runs on a background thread. If the rule has no ProcessId, .Value throws; the worker
        /// then reports the exception through e.Error instead of a result.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Get parent process
            var parentProcess = ProcessService.GetParentProcess(m_Rule.ProcessId.Value);

            var parentName = string.Empty;

            if (parentProcess != null)
            {
                // Formatted as "id - name", for example "1234 - explorer". The Process object is
                // disposed once its values are read. If no parent is found, the name stays empty.
                parentName = string.Format("{0} - {1}", parentProcess.Id, parentProcess.ProcessName);
                parentProcess.Dispose();
            }

            AuthenticodeTools.CheckIfSigned(m_Rule.Program, out var isSigned);

            // Result order matters: WorkerCompleted reads index 0 as the signature flag and index
            // 1 as the parent text.
            e.Result = new Collection<object>
            {
                isSigned,
                parentName
            };
        }

        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed worker leaves Signed at "..." and no parent; its Result would throw.
            if (e.Error == null && e.Result is Collection<object> result)
            {
                // The flag becomes the text of the boolean, "True" or "False".
                m_Signed = result[0]?.ToString();
                // Wrapped in parentheses, for example "(1234 - explorer)". It becomes "()" when no
                // parent was found.
                m_ParentProcess = $"({result[1]})";
            }

            // Raised even after a failure so bound views reread both values.
            OnPropertyChanged("Signed");
            OnPropertyChanged("ParentProcess");
        }

        /// <summary>
        /// Re-announces the computed and edit properties so bindings re-evaluate them and, through
        /// IDataErrorInfo, revalidate them.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged("IsPortEnabled");
            OnPropertyChanged("EditName");
            OnPropertyChanged("EditLocalPorts");
            OnPropertyChanged("EditRemotePorts");
            OnPropertyChanged("EditRemoteAddresses");
            OnPropertyChanged("Source");
            OnPropertyChanged("Remote");
        }

        /// <summary>
        /// Object-level errors are never reported; only per-property errors come from the indexer.
        /// </summary>
        public string Error => null;

        public string this[string propertyName]
        {
            get
            {
                string errors = null;

                // Outside edit mode every property reports no error.
                if (IsEditing)
                {
                    if (propertyName == "EditName" && string.IsNullOrWhiteSpace(EditName))
                    {
                        errors = TranslationService.GetValue("920");
                    }

                    if (propertyName == "EditLocalPorts")
                    {
                        // An empty port list counts as valid, as does any port list while ports
                        // are disabled for the selected protocol.
                        if (string.IsNullOrEmpty(EditLocalPorts) || !IsPortEnabled)
                        {
                            return errors;
                        }

                        errors = RuleValidation.ValidatePorts(EditLocalPorts);
                    }

                    if (propertyName == "EditRemotePorts")
                    {
                        if (string.IsNullOrEmpty(EditRemotePorts) || !IsPortEnabled)
                        {
                            return errors;
                        }

                        errors = RuleValidation.ValidatePorts(EditRemotePorts);
                    }

                    if (propertyName == "EditRemoteAddresses")
                    {
                        // An empty remote address list is accepted without validation.
                        if (string.IsNullOrEmpty(EditRemoteAddresses))
                        {
                            return errors;
                        }

                        errors = RuleValidation.ValidateIpAddresses(EditRemoteAddresses, false);
                    }
                }

                return errors;
            }
        }
    }
}
