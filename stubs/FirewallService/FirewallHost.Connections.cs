// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: deciding a connection from the rules and the
// profile, the connection log and the notifications.
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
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
        /// blocked outbound one that the user has not decided yet. Line: <c>&lt;out|in&gt; &lt;program
        /// path&gt; &lt;local address&gt; &lt;local port&gt; &lt;remote address&gt; &lt;remote port&gt; &lt;pid&gt;
        /// [tcp|udp|protocol number]</c> (protocol defaults to TCP); a path in double quotes may hold
        /// spaces. Returns the log entry (Action is the decision); <paramref name="notified"/> tells
        /// whether the clients were notified.
        /// </summary>
        /// <exception cref="FormatException">The line is not in that form.</exception>
        public Rule Connect(string line, out bool notified)
        {
            var parts = Regex.Matches(line ?? string.Empty, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
            if (parts.Length < 7 || parts.Length > 8)
            {
                throw new FormatException("Expected: <out|in> <program path> <local address> <local port> <remote address> <remote port> <pid> [protocol]");
            }

            var direction = parts[0].ToLowerInvariant() == "out" ? RuleDirection.Out
                : parts[0].ToLowerInvariant() == "in" ? RuleDirection.In
                : throw new FormatException($"Direction must be 'out' or 'in', not '{parts[0]}'.");
            var localPort = ParsePort(parts[3], "local");
            var remotePort = ParsePort(parts[5], "remote");
            if (!int.TryParse(parts[6], out var pid) || pid < 0)
            {
                throw new FormatException($"Bad process id '{parts[6]}'.");
            }
            var protocol = parts.Length == 8 ? ParseProtocol(parts[7]) : 6;

            var program = parts[1];
            var entry = new Rule
            {
                Name = FileName(program),
                Program = program,
                Direction = direction,
                Protocol = protocol,
                LocalAddresses = parts[2],
                LocalPorts = localPort.ToString(CultureInfo.InvariantCulture),
                RemoteAddresses = parts[4],
                RemotePorts = remotePort.ToString(CultureInfo.InvariantCulture),
                ProcessId = pid,
                Enabled = RuleEnabled.Yes,
                TimeGenerated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            };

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

                notified = blocked && ShouldNotify(State, entry);
            }

            if (notified)
            {
                Notify(entry.Clone());
            }
            return entry;
        }

        /// <summary>
        /// A blocked connection is notified when it is outbound, blocked connections are logged
        /// (turning that logging off turns the notifications off), notifications are on, the profile
        /// is not High Filtering, no exception (a full path or a folder) holds the program and no
        /// rule of the program decides it yet. The search takes the program's enabled block rules,
        /// and as the behaviour flags say its enabled allow rules (Allow), its disabled rules
        /// (Disabled) and the enabled block rules for all programs that match the connection (Block).
        /// </summary>
        private static bool ShouldNotify(ServiceState state, Rule connection)
        {
            var behavior = state.NotificationBehavior;
            var program = connection.Program;
            return connection.Direction == RuleDirection.Out
                && (state.AuditMode == AuditMode.Blocked || state.AuditMode == AuditMode.Everything)
                && state.NotificationMode != Notification.ModeDisabled
                && state.Profile != Profile.High
                && !state.NotificationExceptions.Any(e => SamePath(e, program) || InFolder(e, program))
                && !state.Rules.Any(r => (!IsAny(r.Program) && SamePath(r.Program, program)
                        && (r.Direction == RuleDirection.Out || r.Direction == RuleDirection.BothWays)
                        && (r.Enabled == RuleEnabled.No ? behavior.HasFlag(NotificationBehavior.Disabled)
                            : r.Action == RuleAction.Block || behavior.HasFlag(NotificationBehavior.Allow)))
                    || (behavior.HasFlag(NotificationBehavior.Block) && IsAny(r.Program) && r.Action == RuleAction.Block && Matches(r, connection)));
        }

        private static int ParsePort(string text, string side)
        {
            return int.TryParse(text, out var port) && port >= 0 && port <= 65535 ? port : throw new FormatException($"Bad {side} port '{text}'.");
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
                && ListMatches(rule.RemoteAddresses, item => AddressMatches(item, connection.RemoteAddresses))
                && ListMatches(rule.LocalPorts, item => PortMatches(item, int.Parse(connection.LocalPorts, CultureInfo.InvariantCulture)))
                && ListMatches(rule.LocalAddresses, item => AddressMatches(item, connection.LocalAddresses));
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

        /// <summary>The file name of a Windows or Unix path.</summary>
        internal static string FileName(string path) => path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);

        /// <summary>The folder, or a folder inside it, holds the program.</summary>
        private static bool InFolder(string folder, string program)
        {
            var prefix = Environment.ExpandEnvironmentVariables(folder.Trim()).TrimEnd('\\', '/');
            var path = Environment.ExpandEnvironmentVariables(program.Trim());
            return prefix.Length > 0 && path.Length > prefix.Length && (path[prefix.Length] == '\\' || path[prefix.Length] == '/')
                && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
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
