using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Logger;

namespace WindowsFirewallControl.Services
{
    /// <summary>
    /// Exports the whole policy or a selection of rules to a file the user picks; the service
    /// writes the file.
    /// </summary>
    internal static class PolicyServices
    {
        private const string PolicyFileFilter = "Policy files (*.wfw)|*.wfw|All files (*.*)|*.*";

        /// <summary>
        /// With all set, the rules argument is not read and the service exports every rule.
        /// </summary>
        internal static async Task ExportRules(List<RuleData> rules, bool all)
        {
            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = "wfw",
                Filter = PolicyFileFilter,
                OverwritePrompt = true,
                Title = TranslationService.GetValue("411")
            };

            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            var fileDataMessage = new FileDataMessage
            {
                FilePath = saveFileDialog.FileName,
                Partial = !all
            };

            if (!all)
            {
                fileDataMessage.Rules.AddRange(rules.Select(x => x.Rule));
            }

            var exported = false;

            try
            {
                exported = await Manager.Instance.ProxyClient.ExportPolicy(fileDataMessage);
            }
            catch (Exception ex)
            {
                Log.Error(207, "The policy file could not be exported.", "File: " + saveFileDialog.FileName, "Exception: " + ex.Message);
            }

            var title = exported
                ? TranslationService.GetValue(all ? "017" : "023")
                : TranslationService.GetValue("025");

            Manager.Instance.NotifyIcon.ShowBalloonTip(3, title, saveFileDialog.FileName, System.Windows.Forms.ToolTipIcon.None);
        }
    }
}
