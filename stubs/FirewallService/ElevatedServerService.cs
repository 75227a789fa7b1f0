// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: RpcElevatedServer, the calls that change the firewall.
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System.Linq;
using System.Threading.Tasks;
using WindowsFirewallControl;

namespace FirewallService
{
    internal sealed class ElevatedServerService : RpcElevatedServer.RpcElevatedServerBase
    {
        private readonly FirewallHost _host;

        public ElevatedServerService(FirewallHost host)
        {
            _host = host;
        }

        private static Task<BoolValue> Bool(bool value) => Task.FromResult(new BoolValue { Value = value });

        public override Task<BoolValue> SetProfile(ProfileMessage request, ServerCallContext context)
        {
            _host.SetProfile(request.Profile);
            return Bool(true);
        }

        public override Task<BoolValue> SetRestoreProfileEnabled(BoolValue request, ServerCallContext context) => _host.Set(s => s.RestoreProfileEnabled = request.Value);
        public override Task<BoolValue> SetRestoreProfile(ProfileMessage request, ServerCallContext context) => _host.Set(s => s.RestoreProfile = request.Profile);
        public override Task<BoolValue> SetRestoreProfileTimeout(Int32Value request, ServerCallContext context) => _host.Set(s => s.RestoreProfileTimeout = request.Value);
        public override Task<BoolValue> ClearSecurityEventLog(Empty request, ServerCallContext context) => _host.ClearLog();
        public override Task<RuleResultMessage> CreateRule(Rule request, ServerCallContext context) => Task.FromResult(_host.CreateRule(request));
        public override Task<RuleResultMessage> ToggleRule(Rule request, ServerCallContext context) => Task.FromResult(_host.ToggleRule(request));
        public override Task<RuleResultMessage> ModifyRule(Rule request, ServerCallContext context) => Task.FromResult(_host.ModifyRule(request));
        public override Task<BoolValue> DeleteRules(RulesMessage request, ServerCallContext context) => Bool(_host.DeleteRules(request.Rules));
        public override Task<ImportMessage> ImportPolicy(FileDataMessage request, ServerCallContext context) => Task.FromResult(_host.ImportPolicy(request));
        public override Task<BoolValue> RestorePolicy(Empty request, ServerCallContext context) => Bool(_host.RestorePolicy());
        public override Task<BoolValue> SetLockMode(LockModeMessage request, ServerCallContext context) => Bool(_host.SetLockMode(request.Value, request.Password));
        public override Task<BoolValue> SetSecureAccess(BoolValue request, ServerCallContext context) => _host.SetAndUpdate(s => s.SecureAccess = request.Value);
        public override Task<BoolValue> SetSecureBoot(BoolValue request, ServerCallContext context) => _host.SetAndUpdate(s => s.SecureBoot = request.Value);
        public override Task<BoolValue> SetSecureRules(BoolValue request, ServerCallContext context) => _host.Set(s => s.SecureRules = request.Value);
        public override Task<BoolValue> SetSecureRulesMode(SecureRulesModeMessage request, ServerCallContext context) => _host.Set(s => s.SecureRulesMode = request.SecureRulesMode);
        public override Task<BoolValue> SetSecureProfile(BoolValue request, ServerCallContext context) => _host.Set(s => s.SecureProfile = request.Value);
        public override Task<BoolValue> SetNotificationExceptions(StringListMessage request, ServerCallContext context) => _host.Set(s => s.NotificationExceptions = request.Strings.ToList());
        public override Task<BoolValue> SetNotificationBehavior(NotificationBehaviorMessage request, ServerCallContext context) => _host.Set(s => s.NotificationBehavior = request.Behavior);
        public override Task<BoolValue> SetShellIntegration(ShellInfoMessage request, ServerCallContext context) => _host.Set(s => (s.ShellIntegration, s.ShellIntegrationPath) = (request.Value, request.Path));
        public override Task<BoolValue> SetStartWithWindows(BoolValue request, ServerCallContext context) => _host.Set(s => s.StartWithWindows = request.Value);
        public override Task<BoolValue> SetSecureGroups(StringListMessage request, ServerCallContext context) => _host.SetSecureGroups(request.Strings);
        public override Task<BoolValue> CreateRecommendedRules(StringValue request, ServerCallContext context) => Bool(_host.CreateRecommendedRules(request.Value));
        public override Task<BoolValue> SetAuditMode(AuditModeMessage request, ServerCallContext context) => _host.SetAndUpdate(s => s.AuditMode = request.AuditMode);
    }
}
