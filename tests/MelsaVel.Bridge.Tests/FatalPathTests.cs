using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.CLI;
using MelsaVel.Source.MCP.Wire;
using Xunit;

namespace MelsaVel.Bridge.Tests
{
    public class FatalPathTests
    {
        /// <summary>
        /// The built bridge, with a data folder that holds no handshake file, tries to start the
        /// app (nothing can open melsavel:// here: PATH is an empty folder), then writes one
        /// JSON-RPC error line to stdout and exits 1.
        /// </summary>
        [Fact]
        public async Task WithoutAHandshakeTheBridgeWritesAnErrorLineAndExits1()
        {
            string home = Support.TempDir();
            string bridge = typeof(MelsaVelMcpBridge).Assembly.Location;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(bridge);
            start.Environment["HOME"] = home;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.Environment["PATH"] = home;
            start.Environment.Remove(MCPBridgeHandshake.AccessTokenEnvironmentKey);

            using var process = Process.Start(start);
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            string output = await Support.Within(stdout, 30);
            await process.WaitForExitAsync();

            Assert.True(process.ExitCode == 1, "exit " + process.ExitCode + "\n" + await stderr);
            Assert.EndsWith("\n", output);
            var message = Assert.IsType<JsonRpcErrorResponse>(JsonRpcCodec.Decode(Encoding.UTF8.GetBytes(output)));
            Assert.Equal(JsonRpcId.Null, message.Id);
            Assert.Equal(-32000, message.Error.Code);
            Assert.Contains("MelsaVel is not running", message.Error.Message);
        }
    }
}
