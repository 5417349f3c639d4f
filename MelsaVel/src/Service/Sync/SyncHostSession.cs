/*
 * Keeps one SSH session to a database sync host and runs every remote step as a shell script fed
 * to /bin/sh over standard input, with a marker line separating the real reply from login noise.
 * Open signs in once and shares that sign-in with every caller waiting at the time. FindTools
 * probes the host once and caches the result, and Prepare and CleanUp rely on that cached probe
 * through Probe. Prepare, RunTool, Download, Upload and CleanUp all go through Execute, which
 * marks the session as used and drops it when a command reports the session lost, so the next Open
 * signs in again. Private folders reported by Prepare are tracked in a set and removed after a
 * later sign-in or on Close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.Sync
{
    internal sealed class SyncHostSession
    {
        private readonly Connection connection;
        private readonly bool isUnattended;
        /// <summary>
        /// The sign-in attempt in flight or the one that produced ssh. Its callback compares this
        /// field by reference to detect that it has been replaced or cancelled.
        /// </summary>
        private SyncSSHLogin login;
        private SSH ssh;
        /// <summary>
        /// While false, IsOpen trusts a new session without asking it; after the first Execute it
        /// asks the session whether it is still active.
        /// </summary>
        private bool hasRunCommand;
        /// <summary>
        /// Cached so later Open calls fail at once with the same error until ForgetSignInFailure
        /// clears it.
        /// </summary>
        private SyncError signInFailure;
        /// <summary>
        /// Stays null until a probe ends without losing the session. Failures are cached as well,
        /// so a failed probe is not retried on this session object.
        /// </summary>
        private SyncResult<SyncHostProbe>? probeResult;
        /// <summary>
        /// Completions waiting on the current sign-in. The list is swapped out before it is called,
        /// so a waiter that calls Open again joins a fresh list.
        /// </summary>
        private List<Action<SyncError>> openWaiters = new List<Action<SyncError>>();
        private List<Action<SyncResult<SyncHostProbe>>> probeWaiters = new List<Action<SyncResult<SyncHostProbe>>>();
        /// <summary>
        /// Remote private folders that Prepare reported. CleanUp only ever removes folders found in
        /// this set.
        /// </summary>
        private readonly HashSet<string> folders = new HashSet<string>();

        public SyncHostKey Key { get; }

        public string HostName { get; }

        public string LoginName { get; }

        public bool IsClosed { get; private set; }

        public SyncHostSession(Connection connection, bool isUnattended = false)
        {
            this.connection = connection;
            this.isUnattended = isUnattended;
            this.Key = new SyncHostKey(connection);
            this.HostName = SyncHostKey.ServerAddress(connection);
            string user = connection.GetTrimmedServerUser();
            // With user "db" and host "h" this gives "db@h"; with an empty trimmed user it is just
            // "h".
            this.LoginName = user.Length == 0 ? HostName : user + "@" + HostName;
        }

        public bool IsOpen
        {
            get
            {
                SSH session = ssh;
                if (session == null)
                {
                    return false;
                }
                // Before any command has run, a stored session counts as open without a liveness
                // check.
                return !hasRunCommand || session.IsActive();
            }
        }

        public SyncHostProbe Probe
        {
            get
            {
                SyncResult<SyncHostProbe>? result = probeResult;
                // Null when no probe has run, the probe failed, or it was dropped because the
                // session was lost.
                if (result.HasValue && result.Value.IsSuccess)
                {
                    return result.Value.Value;
                }
                return null;
            }
        }

        /// <summary>
        /// Finishes at once when the session is closed, already open, or has a cached sign-in
        /// failure. Otherwise the completion joins openWaiters and only the first caller starts a
        /// SyncSSHLogin; later callers wait on that same attempt.
        /// </summary>
        public void Open(Action<string> log, Action<SyncError> completion)
        {
            if (IsClosed)
            {
                SyncMain.Async(() => completion(new SyncError(Localizer.Localized("Sync_cancelled"))));
                return;
            }
            SSH current = ssh;
            if (current != null)
            {
                if (IsOpen)
                {
                    SyncMain.Async(() => completion(null));
                    return;
                }
                // Clears the dead session and login so that a new sign-in can start below.
                DidLose(current);
            }
            SyncError failure = signInFailure;
            if (failure != null)
            {
                SyncMain.Async(() => completion(failure));
                return;
            }
            openWaiters.Add(completion);
            // An attempt is already running; its callback will call this completion through
            // FinishOpen.
            if (login != null)
            {
                return;
            }
            log(string.Format(Localizer.Localized("Sync_host_signing_in_to_run_commands"), LoginName));
            SyncSSHLogin attempt = new SyncSSHLogin(connection, isUnattended);
            login = attempt;
            SyncMain.Then(attempt.SignInAsync(), (SSH session, SyncError error) =>
            {
                // The attempt was cancelled or superseded, or the session was closed meanwhile. A
                // session that arrives late is shut down so it does not leak; any waiters were
                // already answered elsewhere.
                if (!object.ReferenceEquals(login, attempt) || IsClosed)
                {
                    session?.Shutdown();
                    return;
                }
                if (session != null)
                {
                    ssh = session;
                    hasRunCommand = false;
                    // Folders left by a run on an earlier, lost session are removed before waiters
                    // learn the session is open. This needs Probe, because CleanUp reads the
                    // probe's temp folder.
                    if (folders.Count > 0 && Probe != null)
                    {
                        log(string.Format(Localizer.Localized("Sync_host_removing_earlier_run"), HostName));
                        CleanUp(folders.ToList(), () => FinishOpen(null));
                        return;
                    }
                    FinishOpen(null);
                    return;
                }
                // A null error with no session is treated as a cancellation. The error is cached,
                // and clearing login lets a later Open try again once ForgetSignInFailure is
                // called.
                SyncError signInError = error ?? new SyncError(Localizer.Localized("Sync_cancelled"));
                login = null;
                signInFailure = signInError;
                FinishOpen(signInError);
            });
        }

        /// <summary>
        /// Takes the list before calling the waiters, so waiters that call Open again are added to
        /// a new list and are not called twice.
        /// </summary>
        private void FinishOpen(SyncError failure)
        {
            List<Action<SyncError>> waiters = openWaiters;
            openWaiters = new List<Action<SyncError>>();
            waiters.ForEach(waiter => waiter(failure));
        }

        public void ForgetSignInFailure()
        {
            signInFailure = null;
        }

        /// <summary>
        /// Only acts while a sign-in is pending and no session exists. Clearing login makes the
        /// pending callback shut down any session that still arrives, and waiters get a
        /// cancellation error. Unlike a real failure, this caches nothing.
        /// </summary>
        public void CancelSignIn()
        {
            SyncSSHLogin attempt = login;
            if (attempt == null || ssh != null)
            {
                return;
            }
            login = null;
            attempt.Cancel();
            FinishOpen(new SyncError(Localizer.Localized("Sync_cancelled")));
        }

        /// <summary>
        /// A cached result, success or failure, is returned asynchronously. Otherwise the
        /// completion is queued, and only the first queued caller starts the probe script.
        /// </summary>
        public void FindTools(Action<string> log, Action<SyncResult<SyncHostProbe>> completion)
        {
            SyncResult<SyncHostProbe>? known = probeResult;
            if (known.HasValue)
            {
                SyncResult<SyncHostProbe> value = known.Value;
                SyncMain.Async(() => completion(value));
                return;
            }
            probeWaiters.Add(completion);
            if (probeWaiters.Count > 1)
            {
                return;
            }
            log(string.Format(Localizer.Localized("Sync_host_looking_for_tools"), HostName));
            // The marker is passed to the probe script and searched for in its output to tell the
            // script's reply from other text the shell prints.
            string marker = SyncHostScripts.MakeMarker();
            var collector = new SyncHostCollector(Encoding.UTF8.GetBytes(SyncHostScripts.Probe(marker, null, null)), marker);
            SyncHostCommand timeout = new SyncHostCommand();
            // If the shell has not printed the marker line by this first timer, the host is
            // treated as not answering and the probe is cancelled early.
            SyncMain.After(15, () =>
            {
                if (!collector.HasMarker)
                {
                    timeout.Cancel();
                }
            });
            // Caps the whole probe even after the marker appeared.
            SyncMain.After(120, () => timeout.Cancel());
            Execute(collector.Command("exec /bin/sh", () => timeout.IsCancelled), result =>
            {
                SyncResult<SyncHostProbe> found;
                // Cancelled before the marker means the host never answered. A cancellation after
                // the marker falls through to the general failure branch.
                if (result.WasCancelled && !collector.HasMarker)
                {
                    found = SyncResult<SyncHostProbe>.Failure(new SyncError(
                        string.Format(Localizer.Localized("Sync_host_cant_run_commands_no_answer"), HostName, 15)));
                }
                else if (!result.IsSuccess)
                {
                    string reason = Reason(result, collector.ErrorOutput);
                    found = SyncResult<SyncHostProbe>.Failure(new SyncError(
                        string.Format(Localizer.Localized("Sync_host_cant_run_commands"), HostName, reason)));
                }
                else
                {
                    try
                    {
                        // ParseProbe reports unusable output by throwing SyncError, which is
                        // wrapped with the host name.
                        found = SyncResult<SyncHostProbe>.Success(SyncHostScripts.ParseProbe(collector.Output, marker));
                    }
                    catch (SyncError error)
                    {
                        found = SyncResult<SyncHostProbe>.Failure(new SyncError(
                            string.Format(Localizer.Localized("Sync_host_cant_run_tools"), HostName, error.Message)));
                    }
                }
                if (found.IsSuccess)
                {
                    SyncHostProbe probe = found.Value;
                    if (probe != null)
                    {
                        foreach (string label in probe.Skipped)
                        {
                            log(string.Format(Localizer.Localized("Sync_host_not_using"), label));
                        }
                        // Logs the tools found plus the compressor name, as one comma-separated
                        // list, only when there is at least one.
                        List<string> labels = probe.Tools.Select(tool => tool.Label).ToList();
                        SyncHostCompressor compressor = probe.Compressor;
                        if (compressor != null)
                        {
                            labels.Add(compressor.Name);
                        }
                        if (labels.Count > 0)
                        {
                            log(string.Format(Localizer.Localized("Sync_host_found_on"), HostName, string.Join(", ", labels)));
                        }
                    }
                }
                // A result from a lost session is not cached, so FindTools after a new sign-in
                // probes again. Current waiters still receive it.
                if (!result.IsSessionLost)
                {
                    probeResult = found;
                }
                // Swapped before calling, for the same re-entry reason as FinishOpen.
                List<Action<SyncResult<SyncHostProbe>>> waiters = probeWaiters;
                probeWaiters = new List<Action<SyncResult<SyncHostProbe>>>();
                waiters.ForEach(waiter => waiter(found));
            });
        }

        /// <summary>
        /// With no session, answers asynchronously with a result carrying the closed-session
        /// message instead of failing synchronously.
        /// </summary>
        public void Execute(SSHCommand command, Action<SSHCommandResult> completion)
        {
            SSH current = ssh;
            if (current == null)
            {
                SSHCommandResult closed = new SSHCommandResult(null, null, Localizer.Localized("Sync_host_ssh_session_closed"), false, false, true);
                SyncMain.Async(() => completion(closed));
                return;
            }
            hasRunCommand = true;
            // The completion is moved onto SyncMain. DidLose gets the captured session, so a loss
            // reported by an older session cannot drop a newer one that replaced it.
            current.Execute(command, result =>
            {
                SyncMain.Async(() =>
                {
                    if (result.IsSessionLost)
                    {
                        DidLose(current);
                    }
                    completion(result);
                });
            });
        }

        /// <summary>
        /// Sends the script once on stdin and returns only the stdout bytes after the marker. The
        /// caller's command is cancelled after the fixed time limit.
        /// </summary>
        public void RunScript(string script, string marker, SyncHostCommand command, Action<SyncResult<byte[]>> completion)
        {
            var collector = new SyncHostCollector(Encoding.UTF8.GetBytes(script), marker);
            SyncMain.After(120, () => command.Cancel());
            Execute(collector.Command("exec /bin/sh", () => command.IsCancelled), result =>
            {
                if (!result.IsSuccess)
                {
                    completion(SyncResult<byte[]>.Failure(new SyncError(
                        Reason(result, Array.Empty<byte>()))));
                    return;
                }
                byte[] output = SyncHostScripts.AfterMarker(collector.Output, marker);
                // A null here means the marker never appeared, so the script's reply cannot be
                // separated from other output.
                if (output == null)
                {
                    completion(SyncResult<byte[]>.Failure(new SyncError(
                        Localizer.Localized("Sync_host_shell_printed_nothing"))));
                    return;
                }
                completion(SyncResult<byte[]>.Success(output));
            });
        }

        /// <summary>
        /// Needs a successful probe for the temp folder. The script makes a private folder and
        /// reports it together with an optional free-space figure.
        /// </summary>
        public void Prepare(List<SyncHostFile> files, string run, SyncHostCompressor compressor, SyncHostCommand command,
            Action<SyncResult<(string folder, long? available)>> completion)
        {
            SyncHostProbe probe = Probe;
            if (probe == null)
            {
                completion(SyncResult<(string folder, long? available)>.Failure(new SyncError(
                    string.Format(Localizer.Localized("Sync_host_wasnt_probed"), HostName))));
                return;
            }
            string marker = SyncHostScripts.MakeMarker();
            string script = SyncHostScripts.Prepare(marker, probe.TempFolder, files, run, SyncHostScripts.Kill(), compressor);
            var collector = new SyncHostCollector(Encoding.UTF8.GetBytes(script), marker);
            SyncMain.After(120, () => command.Cancel());
            Execute(collector.Command("exec /bin/sh", () => command.IsCancelled), result =>
            {
                (string folder, long? available)? reply = SyncHostScripts.ParsePrepare(collector.Output, marker, probe.TempFolder);
                string folder = reply?.folder;
                if (folder != null)
                {
                    folders.Add(folder);
                }
                if (!result.IsSuccess)
                {
                    string reason = Reason(result, Array.Empty<byte>());
                    completion(SyncResult<(string folder, long? available)>.Failure(new SyncError(
                        string.Format(Localizer.Localized("Sync_host_couldnt_make_private_folder_reason"), probe.TempFolder, HostName, reason))));
                    return;
                }
                // The command succeeded but its reply could not be parsed, so there is no folder
                // to hand back.
                if (!reply.HasValue)
                {
                    completion(SyncResult<(string folder, long? available)>.Failure(new SyncError(
                        string.Format(Localizer.Localized("Sync_host_couldnt_make_private_folder"), probe.TempFolder, HostName))));
                    return;
                }
                completion(SyncResult<(string folder, long? available)>.Success(reply.Value));
            });
        }

        /// <summary>
        /// Runs the command built by SyncHostScripts.RunCommand with empty stdin. The fourth
        /// callback, the slot the collector uses for error output, is split into lines for the
        /// caller. The sixth argument supplies a command for stopping the tool, and started is
        /// posted to SyncMain.
        /// </summary>
        public void RunTool(string folder, string name, SyncHostCommand command, Action started, Action<string> line,
            Action<string, bool> completion)
        {
            var lines = new SyncHostLines(line);
            SSHCommand shell = new SSHCommand(
                SyncHostScripts.RunCommand(folder),
                () => Array.Empty<byte>(),
                null,
                data => lines.Take(data),
                () => command.IsCancelled,
                SyncHostScripts.CancelCommand(folder),
                () => SyncMain.Async(started));
            Execute(shell, result =>
            {
                // Delivers any last line that had no newline before the completion.
                lines.Flush();
                // Besides the failure text, the completion learns whether the tool had started, so
                // callers can tell a tool that never ran from one that was interrupted.
                completion(ToolFailure(result, name, HostName), result.HasStarted);
            });
        }

        /// <summary>
        /// Returns null on success. Otherwise the order is: cancellation, a lost session after
        /// start, a transport error message, an exit signal, then a non-zero status; with none of
        /// these, it reports the tool as stopped.
        /// </summary>
        public static string ToolFailure(SSHCommandResult result, string name, string host)
        {
            if (result.IsSuccess)
            {
                return null;
            }
            if (result.WasCancelled)
            {
                return string.Format(Localizer.Localized("Sync_host_tool_was_stopped"), name);
            }
            if (result.IsSessionLost && result.HasStarted)
            {
                return string.Format(Localizer.Localized("Sync_host_connection_lost_while_tool_ran"), host, name);
            }
            string failure = result.ErrorMessage;
            if (failure != null)
            {
                return string.Format(Localizer.Localized("Sync_host_couldnt_run_tool"), name, host, failure);
            }
            string signal = result.ExitSignal;
            if (signal != null)
            {
                return string.Format(Localizer.Localized("Sync_host_tool_stopped_by_signal"), name, signal);
            }
            if (result.ExitStatus is int status)
            {
                return string.Format(Localizer.Localized("Sync_host_tool_exited_with_status"), name, status);
            }
            return string.Format(Localizer.Localized("Sync_host_tool_was_stopped"), name);
        }

        /// <summary>
        /// Streams a remote file into a local one. The sink splits the marker framing from the
        /// payload, learns the expected size, and inflates gzip data when a compressor was used.
        /// </summary>
        public void Download(string remotePath, string file, SyncHostCompressor compressor, SyncHostCommand command,
            Action<long> started, Action<long, long> progress, Action<SyncResult<SyncHostTransfer>> completion)
        {
            FileStream handle;
            try
            {
                // FileMode.Create truncates an existing file. The buffer size of 1 passes writes
                // to the file almost unbuffered, so progress reflects data on disk.
                handle = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read, 1);
            }
            catch
            {
                completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(
                    string.Format(Localizer.Localized("Sync_host_couldnt_write"), Path.GetFileName(file)))));
                return;
            }
            string marker = SyncHostScripts.MakeMarker();
            SyncHostDownloadSink sink = new SyncHostDownloadSink(marker, handle, compressor != null ? new SyncGzipInflater() : null,
                command, 1, started, progress);
            byte[] input = Encoding.UTF8.GetBytes(SyncHostScripts.Download(marker, remotePath, compressor));
            SyncHostErrorText errors = new SyncHostErrorText();
            SSHCommand shell = new SSHCommand(
                "exec /bin/sh",
                () =>
                {
                    // The script is handed over on the first request only; later requests get
                    // null.
                    byte[] sent = input;
                    input = null;
                    return sent;
                },
                data => sink.Take(data),
                data => errors.Take(data),
                () => command.IsCancelled,
                null,
                null);
            Execute(shell, result =>
            {
                try
                {
                    // The file is closed before checking results. A failure while closing is
                    // ignored, because the size check below decides success.
                    handle.Dispose();
                }
                catch
                {
                }
                sink.Close();
                // Checks run in this order: a sink-side failure (write, framing or inflate), a
                // failed command, truncated gzip data, then a size mismatch.
                string failure = sink.Failure;
                if (failure != null)
                {
                    completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(failure)));
                    return;
                }
                if (!result.IsSuccess)
                {
                    completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(Reason(result, errors.Data))));
                    return;
                }
                if (!sink.IsComplete)
                {
                    completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(Localizer.Localized("Sync_host_gzip_cut_off"))));
                    return;
                }
                long written = sink.Written;
                // Written counts bytes written to the file, after inflating. For example,
                // announced 1000 with 800 written fails with "ended after" 800 bytes of 1000; a
                // size that was never announced is shown as 0.
                if (!(sink.ExpectedSize is long expected) || expected != written)
                {
                    string size = SyncFormat.Bytes(sink.ExpectedSize ?? 0);
                    completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(
                        string.Format(Localizer.Localized("Sync_host_download_ended_after"), SyncFormat.Bytes(written), size))));
                    return;
                }
                // The transfer records the file size and the bytes received after the framing.
                completion(SyncResult<SyncHostTransfer>.Success(new SyncHostTransfer(written, sink.WireBytes)));
            });
        }

        /// <summary>
        /// Streams a local file to the host in chunks, optionally gzipped. A second script then
        /// asks the host how many bytes it holds, which must match the local length read at open.
        /// </summary>
        public void Upload(string file, string folder, bool compresses, SyncHostCommand command,
            Action<long, long> progress, Action<SyncResult<SyncHostTransfer>> completion)
        {
            FileStream handle;
            long size;
            try
            {
                handle = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The size is fixed here. A file that grows or shrinks while being read fails the
                // final count check.
                size = handle.Length;
            }
            catch
            {
                completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(
                    string.Format(Localizer.Localized("Sync_host_couldnt_read"), Path.GetFileName(file)))));
                return;
            }
            SyncHostUploadSource source = new SyncHostUploadSource(handle, size,
                compresses ? new SyncGzipDeflater() : null, 1, progress);
            // Each stdin request reads up to 256 KiB of the file. With compression, the chunk sent
            // can be smaller or larger.
            const int chunk = 256 * 1024;
            SyncHostErrorText errors = new SyncHostErrorText();
            SSHCommand shell = new SSHCommand(
                SyncHostScripts.UploadCommand(folder),
                () => source.Next(chunk),
                null,
                data => errors.Take(data),
                () => command.IsCancelled,
                null,
                null);
            Execute(shell, result =>
            {
                try
                {
                    handle.Dispose();
                }
                catch
                {
                }
                // A read or compression failure takes precedence over the command result, since it
                // is what ended the input early.
                string failure = source.Failure;
                if (failure != null)
                {
                    completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(failure)));
                    return;
                }
                if (!result.IsSuccess)
                {
                    completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(Reason(result, errors.Data))));
                    return;
                }
                string marker = SyncHostScripts.MakeMarker();
                string script = SyncHostScripts.FinishUpload(marker, folder, size);
                RunScript(script, marker, command, sized =>
                {
                    if (!sized.IsSuccess)
                    {
                        completion(SyncResult<SyncHostTransfer>.Failure(sized.Error));
                        return;
                    }
                    // Uses the first non-empty line of the reply. Spaces and tabs are trimmed and
                    // an optional sign is allowed, in invariant culture.
                    string reply = SyncHostScripts.Text(sized.Value).Split('\n').FirstOrDefault(part => part.Length > 0) ?? "";
                    if (!long.TryParse(reply.Trim(' ', '\t'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long got))
                    {
                        completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(
                            string.Format(Localizer.Localized("Sync_host_couldnt_check_copy"), HostName))));
                        return;
                    }
                    // For example, 5000 received for a 6000-byte file fails and reports both
                    // sizes.
                    if (got != size)
                    {
                        completion(SyncResult<SyncHostTransfer>.Failure(new SyncError(
                            string.Format(Localizer.Localized("Sync_host_received_of"), HostName, SyncFormat.Bytes(got), SyncFormat.Bytes(size)))));
                        return;
                    }
                    // WireBytes is the number of bytes actually sent, which is the compressed
                    // count when gzip was used.
                    completion(SyncResult<SyncHostTransfer>.Success(new SyncHostTransfer(size, source.WireBytes)));
                });
            });
        }

        /// <summary>
        /// Only folders recorded by Prepare are removed. Without a probe or session it finishes at
        /// once. A non-empty list with none recorded here skips the host; an empty list still runs
        /// the cleanup script with no folders named.
        /// </summary>
        public void CleanUp(List<string> folders, Action completion)
        {
            List<string> pending = folders.Where(folder => this.folders.Contains(folder)).ToList();
            SyncHostProbe probe = Probe;
            if (probe == null || ssh == null)
            {
                SyncMain.Async(completion);
                return;
            }
            if (folders.Count > 0 && pending.Count == 0)
            {
                SyncMain.Async(completion);
                return;
            }
            bool isDone = false;
            // The completion fires at the first of this timer or the script's end. isDone keeps it
            // to one call. A script that ends late still updates the folder set.
            SyncMain.After(10, () =>
            {
                if (isDone)
                {
                    return;
                }
                isDone = true;
                completion();
            });
            string marker = SyncHostScripts.MakeMarker();
            string script = SyncHostScripts.CleanUp(marker, pending, probe.TempFolder);
            RunScript(script, marker, new SyncHostCommand(), result =>
            {
                if (result.IsSuccess)
                {
                    // The folders are forgotten only when the script succeeded, so a failed
                    // cleanup can be retried later.
                    foreach (string folder in pending)
                    {
                        this.folders.Remove(folder);
                    }
                }
                else
                {
                    AppDelegate.Logger("Database Sync couldn't clean up on " + HostName + ": " + result.Error?.Message);
                }
                if (isDone)
                {
                    return;
                }
                isDone = true;
                completion();
            });
        }

        /// <summary>
        /// Idempotent. It marks the session closed, cancels any sign-in, fails the open waiters
        /// with a cancellation, then removes recorded folders before shutting the session down.
        /// Probe waiters are not called here.
        /// </summary>
        public void Close()
        {
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;
            login?.Cancel();
            List<Action<SyncError>> waiters = openWaiters;
            openWaiters = new List<Action<SyncError>>();
            waiters.ForEach(waiter => waiter(new SyncError(Localizer.Localized("Sync_cancelled"))));
            SSH current = ssh;
            if (current == null)
            {
                // With no session there is nothing to clean up; clearing login makes a pending
                // sign-in shut down its session on arrival.
                login = null;
                return;
            }
            if (Probe == null)
            {
                EndSession();
                return;
            }
            // Shutdown waits for CleanUp, whose own timer keeps this from waiting on the host
            // indefinitely.
            CleanUp(folders.ToList(), EndSession);

            void EndSession()
            {
                current.Shutdown();
                ssh = null;
                login = null;
            }
        }

        /// <summary>
        /// Ignores a session that has already been replaced. Otherwise it shuts the session down
        /// and resets the fields so Open starts from scratch; the probe result is kept.
        /// </summary>
        private void DidLose(SSH lost)
        {
            SSH current = ssh;
            if (current == null || !object.ReferenceEquals(current, lost))
            {
                return;
            }
            current.Shutdown();
            ssh = null;
            login = null;
            hasRunCommand = false;
        }

        /// <summary>
        /// Builds a short failure text. A transport error message wins. Otherwise it uses the first
        /// non-empty line of at most the first 4096 bytes of error output, checked against the text
        /// the Windows command prompt prints for an unknown command, then cancellation, a signal,
        /// and finally the exit status (-1 when absent).
        /// </summary>
        public static string Reason(SSHCommandResult result, byte[] errorOutput)
        {
            string failure = result.ErrorMessage;
            if (failure != null)
            {
                return failure;
            }
            byte[] start = errorOutput;
            if (errorOutput.Length > 4096)
            {
                start = new byte[4096];
                Buffer.BlockCopy(errorOutput, 0, start, 0, 4096);
            }
            string line = SyncHostScripts.Text(start)
                .Split(NewlineCharacters)
                .Select(part => part.Trim())
                .FirstOrDefault(part => part.Length > 0);
            if (line != null && line.Contains("is not recognized as"))
            {
                return Localizer.Localized("Sync_host_reason_runs_windows");
            }
            if (result.WasCancelled)
            {
                return Localizer.Localized("Sync_host_reason_cancelled");
            }
            string signal = result.ExitSignal;
            if (signal != null)
            {
                return string.Format(Localizer.Localized("Sync_host_reason_stopped_by_signal"), signal);
            }
            string reason = string.Format(Localizer.Localized("Sync_host_reason_exit_status"), ((long)(result.ExitStatus ?? -1)));
            // The line is cut to 200 text elements and put before the status, as in "sh: foo: not
            // found, " followed by the status text.
            return line == null ? reason : Prefix(line, 200) + ", " + reason;
        }

        /// <summary>
        /// Counts text elements rather than chars, so the cut never splits a surrogate pair or a
        /// combined character.
        /// </summary>
        private static string Prefix(string text, int count)
        {
            StringInfo info = new StringInfo(text);
            return info.LengthInTextElements > count ? info.SubstringByTextElements(0, count) : text;
        }

        /// <summary>
        /// A plain byte search limited to the first length bytes. It is needed because a
        /// MemoryStream buffer can be longer than the data written to it.
        /// </summary>
        private static int IndexOf(byte[] data, int length, byte[] needle)
        {
            for (int start = 0; start + needle.Length <= length; start++)
            {
                int offset = 0;
                while (offset < needle.Length && data[start + offset] == needle[offset])
                {
                    offset++;
                }
                if (offset == needle.Length)
                {
                    return start;
                }
            }
            return -1;
        }

        /// <summary>
        /// Every line break that Unicode defines, so CRLF, vertical tab, form feed, NEL and the two
        /// separator characters all split lines.
        /// </summary>
        private static readonly char[] NewlineCharacters = new[]
        {
            '\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029'
        };

        /// <summary>
        /// Feeds one script to a shell and gathers its output. A single lock guards the input, both
        /// output streams and the marker flag, so the getters see consistent data while the SSH
        /// callbacks append.
        /// </summary>
        private sealed class SyncHostCollector
        {
            private byte[] input;
            private readonly byte[] markerLine;
            private bool markerSeen;
            private readonly object stateLock = new object();
            private readonly MemoryStream stdout = new MemoryStream();
            private readonly MemoryStream stderr = new MemoryStream();

            public SyncHostCollector(byte[] input, string marker)
            {
                this.input = input;
                // Only a full marker line counts, so the marker text echoed inside the script
                // itself does not set HasMarker unless it ends a line.
                this.markerLine = Encoding.UTF8.GetBytes(marker + "\n");
            }

            public byte[] Output { get { lock (stateLock) return stdout.ToArray(); } }

            public byte[] ErrorOutput { get { lock (stateLock) return stderr.ToArray(); } }

            public bool HasMarker { get { lock (stateLock) return markerSeen; } }

            public SSHCommand Command(string commandLine, Func<bool> isCancelled)
            {
                return new SSHCommand(commandLine,
                    NextInput,
                    AppendOutput,
                    AppendErrorOutput,
                    isCancelled,
                    null,
                    null);
            }

            /// <summary>
            /// Returns the whole script on the first call and null after that, so the input is sent
            /// exactly once.
            /// </summary>
            private byte[] NextInput()
            {
                lock (stateLock)
                {
                    byte[] sent = input;
                    input = null;
                    return sent;
                }
            }

            private void AppendOutput(byte[] data)
            {
                lock (stateLock)
                {
                    stdout.Write(data, 0, data.Length);
                    // Scans the whole collected output on each append until the marker is found,
                    // which also finds a marker that was split across two chunks.
                    if (!markerSeen && SyncHostSession.IndexOf(stdout.GetBuffer(), (int)stdout.Length, markerLine) >= 0)
                    {
                        markerSeen = true;
                    }
                }
            }

            private void AppendErrorOutput(byte[] data)
            {
                lock (stateLock)
                {
                    // The cap is checked before writing, so a chunk arriving just under 64 KiB is
                    // still kept whole.
                    if (stderr.Length < 65536)
                    {
                        stderr.Write(data, 0, data.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a byte stream into text lines. Complete lines go to the caller through SyncMain,
        /// and whatever SyncToolRunner.TakeLines leaves in pending waits for the next chunk.
        /// </summary>
        private sealed class SyncHostLines
        {
            private readonly Action<string> line;
            private List<byte> pending = new List<byte>();

            public SyncHostLines(Action<string> line)
            {
                this.line = line;
            }

            public void Take(byte[] data)
            {
                pending.AddRange(data);
                List<string> lines = SyncToolRunner.TakeLines(pending);
                if (lines.Count == 0)
                {
                    return;
                }
                Action<string> deliver = line;
                // The delegate is copied so the posted action uses the callback captured now.
                SyncMain.Async((Action)(() => lines.ForEach(deliver)));
            }

            public void Flush()
            {
                if (pending.Count == 0)
                {
                    return;
                }
                List<byte> rest = pending;
                pending = new List<byte>();
                // Drops a trailing carriage return (13) so that a final line ending in CR alone is
                // delivered without it.
                if (rest[rest.Count - 1] == 13)
                {
                    rest.RemoveAt(rest.Count - 1);
                }
                line(SyncHostScripts.Text(rest.ToArray()));
            }
        }

        /// <summary>
        /// Keeps exactly the first 4096 bytes of error output. For example, with 4000 bytes held, a
        /// 500-byte chunk adds only 96.
        /// </summary>
        private sealed class SyncHostErrorText
        {
            private readonly object stateLock = new object();
            private readonly MemoryStream text = new MemoryStream();

            public byte[] Data { get { lock (stateLock) return text.ToArray(); } }

            public void Take(byte[] data)
            {
                lock (stateLock)
                {
                    if (text.Length < 4096)
                    {
                        text.Write(data, 0, (int)Math.Min(data.Length, 4096 - text.Length));
                    }
                }
            }
        }

        /// <summary>
        /// Receives download stdout. It separates the framing from the payload, writes the payload
        /// to the file directly or through the inflater, reports the start and the progress, and
        /// cancels the command on the first failure.
        /// </summary>
        private sealed class SyncHostDownloadSink
        {
            private SyncHostDownloadStream stream;
            private readonly FileStream handle;
            private readonly SyncGzipInflater inflater;
            private readonly SyncHostCommand command;
            private readonly double interval;
            private readonly Action<long> started;
            private readonly Action<long, long> progress;
            /// <summary>
            /// The number of bytes written to the file, after any inflating.
            /// </summary>
            private long bytes;
            /// <summary>
            /// The number of payload bytes received after the framing, before inflating.
            /// </summary>
            private long payloadBytes;
            private DateTime lastProgress = DateTime.UtcNow;
            private string writeFailure;
            private readonly object stateLock = new object();

            public SyncHostDownloadSink(string marker, FileStream handle, SyncGzipInflater inflater, SyncHostCommand command,
                double interval, Action<long> started, Action<long, long> progress)
            {
                this.stream = new SyncHostDownloadStream(marker);
                this.handle = handle;
                this.inflater = inflater;
                this.command = command;
                this.interval = interval;
                this.started = started;
                this.progress = progress;
            }

            public long Written { get { lock (stateLock) return bytes; } }

            public long WireBytes { get { lock (stateLock) return payloadBytes; } }

            public bool IsComplete { get { lock (stateLock) return inflater?.Finish() ?? true; } }

            public long? ExpectedSize { get { lock (stateLock) return stream.ExpectedSize; } }

            public string Failure { get { lock (stateLock) return writeFailure ?? stream.Failure ?? inflater?.Failure; } }

            public void Close()
            {
                lock (stateLock) inflater?.Dispose();
            }

            public void Take(byte[] data)
            {
                lock (stateLock)
                {
                    // After any failure, further data is ignored; the command has already been
                    // cancelled.
                    if (writeFailure != null || stream.Failure != null)
                    {
                        return;
                    }
                    // Captured before Take, so started is posted once, on the chunk where the size
                    // first becomes known.
                    bool announced = stream.ExpectedSize != null;
                    var received = stream.Take(data);
                    if (stream.Failure != null)
                    {
                        AppDelegate.Logger("Database Sync download: " + stream.Failure);
                        command.Cancel();
                        return;
                    }
                    if (!announced && stream.ExpectedSize is long known)
                    {
                        Action<long> announce = started;
                        SyncMain.Async(() => announce(known));
                    }
                    if (received.Length == 0)
                    {
                        return;
                    }
                    payloadBytes += received.Length;
                    if (inflater is SyncGzipInflater gzip)
                    {
                        if (!gzip.Take(received, Write))
                        {
                            if (gzip.Failure is string failure)
                            {
                                AppDelegate.Logger("Database Sync download: " + failure);
                            }
                            command.Cancel();
                            return;
                        }
                    }
                    else if (!Write(received, received.Length))
                    {
                        command.Cancel();
                        return;
                    }
                    // Throttled to one report per interval in seconds. Done is the number of bytes
                    // written to the file, measured against the announced size.
                    if ((DateTime.UtcNow - lastProgress).TotalSeconds >= interval
                        && stream.ExpectedSize is long total)
                    {
                        lastProgress = DateTime.UtcNow;
                        long done = bytes;
                        Action<long, long> report = progress;
                        SyncMain.Async(() => report(done, total));
                    }
                }
            }

            /// <summary>
            /// On an exception it records the message for Failure and counts nothing. The bytes
            /// counter only grows by writes that succeeded.
            /// </summary>
            private bool Write(byte[] data, int count)
            {
                try
                {
                    handle.Write(data, 0, count);
                }
                catch (Exception error)
                {
                    writeFailure = string.Format(Localizer.Localized("Sync_host_couldnt_write_download"), error.Message);
                    return false;
                }
                bytes += count;
                return true;
            }
        }

        /// <summary>
        /// Supplies upload stdin. Next returns the next block to send, raw or deflated, and null
        /// once the file and the deflater are exhausted or after a failure.
        /// </summary>
        private sealed class SyncHostUploadSource
        {
            private readonly FileStream handle;
            private readonly long size;
            private readonly SyncGzipDeflater deflater;
            private readonly double interval;
            private readonly Action<long, long> progress;
            private long sent;
            private long given;
            private DateTime lastProgress = DateTime.UtcNow;
            private string readFailure;
            private bool isAtEnd;
            private readonly object stateLock = new object();

            public SyncHostUploadSource(FileStream handle, long size, SyncGzipDeflater deflater, double interval, Action<long, long> progress)
            {
                this.handle = handle;
                this.size = size;
                this.deflater = deflater;
                this.interval = interval;
                this.progress = progress;
            }

            public string Failure { get { lock (stateLock) return readFailure; } }

            public long WireBytes { get { lock (stateLock) return given; } }

            public byte[] Next(int count)
            {
                lock (stateLock)
                {
                    // Loops because the deflater can return an empty block while it buffers.
                    // Reading continues until it has bytes to send or the end is reached.
                    while (readFailure == null && !isAtEnd)
                    {
                        byte[] block;
                        try
                        {
                            byte[] buffer = new byte[count];
                            int filled = 0;
                            // Fills the block fully unless the file ends, so only the last block
                            // is short.
                            while (filled < count)
                            {
                                int read = handle.Read(buffer, filled, count - filled);
                                if (read <= 0)
                                {
                                    break;
                                }
                                filled += read;
                            }
                            if (filled < count)
                            {
                                Array.Resize(ref buffer, filled);
                            }
                            block = buffer;
                        }
                        catch (Exception error)
                        {
                            readFailure = string.Format(Localizer.Localized("Sync_host_couldnt_read_dump"), error.Message);
                            return null;
                        }
                        // An empty read marks the end of the file. It is still passed to the
                        // deflater below as the final call.
                        if (block.Length == 0)
                        {
                            isAtEnd = true;
                        }
                        else
                        {
                            sent += block.Length;
                            ReportProgress();
                        }
                        if (deflater == null)
                        {
                            given += block.Length;
                            // Without compression, the end of the file yields null, which ends
                            // stdin.
                            return block.Length == 0 ? null : block;
                        }
                        // The third argument is true only on the empty final block, so the
                        // deflater can emit its remaining data and trailer.
                        byte[] wire = deflater.Take(block, block.Length, block.Length == 0);
                        if (wire == null)
                        {
                            // A null from the deflater means it failed; its message becomes this
                            // source's failure.
                            readFailure = deflater.Failure;
                            return null;
                        }
                        if (wire.Length != 0)
                        {
                            given += wire.Length;
                            return wire;
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Reports raw file bytes read against the file size, at most once per interval,
            /// whatever the compressed size.
            /// </summary>
            private void ReportProgress()
            {
                if ((DateTime.UtcNow - lastProgress).TotalSeconds < interval)
                {
                    return;
                }
                lastProgress = DateTime.UtcNow;
                long done = sent;
                long total = size;
                Action<long, long> report = progress;
                SyncMain.Async(() => report(done, total));
            }
        }
    }
}
