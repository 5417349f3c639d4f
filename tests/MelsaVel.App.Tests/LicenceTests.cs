using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The licence checks as they are, with no licence server: activation fails and the app stays
    /// unlicensed; licence, policy and key files on disk are read as the code says and prove
    /// nothing by themselves. Nothing here makes a check pass: no key, no signature the server
    /// gave, no confirmation. The "server" is a loopback port that takes the request and hangs up
    /// without answering. Runs alone: it changes SourceService's address and the app's licence state.
    /// </summary>
    [Collection("App settings")]
    public class LicenceTests : IDisposable
    {
        private static string InHome(string name) => LicenseFiles.PathOf(LicenseLocation.User, name);
        private static readonly string LicenceFile = InHome(LicenseFiles.LicenseFileName);
        private static readonly string PolicyFile = InHome(LicenseFiles.PolicyFileName);
        private static readonly string KeyFile = InHome(LicenseFiles.KeyFileName);

        private readonly TcpListener noServer = new TcpListener(IPAddress.Loopback, 0);
        private readonly string vendorServer = SourceService.ServerURL;

        public LicenceTests()
        {
            Directory.CreateDirectory(LicenseFiles.Folder(LicenseLocation.User));
            noServer.Start();
            SourceService.ServerURL = "http://127.0.0.1:" + ((IPEndPoint)noServer.LocalEndpoint).Port + "/melsa-api/";
        }

        public void Dispose()
        {
            noServer.Stop();
            SourceService.ServerURL = vendorServer;
            foreach (var path in new[] { LicenceFile, PolicyFile, KeyFile }) File.Delete(path);
            AppDelegate.License.LoadSaved();
        }

        /// <summary>Takes the app's next request, hangs up without an answer; its first line and JSON body.</summary>
        private (string, JsonElement) HangUpOnNextRequest()
        {
            var accept = noServer.AcceptTcpClientAsync();
            Assert.True(accept.Wait(TimeSpan.FromSeconds(5)), "the app sent no request");
            using var client = accept.Result;
            var stream = client.GetStream();
            var bytes = new MemoryStream();
            var buffer = new byte[4096];
            string text;
            int headerEnd, length = -1;
            while (true)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                Assert.True(n > 0, "the request ended early");
                bytes.Write(buffer, 0, n);
                text = Encoding.UTF8.GetString(bytes.ToArray());
                headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                if (length < 0)
                {
                    var line = Array.Find(text.Substring(0, headerEnd).Split("\r\n"), l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                    length = int.Parse(line.Substring("Content-Length:".Length).Trim());
                }
                if (bytes.Length >= headerEnd + 4 + length) break;
            }
            string body = text.Substring(headerEnd + 4);
            return (text.Substring(0, text.IndexOf("\r\n", StringComparison.Ordinal)), JsonDocument.Parse(body).RootElement.Clone());
        }

        private static void WriteLicence(string deviceID, string sign, string updatesUntil)
        {
            // Plain data as a licence file holds it; the signature is no server's.
            File.WriteAllText(LicenceFile, JsonSerializer.Serialize(new
            {
                device_id = deviceID,
                license_key = "MELSA-LICENCE-TEST-KEY",
                sign,
                updates_until = updatesUntil,
            }));
        }

        /// <summary>
        /// The job: the register window's activation (SourceService.RegisterLicense with the typed
        /// key) when no licence server answers. The call does not block, the request carries the
        /// trimmed key and this PC's id to the configured address, and afterwards nothing is saved
        /// and the app is not licensed, so every free-plan gate (IsLicensed) stays shut.
        /// Not reached: the failure's report (an Alert and the handler's code 1) comes through
        /// Application.Current's dispatcher, which is WPF.
        /// </summary>
        [Fact]
        public void ActivatingAKeyWithNoLicenceServerLeavesTheAppUnlicensed()
        {
            SourceService.RegisterLicense("  MELSA-LICENCE-TEST-KEY \r\n", (_, _) => { });

            var (line, body) = HangUpOnNextRequest();
            Assert.StartsWith("POST /melsa-api/licenses/activate ", line);
            Assert.Equal("MELSA-LICENCE-TEST-KEY", body.GetProperty("license_key").GetString());
            Assert.Equal(LicenseService.DeviceIDFor(LicenseLocation.User), body.GetProperty("device_id").GetString());

            Thread.Sleep(300);
            Assert.False(File.Exists(LicenceFile));
            AppDelegate.License.Check();
            Assert.Null(AppDelegate.License.Current);
            Assert.False(AppDelegate.License.IsLicensed());
        }

        /// <summary>
        /// A saved licence of this PC whose updates ended is taken as the one in use (the
        /// preferences show it, with its days past the end) and sent to the server for
        /// confirmation; unconfirmed it does not count, and a server that does not answer leaves it so.
        /// </summary>
        [Fact]
        public void AnExpiredLicenceOnDiskIsCheckedWithTheServerAndDoesNotCount()
        {
            string device = LicenseService.DeviceIDFor(LicenseLocation.User);
            WriteLicence(device, "melsa-licence-test-expired", "2020-01-31T00:00:00Z");

            AppDelegate.License.LoadSaved();
            Assert.Equal("melsa-licence-test-expired", AppDelegate.License.GetSign());
            Assert.True(AppDelegate.License.DayBeforeExpiration < 0);
            Assert.False(AppDelegate.License.IsLicensed());

            var (line, body) = HangUpOnNextRequest();
            Assert.StartsWith("POST /melsa-api/licenses/verify ", line);
            Assert.Equal("melsa-licence-test-expired", body.GetProperty("sign").GetString());
            Assert.Equal(device, body.GetProperty("device_id").GetString());
            Thread.Sleep(300);
            Assert.False(AppDelegate.License.IsLicensed());
        }

        /// <summary>A licence made for another machine is kept as the one shown but never sent for confirmation, and never counts.</summary>
        [Fact]
        public void ALicenceOfAnotherMachineIsNotCheckedAndDoesNotCount()
        {
            WriteLicence(Guid.NewGuid().ToString("D").ToUpperInvariant(), "melsa-licence-test-other-machine", "2099-01-31T00:00:00Z");

            AppDelegate.License.LoadSaved();
            Assert.Equal("melsa-licence-test-other-machine", AppDelegate.License.GetSign());
            Assert.False(AppDelegate.License.IsLicensed());
            Thread.Sleep(300);
            Assert.False(noServer.Pending());
        }

        /// <summary>
        /// A licence file that is not one (not JSON, not an object, no signature, far too big) is no
        /// licence: nothing is in use, nothing is sent, the app is unlicensed.
        /// </summary>
        [Fact]
        public void ADamagedLicenceFileIsNoLicence()
        {
            string device = LicenseService.DeviceIDFor(LicenseLocation.User);
            var damaged = new[]
            {
                Encoding.UTF8.GetBytes("{\"device_id\": \"" + device + "\", \"sign\": "),
                Encoding.UTF8.GetBytes("[\"" + device + "\"]"),
                Encoding.UTF8.GetBytes("{\"device_id\": \"" + device + "\", \"license_key\": \"MELSA-LICENCE-TEST-KEY\"}"),
                new byte[(1 << 20) + 1],
            };
            foreach (var bytes in damaged)
            {
                File.WriteAllBytes(LicenceFile, bytes);
                AppDelegate.License.LoadSaved();
                Assert.Null(AppDelegate.License.Current);
                Assert.False(AppDelegate.License.IsLicensed());
            }
            Assert.False(noServer.Pending());
        }

        /// <summary>
        /// With no policy stored (no file, a file that is not a policy, or one that switches nothing
        /// off) every feature stays on; crash reports lock only while a key is awaited. (A stored
        /// policy that switches a feature off is applied through Application.Current's dispatcher:
        /// WPF, not reached here.)
        /// </summary>
        [Fact]
        public void WithNoPolicyStoredEveryFeatureStaysOn()
        {
            foreach (var stored in new[] { null, "{\"disable_features\": {\"mcp\": \"yes\"}}", "{\"disable_features\": {\"mcp\": false}}" })
            {
                if (stored == null) File.Delete(PolicyFile);
                else File.WriteAllText(PolicyFile, stored);
                LicensePolicy.Reload(null);
                Assert.Null(LicensePolicy.Current);
                foreach (var feature in LicenseFeatureNames.All)
                    Assert.False(LicensePolicy.IsDisabled(feature));
            }
            Assert.False(LicensePolicy.IsCrashReportLocked);
            LicensePolicy.WaitForKey(true);
            try { Assert.True(LicensePolicy.IsCrashReportLocked); }
            finally { LicensePolicy.WaitForKey(false); }
        }

        /// <summary>
        /// The user's key file offers its key for activation (the key field after a comment), and
        /// its "require" does not count outside the shared folder; a file that can't be read as
        /// text, or has fields but no key, offers nothing.
        /// </summary>
        [Fact]
        public void TheUsersKeyFileOffersItsKeyButRequiresNothing()
        {
            File.WriteAllText(KeyFile, "# MelsaVel\nrequire = yes\nkey = MELSA-KEYFILE-TEST\n");
            var key = Assert.Single(LicenseService.PreinstalledKeys());
            Assert.Equal(LicenseLocation.User, key.Location);
            Assert.Equal("MELSA-KEYFILE-TEST", key.Key);
            Assert.False(LicenseKeyFile.StateAt(LicenseLocation.User).File.IsRequired);

            foreach (var bytes in new[] { new byte[] { 0x4D, 0xC3, 0x28, 0x0A }, Encoding.UTF8.GetBytes("require = yes\n") })
            {
                File.WriteAllBytes(KeyFile, bytes);
                Assert.Equal(LicenseKeyFileStateKind.Unreadable, LicenseKeyFile.StateAt(LicenseLocation.User).Kind);
                Assert.Empty(LicenseService.PreinstalledKeys());
            }
        }
    }
}
