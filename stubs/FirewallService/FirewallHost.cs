// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: the host that owns the state, the two pipe
// servers and the callbacks to the subscribed clients.
using Google.Protobuf.WellKnownTypes;
using GrpcDotNetNamedPipes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WindowsFirewallControl;

namespace FirewallService
{
    /// <summary>Everything the service knows; only touched under <see cref="FirewallHost.Sync"/>.</summary>
    internal sealed class ServiceState
    {
        public Profile Profile = Profile.Medium;
        public bool RestoreProfileEnabled;
        public Profile RestoreProfile = Profile.Medium;
        public int RestoreProfileTimeout = 10;
        public string LockHash; // null: not locked
        public bool SecureAccess, SecureBoot, SecureRules, SecureProfile;
        public SecureRulesMode SecureRulesMode = SecureRulesMode.Delete;
        public List<string> SecureGroups = new List<string>(FirewallHost.FixedSecureGroups);
        public Notification NotificationMode = Notification.ModeDisplay;
        public List<string> NotificationExceptions = new List<string>();
        public NotificationBehavior NotificationBehavior = NotificationBehavior.None;
        public bool ShellIntegration;
        public string ShellIntegrationPath = string.Empty;
        public bool StartWithWindows = true;
        public bool AutoUpdate = true;
        public bool IncludeBeta;
        public AuditMode AuditMode = AuditMode.Blocked;
        public string StoreNotifications = string.Empty;
        public List<SettingsData> UserSettings = new List<SettingsData>();
        public int FirewallLocation = 2; // network location code (Private); nothing in the contract sets it
        public List<Package> Packages = new List<Package>();
        public List<Rule> Rules = FirewallHost.DefaultRules();
        public List<LogEntry> Log = new List<LogEntry>();
    }

    internal sealed class LogEntry
    {
        public int EventId;
        public Rule Rule;
    }

    /// <summary>
    /// Serves RpcServer and RpcElevatedServer on their pipes, keeps the firewall state in memory
    /// and decides the connections fed to <see cref="Connect"/>.
    /// </summary>
    public sealed partial class FirewallHost : IDisposable
    {
        public const string ServerPipeName = "wfc_server_1bbc4e9a705d5008dcf1681af47162f6";
        public const string ElevatedServerPipeName = "wfc_server_1bdc4e9a705d5008dcf1681af47162f6";
        public const string ClientPipePrefix = "wfc_client_1bbc4e9a705d5008dcf1681af47162f6_";

        /// <summary>The client's own groups: always listed first among the secure groups.</summary>
        internal static readonly string[] FixedSecureGroups = { "Windows Firewall Control", "Windows Firewall Control - Temporary rules" };

        internal readonly object Sync = new object();
        internal ServiceState State = new ServiceState();

        private readonly Dictionary<int, RpcClient.RpcClientClient> _clients = new Dictionary<int, RpcClient.RpcClientClient>();
        private CancellationTokenSource _task;
        private NamedPipeServer _server;
        private NamedPipeServer _elevatedServer;

        /// <summary>Starts serving both pipes.</summary>
        public void Start()
        {
            if (_server != null)
            {
                return;
            }

            _server = new NamedPipeServer(ServerPipeName, new NamedPipeServerOptions());
            RpcServer.BindService(_server.ServiceBinder, new ServerService(this));
            _elevatedServer = new NamedPipeServer(ElevatedServerPipeName, new NamedPipeServerOptions());
            RpcElevatedServer.BindService(_elevatedServer.ServiceBinder, new ElevatedServerService(this));
            _server.Start();
            _elevatedServer.Start();
        }

        /// <summary>Stops serving; the state is kept.</summary>
        public void Dispose()
        {
            _server?.Dispose();
            _elevatedServer?.Dispose();
            _server = null;
            _elevatedServer = null;
            CancelTask();
        }

        /// <summary>Back to the state of a fresh start: default rules, empty log, defaults everywhere.
        /// Subscribed clients stay subscribed and are told to refresh.</summary>
        public void RestoreDefaults()
        {
            lock (Sync)
            {
                State = new ServiceState();
            }
            Broadcast(c => c.ProfileChanged(new ProfileMessage { Profile = Profile.Medium }, deadline: Deadline()));
            RulesChanged();
            StateChanged();
        }

        internal T Read<T>(Func<ServiceState, T> read)
        {
            lock (Sync)
            {
                return read(State);
            }
        }

        /// <summary>Applies a change under the lock and reports success (the answer of most Set calls).</summary>
        internal Task<BoolValue> Set(Action<ServiceState> write)
        {
            lock (Sync)
            {
                write(State);
            }
            return Task.FromResult(new BoolValue { Value = true });
        }

        internal bool Subscribe(int pid)
        {
            if (pid <= 0)
            {
                return false;
            }

            var channel = new NamedPipeChannel(".", ClientPipePrefix + pid, new NamedPipeChannelOptions { ConnectionTimeout = 2000 });
            lock (Sync)
            {
                _clients[pid] = new RpcClient.RpcClientClient(channel);
            }
            return true;
        }

        internal void Unsubscribe(int pid)
        {
            lock (Sync)
            {
                _clients.Remove(pid);
            }
        }

        internal void SetProfile(Profile profile)
        {
            lock (Sync)
            {
                State.Profile = profile;
            }
            Broadcast(c => c.ProfileChanged(new ProfileMessage { Profile = profile }, deadline: Deadline()));
        }

        /// <summary>Locks with the hash, unless already locked (false, the stored hash stays), or
        /// unlocks with the same hash.</summary>
        internal bool SetLockMode(bool locked, string hash)
        {
            lock (Sync)
            {
                if (locked)
                {
                    if (State.LockHash != null)
                    {
                        return false;
                    }
                    State.LockHash = hash ?? string.Empty;
                }
                else if (State.LockHash != null)
                {
                    if (!string.Equals(State.LockHash, hash ?? string.Empty, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    State.LockHash = null;
                }
            }
            StateChanged();
            return true;
        }

        /// <summary>Stores the secure groups with the client's own two first, whatever the order sent.</summary>
        internal Task<BoolValue> SetSecureGroups(IEnumerable<string> groups) =>
            Set(s => s.SecureGroups = FixedSecureGroups.Concat(groups.Except(FixedSecureGroups)).ToList());

        /// <summary>Applies a change to a value the clients re-read on SendUpdates, then tells them.</summary>
        internal Task<BoolValue> SetAndUpdate(Action<ServiceState> write)
        {
            var result = Set(write);
            StateChanged();
            return result;
        }

        internal InboundMode GetInboundMode()
        {
            switch (Read(s => s.Profile))
            {
                case Profile.High: return InboundMode.InboundBlockAll;
                case Profile.Disabled: return InboundMode.InboundAllowAll;
                default: return InboundMode.InboundBlock;
            }
        }

        /// <summary>Starts a cancellable long task (cancelling the previous one) and returns its token.</summary>
        internal CancellationToken BeginTask()
        {
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _task, cts)?.Cancel();
            return cts.Token;
        }

        internal void CancelTask() => Interlocked.Exchange(ref _task, null)?.Cancel();

        internal void StateChanged() => Broadcast(c => c.SendUpdates(new Empty(), deadline: Deadline()));

        internal void RulesChanged() => Broadcast(c => c.RefreshRules(new Empty(), deadline: Deadline()));

        internal void Notify(Rule rule) => Broadcast(c => c.SendNotification(rule, deadline: Deadline()));

        private static DateTime Deadline() => DateTime.UtcNow.AddSeconds(10);

        /// <summary>Calls every subscribed client on the thread pool; a client whose call fails is dropped.</summary>
        private void Broadcast(Action<RpcClient.RpcClientClient> call)
        {
            KeyValuePair<int, RpcClient.RpcClientClient>[] clients;
            lock (Sync)
            {
                clients = _clients.ToArray();
            }

            foreach (var client in clients)
            {
                Task.Run(() =>
                {
                    try
                    {
                        call(client.Value);
                    }
                    catch (Exception ex)
                    {
                        lock (Sync)
                        {
                            if (_clients.TryGetValue(client.Key, out var current) && current == client.Value)
                            {
                                _clients.Remove(client.Key);
                            }
                        }
                        Console.Error.WriteLine($"Client {client.Key} dropped: {ex.Message}");
                    }
                });
            }
        }
    }
}
