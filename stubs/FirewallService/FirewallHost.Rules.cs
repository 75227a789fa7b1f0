// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: the rules, the policy files and the rule sets
// built in code (default and recommended).
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowsFirewallControl;

namespace FirewallService
{
    public sealed partial class FirewallHost
    {
        public const string RecommendedGroup = "Recommended";

        /// <summary>Stores a new rule; one sent without a name is named after its program's file.</summary>
        internal RuleResultMessage CreateRule(Rule request)
        {
            var rule = NewCopy(request);
            if (rule.Name.Length == 0)
            {
                rule.Name = FileName(rule.Program);
            }
            lock (Sync)
            {
                State.Rules.Add(rule);
            }
            RulesChanged();
            return new RuleResultMessage { Value = true, Message = rule.Id };
        }

        internal RuleResultMessage ModifyRule(Rule request) => ChangeRule(request.Id, rules =>
        {
            var index = rules.FindIndex(r => r.Id == request.Id);
            var rule = request.Clone();
            rule.IsDuplicate = false;
            rules[index] = rule;
        });

        internal RuleResultMessage ToggleRule(Rule request) => ChangeRule(request.Id, rules =>
        {
            var rule = rules.First(r => r.Id == request.Id);
            rule.Enabled = request.Enabled;
            rule.Action = request.Action;
        });

        private RuleResultMessage ChangeRule(string id, Action<List<Rule>> change)
        {
            lock (Sync)
            {
                var rule = State.Rules.FirstOrDefault(r => r.Id == id);
                if (rule == null)
                {
                    return new RuleResultMessage { Value = false, Message = $"Rule '{id}' was not found." };
                }
                if (rule.IsReadOnly)
                {
                    return new RuleResultMessage { Value = false, Message = $"Rule '{rule.Name}' is read-only." };
                }
                change(State.Rules);
            }
            RulesChanged();
            return new RuleResultMessage { Value = true, Message = id };
        }

        /// <summary>Removes the listed rules; false when any of them was missing or read-only.</summary>
        internal bool DeleteRules(IEnumerable<Rule> request)
        {
            var all = true;
            lock (Sync)
            {
                foreach (var id in request.Select(r => r.Id))
                {
                    var removed = State.Rules.RemoveAll(r => r.Id == id && !r.IsReadOnly);
                    all &= removed > 0;
                }
            }
            RulesChanged();
            return all;
        }

        internal List<Rule> GetRules() => Read(s => s.Rules.Select(r => r.Clone()).ToList());

        /// <summary>The policy file holds the message itself: the partial flag and the rules.</summary>
        internal bool ExportPolicy(FileDataMessage request)
        {
            var message = new FileDataMessage { Partial = request.Partial };
            message.Rules.Add(request.Partial ? request.Rules.ToList() : GetRules());
            return WriteJson(request.FilePath, message);
        }

        /// <summary>Writes a message to a file as protobuf JSON; false when the file can't be written.</summary>
        internal static bool WriteJson(string path, IMessage message)
        {
            try
            {
                File.WriteAllText(path, JsonFormatter.Default.Format(message));
                return true;
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                return false;
            }
        }

        /// <summary>IO, access and path errors; the protobuf parse errors are IOExceptions too.</summary>
        private static bool IsFileError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException;
        }

        /// <summary>A complete policy replaces the rules; a partial one is added on top of them.</summary>
        internal ImportMessage ImportPolicy(FileDataMessage request)
        {
            FileDataMessage message;
            try
            {
                message = JsonParser.Default.Parse<FileDataMessage>(File.ReadAllText(request.FilePath));
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                return new ImportMessage { Value = false, Count = 0 };
            }

            var rules = message.Rules.Select(NewCopy).ToList();
            lock (Sync)
            {
                if (!message.Partial)
                {
                    State.Rules.Clear();
                }
                State.Rules.AddRange(rules);
            }
            RulesChanged();
            return new ImportMessage { Value = true, Count = rules.Count, Partial = message.Partial };
        }

        internal bool RestorePolicy()
        {
            lock (Sync)
            {
                State.Rules = DefaultRules();
            }
            RulesChanged();
            return true;
        }

        /// <summary>Replaces the "Recommended" group with one outbound allow rule per program in the
        /// folder of the given program (the client sends its own path).</summary>
        internal bool CreateRecommendedRules(string programPath)
        {
            string[] programs;
            try
            {
                programs = Directory.GetFiles(Path.GetDirectoryName(programPath), "*.exe", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                return false;
            }

            var rules = programs.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(p => NewRule(
                Path.GetFileNameWithoutExtension(p) + " (recommended)", RecommendedGroup, p, RuleDirection.Out, 256, "", "",
                "Lets this program reach the network.")).ToList();
            lock (Sync)
            {
                State.Rules.RemoveAll(r => r.Group == RecommendedGroup && !r.IsReadOnly);
                State.Rules.AddRange(rules);
            }
            RulesChanged();
            return true;
        }

        /// <summary>A stored copy of a rule sent by a client: a new id, not marked as a duplicate.</summary>
        private static Rule NewCopy(Rule request)
        {
            var rule = request.Clone();
            rule.Id = Guid.NewGuid().ToString();
            rule.IsDuplicate = false;
            return rule;
        }

        /// <summary>A plain system-like policy: core networking the machine needs.</summary>
        internal static List<Rule> DefaultRules()
        {
            const string group = "Core Networking";
            const string svchost = @"%SystemRoot%\system32\svchost.exe";
            return new List<Rule>
            {
                NewRule("Core Networking - DNS (UDP-Out)", group, svchost, RuleDirection.Out, 17, "", "53",
                    "Outbound rule to allow DNS requests."),
                NewRule("Core Networking - DNS (TCP-Out)", group, svchost, RuleDirection.Out, 6, "", "53",
                    "Outbound rule to allow DNS requests over TCP."),
                NewRule("Core Networking - DHCP (DHCP-In)", group, svchost, RuleDirection.In, 17, "68", "67",
                    "Allows DHCP messages for stateful auto-configuration."),
                NewRule("Core Networking - DHCP (DHCP-Out)", group, svchost, RuleDirection.Out, 17, "68", "67",
                    "Allows DHCP messages for stateful auto-configuration."),
                NewRule("Core Networking - Internet Group Management Protocol (IGMP-Out)", group, "System", RuleDirection.Out, 2, "", "",
                    "IGMP messages are sent and received by nodes to create, join and depart multicast groups."),
            };
        }

        private static Rule NewRule(string name, string group, string program, RuleDirection direction, int protocol,
            string localPorts, string remotePorts, string description)
        {
            return new Rule
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                Description = description,
                Group = group,
                Program = program,
                Direction = direction,
                Action = RuleAction.Allow,
                Enabled = RuleEnabled.Yes,
                Protocol = protocol,
                LocalPorts = localPorts,
                RemotePorts = remotePorts,
                InterfaceTypes = "All",
                Location = int.MaxValue, // every network location
                Source = "Firewall service",
            };
        }
    }
}
