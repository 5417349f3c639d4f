/*
 * Tests that the handshake acquirer finds its server-info file under the data folder taken from
 * XDG_DATA_HOME, accepts the file only while its pid is a live process with the expected app name,
 * and deletes it otherwise. The acquirer fixes its paths when it is constructed, so the variable
 * is set only around the constructor. A fake app process supplies a live pid with the right name,
 * and the test process supplies a live pid with the wrong one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.CLI;
using Xunit;

namespace MelsaVel.Bridge.Tests
{
    public class HandshakeTests
    {
        /// <summary>
        /// The acquirer reads the file the app writes under its data folder
        /// (LocalApplicationData/com.evradex.MelsaVel/MCP/mcp-server.json; on Linux $XDG_DATA_HOME),
        /// accepts it only while its pid is a live process named MelsaVel, and removes stale or
        /// broken files.
        /// </summary>
        [Fact]
        public async Task AcquirerAcceptsOnlyAFileOfALiveMelsaVelProcess()
        {
            string home = Support.TempDir();
            // Saved so that the finally block can restore the real value even if the constructor
            // throws, since later tests in this process read the same variable.
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            MCPHandshakeAcquirer acquirer;
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
                acquirer = new MCPHandshakeAcquirer(new ListLogger());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            }

            string file = Path.Combine(home, "com.evradex.MelsaVel", "MCP", "mcp-server.json");
            // The variable was restored before this check, so the path must have been captured at
            // construction, and there is exactly one candidate file.
            Assert.Equal(new[] { file }, acquirer.ServerInfoPaths);
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            using (var app = Support.StartFakeApp(home))
            {
                try
                {
                    File.WriteAllText(file, "{\"port\":4711,\"token\":\"file-token\",\"pid\":" + app.Id
                        + ",\"protocolVersion\":\"2025-11-25\",\"tls\":false}");
                    // The file's tls field is false, so the endpoint is expected as plain http on
                    // loopback, built from the port with the /mcp path.
                    MCPBridgeHandshake handshake = await acquirer.AcquireAsync(false);
                    Assert.Equal(new Uri("http://127.0.0.1:4711/mcp"), handshake.Endpoint());
                    Assert.Equal("file-token", handshake.AccessToken(new Dictionary<string, string>()));
                    // An entry in the given environment overrides the file's token and is trimmed
                    // of its surrounding spaces, while an empty dictionary falls back to the file.
                    Assert.Equal("env-token", handshake.AccessToken(new Dictionary<string, string>
                    {
                        [MCPBridgeHandshake.AccessTokenEnvironmentKey] = " env-token ",
                    }));
                    // Accepting a file leaves it in place; only rejected files are removed.
                    Assert.True(File.Exists(file));
                }
                finally
                {
                    // Killed in finally so the fake app does not outlive a failed assertion; the
                    // using block then disposes it.
                    app.Kill();
                }
            }

            // A pid of a live process with another name (this test's own), and a file without a pid.
            string[] stale =
            {
                "{\"port\":4711,\"pid\":" + Environment.ProcessId + ",\"protocolVersion\":\"2025-11-25\"}",
                "{\"port\":4711,\"protocolVersion\":\"2025-11-25\"}",
            };
            // Both stale cases report FileNotFound rather than a kind of their own, and each one
            // deletes the file, which is why every pass writes it again.
            foreach (string content in stale)
            {
                File.WriteAllText(file, content);
                var error = await Assert.ThrowsAsync<MCPHandshakeError>(() => acquirer.AcquireAsync(false));
                Assert.Equal(MCPHandshakeError.ErrorKind.FileNotFound, error.Kind);
                Assert.False(File.Exists(file));
            }
        }
    }
}
