/*
 * Finds the host's MCP server handshake file under the local application data folder. If no live
 * server is recorded there, it starts the host and waits for the file to appear. AcquireAsync
 * first scans the candidate paths, and a file counts only when it decodes and its pid names a
 * running process with the expected name. It launches the host through an executable beside the
 * bridge or through a URL handler, then rescans at a fixed interval until a timeout. Failures
 * surface as MCPHandshakeError, whose kind separates launch failure, timeout and no file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP.CLI
{
    /// <summary>
    /// Error raised while locating or launching MelsaVel so the MCP server can publish its handshake.
    /// </summary>
    public sealed class MCPHandshakeError : Exception
    {
        /// <summary>
        /// LaunchFailed carries the native error code in Status; Timeout and FileNotFound leave
        /// Status at 0.
        /// </summary>
        public enum ErrorKind
        {
            LaunchFailed,
            Timeout,
            FileNotFound,
        }

        public ErrorKind Kind { get; }
        public int Status { get; }

        internal MCPHandshakeError(ErrorKind kind, int status = 0) : base(Describe(kind, status))
        {
            Kind = kind;
            Status = status;
        }

        /// <summary>
        /// Any kind other than LaunchFailed or Timeout, which here can only be FileNotFound, gets
        /// the file-not-found text.
        /// </summary>
        private static string Describe(ErrorKind kind, int status)
        {
            switch (kind)
            {
                case ErrorKind.LaunchFailed:
                    return "MelsaVel launch request failed with status " + status.ToString(CultureInfo.InvariantCulture);
                case ErrorKind.Timeout:
                    return "Timed out waiting for MelsaVel MCP server info";
                default:
                    return "MelsaVel MCP server info file was not found";
            }
        }
    }

    /// <summary>
    /// Reads the MelsaVel MCP server handshake and, when configured, launches MelsaVel to produce it.
    /// </summary>
    public sealed class MCPHandshakeAcquirer
    {
        /// <summary>
        /// Each folder name yields one candidate path. Scans visit the paths in this order and stop
        /// at the first live server.
        /// </summary>
        private static readonly string[] SupportFolderNames =
        {
            "com.evradex.MelsaVel",
        };

        /// <summary>
        /// With a 10 second timeout and 200 ms between scans, polling makes about 50 attempts
        /// before giving up.
        /// </summary>
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(10);
        private const int PollIntervalMilliseconds = 200;
        private const string LaunchUrl = "melsavel://integrations/start-mcp";
        private const string HostExecutableName = "MelsaVel.exe";
        private const string HostProcessName = "MelsaVel";

        private readonly IMCPBridgeLogger logger;
        private readonly string[] serverInfoPaths;

        public MCPHandshakeAcquirer(IMCPBridgeLogger logger)
        {
            this.logger = logger;
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Paths are computed once in the constructor, so this instance does not see a later
            // change to the local application data location.
            serverInfoPaths = new string[SupportFolderNames.Length];
            for (int i = 0; i < SupportFolderNames.Length; i++)
            {
                // For example, %LOCALAPPDATA%\com.evradex.MelsaVel\MCP\mcp-server.json.
                serverInfoPaths[i] = Path.Combine(localAppData, SupportFolderNames[i], "MCP", "mcp-server.json");
            }
        }

        /// <summary>
        /// Exposes the candidate paths read-only, in scan order.
        /// </summary>
        public IReadOnlyList<string> ServerInfoPaths
        {
            get { return serverInfoPaths; }
        }

        /// <summary>
        /// Acquires the running server handshake, launching MelsaVel when needed.
        /// </summary>
        public async Task<MCPBridgeHandshake> AcquireAsync(bool launchIfNeeded = true)
        {
            // A live server found here is returned without launching anything.
            var running = LoadRunningServerInfo();
            if (running != null)
            {
                return running;
            }

            if (!launchIfNeeded)
            {
                // With launching disabled, the lack of a live server is reported as FileNotFound.
                // The entry point's credential refresh relies on this so that it never starts the
                // host.
                throw new MCPHandshakeError(MCPHandshakeError.ErrorKind.FileNotFound);
            }

            // A launch failure escapes here, as MCPHandshakeError or another exception, before any
            // polling starts.
            LaunchHostApp();
            return await PollForServerInfoAsync().ConfigureAwait(false);
        }

        private MCPBridgeHandshake LoadRunningServerInfo()
        {
            // A file is accepted only if its pid names a live process called MelsaVel. Stale or
            // unreadable files are deleted, so later calls and polls skip them.
            foreach (string path in serverInfoPaths)
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    var info = Load(path);
                    if (IsProcessRunning(info.Pid))
                    {
                        return info;
                    }

                    logger.Log(MCPBridgeLogLevel.Info, "Removing stale MCP server info from " + path);
                    RemoveServerInfo(path);
                }
                catch (Exception e)
                {
                    logger.Log(MCPBridgeLogLevel.Warning, "Ignoring invalid MCP server info at " + path + ": " + e.Message);
                    RemoveServerInfo(path);
                }
            }
            return null;
        }

        private static MCPBridgeHandshake Load(string path)
        {
            byte[] data;
            // FileShare.ReadWrite and FileShare.Delete let the host keep writing to or remove the
            // file while it is read. The whole content is buffered before decoding.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                data = ms.ToArray();
            }
            return MCPBridgeHandshake.Decode(data);
        }

        private static void RemoveServerInfo(string path)
        {
            try
            {
                // Deletion errors, such as a file already gone or access denied, are ignored. A
                // file that cannot be removed is examined again on the next scan.
                File.Delete(path);
            }
            catch
            {
            }
        }

        private static bool IsProcessRunning(int pid)
        {
            System.Diagnostics.Process process;
            try
            {
                // GetProcessById throws ArgumentException when no process has that pid, so an
                // absent pid is reported as not running.
                process = System.Diagnostics.Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            using (process)
            {
                try
                {
                    // If HasExited cannot be queried, for example because the process cannot be
                    // opened, the check falls through to the name comparison instead of rejecting
                    // the file.
                    if (process.HasExited)
                    {
                        return false;
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (NotSupportedException)
                {
                }

                try
                {
                    // A live process whose name differs, ignoring case, counts as not running, so
                    // the file is treated as stale.
                    return String.Equals(process.ProcessName, HostProcessName, StringComparison.OrdinalIgnoreCase);
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (NotSupportedException)
                {
                    return false;
                }
            }
        }

        private void LaunchHostApp()
        {
            // Prefers MelsaVel.exe beside the bridge, with the URL as its argument. If that is
            // absent or fails, it opens the URL through its registered handler; a failure there
            // propagates. Neither path waits, because readiness is found by polling.
            string hostAppPath = ResolveHostApplicationPath();
            if (hostAppPath != null)
            {
                logger.Log(MCPBridgeLogLevel.Info, "MelsaVel not running; opening " + LaunchUrl + " with " + hostAppPath);
                try
                {
                    // The URL is quoted as a single argument to the executable. On success the
                    // method returns without trying the URL handler.
                    RunOpen(hostAppPath, "\"" + LaunchUrl + "\"");
                    return;
                }
                catch (Exception e)
                {
                    logger.Log(MCPBridgeLogLevel.Warning, "Failed to open with " + hostAppPath + ": " + e.Message);
                }
            }

            logger.Log(MCPBridgeLogLevel.Info, "MelsaVel not running; launching via " + LaunchUrl);
            // A failure of this fallback is not caught here and reaches AcquireAsync's caller.
            RunOpen(LaunchUrl, null);
        }

        /// <summary>
        /// Launches a URL or executable, surfacing a Win32-launch failure as an error carrying the
        /// native error code.
        /// </summary>
        private static void RunOpen(string fileName, string arguments)
        {
            // Shell execution lets one call open either an executable path or a URL through its
            // registered handler. The working directory is the bridge's base directory.
            var startInfo = new System.Diagnostics.ProcessStartInfo(fileName)
            {
                UseShellExecute = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            if (arguments != null)
            {
                startInfo.Arguments = arguments;
            }

            try
            {
                // Process.Start can return null under shell execution, and the using block only
                // disposes whatever object is returned.
                using (System.Diagnostics.Process.Start(startInfo))
                {
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Only Win32 launch errors are wrapped, with their native code kept as Status;
                // other exceptions pass through unchanged.
                throw new MCPHandshakeError(MCPHandshakeError.ErrorKind.LaunchFailed, e.NativeErrorCode);
            }
        }

        private async Task<MCPBridgeHandshake> PollForServerInfoAsync()
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Elapsed is checked before each scan, so at least one scan always runs, and the last
            // delay can carry the total slightly past the timeout.
            while (stopwatch.Elapsed < PollTimeout)
            {
                var info = LoadRunningServerInfo();
                if (info != null)
                {
                    return info;
                }
                await Task.Delay(PollIntervalMilliseconds).ConfigureAwait(false);
            }
            throw new MCPHandshakeError(MCPHandshakeError.ErrorKind.Timeout);
        }

        private static string ResolveHostApplicationPath()
        {
            try
            {
                // An empty base directory, or any error while probing, counts as no local
                // executable, which sends LaunchHostApp to the URL fallback.
                string directory = AppDomain.CurrentDomain.BaseDirectory;
                if (String.IsNullOrEmpty(directory))
                {
                    return null;
                }
                string candidate = Path.Combine(directory, HostExecutableName);
                return File.Exists(candidate) ? candidate : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
