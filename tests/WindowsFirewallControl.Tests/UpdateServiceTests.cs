/*
 * Tests the update check and the download of UpdateService against an HttpListener on the loopback
 * address that answers one request with a chosen document or with a 404. UpdateService reads its
 * address from RegValue.UpdateAddress, so each test writes that value before it calls the service.
 * The checks look at the UpdateConfig that comes back and at the vendor message kept in the
 * registry.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Update;
using Xunit;

namespace WindowsFirewallControl.Tests
{
    /// <summary>UpdateService against a version document served on this machine.</summary>
    public class UpdateServiceTests
    {
        /// <summary>
        /// A version document made of key=value lines: a release and a beta, each numbered above
        /// the running assembly, with installer links whose file names the rows expect.
        /// </summary>
        private const string Releases = "version=99.1\nurl=http://127.0.0.1/r.exe\nbeta=99.2\nbetaurl=http://127.0.0.1/b.exe\n";

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released again
            // before the HttpListener or the failing call uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Serves one answer (null: 404) at a free local address and runs the call against it.</summary>
        private static async Task<T> Serve<T>(string document, Func<string, Task<T>> call)
        {
            // The listener serves any path under this prefix, so the call is handed the prefix
            // plus a file name.
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Not awaited: a call that never asks would hang the test; disposing the listener ends it.
                _ = listener.GetContextAsync().ContinueWith(t =>
                {
                    // A null document gives status 404 with a short body, and anything else gives
                    // 200 with the document encoded as UTF-8.
                    var response = t.Result.Response;
                    response.StatusCode = document == null ? 404 : 200;
                    var body = Encoding.UTF8.GetBytes(document ?? "not found");
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                });
                // The await stays inside the using block, so the listener lives until the call has
                // its answer.
                return await call(prefix + "file");
            }
        }

        [Theory]
        [InlineData(Releases, false, "r.exe", null, null)]
        [InlineData(Releases + "message=Notice|Second line", true, "b.exe", null, "Notice|Second line")]
        [InlineData("version={current}\nurl=http://127.0.0.1/r.exe", true, null, null, null)]
        [InlineData("<html>Sign in to the network</html>", false, null, "603", null)]
        [InlineData("version=99.1\nurl=http://127.0.0.1/r.exe\nbeta=99.2", true, null, "603", null)]
        public async Task CheckUpdates_ReadsTheVersionDocument(string document, bool includeBeta, string installer, string errorKey, string message)
        {
            // The version of the assembly under test; the third row serves exactly this version
            // and expects no update.
            var current = typeof(UpdateService).Assembly.GetName().Version.ToString();
            // An older message is stored first, so the check can show it is replaced by the
            // document's message, or by an empty string when the document has none.
            RegistryService.SetValue(RegValue.VendorMessage, "old notice");

            var config = await Serve(document.Replace("{current}", current), address =>
            {
                RegistryService.SetValue(RegValue.UpdateAddress, address);
                return new UpdateService().CheckUpdates(null, includeBeta);
            });

            // Tracing the rows: with beta excluded, the release wins; with beta included, the
            // higher beta and its message win. A version equal to the running one means no update
            // and no error. A page that isn't a version document, or a beta line without its url
            // line, gives error key 603.
            Assert.Equal((errorKey != null, errorKey), (config.HasError, config.ExceptionKey));
            Assert.Equal((installer != null, installer == "b.exe"), (config.IsNewVersion, config.IsBetaVersion));
            if (installer != null)
            {
                Assert.Equal(installer == "b.exe" ? "99.2" : "99.1", config.Version);
                Assert.Equal("http://127.0.0.1/" + installer, config.Url);
                // The installer goes into the temp folder under the file name taken from its URL.
                Assert.Equal(Path.Combine(Path.GetTempPath(), installer), config.InstallerLocation);
            }
            if (errorKey == null)
            {
                Assert.Equal(message, config.Message);
                Assert.Equal(message ?? string.Empty, RegistryService.GetValue(RegValue.VendorMessage, "missing"));
            }
        }

        [Fact]
        public async Task CheckUpdatesAndDownload_ReportFailuresInsteadOfThrowing()
        {
            // Nothing listens on this fresh port, so the check cannot connect; it has to come back
            // with HasError set rather than throw.
            RegistryService.SetValue(RegValue.UpdateAddress, $"http://127.0.0.1:{FreePort()}/file");
            var check = await new UpdateService().CheckUpdates(null, false);
            Assert.True(check.HasError);

            var installer = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
            // The download gets a 404, so DownloadAndUpdate has to mark the config it was handed
            // with HasError and leave no installer file behind.
            var download = await Serve(null, async address =>
            {
                var config = new UpdateConfig { IsNewVersion = true, Url = address, InstallerLocation = installer };
                await new UpdateService().DownloadAndUpdate(config, null);
                return config;
            });
            Assert.True(download.HasError);
            Assert.False(File.Exists(installer));
        }
    }
}
