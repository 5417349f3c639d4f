using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service;

/// <summary>
/// An SSH connection to a server, carried by the system's OpenSSH client (ssh, or ssh.exe on
/// Windows): it signs in, forwards a local port to a host the server can reach, and runs commands
/// on the server. Passwords and key passphrases reach the client through SSH_ASKPASS, and a key
/// held in the connection is written to a private file for the client while the connection lasts.
/// </summary>
public class SSH
{
    /// <summary>Where and how to sign in.</summary>
    public sealed class SSHParams
    {
        public SSHParams(string host, string port, int isUserPrivateKey, string privateKeyData, string privateKeyPass, string user, string password, Action<string> passphraseUpdate, bool mayAsk = false)
        {
            Host = host;
            Port = string.IsNullOrWhiteSpace(port) ? "22" : port.Trim();
            UsesPrivateKey = isUserPrivateKey == 1;
            PrivateKeyData = privateKeyData ?? "";
            PrivateKeyPass = privateKeyPass ?? "";
            User = user ?? "";
            Password = password ?? "";
            PassphraseUpdate = passphraseUpdate;
            MayAsk = mayAsk;
        }

        public string Host { get; }
        public string Port { get; }
        public bool UsesPrivateKey { get; }
        public string PrivateKeyData { get; }
        public string PrivateKeyPass { get; }
        public string User { get; }
        public string Password { get; }
        public Action<string> PassphraseUpdate { get; }
        public bool MayAsk { get; }
    }

    private const string SecretVariable = "MELSAVEL_SSH_SECRET";
    private readonly object stateLock = new object();
    private readonly List<Process> processes = new List<Process>();
    private SSHParams parameters;
    private string privateFolder;
    private string keyFile;
    private string askPass;
    private TcpListener listener;
    private bool isShutdown;
    private bool isLost;

    /// <summary>Bytes read from and written to the forwarded connections, as they pass.</summary>
    public event Action<long, long> TrafficCb;

    /// <summary>Signs in once to check the server, the user and the credentials; reports whether it worked and why not.</summary>
    public void Connect(SSHParams sshParams, Action<bool, string> callback)
    {
        parameters = sshParams;
        try
        {
            Prepare();
        }
        catch (Exception error)
        {
            callback(false, error.Message);
            return;
        }
        Task.Run(() =>
        {
            var (status, errors) = RunOnce("exit 0");
            if (status == 0)
            {
                callback(true, "");
                return;
            }
            callback(false, Failure(errors));
        });
    }

    /// <summary>
    /// Listens on a free port of <paramref name="localHost"/> and forwards each connection made to
    /// it through the server to <paramref name="remoteHost"/>:<paramref name="remotePort"/>.
    /// </summary>
    public void Tunneling(string localHost, string remoteHost, int remotePort, Action<int> onPort, Action onFail)
    {
        try
        {
            var started = new TcpListener(IPAddress.Parse(localHost), 0);
            started.Start();
            lock (stateLock) listener = started;
            var port = ((IPEndPoint)started.LocalEndpoint).Port;
            Task.Run(() => Accept(started, remoteHost, remotePort));
            onPort(port);
        }
        catch (Exception error)
        {
            AppDelegate.Logger("SSH tunnel: " + error.Message);
            onFail?.Invoke();
        }
    }

    /// <summary>Called right before the driver connects through the tunnel; connections are accepted from the moment the tunnel listens.</summary>
    public void AllowConnection()
    {
    }

    /// <summary>Whether the connection still stands: not shut down, and no command found the server gone.</summary>
    public bool IsActive()
    {
        lock (stateLock) return !isShutdown && !isLost;
    }

    /// <summary>Runs a command on the server, feeding its input and handing on its output, until it ends or is cancelled.</summary>
    public void Execute(SSHCommand command, Action<SSHCommandResult> completion)
    {
        Task.Run(() => completion(RunCommand(command)));
    }

    /// <summary>Ends the tunnel and every running command, and removes the key file.</summary>
    public void Shutdown()
    {
        List<Process> running;
        lock (stateLock)
        {
            if (isShutdown) return;
            isShutdown = true;
            running = processes.ToList();
            processes.Clear();
            try { listener?.Stop(); } catch (Exception) { }
            listener = null;
        }
        foreach (var process in running) Kill(process);
        if (privateFolder != null)
        {
            try { Directory.Delete(privateFolder, true); } catch (Exception) { }
        }
    }

    private void Prepare()
    {
        privateFolder = Path.Combine(Path.GetTempPath(), "melsavel-ssh-" + Guid.NewGuid().ToString("N"));
        Sync.SyncFiles.CreatePrivateFolder(privateFolder);
        var windows = OperatingSystem.IsWindows();
        askPass = Path.Combine(privateFolder, windows ? "askpass.cmd" : "askpass.sh");
        File.WriteAllText(askPass, windows ? "@echo %" + SecretVariable + "%\r\n" : "#!/bin/sh\nprintf '%s\\n' \"$" + SecretVariable + "\"\n");
        if (!windows) File.SetUnixFileMode(askPass, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (parameters.UsesPrivateKey)
        {
            var key = parameters.PrivateKeyData;
            // The connection holds either the key itself or the path of its file.
            if (!key.Contains("PRIVATE KEY") && File.Exists(key.Trim()))
            {
                key = File.ReadAllText(key.Trim());
            }
            keyFile = Path.Combine(privateFolder, "key");
            File.WriteAllText(keyFile, key.Replace("\r\n", "\n").TrimEnd('\n') + "\n");
            if (!windows) File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private ProcessStartInfo Client(IEnumerable<string> extra, string remoteCommand)
    {
        var info = new ProcessStartInfo(OperatingSystem.IsWindows() ? "ssh.exe" : "ssh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var option in new[]
                 {
                     "-o", "StrictHostKeyChecking=accept-new", "-o", "ConnectTimeout=30", "-o", "ServerAliveInterval=30",
                     "-o", "NumberOfPasswordPrompts=1", "-o", "LogLevel=ERROR",
                     "-o", parameters.UsesPrivateKey ? "PreferredAuthentications=publickey" : "PreferredAuthentications=password,keyboard-interactive",
                 })
            info.ArgumentList.Add(option);
        if (keyFile != null)
        {
            info.ArgumentList.Add("-o");
            info.ArgumentList.Add("IdentitiesOnly=yes");
            info.ArgumentList.Add("-i");
            info.ArgumentList.Add(keyFile);
        }
        info.ArgumentList.Add("-p");
        info.ArgumentList.Add(parameters.Port);
        foreach (var argument in extra) info.ArgumentList.Add(argument);
        info.ArgumentList.Add(parameters.User.Length > 0 ? parameters.User + "@" + parameters.Host : parameters.Host);
        if (remoteCommand != null) info.ArgumentList.Add(remoteCommand);
        info.EnvironmentVariables["SSH_ASKPASS"] = askPass;
        info.EnvironmentVariables["SSH_ASKPASS_REQUIRE"] = "force";
        info.EnvironmentVariables["DISPLAY"] = Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";
        info.EnvironmentVariables[SecretVariable] = parameters.UsesPrivateKey ? parameters.PrivateKeyPass : parameters.Password;
        return info;
    }

    private Process Start(ProcessStartInfo info)
    {
        var process = Process.Start(info) ?? throw new InvalidOperationException(info.FileName);
        lock (stateLock)
        {
            if (isShutdown)
            {
                Kill(process);
                throw new InvalidOperationException(TalsaRix.Localized("Sync_host_ssh_session_closed"));
            }
            processes.Add(process);
        }
        return process;
    }

    private void Forget(Process process)
    {
        lock (stateLock) processes.Remove(process);
        process.Dispose();
    }

    private (int Status, string Errors) RunOnce(string remoteCommand)
    {
        try
        {
            var process = Start(Client(Array.Empty<string>(), remoteCommand));
            process.StandardInput.Close();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            var status = process.ExitCode;
            var text = errors.Result;
            Forget(process);
            return (status, text);
        }
        catch (Exception error)
        {
            return (255, error.Message);
        }
    }

    private static string Failure(string errors)
    {
        if (errors.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)) return TalsaRix.Localized("Wrong_username_or_password");
        var line = errors.Split('\n').Select(part => part.Trim()).FirstOrDefault(part => part.Length > 0);
        return line ?? TalsaRix.Localized("Cant_connect_to_host");
    }

    private void Accept(TcpListener started, string remoteHost, int remotePort)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = started.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            Task.Run(() => Forward(client, remoteHost, remotePort));
        }
    }

    /// <summary>Carries one local connection through the server with the client's stdio forwarding (-W).</summary>
    private void Forward(TcpClient client, string remoteHost, int remotePort)
    {
        Process process;
        try
        {
            process = Start(Client(new[] { "-W", remoteHost + ":" + remotePort }, null));
        }
        catch (Exception error)
        {
            AppDelegate.Logger("SSH tunnel: " + error.Message);
            client.Dispose();
            return;
        }
        using (client)
        {
            var network = client.GetStream();
            var errors = process.StandardError.ReadToEndAsync();
            var up = Task.Run(() => Pump(network, process.StandardInput.BaseStream, false));
            var down = Task.Run(() => Pump(process.StandardOutput.BaseStream, network, true));
            Task.WaitAny(up, down);
            Kill(process);
            try { Task.WaitAll(up, down); } catch (AggregateException) { }
            if (errors.Result.Trim().Length > 0) AppDelegate.Logger("SSH tunnel: " + errors.Result.Trim());
        }
        Forget(process);
    }

    private void Pump(Stream from, Stream to, bool isIncoming)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                to.Flush();
                TrafficCb?.Invoke(isIncoming ? read : 0, isIncoming ? 0 : read);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            try { to.Close(); } catch (Exception) { }
        }
    }

    private SSHCommandResult RunCommand(SSHCommand command)
    {
        Process process;
        try
        {
            process = Start(Client(Array.Empty<string>(), command.CommandLine));
        }
        catch (Exception failure)
        {
            return new SSHCommandResult(null, null, failure.Message, false, false, false);
        }
        command.Started?.Invoke();
        var errorBytes = new MemoryStream();
        var input = Task.Run(() =>
        {
            try
            {
                using var stream = process.StandardInput.BaseStream;
                while (command.NextInput?.Invoke() is byte[] data)
                {
                    if (data.Length > 0)
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        });
        var output = Task.Run(() => Read(process.StandardOutput.BaseStream, command.Output));
        var error = Task.Run(() => Read(process.StandardError.BaseStream, data =>
        {
            lock (errorBytes) errorBytes.Write(data, 0, data.Length);
            command.Error?.Invoke(data);
        }));
        var cancelled = false;
        while (!process.WaitForExit(200))
        {
            if (command.IsCancelled?.Invoke() != true) continue;
            cancelled = true;
            if (command.CancelCommand != null) RunOnce(command.CancelCommand);
            Kill(process);
            break;
        }
        process.WaitForExit();
        try { Task.WaitAll(new[] { output, error }, TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        var status = process.ExitCode;
        Forget(process);
        if (cancelled) return new SSHCommandResult(null, null, null, true, true, false);
        // The client exits with 255 when the connection itself failed or broke.
        if (status == 255)
        {
            string text;
            lock (errorBytes) text = Encoding.UTF8.GetString(errorBytes.ToArray());
            lock (stateLock) isLost = true;
            return new SSHCommandResult(null, null, Failure(text), true, false, true);
        }
        return new SSHCommandResult(status, null, null, true, false, false);
    }

    private static void Read(Stream stream, Action<byte[]> handle)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var data = new byte[read];
                Buffer.BlockCopy(buffer, 0, data, 0, read);
                handle?.Invoke(data);
            }
        }
        catch (Exception)
        {
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(true);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// A command for <see cref="SSH.Execute"/>: its command line, where its input comes from (null
/// ends it), where its output and error output go, how to tell it was cancelled, what to run on
/// the server to stop it, and what to call once it started.
/// </summary>
public sealed class SSHCommand
{
    public SSHCommand(string commandLine, Func<byte[]> nextInput, Action<byte[]> output, Action<byte[]> error, Func<bool> isCancelled, string cancelCommand, Action started)
    {
        CommandLine = commandLine;
        NextInput = nextInput;
        Output = output;
        Error = error;
        IsCancelled = isCancelled;
        CancelCommand = cancelCommand;
        Started = started;
    }

    public string CommandLine { get; }
    public Func<byte[]> NextInput { get; }
    public Action<byte[]> Output { get; }
    public Action<byte[]> Error { get; }
    public Func<bool> IsCancelled { get; }
    public string CancelCommand { get; }
    public Action Started { get; }
}

/// <summary>How a command on the server ended.</summary>
public sealed class SSHCommandResult
{
    public SSHCommandResult(int? exitStatus, string exitSignal, string errorMessage, bool hasStarted, bool wasCancelled, bool isSessionLost)
    {
        ExitStatus = exitStatus;
        ExitSignal = exitSignal;
        ErrorMessage = errorMessage;
        HasStarted = hasStarted;
        WasCancelled = wasCancelled;
        IsSessionLost = isSessionLost;
    }

    public int? ExitStatus { get; }
    public string ExitSignal { get; }
    /// <summary>Why the command could not run or the connection failed; null otherwise.</summary>
    public string ErrorMessage { get; }
    public bool HasStarted { get; }
    public bool WasCancelled { get; }
    public bool IsSessionLost { get; }
    public bool IsSuccess => ExitStatus == 0 && ErrorMessage == null && ExitSignal == null && !WasCancelled && !IsSessionLost;
}
