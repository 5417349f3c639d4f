using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service.Sync;

internal readonly record struct SyncHostKey
{
    public string Host { get; }

    public string Port { get; }

    public string User { get; }

    public SyncHostKey(Connection connection)
    {
        // Lowercasing the host makes keys that differ only in host case compare equal under record
        // equality.
        Host = ServerAddress(connection).ToLowerInvariant();
        Port = ServerPort(connection);
        User = connection.GetTrimmedServerUser();
    }

    public static string ServerAddress(Connection connection)
    {
        var host = connection.GetTrimmedServerHost();
        return host.Length == 0 ? "127.0.0.1" : host;
    }

    public static string ServerPort(Connection connection)
    {
        var port = connection.GetTrimmedServerPort();
        return port.Length == 0 ? "22" : port;
    }
}

internal sealed class SyncHostCommand
{
    private readonly object stateLock = new();
    private bool cancelled;

    public void Cancel()
    {
        // Cancel and IsCancelled share one lock, so a flag set on one thread is seen by readers on
        // others; nothing clears it.
        lock (stateLock)
        {
            cancelled = true;
        }
    }

    public bool IsCancelled
    {
        get
        {
            lock (stateLock)
            {
                return cancelled;
            }
        }
    }
}

internal readonly record struct SyncHostTransfer(long Bytes, long WireBytes);
