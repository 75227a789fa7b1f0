// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: RpcServer, the calls any client may make.
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WindowsFirewallControl;

namespace FirewallService
{
    internal sealed class ServerService : RpcServer.RpcServerBase
    {
        private readonly FirewallHost _host;

        public ServerService(FirewallHost host)
        {
            _host = host;
        }

        private static Task<BoolValue> Bool(bool value) => Task.FromResult(new BoolValue { Value = value });

        private static Task<StringListMessage> Strings(System.Collections.Generic.IEnumerable<string> strings)
        {
            var message = new StringListMessage();
            message.Strings.Add(strings);
            return Task.FromResult(message);
        }

        public override Task<BoolValue> Subscribe(Int32Value request, ServerCallContext context) => Bool(_host.Subscribe(request.Value));
        public override Task<Empty> HeartBeat(Empty request, ServerCallContext context) => Task.FromResult(new Empty());

        public override Task<Empty> Unsubscribe(Int32Value request, ServerCallContext context)
        {
            _host.Unsubscribe(request.Value);
            return Task.FromResult(new Empty());
        }

        public override Task<BoolValue> GetLockMode(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.LockHash != null));

        public override Task<RulesMessage> GetRules(Empty request, ServerCallContext context)
        {
            var message = new RulesMessage();
            message.Rules.Add(_host.GetRules());
            return Task.FromResult(message);
        }

        public override Task<RulesMessage> GetLogConnections(LogEntriesMessage request, ServerCallContext context)
        {
            var message = new RulesMessage();
            message.Rules.Add(_host.GetLogConnections(request));
            return Task.FromResult(message);
        }

        public override Task<Empty> CancelTask(Empty request, ServerCallContext context)
        {
            _host.CancelTask();
            return Task.FromResult(new Empty());
        }

        public override Task<Int32Value> GetFirewallLocation(Empty request, ServerCallContext context) => Task.FromResult(new Int32Value { Value = _host.Read(s => s.FirewallLocation) });
        public override Task<StringValue> GetSolsalixLocation(Empty request, ServerCallContext context) => Task.FromResult(new StringValue { Value = Path.GetDirectoryName(typeof(FirewallHost).Assembly.Location) ?? string.Empty });
        public override Task<InboundModeMessage> GetInboundMode(Empty request, ServerCallContext context) => Task.FromResult(new InboundModeMessage { InboundMode = _host.GetInboundMode() });
        public override Task<ProfileMessage> GetProfile(Empty request, ServerCallContext context) => Task.FromResult(new ProfileMessage { Profile = _host.Read(s => s.Profile) });
        public override Task<BoolValue> GetRestoreProfileEnabled(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.RestoreProfileEnabled));
        public override Task<ProfileMessage> GetRestoreProfile(Empty request, ServerCallContext context) => Task.FromResult(new ProfileMessage { Profile = _host.Read(s => s.RestoreProfile) });
        public override Task<Int32Value> GetRestoreProfileTimeout(Empty request, ServerCallContext context) => Task.FromResult(new Int32Value { Value = _host.Read(s => s.RestoreProfileTimeout) });
        public override Task<BoolValue> RefreshNotificationMode(NotificationMessage request, ServerCallContext context) => _host.Set(s => s.NotificationMode = request.Notification);
        public override Task<StringListMessage> GetNotificationExceptions(Empty request, ServerCallContext context) => Strings(_host.Read(s => s.NotificationExceptions.ToList()));
        public override Task<NotificationBehaviorMessage> GetNotificationBehavior(Empty request, ServerCallContext context) => Task.FromResult(new NotificationBehaviorMessage { Behavior = _host.Read(s => s.NotificationBehavior) });
        public override Task<BoolValue> GetShellIntegration(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.ShellIntegration));
        public override Task<BoolValue> GetStartWithWindows(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.StartWithWindows));
        public override Task<BoolValue> GetSecureAccess(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.SecureAccess));
        public override Task<BoolValue> GetSecureBoot(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.SecureBoot));
        public override Task<BoolValue> GetSecureRules(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.SecureRules));
        public override Task<SecureRulesModeMessage> GetSecureRulesMode(Empty request, ServerCallContext context) => Task.FromResult(new SecureRulesModeMessage { SecureRulesMode = _host.Read(s => s.SecureRulesMode) });
        public override Task<StringListMessage> GetSecureGroups(Empty request, ServerCallContext context) => Strings(_host.Read(s => s.SecureGroups.ToList()));
        public override Task<BoolValue> GetSecureProfile(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.SecureProfile));

        /// <summary>Writes the given settings to FilePath as protobuf JSON.</summary>
        public override Task<BoolValue> ExportUserSettings(SettingsMessage request, ServerCallContext context)
        {
            var file = new SettingsMessage();
            file.Settings.Add(request.Settings);
            return Bool(FirewallHost.WriteJson(request.FilePath, file));
        }

        public override Task<BoolValue> ImportUserSettings(SettingsMessage request, ServerCallContext context) => _host.Set(s => s.UserSettings = request.Settings.Select(x => x.Clone()).ToList());

        public override Task<Empty> RestoreUserSettings(Empty request, ServerCallContext context)
        {
            _host.Set(s => s.UserSettings.Clear());
            return Task.FromResult(new Empty());
        }

        public override Task<BoolValue> ExportPolicy(FileDataMessage request, ServerCallContext context) => Bool(_host.ExportPolicy(request));
        public override Task<BoolValue> GetAutoUpdate(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.AutoUpdate));
        public override Task<BoolValue> SetAutoUpdate(BoolValue request, ServerCallContext context) => _host.SetAndUpdate(s => s.AutoUpdate = request.Value);
        public override Task<BoolValue> GetIncludeBeta(Empty request, ServerCallContext context) => Bool(_host.Read(s => s.IncludeBeta));
        public override Task<BoolValue> SetIncludeBeta(BoolValue request, ServerCallContext context) => _host.SetAndUpdate(s => s.IncludeBeta = request.Value);
        public override Task<AuditModeMessage> GetAuditMode(Empty request, ServerCallContext context) => Task.FromResult(new AuditModeMessage { AuditMode = _host.Read(s => s.AuditMode) });
        public override Task<StringValue> GetStoreNotifications(Empty request, ServerCallContext context) => Task.FromResult(new StringValue { Value = _host.Read(s => s.StoreNotifications) });
        public override Task<BoolValue> SetStoreNotifications(StringValue request, ServerCallContext context) => _host.Set(s => s.StoreNotifications = request.Value);

        public override Task<PackagesMessage> GetPackagesList(Empty request, ServerCallContext context)
        {
            var message = new PackagesMessage();
            message.Packages.Add(_host.Read(s => s.Packages.Select(p => p.Clone()).ToList()));
            return Task.FromResult(message);
        }
    }
}
