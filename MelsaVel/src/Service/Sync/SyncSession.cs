using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Plain SQL on a sync connection, used only from inside <see cref="SyncDatabase.WithSession{T}"/>,
/// so it runs on that connection's queue. A failing statement throws with the server's message.
/// </summary>
internal sealed class SyncSession
{
    private readonly DatabaseService service;

    public SyncSession(DatabaseService service)
    {
        this.service = service;
    }

    /// <summary>The rows a query returns.</summary>
    public List<RowInterface> Rows(string sql)
    {
        return Execute(sql).Rows ?? new List<RowInterface>();
    }

    /// <summary>Runs a statement whose rows are not wanted.</summary>
    public void Run(string sql)
    {
        Execute(sql);
    }

    /// <summary>The text as a quoted SQL string literal, escaped by the connection's driver.</summary>
    public string Literal(string value)
    {
        var database = service.database ?? throw new InvalidOperationException("Connection is disconnected");
        return "'" + database.Escape(value ?? "") + "'";
    }

    private QueryResultInterface Execute(string sql)
    {
        var connection = service.database?.AvailableConnection() ?? throw new InvalidOperationException("Connection is disconnected");
        var result = connection.Execute(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));
        if (result == null) throw new InvalidOperationException("Connection is disconnected");
        if (result.Status == QueryStatus.Error)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Message) ? connection.ErrorString() : result.Message);
        }
        return result;
    }

    /// <summary>The column's text; "" for NULL or a missing column.</summary>
    public static string Value(RowInterface row, string key) => row.Raw(key) ?? "";

    /// <summary>The column as a whole number; 0 when it is empty or not a number.</summary>
    public static long Integer(RowInterface row, string key)
    {
        var text = Value(row, key).Trim();
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) return whole;
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && number <= long.MaxValue && number >= long.MinValue)
            return (long)decimal.Truncate(number);
        return 0;
    }

    /// <summary>True for the ways PostgreSQL and MySQL print a true boolean: t, true, 1, yes, on.</summary>
    public static bool IsTrue(RowInterface row, string key)
    {
        switch (Value(row, key).Trim().ToLowerInvariant())
        {
            case "t":
            case "true":
            case "1":
            case "y":
            case "yes":
            case "on":
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// A connection the sync feature opened for itself (see SyncConnector), on one database.
/// Work on it runs in order on the connection's own queue.
/// </summary>
internal sealed class SyncDatabase
{
    public SyncDatabase(DatabaseService service, string database)
    {
        Service = service;
        Database = database;
    }

    public DatabaseService Service { get; }

    /// <summary>The connection profile the service was opened with.</summary>
    public Models.Connection Connection => Service.connection;

    /// <summary>The database the connection was opened on.</summary>
    public string Database { get; }

    /// <summary>Runs the work with a session on the connection's queue; the task ends with its answer or its exception.</summary>
    public Task<T> WithSession<T>(Func<SyncSession, T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Service.Queue.Enqueue(() =>
        {
            try
            {
                done.SetResult(work(new SyncSession(Service)));
            }
            catch (Exception error)
            {
                done.SetException(error);
            }
        });
        return done.Task;
    }

    public Task WithSession(Action<SyncSession> work)
    {
        return WithSession<bool>(session =>
        {
            work(session);
            return true;
        });
    }

    /// <summary>Closes the connection and the tunnel it owns, after the work already queued.</summary>
    public void ShutDown() => Service.Shutdown();
}

/// <summary>What opening a sync connection gave: the service, or null with the reason; and whether SSH refused the login.</summary>
internal sealed record SyncConnectResult(DatabaseService Service, string Message, bool IsSSHRefused);
