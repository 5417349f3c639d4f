/*
 * Tracks the outcome of a script run whose statements finish separately. Each statement result
 * goes through Record or RecordError, which set the error flag and note whether the message
 * reports a cancellation. Each finished statement also calls Settle, which counts Remaining down
 * atomically. The call that brings it to zero takes Completed, clears it, and runs it. Remaining
 * must hold the statement count before the first Settle.
 */
using System;
using Newtonsoft.Json;
using Snowflake.Data.Client;
using System.Security.Authentication;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Tracks the statements of a script run and notifies <see cref="Completed"/>
    /// once all of them have settled.
    /// </summary>
    public class QueryExecutor
    {
        public bool IsError = false;
        internal bool WasCancelled;
        internal int Remaining;
        internal Action Completed;
        internal Action Abandon;
        internal string ErrorMessage = "";
        internal void Record(QueryResultInterface result)
        {
            // A null result is ignored, and only Status 1 counts as an error.
            if (result != null && result.Status == 1)
                RecordError(result.Message);
        }
        internal void RecordError(string message)
        {
            IsError = true;
            ErrorMessage = message;
            // The flag is OR-ed, so a later plain error cannot clear an earlier cancellation,
            // while ErrorMessage keeps only the latest message.
            WasCancelled |= string.Equals(message.Trim(), "interrupted", StringComparison.OrdinalIgnoreCase)
                || message.Trim().StartsWith("ERROR:  canceling statement due to user request", StringComparison.OrdinalIgnoreCase)
                || string.Equals(message.Trim(), "Query execution was interrupted", StringComparison.OrdinalIgnoreCase);
        }
        internal void Settle()
        {
            if (Interlocked.Decrement(ref Remaining) == 0)
            {
                // Completed is read and cleared before it is invoked, so the handler runs at most
                // once even if the count reaches zero again.
                var completed = Completed;
                Completed = null;
                completed?.Invoke();
            }
        }
    }
}
