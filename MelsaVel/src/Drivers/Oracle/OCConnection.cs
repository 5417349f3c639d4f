/*
 * Runs SQL text against an Oracle connection held in Pt, either returning one loaded result or
 * streaming rows to a callback. Both Execute paths first clean the text with StatementText, then
 * let EndTransaction intercept COMMIT and ROLLBACK. Any other statement is built by Command, which
 * opens one transaction on first use and attaches it to every later command until a commit,
 * rollback or Close ends it. Close rolls back whatever is still open and disposes the connection.
 * PL/SQL blocks are recognised by a regex so that their trailing semicolons survive cleaning.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using ADBConnection = MelsaVel.Source.Drivers.SQL.Interfaces.ConnectionInterface;
using ADBQueryResult = MelsaVel.Source.Drivers.SQL.Interfaces.QueryResultInterface;
using QueryParams = MelsaVel.Source.Drivers.SQL.Base.QueryParams;
using ResultDelegate = MelsaVel.Source.Drivers.SQL.Interfaces.ResultDelegate;
using RowInterface = MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface;
using FieldDataInterface = MelsaVel.Source.Drivers.SQL.Interfaces.FieldDataInterface;
using ColumnInterface = MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface;
using ColumnData = MelsaVel.Source.Drivers.SQL.Base.ColumnData;
using FieldData = MelsaVel.Source.Drivers.SQL.Base.FieldData;
using CompactRowBuilder = MelsaVel.Source.Drivers.SQL.Core.CompactRowBuilder;
using RowData = MelsaVel.Source.Drivers.SQL.Core.RowData;
using EmptyQueryResult = MelsaVel.Source.Drivers.SQL.Base.EmptyQueryResult;

namespace MelsaVel.Source.Drivers.Oracle;

class OCConnection : ADBConnection
{
    /// <summary>
    /// Matches text that, after any line comments, block comments and whitespace, starts with
    /// DECLARE, BEGIN or a CREATE of a stored unit; "-- note\nBEGIN NULL; END;" matches, while
    /// "CREATE TABLE t (a INT);" does not. Singleline lets a block comment span lines.
    /// </summary>
    private static readonly Regex PLSQLBlockStart = new(
        @"^(?:(?:--[^\n]*\n|/\*.*?\*/|\s)*)(?:DECLARE|BEGIN|CREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:NON)?EDITIONABLE\s+)?(?:FUNCTION|PROCEDURE|PACKAGE|TRIGGER|TYPE\s+BODY|LIBRARY|JAVA))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Created lazily by Command and cleared by EndTransaction or Close, so every statement between
    /// two commits runs inside the same transaction.
    /// </summary>
    private OracleTransaction? transaction;
    public OracleConnection? Pt { get; set; }
    public bool IsBusy { get; set; }
    public string? ErrorMessage = null;
    public string ErrorString()
    {
        if (this.ErrorMessage != null)
        {
            return this.ErrorMessage;
        }

        return "";
    }

    public string? SSLCipher() => null;

    public string TLSVersion() => "TLS";

    public string Escape(string value)
    {
        return value.Replace("'", "''");
    }

    public bool ChangeEncoding(string encoding)
    {
        return false;
    }

    /// <summary>
    /// A failing rollback is ignored so the connection is still disposed; uncommitted work is
    /// discarded.
    /// </summary>
    public void Close()
    {
        try
        {
            this.transaction?.Rollback();
        }
        catch
        {
        }
        this.transaction = null;
        this.Pt?.Dispose();
        this.Pt = null;
    }

    public ADBQueryResult Execute(QueryParams q)
    {
        AppDelegate.Logger(q.Raw);
        var statement = StatementText(q.Raw);
        // A missing connection and blank text both yield the same EMPTY result with status 0, not
        // an error.
        if (this.Pt == null || statement == "")
        {
            return new EmptyQueryResult { Status = 0, Message = "EMPTY" };
        }
        // COMMIT and ROLLBACK are never sent as commands; they act on the held transaction
        // instead.
        var transactionResult = this.EndTransaction(statement);
        if (transactionResult != null)
        {
            return transactionResult;
        }
        OracleDataReader? res = null;
        var msg = "";
        try
        {
            res = this.Command(statement, q).ExecuteReader();
        }
        catch (Exception e)
        {
            msg = e.Message;
        }
        // Built before the reader is closed below; when the command threw, the reader is null and
        // msg carries the error text.
        var queryRes = new OCQueryResult(res, msg, true, q);
        res?.Close();
        return queryRes;
    }

    public void Execute(QueryParams q, ResultDelegate cb)
    {
        // The callback gets cb(true, …) alone for transaction commands, a closed connection, blank
        // text or a failed command; otherwise cb(false, …) once for the header, cb(false, …) per
        // row, then cb(true, …) with Rows emptied.
        AppDelegate.Logger(q.Raw);
        var st = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var statemnt = StatementText(q.Raw);
        var transactionResult = this.EndTransaction(statemnt);
        if (transactionResult != null)
        {
            transactionResult.StartTime = st;
            transactionResult.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, transactionResult);
            return;
        }
        OracleDataReader? res = null;
        var msg = "";
        try
        {
            if (this.Pt == null)
            {
                msg = "Connection is closed";
            }
            else if (statemnt != "")
            {
                res = this.Command(statemnt, q).ExecuteReader();
            }
        }
        catch (Exception e)
        {
            msg = e.Message;
        }
        var queryRes = new OCQueryResult(res, msg, false, q)
        {
            StartTime = st,
            EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
        };
        if (res == null)
        {
            cb(true, queryRes);
            return;
        }

        cb(false, queryRes);


        // prepare env for query result
        var columnsDic = new Dictionary<int, ColumnInterface>();
        // Keyed by column index so GetRow can read each value by its reader ordinal.
        foreach (ColumnInterface col in queryRes.Columns)
        {
            columnsDic[col.Index] = col;
        }

        CompactRowBuilder? compactRows = q.UseCompactRows && queryRes.Columns.Count > 0
            ? new CompactRowBuilder(queryRes.Columns)
            : null;

        try
        {
            while (res.Read())
            {
                // Rows is replaced for each row, so a callback that needs a row later must keep
                // its own reference.
                queryRes.Rows = new List<RowInterface> { OCQueryResult.GetRow(res, columnsDic, compactRows) };
                queryRes.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(false, queryRes);
            }
        }
        catch (Exception e)
        {
            // A read failure stops the loop and is reported with status 1 in its own callback; the
            // closing callback still follows.
            queryRes.Message = e.Message;
            queryRes.Status = 1;
            cb(false, queryRes);
        }

        res.Close();
        queryRes.Rows.Clear();
        cb(true, queryRes);
    }

    private OracleCommand Command(string statement, QueryParams q)
    {
        var cmd = this.Pt!.CreateCommand();
        cmd.CommandText = statement;
        this.transaction ??= this.Pt.BeginTransaction();
        cmd.Transaction = this.transaction;
        // -1 makes the Oracle provider fetch whole LONG and LOB values with each row instead of on
        // demand.
        cmd.InitialLONGFetchSize = -1;
        cmd.InitialLOBFetchSize = -1;
        // A timeout of zero or less leaves the provider's default in place.
        if (q.TimeoutSeconds > 0)
        {
            cmd.CommandTimeout = q.TimeoutSeconds;
        }
        return cmd;
    }

    private OCQueryResult? EndTransaction(string statement)
    {
        // Whitespace is collapsed and case folded, so "commit   work" counts; "COMMIT;" only
        // matches because StatementText has already removed the semicolon.
        var normalized = Regex.Replace(statement.Trim(), @"\s+", " ").ToUpperInvariant();
        var isCommit = normalized == "COMMIT" || normalized == "COMMIT WORK";
        var isRollback = normalized == "ROLLBACK" || normalized == "ROLLBACK WORK";
        if (!(isCommit || isRollback))
        {
            return null;
        }
        var errorMessage = "";

        try
        {
            // With no open transaction nothing is committed or rolled back, yet a successful
            // result is still returned.
            if (isCommit)
            {
                this.transaction?.Commit();
            }
            else
            {
                this.transaction?.Rollback();
            }
        }
        catch (Exception e)
        {
            errorMessage = e.Message;
        }
        this.transaction?.Dispose();
        this.transaction = null;
        return OCQueryResult.Done(errorMessage);
    }

    /// <summary>
    /// "select 1 from dual;;\n/" loses its trailing "/" line, then both semicolons, giving "select
    /// 1 from dual"; "BEGIN x; END;" keeps its final semicolon because it is a PL/SQL block.
    /// </summary>
    public static string StatementText(string raw)
    {
        var statement = Regex.Replace(raw.Trim(), @"^/[ \t]*\r?\n", "").Trim();

        // Only a "/" alone on the last line is removed, so an expression ending in a division sign
        // is left intact.
        if (statement.EndsWith("/") && Regex.IsMatch(statement, @"\n\s*/$"))
        {
            statement = statement[0..^1].TrimEnd();
        }

        if (IsPLSQLBlock(statement))
        {
            return statement;
        }

        while (statement.EndsWith(";"))
        {
            statement = statement[0..^1].TrimEnd();
        }

        return statement;
    }

    public static bool IsPLSQLBlock(string text)
    {
        return PLSQLBlockStart.IsMatch(text);
    }
}
