using System;
using System.IO;
using WindowsFirewallControl.Common;

namespace WindowsFirewallControl.Data
{
    /// <summary>
    /// A firewall rule as the rules panel and the connections log show it. Every property reads the
    /// wrapped Rule, and the settable ones write through to it.
    /// </summary>
    public class RuleData : BasePropertyChanged
    {
        private readonly Rule m_Rule;

        public RuleData(Rule rule)
        {
            m_Rule = rule;
        }

        public Rule Rule => m_Rule;

        public string Name => m_Rule.Name;

        public string Description
        {
            get => m_Rule.Description;
            set
            {
                m_Rule.Description = value ?? string.Empty;
                OnPropertyChanged(nameof(Description));
            }
        }

        public string Program => m_Rule.Program;

        public string Group
        {
            get => m_Rule.Group;
            set
            {
                m_Rule.Group = value ?? string.Empty;
                OnPropertyChanged(nameof(Group));
            }
        }

        public RuleDirection Direction => m_Rule.Direction;

        public RuleAction Action
        {
            get => m_Rule.Action;
            set
            {
                m_Rule.Action = value;
                OnPropertyChanged(nameof(Action));
            }
        }

        public RuleEnabled Enabled
        {
            get => m_Rule.Enabled;
            set
            {
                m_Rule.Enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }

        public int Protocol => m_Rule.Protocol;

        public string LocalPorts => m_Rule.LocalPorts;

        public string RemotePorts => m_Rule.RemotePorts;

        public string LocalAddresses => m_Rule.LocalAddresses;

        public string RemoteAddresses => m_Rule.RemoteAddresses;

        public string IcmpTypesAndCodes => m_Rule.IcmpTypesAndCodes;

        public int Location => m_Rule.Location;

        public int EdgeTraversal => m_Rule.EdgeTraversal;

        public string ServiceName => m_Rule.ServiceName;

        public string ApplicationPackageDisplayName => m_Rule.ApplicationPackageDisplayName;

        public bool IsReadOnly => m_Rule.IsReadOnly;

        public int ProcessId => m_Rule.ProcessId ?? 0;

        public string TimeGenerated => m_Rule.TimeGenerated;

        /// <summary>
        /// A rule for a program file that is not on disk (environment variables expanded). The
        /// kernel keyword "System" is no file and never makes a rule invalid.
        /// </summary>
        public bool IsInvalid
        {
            get
            {
                if (string.IsNullOrEmpty(m_Rule.Program)
                    || string.Equals(m_Rule.Program, "System", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return !File.Exists(Environment.ExpandEnvironmentVariables(m_Rule.Program));
            }
        }

        /// <summary>
        /// Rules with the same key match the same traffic the same way, whatever their name, group
        /// or state.
        /// </summary>
        public string Duplicate =>
            string.Join("|",
                (m_Rule.Program ?? string.Empty).ToUpperInvariant(),
                m_Rule.Direction,
                m_Rule.Action,
                m_Rule.Protocol,
                m_Rule.LocalPorts,
                m_Rule.RemotePorts,
                m_Rule.LocalAddresses,
                m_Rule.RemoteAddresses,
                m_Rule.IcmpTypesAndCodes,
                m_Rule.Location,
                (m_Rule.ServiceName ?? string.Empty).ToUpperInvariant(),
                m_Rule.ApplicationPackageDisplayName);
    }
}
