/*
 * Calls the static helper services directly, without a service host, for URL lookup lists, string
 * matching, path and name resolution and typed registry values. The registry tests use the current
 * user's key through RegistryService, the same key the proxy tests touch, and one of them opens
 * the key directly by its path.
 */
using Microsoft.Win32;
using System;
using System.IO;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;
using Xunit;

namespace WindowsFirewallControl.Tests
{
    public class ServicesTests
    {
        /// <summary>The index of a lookup site comes from the registry: anything unusable means the first site.</summary>
        [Theory]
        [InlineData("ip", null, 0)]
        [InlineData("ip", "abc", 0)]
        [InlineData("ip", "2", 2)]
        [InlineData("ip", 3, 0)]
        [InlineData("file", 1, 1)]
        [InlineData("file", 2, 0)]
        [InlineData("whois", 6, 6)]
        [InlineData("whois", 7, 0)]
        [InlineData("port", 1, 0)]
        public void UrlServices_GivesTheIndexedSite_OrTheFirstOne(string list, object index, int expected)
        {
            // The expected index follows from the rows: a string that parses as a number, such as
            // "2", counts like that number, while null or text that doesn't parse gives 0. An
            // index beyond a list's range also gives 0: 3 is out of range for the IP list, 2 for
            // the file list, 7 for the WHOIS list, and already 1 for the port list.
            switch (list)
            {
                case "ip": Assert.Equal(UrlServices.UrlCheckIp[expected], UrlServices.GetUrlCheckIp(index)); break;
                case "file": Assert.Equal(UrlServices.UrlCheckFile[expected], UrlServices.GetUrlCheckFile(index)); break;
                case "whois": Assert.Equal(UrlServices.UrlCheckWhoIs[expected], UrlServices.GetUrlCheckWhoIs(index)); break;
                default: Assert.Equal(UrlServices.UrlCheckPort[expected], UrlServices.GetUrlCheckPort(index)); break;
            }
        }

        [Theory]
        [InlineData("C:\\Tools\\App.exe", "app", StringComparison.OrdinalIgnoreCase, true)]
        [InlineData("C:\\Tools\\App.exe", "app", StringComparison.Ordinal, false)]
        [InlineData(null, "app", StringComparison.OrdinalIgnoreCase, false)]
        [InlineData("", "", StringComparison.OrdinalIgnoreCase, false)]
        public void StringServices_Contains_FollowsTheComparison_AndNeverMatchesNoText(string source, string value, StringComparison mode, bool expected)
        {
            // A null source never matches, and neither does an empty value in an empty source,
            // unlike string.Contains; otherwise the comparison decides, so the letter case matters
            // only with Ordinal.
            Assert.Equal(expected, StringServices.Contains(source, value, mode));
        }

        [Theory]
        [InlineData("\\device\\mup\\server\\share\\app.exe", "\\\\server\\share\\app.exe")]
        [InlineData("System", "System")]
        [InlineData("", "System")]
        [InlineData("'%%14593", "System")]
        [InlineData("-", "System")]
        [InlineData("app.exe", "app.exe")]
        public void RulesService_ResolvePath_MapsNetworkAndSystemInputs_ElseKeepsTheInput(string input, string expected)
        {
            // A path under the \device\mup prefix becomes a UNC path, and "System", the empty
            // string and the other two special inputs of the rows all map to "System"; anything
            // else, such as a bare file name, comes back unchanged. The second argument is 0 in
            // every row.
            Assert.Equal(expected, RulesService.ResolvePath(input, 0));
        }

        [Fact]
        public void RulesService_ResolveName_PrefersTheFileDescription_ThenTheFileName()
        {
            // An empty path gives null, and "System" gives a fixed display name. An existing file
            // gives the description from its version info, here that of the test assembly, while a
            // file that doesn't exist gives its file name.
            Assert.Null(RulesService.ResolveName(string.Empty));
            Assert.Equal("NT Kernel & System", RulesService.ResolveName("System"));
            Assert.Equal("WindowsFirewallControl.Tests", RulesService.ResolveName(typeof(ServicesTests).Assembly.Location));
            Assert.Equal("missing.exe", RulesService.ResolveName(Path.Combine(Path.GetTempPath(), "missing.exe")));
        }

        [Fact]
        public void RegistryService_ValuesComeBackAsTheTypeTheyWereStoredAs()
        {
            // The calls store a bool, an int, an enum and a string; each read passes a default of
            // the same type, and that type decides how the stored value is converted back.
            RegistryService.SetValue(RegValue.LogAutoLoad, true);
            RegistryService.SetValue(RegValue.LogEntries, 250);
            RegistryService.SetValue(RegValue.RuleDirection, RuleDirection.In);
            RegistryService.SetValue(RegValue.NotificationSoundFile, @"C:\sound.wav");

            Assert.True(RegistryService.GetValue(RegValue.LogAutoLoad, false));
            Assert.Equal(250, RegistryService.GetValue(RegValue.LogEntries, 0));
            Assert.Equal(RuleDirection.In, RegistryService.GetValue(RegValue.RuleDirection, RuleDirection.Out));
            Assert.Equal(@"C:\sound.wav", RegistryService.GetValue(RegValue.NotificationSoundFile, string.Empty));
        }

        [Fact]
        public void RegistryService_MissingOrUnconvertibleValue_GivesTheDefault()
        {
            // Opens the key directly and removes LogDays so that the first read finds no value;
            // passing false keeps DeleteValue from throwing when the value is already gone.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Windows Firewall Control"))
            {
                key.DeleteValue(nameof(RegValue.LogDays), false);
            }
            Assert.Equal(7, RegistryService.GetValue(RegValue.LogDays, 7));

            // These strings parse as neither an int, a bool nor a RuleDirection, so each read
            // falls back to the default it was given instead of throwing.
            RegistryService.SetValue(RegValue.LogDays, "many");
            RegistryService.SetValue(RegValue.LogAutoLoad, "maybe");
            RegistryService.SetValue(RegValue.RuleDirection, "Sideways");
            Assert.Equal(7, RegistryService.GetValue(RegValue.LogDays, 7));
            Assert.True(RegistryService.GetValue(RegValue.LogAutoLoad, true));
            Assert.Equal(RuleDirection.BothWays, RegistryService.GetValue(RegValue.RuleDirection, RuleDirection.BothWays));
        }
    }
}
