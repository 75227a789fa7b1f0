/*
 * Connects this process to the firewall service over named pipes in both directions. The
 * constructor starts a per-process callback pipe server that the service can call through the
 * overrides at the end of the class. Subscribe opens the client channel to the service pipe and
 * registers this process id, HeartBeat checks the link and asks Manager to reconnect when it is
 * lost, and Unsubscribe tears both sides down. The forwarding methods rely on the shared _client
 * that Subscribe creates, so Subscribe must run first. Proxy settings are the exception: they are
 * read and written in the local registry without any service call.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using GrpcDotNetNamedPipes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Logger;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;
using WindowsFirewallControl.ViewModels;

namespace WindowsFirewallControl.Proxy
{
    /// <summary>
    /// Inherits the generated RpcClient base so the service's callbacks land in the overrides
    /// below, while outgoing calls go through the separate RpcServer client.
    /// </summary>
    public class ProxyClient : RpcClient.RpcClientBase
    {
        /// <summary>
        /// Static, so it is shared by every instance. Only a successful Subscribe sets it; a failed
        /// heartbeat or Unsubscribe clears it. Unsubscribe and CancelTask read it to decide whether
        /// to contact the service.
        /// </summary>
        private static volatile bool _isConnected = false;

        /// <summary>
        /// Counts consecutive failed Subscribe attempts; a success resets it to zero, and so does
        /// reaching 150 failures.
        /// </summary>
        private static int _failureCount;

        /// <summary>
        /// Used as a concurrent set of program paths whose signature check is still running (the
        /// byte value is never read), so repeated notifications for the same program are dropped
        /// until that check ends.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> m_PendingPrograms = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Sent on Subscribe and Unsubscribe and appended to the callback pipe name, giving each
        /// process its own pipe.
        /// </summary>
        private int _currentProcessId = 0;

        /// <summary>
        /// Static and replaced on every Subscribe, so all instances share the newest channel. It is
        /// null until the first Subscribe, and any forwarding call made before then throws.
        /// </summary>
        private static volatile RpcServer.RpcServerClient _client;

        /// <summary>
        /// Callback server owned by this instance. Only the constructor creates it, and Unsubscribe
        /// disposes it.
        /// </summary>
        private NamedPipeServer _server;

        public ProxyClient(int currentProcessId)
        {
            _currentProcessId = currentProcessId;

            // Only the pipe's owner, this user (S-1-3-4 is OWNER RIGHTS), may open the pipe or create
            // instances of it, and the service (LocalSystem) may call it
            var pipeSecurity = new PipeSecurity();
            var pipeAccessRule = new PipeAccessRule(
                new SecurityIdentifier("S-1-3-4"),
                PipeAccessRights.FullControl,
                AccessControlType.Allow);

            pipeSecurity.AddAccessRule(pipeAccessRule);
            // LocalSystem gets only ReadWrite, not FullControl, so it can exchange messages on the
            // pipe but cannot change its security.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            var namedPipeServerOptions = new NamedPipeServerOptions
            {
                PipeSecurity = pipeSecurity
            };

            // The process id suffix keeps pipes from several client processes apart.
            _server = new NamedPipeServer($"wfc_client_1bbc4e9a705d5008dcf1681af47162f6_{currentProcessId}", namedPipeServerOptions);
            // Binding before Start means calls are routed to this instance's overrides as soon as
            // the pipe accepts connections.
            RpcClient.BindService(_server.ServiceBinder, this);
            _server.Start();
        }

        public bool Subscribe()
        {
            try
            {
                const string serverName = ".";
                const string pipeName = "wfc_server_1bbc4e9a705d5008dcf1681af47162f6";
                var namedPipeChannelOptions = new NamedPipeChannelOptions
                {
                    ConnectionTimeout = 2000
                };
                // A new channel is built on every attempt, overwriting the shared client even if
                // the call below then fails.
                _client = new RpcServer.RpcServerClient(
                    new NamedPipeChannel(serverName, pipeName, namedPipeChannelOptions));

                // Blocking call. If the service pipe cannot be reached within the 2000 ms timeout,
                // an exception goes to the catch below.
                var boolValue = _client.Subscribe(new Int32Value
                {
                    Value = _currentProcessId
                });

                // The link is flagged as connected even when the service answers false; the return
                // value only passes on that answer.
                _isConnected = true;
                _failureCount = 0;
                return boolValue.Value;
            }
            catch (Exception ex)
            {
                // Only the first failure in a streak is logged. Trace: on attempt 1 the count is
                // 0, so it logs and becomes 1. Attempts 2 to 149 are silent. Attempt 150 raises
                // the count to 150, which resets it to 0, so attempt 151 logs again.
                if (_failureCount == 0)
                {
                    // EventId 200
                    Log.Error(200, "Can't connect to Draberia Windows Firewall Control service. The service is not running.",
                        "Exception: " + ex.ToString(),
                        "Solution: Start Draberia Windows Firewall Control service.");
                }

                _failureCount++;
                if (_failureCount == 150)
                {
                    _failureCount = 0;
                }

                return false;
            }
        }

        public void HeartBeat()
        {
            try
            {
                // Any failure marks the link as lost, including a null _client before the first
                // Subscribe.
                _client.HeartBeat(new Empty());
            }
            catch
            {
                _isConnected = false;
            }
            finally
            {
                // Runs on success too, so reconnection is requested whenever the flag is false,
                // whether it was cleared here or earlier by Unsubscribe.
                if (!_isConnected)
                {
                    Manager.Instance.ConnectToService();
                }
            }
        }

        public void Unsubscribe()
        {
            // Skips the remote call when there is no link, and swallows its errors, so the local
            // teardown below always runs.
            if (_isConnected)
            {
                try
                {
                    _client.Unsubscribe(new Int32Value
                    {
                        Value = _currentProcessId
                    });
                }
                catch { }
            }

            _isConnected = false;
            // After this the instance can no longer receive callbacks; only a new ProxyClient
            // creates another pipe server.
            _server?.Dispose();
            _server = null;
        }

        /// <summary>
        /// Like most methods below, this makes a synchronous call and unwraps the reply's field.
        /// Transport errors are not caught here and reach the caller.
        /// </summary>
        public bool GetLockMode() => _client.GetLockMode(new Empty()).Value;

        public async Task<List<Rule>> GetRules()
        {
            var rules = await _client.GetRulesAsync(new Empty());
            // Copies the repeated protobuf field into a new List.
            return rules.Rules.ToList();
        }

        /// <summary>
        /// The arguments go into the message unchanged, and the service decides what they mean.
        /// </summary>
        public async Task<List<Rule>> GetLogConnections(
            int logEntries, int direction, int eventId, bool skipMulticast)
        {
            var requestData = new LogEntriesMessage
            {
                LogEntries = logEntries,
                Direction = direction,
                EventId = eventId,
                SkipMulticast = skipMulticast
            };

            var rules = await _client.GetLogConnectionsAsync(requestData);
            return rules.Rules.ToList();
        }

        /// <summary>
        /// Guarded and silenced like Unsubscribe, so cancelling is harmless when the service is
        /// gone.
        /// </summary>
        public void CancelTask()
        {
            if (_isConnected)
            {
                try
                {
                    _client.CancelTask(new Empty());
                }
                catch { }
            }
        }

        public int GetFirewallLocation()
        {
            return _client.GetFirewallLocation(new Empty()).Value;
        }

        public string GetSolsalixLocation() => _client.GetSolsalixLocation(new Empty()).Value;

        public InboundMode GetInboundMode() => _client.GetInboundMode(new Empty()).InboundMode;

        public Profile GetProfile() => _client.GetProfile(new Empty()).Profile;

        public bool GetRestoreProfileEnabled() => _client.GetRestoreProfileEnabled(new Empty()).Value;

        public Profile GetRestoreProfile() => _client.GetRestoreProfile(new Empty()).Profile;

        public int GetRestoreProfileTimeout() => _client.GetRestoreProfileTimeout(new Empty()).Value;

        public bool RefreshNotificationMode(Notification notification)
        {
            return _client.RefreshNotificationMode(new NotificationMessage
            {
                Notification = notification
            }).Value;
        }

        public List<string> GetNotificationExceptions()
        {
            return _client.GetNotificationExceptions(new Empty()).Strings.ToList();
        }

        public NotificationBehavior GetNotificationBehavior() => _client.GetNotificationBehavior(new Empty()).Behavior;

        public bool GetShellIntegration() => _client.GetShellIntegration(new Empty()).Value;

        public bool GetStartWithWindows(string path) => _client.GetStartWithWindows(new Empty()).Value;

        public bool GetSecureAccess() => _client.GetSecureAccess(new Empty()).Value;

        public bool GetSecureBoot() => _client.GetSecureBoot(new Empty()).Value;

        public bool GetSecureRules() => _client.GetSecureRules(new Empty()).Value;

        public SecureRulesMode GetSecureRulesMode() => _client.GetSecureRulesMode(new Empty()).SecureRulesMode;

        public List<string> GetSecureGroups() => _client.GetSecureGroups(new Empty()).Strings.ToList();

        public bool GetSecureProfile() => _client.GetSecureProfile(new Empty()).Value;

        /// <summary>
        /// The file path travels with the settings, so the file is written on the service side of
        /// the call.
        /// </summary>
        public bool ExportUserSettings(List<SettingsData> settings, string filePath)
        {
            var settingsMessage = new SettingsMessage
            {
                FilePath = filePath
            };
            settingsMessage.Settings.AddRange(settings);

            return _client.ExportUserSettings(settingsMessage).Value;
        }

        public bool ImportUserSettings(List<SettingsData> settings)
        {
            var settingsMessage = new SettingsMessage();
            settingsMessage.Settings.AddRange(settings);

            return _client.ImportUserSettings(settingsMessage).Value;
        }

        /// <summary>
        /// Maps to the service's RestoreUserSettings call.
        /// </summary>
        public void ResetUserSettings()
            => _client.RestoreUserSettings(new Empty());

        public async Task<bool> ExportPolicy(FileDataMessage fileDataMessage)
        {
            var result = await _client.ExportPolicyAsync(fileDataMessage);
            return result.Value;
        }

        /// <summary>
        /// Read locally from the registry, with no call to the service. Username and password are
        /// stored encrypted and are decrypted here.
        /// </summary>
        internal ProxyData GetProxyConfig()
        {
            return new ProxyData
            {
                Address = RegistryService.GetValue(RegValue.ProxyAddress, string.Empty),
                Password = EncryptionService.Decrypt(RegistryService.GetValue(RegValue.ProxyPassword, string.Empty)),
                Username = EncryptionService.Decrypt(RegistryService.GetValue(RegValue.ProxyUsername, string.Empty)),
                InUse = RegistryService.GetValue(RegValue.ProxyEnabled, false),
            };
        }

        internal bool SetProxyConfig(ProxyData proxyInfo)
        {
            // When the proxy is disabled, only the flag is written; the earlier address and
            // credentials stay in the registry and GetProxyConfig still returns them. The method
            // always returns true.
            if (proxyInfo.InUse)
            {
                RegistryService.SetValue(RegValue.ProxyEnabled, true);

                RegistryService.SetValue(RegValue.ProxyAddress, proxyInfo.Address);
                RegistryService.SetValue(RegValue.ProxyPassword, EncryptionService.Encrypt(proxyInfo.Password));
                RegistryService.SetValue(RegValue.ProxyUsername, EncryptionService.Encrypt(proxyInfo.Username));
            }
            else
            {
                RegistryService.SetValue(RegValue.ProxyEnabled, false);
            }

            return true;
        }

        internal bool GetAutoUpdate() => _client.GetAutoUpdate(new Empty()).Value;

        internal bool SetAutoUpdate(bool value)
        {
            return _client.SetAutoUpdate(new BoolValue { Value = value }).Value;
        }

        internal bool GetIncludeBeta() => _client.GetIncludeBeta(new Empty()).Value;

        internal bool SetIncludeBeta(bool value)
        {
            return _client.SetIncludeBeta(new BoolValue { Value = value }).Value;
        }

        public AuditMode GetAuditMode() => _client.GetAuditMode(new Empty()).AuditMode;

        public string GetStoreNotifications() => _client.GetStoreNotifications(new Empty()).Value;

        public bool SetStoreNotifications(string value)
        {
            return _client.SetStoreNotifications(new StringValue { Value = value }).Value;
        }

        public List<Package> GetPackagesList()
        {
            return _client.GetPackagesList(new Empty()).Packages.ToList();
        }

        /// <summary>
        /// Runs on the pipe server's handler thread, not on the UI dispatcher.
        /// </summary>
        public override Task<Empty> ProfileChanged(ProfileMessage request, ServerCallContext context)
        {
            Manager.Instance.ProfileChanged(request.Profile);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> SendUpdates(Empty request, ServerCallContext context)
        {
            // Returns to the service at once. Manager.SendUpdates runs on the thread pool after a
            // one-second delay, and its exceptions are discarded.
            _ = Task.Delay(1000).ContinueWith(t =>
            {
                try
                {
                    Manager.Instance.SendUpdates();
                }
                catch { }
            });

            return Task.FromResult(new Empty());
        }

        public override Task<Empty> RefreshRules(Empty request, ServerCallContext context)
        {
            // Dispatcher.Invoke blocks this callback until the UI thread has refreshed. The
            // null-conditionals skip the refresh when no rules panel is open.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Manager.Instance.ViewManager.RulesPanel?.ViewModel?.Refresh(false);
            }), null);

            return Task.FromResult(new Empty());
        }

        public override Task<Empty> SendNotification(Rule rule, ServerCallContext context)
        {
            try
            {
                // Any other notification mode ignores the rule.
                switch (Manager.Instance.NotificationMode)
                {
                    case Notification.ModeLearning:
                        // TryAdd fails while a check for the same program path is running, and
                        // that notification is then dropped.
                        if (m_PendingPrograms.TryAdd(rule.Program, 0))
                        {
                            // The signature check runs on a background worker, so this callback
                            // returns without waiting for it.
                            var worker = new BackgroundWorker();
                            worker.DoWork += (s, e) =>
                            {
                                e.Result = AuthenticodeTools.CheckIfSigned(rule.Program, out _);
                            };
                            worker.RunWorkerCompleted += (s, e) =>
                            {
                                try
                                {
                                    // If the check threw or gave no bool, neither a rule nor a
                                    // notification results; only the pending entry is removed.
                                    if (e.Error == null && e.Result is bool isSigned)
                                    {
                                        // A signed program is allowed automatically only when the
                                        // app runs as admin. Otherwise the user is shown a
                                        // notification.
                                        if (isSigned && Manager.Instance.IsAdmin)
                                        {
                                            // Overwrites the incoming rule's fields to build an
                                            // allow rule with empty port and address lists and
                                            // every interface type.
                                            rule.Direction = Manager.Instance.Direction;
                                            rule.Group = ProfilesService.DefaultGroup;
                                            rule.InterfaceTypes = "All";
                                            rule.Location = RuleServices.GetLocation();
                                            rule.Protocol = 256;
                                            rule.Action = RuleAction.Allow;
                                            rule.LocalPorts = string.Empty;
                                            rule.LocalAddresses = string.Empty;
                                            rule.RemotePorts = string.Empty;
                                            rule.RemoteAddresses = string.Empty;
                                            rule.Source = TranslationService.GetValue("230");

                                            // The rule is created through the elevated proxy; the
                                            // rules panel is refreshed on the UI thread only if it
                                            // exists.
                                            Manager.Instance.ProxyClientElevated.CreateRule(rule);
                                            if (Manager.Instance.ViewManager.RulesPanel != null)
                                            {
                                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    Manager.Instance.ViewManager.RulesPanel?.ViewModel.Refresh(false);
                                                }));
                                            }
                                        }
                                        else
                                        {
                                            Manager.Instance.OpenNotification(rule);
                                        }
                                    }
                                }
                                finally
                                {
                                    // Runs even if creating the rule or opening the notification
                                    // throws, so later notifications for this program are handled
                                    // again.
                                    m_PendingPrograms.TryRemove(rule.Program, out _);
                                }
                            };

                            worker.RunWorkerAsync();
                        }
                        break;
                    case Notification.ModeDisplay:
                        // Display mode opens the notification directly, with no signature check
                        // and no deduplication.
                        Manager.Instance.OpenNotification(rule);
                        break;
                }
            }
            catch (Exception ex)
            {
                // EventId 204
                Log.Error(204, "Error: A notification callback was received but could not be processed.",
                    "Message: " + ex.Message);
            }

            // Always replies with Empty; a processing error is logged here and never reported back
            // to the service.
            return Task.FromResult(new Empty());
        }
    }
}
