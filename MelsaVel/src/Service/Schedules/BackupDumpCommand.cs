/*
 * Runs a PostgreSQL or MySQL-family dump tool for one database of a connection, either directly or
 * through an SSH tunnel, and streams the tool's messages to a console callback. DumpDatabase opens
 * the endpoint, Dump builds the arguments, environment and secret files, and Launch starts the
 * process. On exit, Launch moves or compresses the output, deletes temporary folders and reports
 * success on the main thread. The instance fields tunnel, task, taskWaiters and jobNumber tie
 * these steps to Terminate: bumping jobNumber makes a tunnel result that arrives late close
 * itself, and clearing task keeps an old exit callback from closing a newer tunnel. Static helpers
 * pick a driver, choose a PostgreSQL tool title, decide on the column-statistics option and run a
 * password script with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.MariaDB;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Drivers.MySQL8;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules;

internal sealed class BackupDumpCommand
{
    /// <summary>
    /// Null from the start of DumpDatabase until a run ends. It then holds the tool's exit status,
    /// 1 when compression or output placement failed after a zero status, or 127 when the tool
    /// could not be started.
    /// </summary>
    public int? ExitStatus
    {
        get;
        private set;
    }

    /// <summary>
    /// When true, the destination is created through ScheduleRunFiles.CreatePrivateFile before the
    /// tool starts. When false, gzip output uses FileMode.CreateNew, which fails if the file
    /// already exists.
    /// </summary>
    public bool CreatesPrivateFiles
    {
        get;
        set;
    }

    /// <summary>
    /// Called with every temporary folder as it is made: the ASCII folder inside EnsureASCIIFolder,
    /// and the work folder in Launch.
    /// </summary>
    public Action<string> MadeWorkFolder
    {
        get;
        set;
    }

    /// <summary>
    /// Called by CleanUp for each folder it tries to delete, whether or not the deletion succeeded.
    /// </summary>
    public Action<string> RemovedWorkFolder
    {
        get;
        set;
    }

    /// <summary>
    /// In seconds, matching the TimeSpan.FromSeconds use in RunPasswordCommand.
    /// </summary>
    public const double PasswordCommandTimeout = 60;

    /// <summary>
    /// MySQL with DriverVersion 1 selects MS81Database when a server name indication is set and
    /// MS8Database otherwise; any other MySQL version falls through to MSDatabase. Unlisted drivers
    /// yield null.
    /// </summary>
    public static DatabaseInterface Driver(Connection model) => model.Driver() switch
    {
        SQLDriver.Cockroach => new CRDatabase(),
        SQLDriver.PostgreSQL or SQLDriver.Greenplum => new PGDatabase(),
        SQLDriver.Redshift => new RSDatabase(),
        SQLDriver.Vertica => new VEDatabase(),
        SQLDriver.MySQL when model.DriverVersion == 1 => string.IsNullOrWhiteSpace(model.ServerNameIndication) ? new MS8Database() : new MS81Database(),
        SQLDriver.MySQL => new MSDatabase(),
        SQLDriver.MariaDB => new MADatabase(),
        _ => null
    };

    /// <summary>
    /// Picks the highest-versioned tool title whose major version stays under a ceiling set by the
    /// server. Example: for server "PostgreSQL 9.1.3", (9,1) gives a ceiling of 14; from
    /// "PostgreSQL 16", "PostgreSQL 14.2" and "PostgreSQL 12", 16 is skipped and 14.2 wins. Servers
    /// 9.2 to 16 get a ceiling of 16, servers 17 and up get none, and Redshift counts as 8.0.
    /// </summary>
    public static string? PostgreSQLToolTitle(string serverVersion, bool isRedshift, IEnumerable<string> titles)
    {
        (int major, int minor) server;
        if (isRedshift)
        {
            server = (8, 0);
        }
        else if (VersionNumbers(serverVersion, "PostgreSQL ") is var found && found != null)
        {
            server = found.Value;
        }
        else
        {
            // A server string without the "PostgreSQL " prefix gives no title at all.
            return null;
        }

        int? ceiling = server.major < 9 || server.major == 9 && server.minor < 2 ? 14 : (server.major < 17 ? 16 : null);
        string? title = null;
        (int major, int minor) newest = (0, 0);
        foreach (var candidate in titles)
        {
            if (VersionNumbers(candidate, "PostgreSQL ") is not { } version)
            {
                continue;
            }
            if (ceiling != null && version.major > ceiling.Value)
            {
                continue;
            }
            // Compares majors first and then minors; an equal version keeps the first title seen.
            if (title == null || (newest.major != version.major ? newest.major < version.major : newest.minor < version.minor))
            {
                title = candidate;
                newest = version;
            }
        }
        return title;
    }

    /// <summary>
    /// Reads the run of digits and dots right after the prefix. Example: "PostgreSQL 12.4 on x86"
    /// gives (12,4); "PostgreSQL 16" gives (16,0); "PostgreSQL beta" gives an empty run, so null. A
    /// minor that is missing or unparsable becomes 0.
    /// </summary>
    private static (int major, int minor)? VersionNumbers(string text, string prefix)
    {
        var start = text.IndexOf(prefix, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }
        start += prefix.Length;
        var end = start;
        while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.'))
        {
            end++;
        }
        var parts = text.Substring(start, end - start).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !int.TryParse(parts[0], out var major))
        {
            return null;
        }
        return (major, parts.Length > 1 && int.TryParse(parts[1], out var minor) ? minor : 0);
    }

    /// <summary>
    /// Applies only to the "ms_8.0" tool, and only when no option already mentions
    /// column-statistics. Example: "MySQL 5.7.40" gives major 5, so true; "MySQL 8.0.33" gives
    /// false. An unparsable major is null, and null &lt; 8 is false.
    /// </summary>
    public static bool NeedsColumnStatisticsOff(string tool, string serverVersion, IEnumerable<string> options)
    {
        if (tool != "ms_8.0" || options.Any(option => option.Contains("column-statistics")))
        {
            return false;
        }
        if (serverVersion.StartsWith("MariaDB", StringComparison.Ordinal))
        {
            return true;
        }
        return serverVersion.StartsWith("MySQL ", StringComparison.Ordinal) && MySQLMajor(serverVersion) is var major && major < 8;
    }

    /// <summary>
    /// Parses the leading digits after "MySQL "; "MySQL 5.7" gives 5, while "MySQL x" fails
    /// TryParse and gives null.
    /// </summary>
    private static int? MySQLMajor(string serverVersion) => serverVersion.StartsWith("MySQL ", StringComparison.Ordinal) && int.TryParse(new string(serverVersion.Substring("MySQL ".Length).TakeWhile(char.IsDigit).ToArray()), out var major) ? major : null;

    /// <summary>
    /// Runs the script through cmd.exe /C and calls completion once, on the main thread. It passes
    /// the trimmed standard output, or null if the start failed, the process was stopped, or the
    /// timeout passed. Returns the process so the caller can stop it, or null when starting failed.
    /// </summary>
    public static ScheduleRunProcess? RunPasswordCommand(string script, double timeout, Action<string?> completion)
    {
        var finished = 0;
        var printed = "";
        Action<string?> once = text =>
        {
            // The exit callback, the start failure path and the timeout can all fire; only the
            // first to swap the flag from 0 reaches completion.
            if (Interlocked.Exchange(ref finished, 1) == 0)
            {
                SyncMain.Async(() =>
                {
                    completion(text);
                });
            }
        };
        ScheduleRunProcess? process = null;
        try
        {
            // The first reader keeps all of the output and the second is drained. The exit
            // callback reports null when the timeout already stopped the process.
            process = ScheduleRunProcess.Start(new ProcessStartInfo("cmd.exe", "/C " + script), reader => printed = reader.ReadToEnd(), reader => ScheduleRunProcess.Drain(reader.BaseStream), status => once(process?.IsStopped == true ? null : printed.Trim()));
        }
        catch
        {
            once(null);
            return null;
        }
        var running = process;
        // The timer starts even if the process ends quickly; this is harmless because once ignores
        // later calls. A negative timeout is clamped to zero.
        Task.Delay(TimeSpan.FromSeconds(Math.Max(0, timeout))).ContinueWith(_ =>
        {
            if (!running.HasExited)
            {
                running.Stop();
            }
            // A fallback null three seconds after the timeout makes sure completion fires even if
            // no exit callback arrives.
            Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(__ => once(null), TaskScheduler.Default);
        }, TaskScheduler.Default);
        return process;
    }

    /// <summary>
    /// The SSH tunnel of the current run; CloseTunnel closes it and clears the field.
    /// </summary>
    private SyncTunnel tunnel;
    /// <summary>
    /// The dump process being tracked. taskWaiters holds the actions to run after its exit cleanup.
    /// </summary>
    private ScheduleRunProcess? task;
    /// <summary>
    /// Incremented by OpenTunnel and Terminate. A tunnel callback whose captured job differs is
    /// stale.
    /// </summary>
    private int jobNumber;

    /// <summary>
    /// Invalidates any pending tunnel opening and stops a running tool. If nothing is running,
    /// stopped is called at once. If the tool is running, stopped is queued to run after its exit
    /// cleanup, and completeHandler still fires then with a failure status.
    /// </summary>
    public void Terminate(Action stopped = null)
    {
        jobNumber++;
        if (task is { HasExited: false } running && taskWaiters is { } waiters)
        {
            if (stopped != null)
            {
                waiters.Add(stopped);
            }
            running.Stop();
        }
        else
        {
            stopped?.Invoke();
        }
        // Cleared before the exit callback runs, so that callback's task == process check fails
        // and it leaves any newer tunnel alone.
        task = null;
        taskWaiters = null;
        CloseTunnel();
    }

    private void CloseTunnel()
    {
        tunnel?.Close();
        tunnel = null;
    }

    private List<Action> taskWaiters;

    /// <summary>
    /// Entry point. databaseBytes is passed through only to the PostgreSQL URI builder.
    /// </summary>
    public void DumpDatabase(Connection model, string database, string version, bool gzip, string filePath, IReadOnlyList<string> options, DatabaseInterface driver, string serverVersion, Action<string> consoleHandler, Action<bool> completeHandler, string databaseBytes = "")
    {
        consoleHandler(string.Format(Localizer.Localized("Backup_database_name"), database));
        ExitStatus = null;
        OpenTunnel(model, consoleHandler, completeHandler, endpoint => Dump(model, database, endpoint, version, gzip, filePath, options, driver, serverVersion, consoleHandler, completeHandler, databaseBytes));
    }

    /// <summary>
    /// Gives a direct endpoint synchronously when IsOverSSH is not 1; otherwise it opens the tunnel
    /// and continues in SyncMain.Then.
    /// </summary>
    private void OpenTunnel(Connection model, Action<string> consoleHandler, Action<bool> completeHandler, Action<SyncEndpoint> start)
    {
        jobNumber++;
        var job = jobNumber;
        if (model.IsOverSSH != 1)
        {
            start(SyncConnectionInfo.SyncDirectEndpoint(model));
            return;
        }
        consoleHandler(Localizer.Localized("Creating_tunnel_dots"));
        var opening = tunnel = new SyncTunnel(model, true);
        SyncMain.Then(opening.OpenAsync(), (SyncEndpoint endpoint, SyncError error) =>
        {
            if (job != jobNumber)
            {
                opening.Close();
                return;
            }
            if (endpoint == null)
            {
                opening.Close();
                // Clears the field only if it still refers to this tunnel.
                if (tunnel == opening)
                {
                    tunnel = null;
                }
                consoleHandler(Localizer.Localized("Create_tunneling_failed"));
                if (!string.IsNullOrWhiteSpace(error?.Message))
                {
                    consoleHandler(error.Message);
                }
                completeHandler(false);
                return;
            }
            start(endpoint);
        });
    }

    private void Dump(Connection model, string database, SyncEndpoint endpoint, string version, bool gzip, string filePath, IReadOnlyList<string> options, DatabaseInterface driver, string serverVersion, Action<string> consoleHandler, Action<bool> completeHandler, string databaseBytes)
    {
        consoleHandler(Localizer.Localized("Dumping_dots"));
        var credentials = SyncConnectionInfo.SyncCredentials(model);
        // Each option string is split into shell words, so "-a -b" becomes two arguments.
        var inputOptions = options.SelectMany(ShellWords.Split).ToList();
        if (credentials.EnableCleartextPlugin)
        {
            inputOptions.Add("--enable-cleartext-plugin");
        }
        // The server name falls back from the given version, to the driver's Version, to "MariaDB"
        // for a MariaDB driver, so the column-statistics rule can still apply.
        var serverName = serverVersion ?? "";
        if (serverName.Length == 0)
        {
            serverName = driver.Version ?? "";
        }
        if (serverName.Length == 0 && driver.Driver() == SQLDriver.MariaDB)
        {
            serverName = "MariaDB";
        }
        if (NeedsColumnStatisticsOff(version, serverName, inputOptions))
        {
            inputOptions.Add("--column-statistics=0");
            consoleHandler(string.Format(Localizer.Localized("Schedule_added_option_for_server"), "--column-statistics=0", serverName));
        }
        // Added unless already present; the second stream's lines are forwarded to consoleHandler
        // by Launch.
        if (!inputOptions.Contains("--verbose") && !inputOptions.Contains("-v"))
        {
            inputOptions.Add("--verbose");
        }
        var postgres = version.StartsWith("pg_", StringComparison.Ordinal);
        var workFolder = Path.Combine(Path.GetTempPath(), "melsavel-backup-" + Guid.NewGuid().ToString("N"));
        // For a non-ASCII destination, the tool writes "dump" inside the work folder, which is the
        // working directory. The relative name then resolves there, and PlaceOutput moves the file
        // to filePath after a zero exit.
        var outputFile = SyncCommandBuilder.IsAscii(filePath) ? null : Path.Combine(workFolder, "dump");
        var localOutput = outputFile == null ? filePath : Path.GetFileName(outputFile);
        var environment = new Dictionary<string, string>();
        var secretFiles = new List<SyncSecretFile>();
        string asciiFolder = null;
        List<string> arguments;
        if (postgres)
        {
            var argumentFolder = workFolder;
            // tLSMode 1 maps to "disable", which skips the key files. Otherwise, any key path that
            // is not code page text needs an ASCII folder for its copy.
            if (model.tLSMode != 1 && credentials.TlsKeyPaths.Any(path => !SyncCommandBuilder.IsCodePageText(path)))
            {
                if (EnsureASCIIFolder() is not { } tlsFolder)
                {
                    consoleHandler(string.Format(Localizer.Localized("Sync_couldnt_make_private_folder"), SyncFiles.ASCIIFolderParent));
                    CloseTunnel();
                    completeHandler(false);
                    return;
                }
                argumentFolder = tlsFolder;
            }
            var outputArgument = "--file=" + localOutput;
            // The connection URI comes last, after the user options, --blobs and --no-password.
            arguments = [outputArgument, .. inputOptions, "--blobs", "--no-password", PostgreSQLConnectionString(database, databaseBytes, endpoint, credentials, model.tLSMode, argumentFolder, secretFiles)];
            if (credentials.TlsNegotiation == 1)
            {
                environment["PGSSLNEGOTIATION"] = "direct";
            }
            if (credentials.DisableChannelBinding)
            {
                environment["PGCHANNELBINDING"] = "disable";
            }
            PostgreSQLPassword(credentials.Password, workFolder, environment, secretFiles);
        }
        else
        {
            string argumentDatabase;
            try
            {
                // A database name that cannot be passed to the tool ends the run before any folder
                // is made.
                argumentDatabase = SyncCommandBuilder.ToolText(database, SyncToolPlace.PC);
            }
            catch (SyncUnpassableTextException)
            {
                consoleHandler(string.Format(Localizer.Localized("Sync_name_cannot_pass"), database, "mysqldump"));
                CloseTunnel();
                completeHandler(false);
                return;
            }
            // The MySQL option file and TLS copies always go into an ASCII folder; if none can be
            // made, the run fails.
            if (EnsureASCIIFolder() is not { } folder)
            {
                consoleHandler(string.Format(Localizer.Localized("Sync_couldnt_make_private_folder"), SyncFiles.ASCIIFolderParent));
                CloseTunnel();
                completeHandler(false);
                return;
            }
            var optionFileArgument = Path.Combine(folder, "my.cnf");
            secretFiles.Add(new SyncSecretFile(optionFileArgument, MySQLOptionFile(credentials.User, credentials.Password)));
            // Redirects the MySQL login-path file to a name inside the private folder instead of
            // the user's default location.
            environment["MYSQL_TEST_LOGIN_FILE"] = Path.Combine(folder, "no-login.cnf");
            var defaultsArgument = "--defaults-file=" + optionFileArgument;
            var sslArguments = MySQLSSLArguments(model, folder, secretFiles);
            arguments = [defaultsArgument, .. sslArguments];
            // Non-TCP endpoints get no host or port arguments.
            if (endpoint is SyncEndpoint.Tcp tcp)
            {
                arguments.Add("--host=" + tcp.Host);
                arguments.Add("--port=" + tcp.Port);
            }
            arguments.Add(argumentDatabase);
            arguments.AddRange(inputOptions);
            // The ms_5.7 tool against a MySQL 5 server gets utf8mb4 unless the user chose a
            // character set, plus a runtime PATH.
            if (version == "ms_5.7" && MySQLMajor(serverName) == 5)
            {
                if (!inputOptions.Any(option => option.StartsWith("--default-character-set", StringComparison.Ordinal)))
                {
                    arguments.Add("--default-character-set=utf8mb4");
                }
                environment["PATH"] = SyncToolRunner.RuntimePath();
            }
            // Without gzip, the tool writes the file itself; with gzip, Launch compresses standard
            // output into filePath.
            if (!gzip)
            {
                arguments.Add("--result-file=" + localOutput);
            }
        }
        // Gzip applies only to MySQL tools; PostgreSQL always writes through --file. When
        // gzipping, the tool writes no work output to place.
        string gzipFile = gzip && !postgres ? filePath : null;
        var executable = postgres ? "dump_" + version + ".exe" : SyncCommandBuilder.MySQLDumpExecutable(version);
        Launch(executable, arguments, environment, secretFiles, workFolder, asciiFolder, gzipFile, filePath, gzipFile != null ? null : outputFile, consoleHandler, completeHandler);

        // Returns the work folder if its path is ASCII. Otherwise it makes one ASCII folder per
        // Dump call, reuses it, and returns null if making it failed.
        string EnsureASCIIFolder()
        {
            if (SyncCommandBuilder.IsAscii(workFolder))
            {
                return workFolder;
            }
            if (asciiFolder == null)
            {
                var made = SyncFiles.MakeASCIIFolder("melsavel-backup-");
                if (made != null)
                {
                    asciiFolder = made;
                    MadeWorkFolder?.Invoke(made);
                }
            }
            return asciiFolder;
        }
    }

    /// <summary>
    /// Order matters: the work folder must exist before the secret files are written into it and
    /// before the tool uses it as its working directory. The task is recorded only after the start
    /// succeeds.
    /// </summary>
    private void Launch(string executable, List<string> arguments, Dictionary<string, string> environment, List<SyncSecretFile> secretFiles, string workFolder, string asciiFolder, string gzipFile, string outputFile, string workOutput, Action<string> consoleHandler, Action<bool> completeHandler)
    {
        try
        {
            SyncFiles.CreatePrivateFolder(workFolder);
        }
        catch (Exception ex)
        {
            consoleHandler(ex.Message);
            completeHandler(false);
            return;
        }
        MadeWorkFolder?.Invoke(workFolder);
        FileStream gzipOutput = null;
        try
        {
            foreach (var file in secretFiles)
            {
                // Written as UTF-8 without a byte order mark, so each file begins with its own
                // text.
                ScheduleRunFiles.WriteNewPrivateFile(file.Path, new UTF8Encoding(false).GetBytes(file.Contents));
            }
            if (gzipFile != null)
            {
                // The gzip target is opened before the start, so a failure here aborts the run
                // before the tool runs.
                gzipOutput = CreatesPrivateFiles ? ScheduleRunFiles.CreatePrivateFile(gzipFile) : new FileStream(gzipFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            }
            else if (CreatesPrivateFiles)
            {
                // Creates the destination as an empty private file before the tool writes it.
                ScheduleRunFiles.CreatePrivateFile(outputFile).Dispose();
            }
        }
        catch (Exception ex)
        {
            gzipOutput?.Dispose();
            consoleHandler(ex.Message);
            CleanUp();
            CloseTunnel();
            completeHandler(false);
            return;
        }
        var startInfo = new ProcessStartInfo(Path.Combine(SyncToolRunner.ToolsFolder, executable), string.Join(" ", arguments.Select(SyncToolRunner.QuoteArgument)))
        {
            WorkingDirectory = workFolder
        };
        // Removes inherited PG, MYSQL, LIBMYSQL and MARIADB variables, compared in upper case, so
        // only the values set in this run affect the tool.
        foreach (var variable in startInfo.EnvironmentVariables.Keys.Cast<string>().ToList())
        {
            var name = variable.ToUpperInvariant();
            if (name.StartsWith("PG", StringComparison.Ordinal) || name.StartsWith("MYSQL", StringComparison.Ordinal) || name.StartsWith("LIBMYSQL", StringComparison.Ordinal) || name.StartsWith("MARIADB", StringComparison.Ordinal))
            {
                startInfo.EnvironmentVariables.Remove(variable);
            }
        }
        foreach (var entry in environment)
        {
            startInfo.EnvironmentVariables[entry.Key] = entry.Value;
        }
        var waiters = new List<Action>();
        string gzipFailure = null;
        // Starts set when there is no gzip, so the exit callback's wait returns at once.
        var gzipDone = new ManualResetEventSlim(gzipOutput == null);
        ScheduleRunProcess process = null;
        try
        {
            process = ScheduleRunProcess.Start(startInfo, reader =>
            {
                if (gzipOutput == null)
                {
                    ScheduleRunProcess.Drain(reader.BaseStream);
                }
                else
                {
                    var input = reader.BaseStream;
                    try
                    {
                        // Disposing the compression stream writes the gzip trailer before the
                        // finally block disposes the file.
                        using var compression = new System.IO.Compression.GZipStream(gzipOutput, System.IO.Compression.CompressionMode.Compress);
                        input.CopyTo(compression, 65536);
                    }
                    catch (Exception ex)
                    {
                        // On a compression error, the tool is stopped from the main thread and the
                        // rest of its output is drained.
                        gzipFailure = ex.Message;
                        SyncMain.Async(() => process?.Stop());
                        ScheduleRunProcess.Drain(input);
                    }
                    finally
                    {
                        gzipOutput.Dispose();
                        gzipDone.Set();
                    }
                }
            }, reader => ScheduleLineBuffer.ReadLines(reader.BaseStream, text =>
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    consoleHandler(text);
                }
            }), status =>
            {
                // Waits up to five minutes for compression to finish before the result is judged.
                gzipDone.Wait(TimeSpan.FromMinutes(5));
                // The work output is moved only after a zero exit; the placement error text, if
                // any, is reported below.
                var placeFailure = status == 0 && workOutput != null ? SyncFiles.PlaceOutput(workOutput, outputFile, null) : null;
                SyncMain.Async(() =>
                {
                    // Terminate or a later run may have replaced task; fields are cleared only for
                    // this process.
                    if (task == process)
                    {
                        task = null;
                        taskWaiters = null;
                        CloseTunnel();
                    }
                    CleanUp();
                    foreach (var waiter in waiters)
                    {
                        waiter();
                    }
                    if (gzipFailure != null || placeFailure != null)
                    {
                        consoleHandler(gzipFailure ?? placeFailure);
                        // A zero exit becomes 1, so completeHandler receives false when
                        // compression or placement failed.
                        if (status == 0)
                        {
                            status = 1;
                        }
                    }
                    ExitStatus = status;
                    completeHandler(status == 0);
                });
            });
        }
        catch (Exception ex)
        {
            gzipOutput?.Dispose();
            consoleHandler(string.Format(Localizer.Localized("Sync_couldnt_start"), executable, ex.Message));
            CleanUp();
            CloseTunnel();
            ExitStatus = 127;
            completeHandler(false);
            return;
        }
        task = process;
        taskWaiters = waiters;

        // Deletes the work folder and, if one was made, the ASCII folder, reporting each through
        // RemovedWorkFolder.
        void CleanUp()
        {
            ScheduleRunFiles.TryDeleteFolder(workFolder);
            RemovedWorkFolder?.Invoke(workFolder);
            if (asciiFolder != null)
            {
                ScheduleRunFiles.TryDeleteFolder(asciiFolder);
                RemovedWorkFolder?.Invoke(asciiFolder);
            }
        }
    }

    /// <summary>
    /// tlsMode indexes sslmode: 0 prefer, 1 disable, 2 require, 3 allow, 4 verify-ca, 5
    /// verify-full; any other value adds no sslmode. The key paths map in order to sslkey, sslcert
    /// and sslrootcert, and missing files are skipped. A non-TCP endpoint gives an empty host and
    /// port.
    /// </summary>
    private static string PostgreSQLConnectionString(string database, string databaseBytes, SyncEndpoint endpoint, SyncCredentials credentials, int tlsMode, string tlsFolder, List<SyncSecretFile> secretFiles)
    {
        var parameters = new List<(string Name, string Value)>();
        string[] modes = ["prefer", "disable", "require", "allow", "verify-ca", "verify-full"];
        if (tlsMode >= 0 && tlsMode < modes.Length)
        {
            parameters.Add(("sslmode", modes[tlsMode]));
        }
        if (tlsMode != 1)
        {
            string[] names = ["sslkey", "sslcert", "sslrootcert"];
            for (var index = 0; index < Math.Min(names.Length, credentials.TlsKeyPaths.Count); index++)
            {
                var path = credentials.TlsKeyPaths[index];
                if (path.Length > 0 && File.Exists(path))
                {
                    parameters.Add((names[index], TLSFile(path, names[index], tlsFolder, secretFiles)));
                }
            }
        }
        return SyncCommandBuilder.PostgreSQLURI(endpoint as SyncEndpoint.Tcp ?? new SyncEndpoint.Tcp("", ""), database, credentials.User, parameters, databaseBytes);
    }

    /// <summary>
    /// Writes a pgpass line that matches any host, port, database and user. Backslash and colon are
    /// escaped, so "a:b\c" becomes "a\:b\\c". A password with a line break cannot fit on one pgpass
    /// line, so it goes into PGPASSWORD instead. PGPASSFILE is a bare name that resolves against
    /// the work folder.
    /// </summary>
    internal static void PostgreSQLPassword(string password, string workFolder, Dictionary<string, string> environment, List<SyncSecretFile> secretFiles)
    {
        if (string.IsNullOrEmpty(password))
        {
            return;
        }
        if (password.IndexOf('\n') >= 0 || password.IndexOf('\r') >= 0)
        {
            environment["PGPASSWORD"] = password;
            return;
        }
        var escaped = new System.Text.StringBuilder();
        foreach (var character in password)
        {
            if (character == '\\' || character == ':')
            {
                escaped.Append('\\');
            }
            escaped.Append(character);
        }
        var passwordFile = Path.Combine(workFolder, "pgpass");
        environment["PGPASSFILE"] = Path.GetFileName(passwordFile);
        secretFiles.Add(new SyncSecretFile(passwordFile, "*:*:*:*:" + escaped + "\n"));
    }

    /// <summary>
    /// Builds a [client] group; an empty user or password is left out.
    /// </summary>
    internal static string MySQLOptionFile(string user, string password)
    {
        var contents = "[client]\n";
        if (!string.IsNullOrEmpty(user))
        {
            contents += "user=" + OptionValue(user) + "\n";
        }
        if (!string.IsNullOrEmpty(password))
        {
            contents += "password=" + OptionValue(password) + "\n";
        }
        return contents;
    }

    /// <summary>
    /// Wraps the value in quotes with backslash escapes; for example ab"c becomes "ab\"c".
    /// </summary>
    private static string OptionValue(string value)
    {
        var escaped = new System.Text.StringBuilder("\"");
        foreach (var character in value)
        {
            switch (character)
            {
                case '\\':
                    escaped.Append("\\\\");
                    break;
                case '"':
                    escaped.Append("\\\"");
                    break;
                case '\n':
                    escaped.Append("\\n");
                    break;
                case '\r':
                    escaped.Append("\\r");
                    break;
                default:
                    escaped.Append(character);
                    break;
            }
        }
        return escaped.Append('"').ToString();
    }

    /// <summary>
    /// Code page paths are used as they are; others are copied into folder by ToolTLSFile.
    /// </summary>
    private static string TLSFile(string path, string name, string folder, List<SyncSecretFile> secretFiles) => SyncCommandBuilder.IsCodePageText(path) ? path : SyncCommandBuilder.ToolTLSFile(path, name, folder, secretFiles);

    /// <summary>
    /// MySQL mode 1 adds no key, cert or CA files. MariaDB mode 1 keeps the key and cert but skips
    /// --ssl-ca. Example: MariaDB with mode 2 gives VERIFY_CA plus every existing file. TLSFile
    /// receives names without the leading dashes, such as "ssl-key".
    /// </summary>
    private static List<string> MySQLSSLArguments(Connection model, string asciiFolder, List<SyncSecretFile> secretFiles)
    {
        var isMariaDB = model.Driver() == SQLDriver.MariaDB;
        var mode = model.tLSMode;
        string value;
        if (isMariaDB)
        {
            value = mode switch
            {
                1 => "REQUIRED",
                2 => "VERIFY_CA",
                _ => "PREFERRED"
            };
        }
        else
        {
            value = MySQLTls.CommandLineMode(mode);
        }
        var arguments = new List<string> { "--ssl-mode=" + value };
        var keys = isMariaDB || mode != 1;
        var certificates = !isMariaDB || mode != 1;
        if (keys)
        {
            string[] names = ["--ssl-key", "--ssl-cert", "--ssl-ca"];
            var paths = model.TlsKeyPaths.Select(path => path?.ToString() ?? "").ToList();
            for (var index = 0; index < Math.Min(names.Length, paths.Count); index++)
            {
                if (index == 2 && !certificates)
                {
                    continue;
                }
                if (paths[index].Length > 0 && File.Exists(paths[index]))
                {
                    arguments.Add(names[index] + "=" + TLSFile(paths[index], names[index].Substring(2), asciiFolder, secretFiles));
                }
            }
        }
        return arguments;
    }
}
