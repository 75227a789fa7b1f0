/*
 * Runs round trips against the service host shared through ServiceFixture: the elevated client
 * makes each change and the plain client reads it back, so every test pairs one write with its
 * matching read. The constructor runs before each test and restores the host's defaults, so tests
 * can rely on a known rule list and leave their changes behind. Some tests also feed traffic to
 * the host directly through Connect, or read and write the registry through RegistryService beside
 * the clients. RefreshRequired is a static hook shared by the whole process, so a test that
 * replaces it must put the old handler back.
 */
extern alias service;

using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Proxy;
using WindowsFirewallControl.Services;
using Xunit;
using FirewallHost = service::FirewallService.FirewallHost;

namespace WindowsFirewallControl.Tests
{
    /// <summary>Round trips through ProxyClientElevated (changes) and ProxyClient (reads).</summary>
    [Collection(ServiceCollection.Name)]
    public class ProxyTests
    {
        private readonly ServiceFixture m_Fixture;
        private ProxyClient Client => m_Fixture.Client;
        private ProxyClientElevated Elevated => m_Fixture.Elevated;

        public ProxyTests(ServiceFixture fixture)
        {
            m_Fixture = fixture;
            // xUnit builds a new instance for every test, so this reset runs before each one;
            // without it, rules made by one test would change the counts and the first rule seen
            // by the next.
            fixture.Host.RestoreDefaults();
        }

        /// <summary>
        /// Reads the whole rule list and picks the rule by Id; null means no rule has that Id, and
        /// SingleOrDefault throws if two rules share it.
        /// </summary>
        private async Task<Rule> GetRule(string id) => (await Client.GetRules()).SingleOrDefault(r => r.Id == id);

        [Fact]
        public async Task CreateRule_AndItsDuplicate_AreListedByGetRules()
        {
            // A fresh Guid in the name keeps this rule apart from the default rules, so the name
            // filters below find only the rules this test made.
            var name = "Test " + Guid.NewGuid();
            Elevated.CreateRule(new Rule { Name = name, Program = @"C:\app.exe", Action = RuleAction.Block, Enabled = RuleEnabled.Yes, Protocol = 6, RemotePorts = "443" });
            var created = Assert.Single(await Client.GetRules(), r => r.Name == name);
            Assert.Equal((@"C:\app.exe", RuleAction.Block, "443"), (created.Program, created.Action, created.RemotePorts));

            // Sending the read-back rule again with IsDuplicate set must add a second rule of the
            // same name rather than replace it, and the original keeps its Id.
            created.IsDuplicate = true;
            Elevated.CreateRule(created);
            var copies = (await Client.GetRules()).Where(r => r.Name == name).ToList();
            Assert.Equal(2, copies.Count);
            Assert.Contains(copies, r => r.Id == created.Id);
        }

        [Fact]
        public async Task ModifyToggleAndDeleteRule_ChangeTheRuleGetRulesReturns()
        {
            // Takes the first rule of the restored defaults, so this test needs the defaults to
            // hold at least one rule.
            var rule = (await Client.GetRules())[0];
            rule.Description = "changed";
            var modified = Elevated.ModifyRule(rule);
            // ModifyRule reports success in Value and carries the rule's Id back in Message.
            Assert.Equal((true, rule.Id), (modified.Value, modified.Message));
            Assert.Equal("changed", (await GetRule(rule.Id)).Description);

            // The rule sent to ToggleRule has both Enabled and Action changed, and the read-back
            // checks that the host keeps both values, not just one.
            rule.Enabled = RuleEnabled.No;
            rule.Action = RuleAction.Block;
            Assert.True(Elevated.ToggleRule(rule).Value);
            var toggled = await GetRule(rule.Id);
            Assert.Equal((RuleEnabled.No, RuleAction.Block), (toggled.Enabled, toggled.Action));

            // DeleteRules takes a batch message; here it holds one rule, and afterwards GetRule
            // finds nothing with its Id.
            var message = new RulesMessage();
            message.Rules.Add(rule);
            Assert.True(await Elevated.DeleteRules(message));
            Assert.Null(await GetRule(rule.Id));
        }

        [Fact]
        public async Task ImportPolicy_OfAnExportedPolicy_CompleteReplacesAndPartialAdds()
        {
            // GetTempFileName creates an empty file that ExportPolicy overwrites; the finally
            // block deletes it whether or not the test passes.
            var file = Path.GetTempFileName();
            var refreshed = 0;
            // The old handler is saved here and restored in finally, because otherwise the
            // counting lambda would stay in place for every later test.
            var handler = ProxyClientElevated.RefreshRequired;
            ProxyClientElevated.RefreshRequired = () => refreshed++;
            try
            {
                // The rule names are kept in order before the export, so the complete import can
                // be checked to bring back exactly this list.
                var policy = (await Client.GetRules()).Select(r => r.Name).ToList();
                Assert.True(await Client.ExportPolicy(new FileDataMessage { FilePath = file }));
                // This rule is made after the export, so a complete import has to drop it; that is
                // what shows the import replaces rather than merges.
                Elevated.CreateRule(new Rule { Name = "Not in the policy" });

                var complete = await Elevated.ImportPolicy(new FileDataMessage { FilePath = file });
                // A complete import reports Partial as false and Count equal to the exported
                // rules, and raises RefreshRequired exactly once.
                Assert.Equal((true, false, policy.Count), (complete.Value, complete.Partial, complete.Count));
                Assert.Equal(policy, (await Client.GetRules()).Select(r => r.Name));
                Assert.Equal(1, refreshed);

                // With Partial set, only the selected rule is exported into the same file;
                // ImportPolicy is then given a plain message, so the partial flag it reports must
                // come from the file itself.
                var selection = new FileDataMessage { FilePath = file, Partial = true };
                selection.Rules.Add(new Rule { Name = "Selected" });
                Assert.True(await Client.ExportPolicy(selection));
                var partial = await Elevated.ImportPolicy(new FileDataMessage { FilePath = file });
                Assert.Equal((true, true, 1), (partial.Value, partial.Partial, partial.Count));
                // A partial import appends: the earlier names stay in their order and the selected
                // rule comes last.
                Assert.Equal(policy.Concat(new[] { "Selected" }), (await Client.GetRules()).Select(r => r.Name));
            }
            finally
            {
                ProxyClientElevated.RefreshRequired = handler;
                File.Delete(file);
            }
        }

        [Fact]
        public async Task CreateRecommendedRules_OfTheProgramsPath_AllowsEachProgramOfItsFolder()
        {
            // A folder named by a fresh Guid under the temp path holds empty files; their contents
            // don't matter, because only their paths end up in rules.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                File.WriteAllText(Path.Combine(folder, "wfc.exe"), string.Empty);
                File.WriteAllText(Path.Combine(folder, "tool.exe"), string.Empty);
                // Given the path of one program, CreateRecommendedRules adds a rule for every
                // program in that folder, the given one included; only rules of RecommendedGroup
                // are compared, and they come back in name order (tool before wfc), not in the
                // order the files were made.
                Assert.True(Elevated.CreateRecommendedRules(Path.Combine(folder, "wfc.exe")));
                Assert.Equal(new[] { Path.Combine(folder, "tool.exe"), Path.Combine(folder, "wfc.exe") },
                    (await Client.GetRules()).Where(r => r.Group == FirewallHost.RecommendedGroup).Select(r => r.Program));
            }
            finally
            {
                // The recursive delete removes the files as well; a non-recursive delete would
                // throw on a folder that isn't empty.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Export, reset and import as the Options tab runs them: the registry values come back with their types.</summary>
        [Fact]
        public void UserSettings_ExportedByTheService_AreWrittenBackAfterAReset()
        {
            var file = Path.GetTempFileName();
            try
            {
                // Both values differ from the defaults used in the reads below, so a reset
                // followed by an import that did nothing would fail the final check.
                RegistryService.SetValue(RegValue.LogAutoLoad, false);
                RegistryService.SetValue(RegValue.HotKeyMainPanel, "Ctrl+Shift+F5");
                // The service writes the settings read from the registry to the file as JSON,
                // which is parsed below as a SettingsMessage.
                Assert.True(Client.ExportUserSettings(RegistryService.GetValues(), file));

                // The reset goes to the service, while DeleteValues clears the registry on this
                // side; after both, LogAutoLoad reads back as the default that is passed in.
                Client.ResetUserSettings();
                RegistryService.DeleteValues();
                Assert.True(RegistryService.GetValue(RegValue.LogAutoLoad, true));

                var settings = JsonParser.Default.Parse<SettingsMessage>(File.ReadAllText(file)).Settings.ToList();
                // This side writes the parsed settings back into the registry before
                // ImportUserSettings hands the same list to the service; the final reads use typed
                // defaults, so they show each value kept its bool or string type.
                RegistryService.SetValues(settings);
                Assert.True(Client.ImportUserSettings(settings));
                Assert.Equal((false, "Ctrl+Shift+F5"), (RegistryService.GetValue(RegValue.LogAutoLoad, true), RegistryService.GetValue(RegValue.HotKeyMainPanel, string.Empty)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SetProfile_IsReturnedByGetProfile()
        {
            Assert.True(Elevated.SetProfile(Profile.High));
            Assert.Equal(Profile.High, Client.GetProfile());
        }

        [Fact]
        public void RestoreProfileSettings_AreReturnedByTheirGets()
        {
            // All three setters must succeed before the values are read back and compared
            // together.
            Assert.True(Elevated.SetRestoreProfileEnabled(true));
            Assert.True(Elevated.SetRestoreProfile(Profile.Low));
            Assert.True(Elevated.SetRestoreProfileTimeout(30));
            Assert.Equal((true, Profile.Low, 30), (Client.GetRestoreProfileEnabled(), Client.GetRestoreProfile(), Client.GetRestoreProfileTimeout()));
        }

        [Fact]
        public void LockMode_UnlocksOnlyWithTheHashOfTheSamePassword()
        {
            // Both the lock and the unlock go through the same SecureString hashing, so the
            // service is handed hashes rather than the password text.
            string Hash(string password) => SecureStringService.HashSecureString(SecureStringService.StringToSecureString(password));

            // Once locked, a hash of any other password fails whether it locks or unlocks, even
            // when the password differs only in letter case, and the lock stays on; only the same
            // hash unlocks.
            Assert.True(Elevated.SetLockMode(Hash("pw"), true));
            Assert.True(Client.GetLockMode());
            Assert.False(Elevated.SetLockMode(Hash("other"), true));
            Assert.False(Elevated.SetLockMode(Hash("pW"), false));
            Assert.True(Client.GetLockMode());
            Assert.True(Elevated.SetLockMode(Hash("pw"), false));
            Assert.False(Client.GetLockMode());
        }

        [Fact]
        public void SecureSettingsAndGroups_AreReturnedByTheirGets()
        {
            Assert.True(Elevated.SetSecureAccess(true));
            Assert.True(Elevated.SetSecureBoot(true));
            Assert.True(Elevated.SetSecureRules(true));
            Assert.True(Elevated.SetSecureProfile(true));
            Assert.True(Elevated.SetSecureRulesMode(SecureRulesMode.DisableExcept));
            // The groups are sent in a mixed order with the two ProfilesService groups last and in
            // the middle.
            Assert.True(Elevated.SetSecureGroups(new List<string> { "Core Networking", ProfilesService.TemporaryGroup, "Mine", ProfilesService.DefaultGroup }));

            Assert.Equal((true, true, true, true), (Client.GetSecureAccess(), Client.GetSecureBoot(), Client.GetSecureRules(), Client.GetSecureProfile()));
            Assert.Equal(SecureRulesMode.DisableExcept, Client.GetSecureRulesMode());
            // GetSecureGroups returns the DefaultGroup first, then the TemporaryGroup, then the
            // other names, so this check depends on that order and not on the order sent.
            Assert.Equal(new[] { ProfilesService.DefaultGroup, ProfilesService.TemporaryGroup, "Core Networking", "Mine" }, Client.GetSecureGroups());
        }

        [Fact]
        public void NotificationExceptions_AreReturnedByGetNotificationExceptions()
        {
            var exceptions = new List<string> { @"C:\a.exe", @"C:\b.exe" };
            Assert.True(Elevated.SetNotificationExceptions(exceptions));
            Assert.Equal(exceptions, Client.GetNotificationExceptions());
        }

        [Fact]
        public void SetNotificationBehavior_SendsIt_AndStoresItInTheRegistryOnlyWhenSaved()
        {
            // With save true, the behavior goes to the service and into the registry as its int
            // value; the default of -1 makes a missing value fail the check.
            Assert.True(Elevated.SetNotificationBehavior(NotificationBehavior.Block, save: true));
            Assert.Equal(NotificationBehavior.Block, Client.GetNotificationBehavior());
            Assert.Equal((int)NotificationBehavior.Block, RegistryService.GetValue(RegValue.NotificationBehavior, -1));

            // With save false, only the service gets Allow, so the registry still holds Block from
            // the first call.
            Assert.True(Elevated.SetNotificationBehavior(NotificationBehavior.Allow, save: false));
            Assert.Equal(NotificationBehavior.Allow, Client.GetNotificationBehavior());
            Assert.Equal((int)NotificationBehavior.Block, RegistryService.GetValue(RegValue.NotificationBehavior, -1));
        }

        [Fact]
        public void SetAuditMode_IsReturnedByGetAuditMode()
        {
            Assert.True(Elevated.SetAuditMode(AuditMode.Everything));
            Assert.Equal(AuditMode.Everything, Client.GetAuditMode());
        }

        /// <summary>Direction 0 all, 1 out, 2 in; entries come newest first.</summary>
        [Theory]
        [InlineData(0, 0, FirewallHost.EventBlocked, false, "224.0.0.251 203.0.113.3 203.0.113.1")]
        [InlineData(0, 1, FirewallHost.EventBlocked, false, "224.0.0.251 203.0.113.1")]
        [InlineData(0, 2, FirewallHost.EventBlocked, false, "203.0.113.3")]
        [InlineData(0, 0, FirewallHost.EventBlocked, true, "203.0.113.3 203.0.113.1")]
        [InlineData(1, 0, FirewallHost.EventBlocked, false, "224.0.0.251")]
        [InlineData(0, 0, FirewallHost.EventAllowed, false, "203.0.113.2")]
        public async Task GetLogConnections_ReturnsTheLoggedConnectionsItAsksFor(int count, int direction, int eventId, bool skipMulticast, string addresses)
        {
            // The audit mode is set first so that the host logs the connections below, allowed
            // ones included.
            Assert.True(Elevated.SetAuditMode(AuditMode.Everything));
            // Only the ok program gets an allow rule, so its connection is logged under
            // EventAllowed and the three from the bad program under EventBlocked, as the last data
            // row and the others show.
            Elevated.CreateRule(new Rule { Name = "ok", Program = @"C:\ok.exe", Direction = RuleDirection.Out, Action = RuleAction.Allow, Enabled = RuleEnabled.Yes });
            // Each Connect text gives the direction, the program, the local address and port, the
            // remote address and port and a process id, with an optional protocol last; the fourth
            // one is UDP to a multicast address.
            m_Fixture.Host.Connect(@"out C:\bad.exe 192.0.2.1 50000 203.0.113.1 443 11", out _);
            m_Fixture.Host.Connect(@"out C:\ok.exe 192.0.2.1 50000 203.0.113.2 443 12", out _);
            m_Fixture.Host.Connect(@"in C:\bad.exe 192.0.2.1 50000 203.0.113.3 80 11", out _);
            m_Fixture.Host.Connect(@"out C:\bad.exe 192.0.2.1 50000 224.0.0.251 5353 11 udp", out _);

            // Tracing the rows: count 0 returns all three blocked entries, newest first, while
            // count 1 keeps only the newest (the multicast one); skipMulticast drops that entry;
            // direction 1 keeps the two outbound entries and 2 the single inbound one.
            var entries = await Client.GetLogConnections(count, direction, eventId, skipMulticast);

            Assert.Equal(addresses, string.Join(" ", entries.Select(e => e.RemoteAddresses)));
            // Every entry, whichever filter chose it, keeps the process id of its program and the
            // local address and port it was logged with.
            Assert.All(entries, e => Assert.Equal((e.Program == @"C:\ok.exe" ? 12 : 11, "192.0.2.1", "50000"), (e.ProcessId, e.LocalAddresses, e.LocalPorts)));
        }

        [Fact]
        public void ProxyConfig_KeepsCredentialsEncrypted_AndNotInUseKeepsTheRest()
        {
            // The default passed to each read equals the plain text, so a value that is missing
            // fails the check just as plain text stored in the registry would.
            Assert.True(Client.SetProxyConfig(new ProxyData { InUse = true, Address = "http://127.0.0.1:3128", Username = "user", Password = "secret" }));
            Assert.DoesNotContain("secret", RegistryService.GetValue(RegValue.ProxyPassword, "secret"));
            Assert.DoesNotContain("user", RegistryService.GetValue(RegValue.ProxyUsername, "user"));
            // Reading back through the client decrypts the stored values to the text that was
            // given.
            var stored = Client.GetProxyConfig();
            Assert.Equal((true, "http://127.0.0.1:3128", "user", "secret"), (stored.InUse, stored.Address, stored.Username, stored.Password));

            // With InUse false, only the flag is stored: the address and credentials sent are
            // ignored, and the earlier ones stay.
            Assert.True(Client.SetProxyConfig(new ProxyData { InUse = false, Address = "other", Username = "other", Password = "other" }));
            stored = Client.GetProxyConfig();
            Assert.Equal((false, "http://127.0.0.1:3128", "user", "secret"), (stored.InUse, stored.Address, stored.Username, stored.Password));
        }

        [Fact]
        public void GetProxyConfig_CredentialsThatDoNotDecrypt_GiveEmptyText()
        {
            // One value isn't Base64 at all, and the other is Base64 of bytes that SetProxyConfig
            // never wrote; both read back as empty strings instead of throwing.
            RegistryService.SetValue(RegValue.ProxyUsername, "not base64!");
            RegistryService.SetValue(RegValue.ProxyPassword, Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }));
            var stored = Client.GetProxyConfig();
            Assert.Equal((string.Empty, string.Empty), (stored.Username, stored.Password));
        }
    }
}
