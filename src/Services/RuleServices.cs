/*
 * Creates firewall rules for programs picked either in a file dialog or by waiting for the user to
 * activate a program's window, and turns stored protocol numbers and ICMP type:code lists into
 * display text. Both creation paths build Rule objects with protocol 256 and the current
 * direction, then pass them to CreateRule. CreateRule fills in location, interface types and
 * group, sends each rule to the elevated proxy client and refreshes the rules panel on the UI
 * thread. The window-capture path hands the program path from a timer thread back to the caller
 * through the static m_ProgramPath field, which is cleared after use.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Utils;
using WindowsFirewallControl.Views;
using Timer = System.Timers.Timer;

namespace WindowsFirewallControl.Services
{
    internal static class RuleServices
    {
        #region Private Fields

        /// <summary>
        /// Open-file dialog filter in description|patterns form; the patterns after the bar are
        /// what the dialog matches against.
        /// </summary>
        private const string ProgramFileFilter = "Applications (*.exe; *.dll; *.bin; *.setup *.scr *.tmp)|*.exe;*.dll;*.bin;*.setup;*.scr;*.tmp";

        /// <summary>
        /// Keys are IP protocol numbers; 256 lies outside the 0-255 protocol range and gets
        /// translated text instead of a protocol name.
        /// </summary>
        private static readonly Dictionary<int, string> Protocols = new Dictionary<int, string>
        {
            { 0, "HOPOPT" },
            { 1, "ICMPv4" },
            { 2, "IGMP" },
            { 6, "TCP" },
            { 17, "UDP" },
            { 41, "IPv6" },
            { 43, "IPv6-Route" },
            { 44, "IPv6-Frag" },
            { 47, "GRE" },
            { 50, "IPv6-ESP" },
            { 51, "IPv6-AH" },
            { 58, "ICMPv6" },
            { 59, "IPv6-NoNxt" },
            { 60, "IPv6-Opts" },
            { 112, "VRRP" },
            { 113, "PGM" },
            { 115, "L2TP" },
            { 256, TranslationService.GetValue("780") }
        };

        /// <summary>
        /// Keys are "type:code" strings as stored on rules, with "*" as a wildcard; only exact key
        /// matches are renamed.
        /// </summary>
        private static readonly Dictionary<string, string> Icmp4Types = new Dictionary<string, string>
        {
            { "*", "All ICMP Types" },
            { "2:*", "Packet Too Big" },
            { "3:*", "Destination Unreachable" },
            { "3:4", "Type 3, Code 4" },
            { "4:*", "Source Quench" },
            { "5:*", "Redirect" },
            { "8:*", "Echo Request" },
            { "9:*", "Router Advertisement" },
            { "10:*", "Router Solicitation" },
            { "11:*", "Time Exceeded" },
            { "12:*", "Parameter Problem" },
            { "13:*", "Timestamp Request" },
            { "17:*", "Address Mask Request" }
        };

        private static readonly Dictionary<string, string> Icmp6Types = new Dictionary<string, string>
        {
            { "*", "All ICMP Types" },
            { "1:*", "Destination Unreachable" },
            { "2:*", "Packet Too Big" },
            { "3:*", "Time Exceeded" },
            { "3:4", "Type 3, Code 4" },
            { "4:*", "Parameter Problem" },
            { "128:*", "Echo Request" },
            { "130:*", "Multicast Listener Query" },
            { "131:*", "Multicast Listener Report" },
            { "132:*", "Multicast Listener Done" },
            { "133:*", "Router Solicitation" },
            { "134:*", "Router Advertisement" },
            { "135:*", "Neighbor Discovery Solicitation" },
            { "136:*", "Neighbor Discovery Advertisement" },
            { "137:*", "Redirect" },
            { "143:*", "Multicast Listener Report" }
        };

        /// <summary>
        /// Written by the timer callback in ClickAndCreateRule and read after the dialog closes;
        /// null means no program was captured.
        /// </summary>
        private static string m_ProgramPath;

        #endregion

        #region Internal Methods

        internal static void BrowseAndCreateRule(Window parentWindow, RuleAction action)
        {
            // Topmost is set for the dialog's lifetime and reset on every exit path below.
            parentWindow.Topmost = true;

            string[] fileNames = null;
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                DefaultExt = "exe",
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = ProgramFileFilter,
                Multiselect = true,
                Title = TranslationService.GetValue("021")
            };

            // ShowDialog returns a nullable bool, so cancel or close leaves fileNames null.
            if (openFileDialog.ShowDialog() == true)
                fileNames = openFileDialog.FileNames;

            if (fileNames == null)
            {
                parentWindow.Topmost = false;
                return;
            }

            // Multiselect allows several files, giving one rule per file, all sent in a single
            // CreateRule call.
            var rules = fileNames.Select(fileName => new Rule
            {
                Program = fileName,
                Protocol = 256,
                Action = action,
                Direction = GetDirection(),
                Source = TranslationService.GetValue("233")
            }).ToList();

            CreateRule(rules);

            parentWindow.Topmost = false;
        }

        internal static void ClickAndCreateRule(Window parentWindow, RuleAction action)
        {
            parentWindow.Topmost = true;

            var userDialog = new UserDialog((int)action)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow
            };

            // Polls every 2000 ms; the Elapsed handler runs off the UI thread while ShowDialog
            // below blocks.
            var timer = new Timer { Interval = 2000 };
            timer.Elapsed += (a, b) =>
            {
                var hWnd = NativeMethodsWrapper.GetActiveWindow();
                var filePath = NativeMethodsWrapper.GetProcessPath(hWnd).Trim();

                if (hWnd > 0)
                {
                    // Accepts only paths whose second character is ':' (drive-letter paths such as
                    // "C:\..."), and excludes this application's own executable.
                    if (filePath.Length > 1 && filePath[1].ToString(CultureInfo.InvariantCulture) == ":" &&
                        string.Compare(filePath, App.ApplicationLocation, StringComparison.InvariantCultureIgnoreCase) != 0 &&
                        !string.IsNullOrWhiteSpace(filePath))
                    {
                        // Stopping first keeps a later tick from overwriting the captured path.
                        timer.Stop();
                        m_ProgramPath = filePath;
                        // The dialog belongs to the UI thread, so it must be closed through the
                        // dispatcher rather than from the timer thread.
                        Application.Current.Dispatcher.Invoke(userDialog.Close);
                    }
                }
            };

            timer.Start();
            // Returns when the user closes the dialog or when the timer closes it after capturing
            // a path.
            userDialog.ShowDialog();
            timer.Close();

            if (m_ProgramPath != null)
            {
                CreateRule(new List<Rule>
                {
                    new Rule
                    {
                        Program = m_ProgramPath,
                        Protocol = 256,
                        Action = action,
                        Direction = GetDirection(),
                        Source = TranslationService.GetValue("234")
                    }
                });

                // Cleared so a later call that captures nothing does not reuse this path.
                m_ProgramPath = null;
            }

            parentWindow.Topmost = false;
        }

        /// <summary>
        /// When isShellIntegrationRule is true, rules must be non-empty, because the balloon reads
        /// rules.Last().
        /// </summary>
        internal static void CreateRule(IList<Rule> rules, bool isShellIntegrationRule = false)
        {
            foreach (var rule in rules)
            {
                rule.InterfaceTypes = "All";
                rule.Location = GetLocation();
                // An empty or null group falls back to the default group.
                rule.Group = string.IsNullOrEmpty(rule.Group) ? ProfilesService.DefaultGroup : rule.Group;

                Manager.Instance.ProxyClientElevated.CreateRule(rule);
            }

            // The rule list refresh and the tray balloon touch UI objects, so they run on the
            // dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Manager.Instance.ViewManager.RulesPanel != null)
                {
                    if (Manager.Instance.ViewManager.RulesPanel.ViewModel != null)
                    {
                        Manager.Instance.ViewManager.RulesPanel.ViewModel.Refresh(false);
                    }
                }

                if (isShellIntegrationRule)
                {
                    // The balloon reflects only the last rule: its action picks the message and
                    // its program is shown.
                    Manager.Instance.NotifyIcon.ShowBalloonTip(3, rules.Last().Action == RuleAction.Block
                        ? TranslationService.GetValue("013")
                        : TranslationService.GetValue("012"), rules.Last().Program, System.Windows.Forms.ToolTipIcon.None);
                }
            });
        }

        /// <summary>
        /// Maps the current location setting to a code; All and any unlisted value give
        /// int.MaxValue, and the mixed cases return literal values (for example DomainPublic
        /// returns 5).
        /// </summary>
        internal static int GetLocation()
        {
            switch (Manager.Instance.Location)
            {
                case RuleLocation.All: return int.MaxValue;
                case RuleLocation.Domain: return LocationCode.Domain;
                case RuleLocation.Private: return LocationCode.Private;
                case RuleLocation.DomainPrivate: return 3;
                case RuleLocation.Public: return LocationCode.Public;
                case RuleLocation.DomainPublic: return 5;
                case RuleLocation.PrivatePublic: return 6;
                default: return int.MaxValue;
            }
        }

        internal static RuleDirection GetDirection()
        {
            return Manager.Instance.Direction;
        }

        internal static string GetProtocol(int protocolNumber)
        {
            if (Protocols.TryGetValue(protocolNumber, out string protocolName))
            {
                // For 256 the translated text is fetched again on each call instead of using the
                // table value built when the type initialized.
                return protocolNumber switch
                {
                    256 => TranslationService.GetValue("780"),
                    _ => protocolName
                };
            }

            // Unknown numbers come back as plain decimal text, e.g. 132 gives "132".
            return protocolNumber.ToString(CultureInfo.InvariantCulture);
        }

        internal static string GetIcmpTypesAndCodes(RuleData ruleData)
        {
            if (ruleData.IcmpTypesAndCodes == null)
                return null;

            var icmpTypesAndCodes = ruleData.IcmpTypesAndCodes;

            // Only protocol 1 uses the ICMPv4 names and 58 the ICMPv6 names; any other protocol
            // gets the string unchanged.
            return ruleData.Protocol switch
            {
                1 => ReplaceIcmpTypes(icmpTypesAndCodes, Icmp4Types),
                58 => ReplaceIcmpTypes(icmpTypesAndCodes, Icmp6Types),
                _ => icmpTypesAndCodes
            };
        }

        /// <summary>
        /// Splits on commas, swaps each entry that matches a key exactly and keeps the others. With
        /// ICMPv4, "8:*,3:4,99:1" gives "Echo Request,Type 3, Code 4,99:1", so the result can hold
        /// more commas than the input.
        /// </summary>
        private static string ReplaceIcmpTypes(string icmpTypesAndCodes, IReadOnlyDictionary<string, string> names)
        {
            var entries = icmpTypesAndCodes.Split(',');
            var count = entries.Length;

            while (count-- > 0)
            {
                if (names.ContainsKey(entries[count]))
                {
                    entries[count] = names[entries[count]];
                }
            }

            return string.Join(",", entries);
        }

        #endregion
    }
}
