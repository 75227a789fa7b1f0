// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: deciding a connection from the rules and the
// profile, the connection log and the notifications.
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WindowsFirewallControl;

namespace FirewallService
{
    public sealed partial class FirewallHost
    {
        public const int EventAllowed = 5156;
        public const int EventBlocked = 5157;
        private const int MaxLogEntries = 10000;

        /// <summary>
        /// Decides one connection, logs it as the audit mode asks and notifies the clients of a
        /// blocked outbound one. Line: <c>&lt;out|in&gt; &lt;program path&gt; &lt;remote address&gt;
        /// &lt;remote port&gt; &lt;pid&gt; [tcp|udp|protocol number]</c> (protocol defaults to TCP).
        /// Returns the log entry (Action is the decision).
        /// </summary>
        /// <exception cref="FormatException">The line is not in that form.</exception>
        public Rule Connect(string line)
        {
            var parts = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5 || parts.Length > 6)
            {
                throw new FormatException("Expected: <out|in> <program path> <remote address> <remote port> <pid> [protocol]");
            }

            var direction = parts[0].ToLowerInvariant() == "out" ? RuleDirection.Out
                : parts[0].ToLowerInvariant() == "in" ? RuleDirection.In
                : throw new FormatException($"Direction must be 'out' or 'in', not '{parts[0]}'.");
            if (!int.TryParse(parts[3], out var port) || port < 0 || port > 65535)
            {
                throw new FormatException($"Bad remote port '{parts[3]}'.");
            }
            if (!int.TryParse(parts[4], out var pid) || pid < 0)
            {
                throw new FormatException($"Bad process id '{parts[4]}'.");
            }
            var protocol = parts.Length == 6 ? ParseProtocol(parts[5]) : 6;

            var program = parts[1];
            var entry = new Rule
            {
                Name = program.Substring(program.LastIndexOfAny(new[] { '\\', '/' }) + 1),
                Program = program,
                Direction = direction,
                Protocol = protocol,
                RemoteAddresses = parts[2],
                RemotePorts = port.ToString(CultureInfo.InvariantCulture),
                ProcessId = pid,
                Enabled = RuleEnabled.Yes,
                TimeGenerated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            };

            bool notify;
            lock (Sync)
            {
                entry.Action = Decide(State, entry);
                var blocked = entry.Action == RuleAction.Block;
                var audit = State.AuditMode;
                if (audit == AuditMode.Everything || (blocked ? audit == AuditMode.Blocked : audit == AuditMode.Allowed))
                {
                    State.Log.Add(new LogEntry { EventId = blocked ? EventBlocked : EventAllowed, Rule = entry.Clone() });
                    if (State.Log.Count > MaxLogEntries)
                    {
                        State.Log.RemoveRange(0, State.Log.Count - MaxLogEntries);
                    }
                }

                notify = blocked && direction == RuleDirection.Out
                    && State.NotificationMode != Notification.ModeDisabled
                    && !State.NotificationExceptions.Any(e => SamePath(e, program));
            }

            if (notify)
            {
                Notify(entry.Clone());
            }
            return entry;
        }

        private static int ParseProtocol(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "tcp": return 6;
                case "udp": return 17;
                default: return int.TryParse(text, out var n) && n >= 0 && n <= 255 ? n : throw new FormatException($"Bad protocol '{text}'.");
            }
        }

        /// <summary>
        /// The firewall's decision: firewall off allows all, High Filtering blocks all; else a
        /// matching enabled rule decides (Block wins over Allow); else the profile: Low allows
        /// outbound, everything else blocks.
        /// </summary>
        private static RuleAction Decide(ServiceState state, Rule connection)
        {
            if (state.Profile == Profile.Disabled)
            {
                return RuleAction.Allow;
            }

            if (state.Profile == Profile.High)
            {
                return RuleAction.Block;
            }

            var matches = state.Rules.Where(r => Matches(r, connection)).ToList();
            if (matches.Count > 0)
            {
                return matches.Any(r => r.Action == RuleAction.Block) ? RuleAction.Block : RuleAction.Allow;
            }

            return state.Profile == Profile.Low && connection.Direction == RuleDirection.Out ? RuleAction.Allow : RuleAction.Block;
        }

        private static bool Matches(Rule rule, Rule connection)
        {
            return rule.Enabled == RuleEnabled.Yes
                && (rule.Direction == connection.Direction || rule.Direction == RuleDirection.BothWays)
                && (IsAny(rule.Program) || SamePath(rule.Program, connection.Program))
                && (rule.Protocol == 0 || rule.Protocol == 256 || rule.Protocol == connection.Protocol)
                && ListMatches(rule.RemotePorts, item => PortMatches(item, int.Parse(connection.RemotePorts, CultureInfo.InvariantCulture)))
                && ListMatches(rule.RemoteAddresses, item => AddressMatches(item, connection.RemoteAddresses));
        }

        private static bool IsAny(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Trim() == "*" || value.Trim().Equals("Any", StringComparison.OrdinalIgnoreCase);
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(Environment.ExpandEnvironmentVariables(a.Trim()), Environment.ExpandEnvironmentVariables(b.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A comma list: empty, "*" or "Any" match everything; else one item must match.</summary>
        private static bool ListMatches(string list, Func<string, bool> itemMatches)
        {
            return IsAny(list) || list.Split(',').Select(i => i.Trim()).Any(i => i.Length > 0 && (IsAny(i) || itemMatches(i)));
        }

        /// <summary>"443" or a range "8000-8080".</summary>
        private static bool PortMatches(string item, int port)
        {
            var range = item.Split('-');
            return range.Length <= 2
                && int.TryParse(range[0], out var low) && int.TryParse(range[range.Length - 1], out var high)
                && port >= low && port <= high;
        }

        /// <summary>The same address (as IP addresses when both parse, else as text).</summary>
        private static bool AddressMatches(string item, string address)
        {
            return IPAddress.TryParse(item, out var a) && IPAddress.TryParse(address, out var b)
                ? a.Equals(b)
                : item.Equals(address, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Log entries with the event id, filtered by direction (0 all, 1 out, 2 in), newest first.</summary>
        internal List<Rule> GetLogConnections(LogEntriesMessage request)
        {
            var token = BeginTask();
            var entries = Read(s => s.Log.Where(e => e.EventId == request.EventId).Select(e => e.Rule).ToList());
            var result = new List<Rule>();
            for (var i = entries.Count - 1; i >= 0 && !token.IsCancellationRequested; i--)
            {
                var rule = entries[i];
                if ((request.Direction == 1 && rule.Direction != RuleDirection.Out)
                    || (request.Direction == 2 && rule.Direction != RuleDirection.In)
                    || (request.SkipMulticast && IsLoopbackOrMulticast(rule.RemoteAddresses)))
                {
                    continue;
                }

                result.Add(rule.Clone());
                if (request.LogEntries > 0 && result.Count >= request.LogEntries)
                {
                    break;
                }
            }
            return result;
        }

        internal Task<BoolValue> ClearLog() => Set(s => s.Log.Clear());

        private static bool IsLoopbackOrMulticast(string address)
        {
            if (!IPAddress.TryParse(address, out var ip))
            {
                return false;
            }

            var bytes = ip.GetAddressBytes();
            return IPAddress.IsLoopback(ip)
                || (bytes.Length == 4 && (bytes[0] & 0xF0) == 224)
                || ip.Equals(IPAddress.Broadcast)
                || (bytes.Length == 16 && bytes[0] == 0xFF);
        }
    }
}
