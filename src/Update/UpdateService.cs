/*
 * Fetches a plain-text version document, decides whether a newer release or beta is offered, and
 * can then download and start that installer. CheckUpdates reads the address from the registry,
 * parses the text into a case-insensitive dictionary, checks the entries and fills an
 * UpdateConfig. DownloadAndUpdate acts only on a config that CheckUpdates marked as new and
 * error-free, so the check must run first. Both calls build their client through CreateClient for
 * the proxy and time-out, and report failures through SetError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Logger;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Update
{
    /// <summary>
    /// Checks the update address for a newer version and downloads and starts its installer.
    ///
    /// The version document is plain text, one "name=value" per line (blank lines and lines
    /// starting with '#' are skipped; a name is case-insensitive):
    ///   version=5.4.1.0                    the latest release (required)
    ///   url=https://host/setup.exe         its installer (required)
    ///   beta=5.5.0.1                       the latest beta (optional)
    ///   betaurl=https://host/beta.exe      its installer (required with beta)
    ///   message=First line|Second line     a vendor notice, '|' between lines (optional)
    /// Anything else, such as the page of a captive portal, is a wrong format (text 603).
    /// </summary>
    internal class UpdateService
    {
        /// <summary>
        /// Used when the registry holds no UpdateAddress value.
        /// </summary>
        private const string DefaultUpdateAddress = "https://www.vendor.example/wfc/update.txt";
        private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Never throws: a failure comes back as HasError with its text.
        /// </summary>
        public async Task<UpdateConfig> CheckUpdates(ProxyData proxy, bool includeBeta)
        {
            var updateConfig = new UpdateConfig();
            var address = RegistryService.GetValue(RegValue.UpdateAddress, DefaultUpdateAddress);

            string document;

            try
            {
                using (var client = CreateClient(proxy, CheckTimeout))
                {
                    // GetStringAsync throws on a non-success status, so an error page from the
                    // server ends here rather than in Parse.
                    document = await client.GetStringAsync(address).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                SetError(updateConfig, ex);
                return updateConfig;
            }

            var values = Parse(document);

            // Version.TryParse needs at least two parts: "5.4" passes, "5" fails, and either
            // failure rejects the whole document.
            if (!TryGetVersion(values, "version", out var version) || !TryGetUri(values, "url", out var url))
            {
                updateConfig.HasError = true;
                updateConfig.ExceptionKey = "603";
                return updateConfig;
            }

            // A betaurl line without a beta line is ignored. A beta line without a valid betaurl
            // makes the whole document wrong.
            var hasBeta = TryGetVersion(values, "beta", out var beta);
            var hasBetaUrl = TryGetUri(values, "betaurl", out var betaUrl);

            if (hasBeta && !hasBetaUrl)
            {
                updateConfig.HasError = true;
                updateConfig.ExceptionKey = "603";
                return updateConfig;
            }

            var current = Assembly.GetExecutingAssembly().GetName().Version;

            if (includeBeta && hasBeta && beta > version && beta > current)
            {
                updateConfig.IsNewVersion = true;
                updateConfig.IsBetaVersion = true;
                updateConfig.Version = beta.ToString();
                updateConfig.Url = betaUrl.AbsoluteUri;
                updateConfig.InstallerLocation = GetInstallerLocation(betaUrl);
            }
            else if (version > current)
            {
                updateConfig.IsNewVersion = true;
                updateConfig.Version = version.ToString();
                updateConfig.Url = url.AbsoluteUri;
                updateConfig.InstallerLocation = GetInstallerLocation(url);
            }

            // This runs whether or not a version is new. A document without a message stores an
            // empty string, which clears any earlier notice. A failed check returns before this
            // line and leaves the stored notice alone.
            values.TryGetValue("message", out var message);
            updateConfig.Message = message;
            RegistryService.SetValue(RegValue.VendorMessage, message ?? string.Empty);

            return updateConfig;
        }

        /// <summary>
        /// Downloads the installer of a found version to InstallerLocation and starts it. Never
        /// throws: a failure comes back as HasError with its text.
        /// </summary>
        public async Task DownloadAndUpdate(UpdateConfig updateConfig, ProxyData proxy)
        {
            if (!updateConfig.IsNewVersion || updateConfig.HasError)
            {
                return;
            }

            try
            {
                // ResponseHeadersRead lets the body stream into the file instead of being buffered
                // whole in memory.
                using (var client = CreateClient(proxy, DownloadTimeout))
                using (var response = await client.GetAsync(updateConfig.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    // Throws on an error status, so an error page is never saved and run as the
                    // installer.
                    response.EnsureSuccessStatusCode();

                    // File.Create overwrites a file of the same name. The using block closes the
                    // file before Process.Start opens it.
                    using (var file = File.Create(updateConfig.InstallerLocation))
                    {
                        await response.Content.CopyToAsync(file).ConfigureAwait(false);
                    }
                }

                // Shell execution opens the file by its extension. The process is not waited on,
                // and the Process object is released at once.
                Process.Start(new ProcessStartInfo(updateConfig.InstallerLocation) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(210, "The new version could not be downloaded or started.", "Url: " + updateConfig.Url, "Exception: " + ex.Message);
                SetError(updateConfig, ex);
            }
        }

        private static HttpClient CreateClient(ProxyData proxy, TimeSpan timeout)
        {
            var handler = new HttpClientHandler();

            // The proxy is set only when it is in use and has an address. Credentials are added
            // only with a user name. Otherwise the handler keeps its defaults.
            if (proxy != null && proxy.InUse && !string.IsNullOrWhiteSpace(proxy.Address))
            {
                var webProxy = new WebProxy(proxy.Address);

                if (!string.IsNullOrEmpty(proxy.Username))
                {
                    webProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                }

                handler.Proxy = webProxy;
                handler.UseProxy = true;
            }

            // The client owns the handler and disposes it with itself.
            return new HttpClient(handler) { Timeout = timeout };
        }

        /// <summary>
        /// HttpClient reports its time-out as a cancelled task.
        /// </summary>
        private static void SetError(UpdateConfig updateConfig, Exception ex)
        {
            updateConfig.HasError = true;

            // A time-out gets key "604" with no text. Any other failure keeps its message and
            // leaves ExceptionKey unset.
            if (ex is TaskCanceledException)
            {
                updateConfig.ExceptionKey = "604";
            }
            else
            {
                updateConfig.Exception = ex.Message;
            }
        }

        private static Dictionary<string, string> Parse(string document)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Splitting on both '\r' and '\n' handles CRLF and LF endings alike.
            foreach (var line in document.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = line.Trim();
                var index = text.IndexOf('=');

                // index <= 0 drops lines with no '=' or with an empty name.
                if (text.Length == 0 || text[0] == '#' || index <= 0)
                {
                    continue;
                }

                values[text.Substring(0, index).Trim()] = text.Substring(index + 1).Trim();
            }

            return values;
        }

        private static bool TryGetVersion(Dictionary<string, string> values, string name, out Version version)
        {
            version = null;
            return values.TryGetValue(name, out var text) && System.Version.TryParse(text, out version);
        }

        /// <summary>
        /// Only an http or https address that names a file counts.
        /// </summary>
        private static bool TryGetUri(Dictionary<string, string> values, string name, out Uri uri)
        {
            uri = null;
            return values.TryGetValue(name, out var text)
                && Uri.TryCreate(text, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(Path.GetFileName(uri.LocalPath));
        }

        private static string GetInstallerLocation(Uri url)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
        }
    }
}
