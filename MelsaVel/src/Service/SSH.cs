using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Windows;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace MelsaVel.Source.Service;

/// <summary>
/// An SSH connection to a server, carried by SSH.NET: it signs in with a password or a private key
/// (asking for the key's passphrase when it may), forwards a local port to a host the server can
/// reach, and runs commands on the server.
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

    private readonly object stateLock = new object();
    private readonly List<TcpClient> relays = new List<TcpClient>();
    private SSHParams parameters;
    private SshClient client;
    private ForwardedPortLocal forward;
    private TcpListener listener;
    private bool isShutdown;
    private bool isLost;

    /// <summary>Bytes read from and written to the forwarded connections, as they pass.</summary>
    public event Action<long, long> TrafficCb;

    /// <summary>Signs in to the server with the password or the private key; reports whether it worked and why not.</summary>
    public void Connect(SSHParams sshParams, Action<bool, string> callback)
    {
        parameters = sshParams;
        Task.Run(async () =>
        {
            string failure;
            try
            {
                failure = await SignIn();
            }
            catch (Exception error)
            {
                failure = Failure(error);
            }
            callback(failure == null, failure ?? "");
        });
    }

    /// <summary>
    /// Listens on a free port of <paramref name="localHost"/> and forwards each connection made to
    /// it through the server to <paramref name="remoteHost"/>:<paramref name="remotePort"/>.
    /// </summary>
    public void Tunneling(string localHost, string remoteHost, int remotePort, Action<int> onPort, Action onFail)
    {
        int port;
        try
        {
            SshClient current;
            lock (stateLock) current = isShutdown ? null : client;
            if (current == null || !IsConnected(current)) throw new InvalidOperationException(Localizer.Localized("Sync_host_ssh_session_closed"));
            // SSH.NET forwards from a loopback port of its own; connections to the listener are
            // carried to it byte by byte, so the traffic can be counted as it passes.
            var forwarded = new ForwardedPortLocal(IPAddress.Loopback.ToString(), 0, remoteHost, (uint)remotePort);
            forwarded.Exception += (sender, e) => AppDelegate.Logger("SSH tunnel: " + e.Exception.Message);
            current.AddForwardedPort(forwarded);
            forwarded.Start();
            var started = new TcpListener(IPAddress.Parse(localHost), 0);
            started.Start();
            lock (stateLock)
            {
                forward = forwarded;
                listener = started;
                if (isShutdown) throw new InvalidOperationException(Localizer.Localized("Sync_host_ssh_session_closed"));
            }
            var inner = (int)forwarded.BoundPort;
            port = ((IPEndPoint)started.LocalEndpoint).Port;
            Task.Run(() => Accept(started, inner));
        }
        catch (Exception error)
        {
            AppDelegate.Logger("SSH tunnel: " + error.Message);
            onFail?.Invoke();
            return;
        }
        onPort(port);
    }

    /// <summary>Called right before the driver connects through the tunnel; connections are accepted from the moment the tunnel listens.</summary>
    public void AllowConnection()
    {
    }

    /// <summary>Whether the connection still stands: not shut down, still connected, and no command found the server gone.</summary>
    public bool IsActive()
    {
        SshClient current;
        lock (stateLock)
        {
            if (isShutdown || isLost) return false;
            current = client;
        }
        return current != null && IsConnected(current);
    }

    /// <summary>Runs a command on the server, feeding its input and handing on its output, until it ends or is cancelled.</summary>
    public void Execute(SSHCommand command, Action<SSHCommandResult> completion)
    {
        Task.Run(() => completion(RunCommand(command)));
    }

    /// <summary>Ends the tunnel, every forwarded connection and running command, and the connection itself.</summary>
    public void Shutdown()
    {
        SshClient closing;
        ForwardedPortLocal forwarded;
        TcpListener started;
        List<TcpClient> open;
        lock (stateLock)
        {
            if (isShutdown) return;
            isShutdown = true;
            closing = client;
            forwarded = forward;
            started = listener;
            open = relays.ToList();
            relays.Clear();
            client = null;
            forward = null;
            listener = null;
        }
        try { started?.Stop(); } catch (Exception) { }
        foreach (var relay in open) relay.Dispose();
        try { forwarded?.Stop(); } catch (Exception) { }
        try { closing?.Disconnect(); } catch (Exception) { }
        try { closing?.Dispose(); } catch (Exception) { }
    }

    private async Task<string> SignIn()
    {
        // Like the ssh client, a blank user name signs in as the user running the app.
        var user = parameters.User.Length > 0 ? parameters.User : Environment.UserName;
        var methods = new List<AuthenticationMethod>();
        if (parameters.UsesPrivateKey)
        {
            var key = await LoadKey();
            methods.Add(new PrivateKeyAuthenticationMethod(user, key));
        }
        else
        {
            methods.Add(new PasswordAuthenticationMethod(user, parameters.Password));
            var interactive = new KeyboardInteractiveAuthenticationMethod(user);
            interactive.AuthenticationPrompt += (sender, e) =>
            {
                foreach (var prompt in e.Prompts) prompt.Response = parameters.Password;
            };
            methods.Add(interactive);
        }
        var info = new ConnectionInfo(parameters.Host, int.Parse(parameters.Port), user, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        var connecting = new SshClient(info)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(30),
        };
        connecting.ErrorOccurred += (sender, e) =>
        {
            lock (stateLock) isLost = true;
            AppDelegate.Logger("SSH: " + e.Exception.Message);
        };
        lock (stateLock)
        {
            if (isShutdown)
            {
                connecting.Dispose();
                return Localizer.Localized("Sync_host_ssh_session_closed");
            }
            client = connecting;
        }
        connecting.Connect();
        return null;
    }

    /// <summary>
    /// Opens the connection's private key with its passphrase. When the key needs a passphrase
    /// that is missing or wrong, and the caller allows it, asks for one until it opens the key or
    /// the question is cancelled, and hands the passphrase that worked on.
    /// </summary>
    private async Task<PrivateKeyFile> LoadKey()
    {
        var text = parameters.PrivateKeyData;
        // The connection holds either the key itself or the path of its file.
        if (!text.Contains("PRIVATE KEY") && File.Exists(text.Trim()))
        {
            text = File.ReadAllText(text.Trim());
        }
        var passphrase = parameters.PrivateKeyPass;
        while (true)
        {
            Exception failure;
            try
            {
                var key = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(text)), passphrase.Length > 0 ? passphrase : null);
                if (passphrase != parameters.PrivateKeyPass) parameters.PassphraseUpdate?.Invoke(passphrase);
                return key;
            }
            catch (Exception error)
            {
                failure = error;
            }
            if (!parameters.MayAsk || !IsPassphraseFailure(failure, text)) throw failure;
            var asked = await AskPassphrase();
            if (asked == null) throw failure;
            passphrase = asked;
        }
    }

    /// <summary>Whether the key failed to open for want of the right passphrase: it is encrypted (it will not open without one).</summary>
    private static bool IsPassphraseFailure(Exception error, string text)
    {
        if (error is SshPassPhraseNullOrEmptyException) return true;
        try
        {
            new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(text))).Dispose();
            return false;
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The passphrase the user typed, or null when the question was cancelled or cannot be shown.</summary>
    private static async Task<string> AskPassphrase()
    {
        try
        {
            return await Alert.RequestInput(Localizer.Localized("Enter_private_key_password"), Localizer.Localized("Private_key_password"),
                new AlertOption { ButtonType = MessageBoxButton.OKCancel, AllowEscapeToDismiss = false, IsSecure = true });
        }
        catch (Exception error)
        {
            AppDelegate.Logger("SSH: " + error.Message);
            return null;
        }
    }

    private static string Failure(Exception error)
    {
        if (error is SshAuthenticationException) return Localizer.Localized("Wrong_username_or_password");
        return string.IsNullOrWhiteSpace(error.Message) ? Localizer.Localized("Cant_connect_to_host") : error.Message;
    }

    private static bool IsConnected(SshClient current)
    {
        try
        {
            return current.IsConnected;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private void Accept(TcpListener started, int inner)
    {
        while (true)
        {
            TcpClient local;
            try
            {
                local = started.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            Task.Run(() => Relay(local, inner));
        }
    }

    /// <summary>Carries one local connection to SSH.NET's forwarded port and back, counting the bytes.</summary>
    private void Relay(TcpClient local, int inner)
    {
        var tunnel = new TcpClient();
        lock (stateLock)
        {
            if (isShutdown)
            {
                local.Dispose();
                tunnel.Dispose();
                return;
            }
            relays.Add(local);
            relays.Add(tunnel);
        }
        try
        {
            tunnel.Connect(IPAddress.Loopback, inner);
            local.NoDelay = true;
            tunnel.NoDelay = true;
            var up = Task.Run(() => Pump(local, tunnel, false));
            var down = Task.Run(() => Pump(tunnel, local, true));
            Task.WaitAll(up, down);
        }
        catch (Exception error)
        {
            AppDelegate.Logger("SSH tunnel: " + error.Message);
        }
        lock (stateLock)
        {
            relays.Remove(local);
            relays.Remove(tunnel);
        }
        local.Dispose();
        tunnel.Dispose();
    }

    private void Pump(TcpClient from, TcpClient to, bool isIncoming)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            var source = from.GetStream();
            var target = to.GetStream();
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                TrafficCb?.Invoke(isIncoming ? read : 0, isIncoming ? 0 : read);
            }
            // One side finished sending: the other side sees the end and may still answer.
            to.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            // A side that failed ends both directions.
            from.Dispose();
            to.Dispose();
        }
    }

    private SSHCommandResult RunCommand(SSHCommand command)
    {
        SshClient current;
        lock (stateLock) current = isShutdown ? null : client;
        if (current == null || !IsConnected(current))
        {
            if (current != null) lock (stateLock) isLost = true;
            return new SSHCommandResult(null, null, Localizer.Localized("Sync_host_ssh_session_closed"), false, false, true);
        }
        SshCommand remote = null;
        Task running;
        try
        {
            remote = current.CreateCommand(command.CommandLine);
            running = remote.ExecuteAsync();
        }
        catch (Exception failure)
        {
            remote?.Dispose();
            if (IsLost(current, failure)) return new SSHCommandResult(null, null, Failure(failure), false, false, true);
            return new SSHCommandResult(null, null, failure.Message, false, false, false);
        }
        command.Started?.Invoke();
        var input = Task.Run(() =>
        {
            try
            {
                using var stream = remote.CreateInputStream();
                var written = false;
                // Null ends the input; an empty block means there is nothing to send yet.
                while (!running.IsCompleted && command.NextInput?.Invoke() is byte[] data)
                {
                    if (data.Length == 0)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    written = true;
                }
                if (!written && !running.IsCompleted) EndEmptyInput(stream);
            }
            catch (Exception)
            {
            }
        });
        var output = Task.Run(() => Read(remote.OutputStream, command.Output));
        var error = Task.Run(() => Read(remote.ExtendedOutputStream, command.Error));
        var cancelled = false;
        var gone = false;
        while (!((IAsyncResult)running).AsyncWaitHandle.WaitOne(200))
        {
            // SSH.NET leaves a command waiting when its connection ends under it.
            if (!IsConnected(current))
            {
                gone = true;
                break;
            }
            if (command.IsCancelled?.Invoke() != true) continue;
            cancelled = true;
            if (command.CancelCommand != null) RunOnce(current, command.CancelCommand);
            try { remote.CancelAsync(); } catch (Exception) { }
            break;
        }
        Exception ended = null;
        int? status = null;
        string signal = null;
        if (gone)
        {
            // Ends the command's output streams, so the readers stop.
            remote.Dispose();
        }
        else
        {
            try
            {
                running.GetAwaiter().GetResult();
            }
            catch (Exception failure)
            {
                ended = failure;
            }
            status = remote.ExitStatus;
            signal = remote.ExitSignal;
        }
        try { Task.WaitAll(new[] { output, error, input }, TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        remote.Dispose();
        if (cancelled) return new SSHCommandResult(null, null, null, true, true, false);
        // A command cut off with the connection ends without a status.
        if ((ended != null || (status == null && signal == null)) && IsLost(current, ended))
        {
            return new SSHCommandResult(null, null, ended != null ? Failure(ended) : Localizer.Localized("Sync_host_ssh_session_closed"), true, false, true);
        }
        if (ended != null) return new SSHCommandResult(null, null, ended.Message, true, false, false);
        return new SSHCommandResult(status, signal, null, true, false, false);
    }

    /// <summary>Whether the connection is gone (the failure says so, or the client is no longer connected); marks it lost.</summary>
    private bool IsLost(SshClient current, Exception failure)
    {
        if (failure is SshConnectionException || failure is ObjectDisposedException || !IsConnected(current))
        {
            lock (stateLock) isLost = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// SSH.NET tells the server the input ended only when something was written to it; for a
    /// command given no input at all, the end is sent on the stream's channel here.
    /// </summary>
    private static void EndEmptyInput(Stream stream)
    {
        var channel = stream.GetType().GetField("_channel", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(stream);
        var contract = channel?.GetType().GetInterfaces().FirstOrDefault(type => type.Name == "IChannel");
        contract?.GetMethod("SendEof")?.Invoke(channel, null);
    }

    private static void RunOnce(SshClient current, string commandLine)
    {
        try
        {
            using var once = current.CreateCommand(commandLine);
            once.CommandTimeout = TimeSpan.FromSeconds(30);
            once.Execute();
        }
        catch (Exception error)
        {
            AppDelegate.Logger("SSH: " + error.Message);
        }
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
