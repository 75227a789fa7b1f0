/*
 * Wraps a gRPC client that reaches an elevated service over a local named pipe, packing plain
 * arguments into request messages and unwrapping the boolean or message replies. The constructor
 * must run before any call, since it builds the shared static client that every method uses. Most
 * methods let transport errors reach the caller; only rule creation and notification behavior
 * catch them. Policy import and restore raise the static RefreshRequired callback so listeners can
 * reload state.
 */
using Google.Protobuf.WellKnownTypes;
using GrpcDotNetNamedPipes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Logger;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Proxy
{
    public class ProxyClientElevated
    {
        /// <summary>
        /// Static, so listeners hear refreshes from any instance; raised only after a policy import
        /// or restore, and skipped when no handler is attached.
        /// </summary>
        public static Action RefreshRequired;

        private int _currentProcessId;

        /// <summary>
        /// Shared by all instances: each construction replaces it, so the most recently created
        /// proxy decides the channel every instance uses, and volatile lets other threads see the
        /// new reference.
        /// </summary>
        private static volatile RpcElevatedServer.RpcElevatedServerClient _client;

        public ProxyClientElevated(int currentProcessId)
        {
            _currentProcessId = currentProcessId;

            // A dot selects a pipe on the local machine.
            string serverName = ".";
            string pipeName = "wfc_server_1bdc4e9a705d5008dcf1681af47162f6";

            // A connection attempt gives up after 2000 ms.
            _client = new RpcElevatedServer.RpcElevatedServerClient(
                new NamedPipeChannel(serverName, pipeName, new NamedPipeChannelOptions
                { 
                    ConnectionTimeout = 2000
                }));
        }

        public bool SetProfile(Profile profile)
        {
            // The service's boolean reply is returned as is; an RPC failure throws instead of
            // returning false.
            return _client.SetProfile(new ProfileMessage { Profile = profile }).Value;
        }

        public bool SetRestoreProfileEnabled(bool value)
        {
            return _client.SetRestoreProfileEnabled(new BoolValue { Value = value }).Value;
        }

        public bool SetRestoreProfile(Profile profile)
        {
            return _client.SetRestoreProfile(new ProfileMessage { Profile = profile }).Value;
        }

        public bool SetRestoreProfileTimeout(int value)
        {
            return _client.SetRestoreProfileTimeout(new Int32Value { Value = value }).Value;
        }

        public bool ClearSecurityEventLog()
        {
            return _client.ClearSecurityEventLog(new Empty()).Value;
        }

        /// <summary>
        /// Creates a new rule.
        /// </summary>
        public void CreateRule(Rule rule)
        {
            try
            {
                // The reply is discarded and any failure is only logged under event 202, so the
                // caller cannot tell whether the rule was created.
                _client.CreateRule(rule);
            }
            catch (Exception ex)
            {
                Log.Error(202, "Error: The communication with the service was unexpectedly closed. Can't create a new rule.", 
                    "Message: " + ex.Message, "Solution: Restart Draberia Windows Firewall Control service.");               
            }
        }

        public RuleResultMessage ToggleRule(Rule rule)
        {
            // Unlike CreateRule, errors here reach the caller, and the result message is returned
            // unchanged.
            return _client.ToggleRule(rule);
        }

        public RuleResultMessage ModifyRule(Rule rule)
        {
            return _client.ModifyRule(rule);
        }

        public async Task<bool> DeleteRules(RulesMessage rulesMessage)
        {
            // Awaited, so the calling thread is not blocked while the service deletes the batch.
            return (await _client.DeleteRulesAsync(rulesMessage)).Value;
        }

        public async Task<ImportMessage> ImportPolicy(FileDataMessage fileDataMessage)
        {
            var importInfo = await _client.ImportPolicyAsync(fileDataMessage);
            
            // Raised only after the awaited import returns, so listeners reload against the
            // imported policy; an import that throws skips it.
            RefreshRequired?.Invoke();
            return importInfo;
        }

        public bool RestorePolicy()
        {
            var policyRestored = _client.RestorePolicy(new Empty()).Value;
            // Raised whether the service replies true or false, but not when the call throws.
            RefreshRequired?.Invoke();
            return policyRestored;
        }

        public bool SetLockMode(string password, bool value)
        {
            // Sends the password and the requested lock state together in one message.
            return _client.SetLockMode(new LockModeMessage { Value = value, Password = password }).Value;
        }

        public bool SetSecureAccess(bool value)
        {
            return _client.SetSecureAccess(new BoolValue { Value = value }).Value;
        }

        public bool SetSecureBoot(bool value)
        {
            return _client.SetSecureBoot(new BoolValue { Value = value }).Value;
        }

        public bool SetSecureRules(bool value)
        {
            return _client.SetSecureRules(new BoolValue { Value = value }).Value;
        }

        public bool SetSecureRulesMode(SecureRulesMode secureRulesMode)
        {
            return _client.SetSecureRulesMode(new SecureRulesModeMessage { SecureRulesMode = secureRulesMode }).Value;
        }

        public bool SetSecureProfile(bool value)
        {
            return _client.SetSecureProfile(new BoolValue { Value = value }).Value;
        }

        public bool SetNotificationExceptions(List<string> exceptions)
        {
            var stringList = new StringListMessage();
            // An empty list sends an empty message, while a null list throws before any call is
            // made.
            stringList.Strings.AddRange(exceptions);

            return _client.SetNotificationExceptions(stringList).Value;
        }

        public bool SetNotificationBehavior(NotificationBehavior notificationBehavior, bool save = true)
        {
            try
            {
                // With save false only the running service is updated; with true the registry is
                // written first, so the stored value stays even if the following RPC fails and
                // false is returned.
                if (save)
                {
                    RegistryService.SetValue(RegValue.NotificationBehavior, notificationBehavior);
                }

                return _client.SetNotificationBehavior(new NotificationBehaviorMessage { Behavior = notificationBehavior }).Value;
            }
            catch
            {
                // Any exception, from the registry write or from the RPC, is reported as false.
                return false;
            }
        }

        public bool SetShellIntegration(ShellInfoMessage shellInfoMessage)
        {
            return _client.SetShellIntegration(shellInfoMessage).Value;
        }

        public bool SetStartWithWindows(bool value)
        {
            return _client.SetStartWithWindows(new BoolValue { Value = value }).Value;
        }

        public bool SetSecureGroups(List<string> groups)
        {
            var stringList = new StringListMessage();
            // Copies the names into the repeated field; order and duplicates are kept as given.
            stringList.Strings.AddRange(groups);

            return _client.SetSecureGroups(stringList).Value;
        }

        internal bool CreateRecommendedRules(string path)
        {
            // The path is sent as a wrapped string.
            return _client.CreateRecommendedRules(new StringValue { Value = path }).Value;
        }

        public bool SetAuditMode(AuditMode auditMode)
        {
            return _client.SetAuditMode(new AuditModeMessage { AuditMode = auditMode }).Value;
        }
    }
}
