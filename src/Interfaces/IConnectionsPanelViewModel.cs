using System.Collections.Generic;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Interfaces
{
    /// <summary>
    /// The view model of the Connections Log, as its window and the Notifications tab use it.
    /// </summary>
    public interface IConnectionsPanelViewModel
    {
        List<RuleData> SelectedItems { get; set; }

        bool CanCustomize { get; }

        /// <summary>
        /// Event id of the listed entries: 5157 blocked, 5156 allowed.
        /// </summary>
        int LogConnections { get; set; }

        /// <summary>
        /// 0 both directions, 1 outbound, 2 inbound.
        /// </summary>
        int LogDirection { get; set; }

        int LogEntries { get; set; }

        /// <summary>
        /// 0 all entries, 1 without loopback and multicast.
        /// </summary>
        int LogKind { get; set; }

        bool AutoLoad { get; }

        bool BlockedConnections { get; set; }

        bool IsAvailable { get; set; }

        bool IsAdmin { get; set; }

        DeferredAction DeferredAction { get; }

        void ExecuteCustomizeRuleCommand();

        void ExecuteGroupByCommand(string id);

        void Refresh();
    }
}
