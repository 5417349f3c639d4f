using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// One sign-in to a connection's SSH server for the sync feature, with the connection's stored
/// credentials. An unattended run cannot answer an ask-every-time password, so it fails instead.
/// </summary>
internal sealed class SyncSSHLogin
{
    private readonly Connection connection;
    private readonly bool isUnattended;
    private SSH session;
    private bool isCancelled;

    public SyncSSHLogin(Connection connection, bool isUnattended)
    {
        this.connection = connection;
        this.isUnattended = isUnattended;
    }

    /// <summary>The signed-in connection; fails with the reason the server or the client gave.</summary>
    public async Task<SSH> SignInAsync()
    {
        var asksEveryTime = connection.IsUserPrivateKey == 0 && connection.ServerPasswordMode == 1;
        if (asksEveryTime && isUnattended)
        {
            throw new SyncError(Localizer.Localized("Schedule_asks_ssh_password_every_time"));
        }
        // A password typed for this session stays; otherwise the stored secrets are loaded.
        var typed = connection.ServerPassword;
        await ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { connection });
        if (asksEveryTime) connection.ServerPassword = typed;
        if (connection.IsUserPrivateKey == 0 && connection.ServerPasswordMode == 2) connection.ServerPassword = "";
        if (isCancelled) throw new SyncError(Localizer.Localized("Sync_cancelled"));

        var ssh = new SSH();
        session = ssh;
        var signedIn = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        ssh.Connect(new SSH.SSHParams(connection.GetTrimmedServerHost(), connection.GetTrimmedServerPort(), connection.IsUserPrivateKey,
                connection.PrivateKeyData, connection.PrivateKeyPass, connection.GetTrimmedServerUser(), connection.ServerPassword, null, !isUnattended),
            (ok, message) => signedIn.TrySetResult(ok ? null : string.IsNullOrWhiteSpace(message) ? Localizer.Localized("Cant_connect_to_host") : message));
        var failure = await signedIn.Task;
        if (failure != null || isCancelled)
        {
            ssh.Shutdown();
            throw new SyncError(failure ?? Localizer.Localized("Sync_cancelled"));
        }
        return ssh;
    }

    /// <summary>Gives the sign-in up; a session that already signed in is shut.</summary>
    public void Cancel()
    {
        isCancelled = true;
        session?.Shutdown();
    }
}

/// <summary>A local port forwarded through a connection's SSH server to its database, for a tool to connect to.</summary>
internal sealed class SyncTunnel
{
    private readonly Connection model;
    private readonly SyncSSHLogin login;
    private SSH ssh;
    private bool isClosed;

    public SyncTunnel(Connection model, bool isUnattended)
    {
        this.model = model;
        login = new SyncSSHLogin(model, isUnattended);
    }

    /// <summary>Where the tool reaches the database through the tunnel.</summary>
    public async Task<SyncEndpoint> OpenAsync()
    {
        var session = await login.SignInAsync();
        if (isClosed)
        {
            session.Shutdown();
            throw new SyncError(Localizer.Localized("Sync_cancelled"));
        }
        ssh = session;
        var listening = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Tunneling("127.0.0.1", model.GetDatabaseTunnelHost(), model.GetDatabasePort(),
            port => listening.TrySetResult(port),
            () => listening.TrySetResult(0));
        var local = await listening.Task;
        if (local == 0) throw new SyncError(Localizer.Localized("Create_tunneling_failed"));
        session.AllowConnection();
        return new SyncEndpoint.Tcp(model.GetTunnelConnectionHost(local), local.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public void Close()
    {
        isClosed = true;
        login.Cancel();
        ssh?.Shutdown();
    }
}
