/*
 * Writes a gzip-compressed SQL dump to a user-chosen file while a ProgressBarWindow shows row
 * counts. Run asks for the path, opens the progress window, builds a session on a worker thread,
 * hands it to the caller's export callback, and completes it unless stopped. ExportResults and
 * ExportTables group rows in a RowBuffer whose flushes pass batches to WriteRows. All file output
 * goes through WriteQueue as closures, and one StopRequested flag, set from the window's Cancel,
 * is checked at each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Per-table options for ExportTables; IsFilteredResult lets a non-table item still have its
    /// rows exported.
    /// </summary>
    internal sealed class SqlGzipExportTable
    {
        public SQLItem Item { get; }
        public List<ColumnInterface> Columns { get; set; }
        public string Condition { get; set; } = "";
        public string OrderBy { get; set; } = "";
        public bool IncludeDrop { get; set; }
        public bool IncludeStructure { get; set; }
        public bool IncludeData { get; set; }
        public bool IsFilteredResult { get; set; }

        public SqlGzipExportTable(SQLItem item) => Item = item;
    }

    internal sealed class SqlGzipExport : IDisposable
    {
        private readonly ProgressBarWindow Progress;
        private readonly StreamWriter Writer;
        private readonly FileStream Output;
        private readonly ExportWriteQueue WriteQueue;
        private long WrittenRows;
        private bool Disposed;
        /// <summary>
        /// An int so it can be set with Interlocked.Exchange and read with Volatile.Read across the
        /// UI and worker threads; any nonzero value means stopped.
        /// </summary>
        private int StopRequested;

        private DatabaseService DatabaseSv => Progress.WorkingDatabase;

        public bool IsStopped => Volatile.Read(ref StopRequested) != 0;

        private SqlGzipExport(ProgressBarWindow progress, string path)
        {
            Progress = progress;
            var outputStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            Output = outputStream;
            GZipStream? compressed = null;
            try
            {
                compressed = new GZipStream(outputStream, CompressionLevel.Optimal);
                Writer = new StreamWriter(compressed, new UTF8Encoding(false), 65536);
                WriteQueue = new ExportWriteQueue(6);
            }
            catch
            {
                compressed?.Dispose();
                outputStream.Dispose();
                throw;
            }
        }

        public static async void Run(Window owner, DatabaseService databaseSv, string fileName,
            Action<SqlGzipExport> export, Action saveSettings, bool needsConnection = true, string detail = "")
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Gzip File (*.gz)|*.gz|All Files (*.*)|*.*",
                DefaultExt = "gz",
                FileName = fileName
            };
            if (dialog.ShowDialog() != true) return;

            saveSettings();

            var progress = new ProgressBarWindow(databaseSv);
            progress.FileName.Content = dialog.SafeFileName;
            SqlGzipExport? session = null;
            // The session does not exist yet, so an early Cancel does nothing here and is caught
            // by the IsCancel check once the session is built.
            progress.Cancel += (_, _) => session?.Stop();

            if (!await progress.BeginTransferAsync(owner, needsConnection, dialog.FileName, true, detail)) return;
            try
            {
                await Task.Run(() =>
                {
                    // The using disposes the session when the lambda ends, whether after Complete,
                    // a stop or an exception.
                    using var _ = session = new SqlGzipExport(progress, dialog.FileName);
                    if (progress.IsCancel) session.Stop();
                    export(session);
                    if (!session.IsStopped) session.Complete();
                });
            }
            catch (Exception ex)
            {
                if (!progress.IsCancel) progress.FailTransfer(ex.Message);
            }
            finally
            {
                progress.Close();
                owner.Close();
            }
        }

        private void Stop()
        {
            Interlocked.Exchange(ref StopRequested, 1);
            WriteQueue.Cancel();
        }

        private void SetTotal(long total)
        {
            // Invoke blocks until Total is stored, so later progress text reading Progress.Total
            // sees it; a total of 0 shows an indeterminate bar.
            Progress.Dispatcher.Invoke(() =>
            {
                if (IsStopped) return;
                Progress.Total = total;
                Progress.ProgressBar.Maximum = total;
                Progress.ProgressBar.IsIndeterminate = total == 0;
            });
        }

        private void UpdateProgress(long count)
        {
            if (IsStopped) return;
            // BeginInvoke does not block the writing thread; the flag is checked again on the UI
            // thread since a stop may arrive in between.
            Progress.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (IsStopped) return;
                Progress.ProgressTitle.Content = string.Format(Localizer.Localized("Progress_count_rows"), count.ToString("N0"), Progress.Total.ToString("N0"));
                Progress.ProgressBar.Value = count;
                Progress.UpdateTaskbar(count);
            });
        }

        private DateTime LastProgressUpdate = DateTime.MinValue;
        private bool FirstBatch = true;

        private void Write(string text)
        {
            if (IsStopped || string.IsNullOrEmpty(text)) return;
            WriteQueue.WaitForCapacity();
            // The closure re-checks the stop flag when it runs, because a stop may come after it
            // was queued.
            WriteQueue.Enqueue(() => { if (!IsStopped) Writer.Write(text); });
        }

        private void WriteRows(SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            if (rows.Count == 0) return;
            WriteQueue.WaitForCapacity();
            WriteQueue.Enqueue(() =>
            {
                if (IsStopped) return;
                // A blank line separates consecutive batches, with none before the first.
                if (!FirstBatch)
                    Writer.WriteLine();
                DatabaseHelper.WriteSQLLinesToWriter(Writer, DatabaseSv, item, rows, columns);
                FirstBatch = false;
                WrittenRows += rows.Count;
                // LastProgressUpdate starts at DateTime.MinValue, so the first batch always
                // reports; after that reports are at least 250 ms apart.
                if ((DateTime.UtcNow - LastProgressUpdate).TotalMilliseconds >= 250)
                {
                    UpdateProgress(WrittenRows);
                    LastProgressUpdate = DateTime.UtcNow;
                }
            });
        }

        public void ExportResults(List<ResultData> results)
        {
            SetTotal(results.Sum(result => (long)result.Rows.Count));
            foreach (var result in results)
            {
                if (IsStopped) break;
                var buffer = new RowBuffer(this, result.Item);
                foreach (var row in result.Rows)
                {
                    if (IsStopped) break;
                    buffer.Append(row, result.Columns);
                }
                buffer.Flush();
            }
        }

        public void ExportTables(List<SqlGzipExportTable> tables, bool multipleTables)
        {
            // Runs the core on the database service's queue and blocks this worker until it ends,
            // so its exceptions reach Run's catch.
            DatabaseSv.Queue.Enqueue(() => ExportTablesCore(tables, multipleTables)).GetAwaiter().GetResult();
        }

        private void ExportTablesCore(List<SqlGzipExportTable> tables, bool multipleTables)
        {
            var database = DatabaseSv.database ?? throw new InvalidOperationException("No database connection");
            if (IsStopped) return;
            long total = 0;
            foreach (var table in tables)
            {
                if (IsStopped) break;
                // MetaLoaded is set before loading so the item is not loaded twice; Redis items
                // skip metadata.
                if (database.Driver() != SQLDriver.Redis && !table.Item.MetaLoaded)
                {
                    table.Item.MetaLoaded = true;
                    DatabaseSv.LoadTableMetaData(table.Item);
                }
                // These skips match the data pass below, so the total counts only rows that will
                // be written.
                if (!table.IncludeData && database.SupportSQLExportOptions) continue;
                if (table.Item.Type != "table" && !table.IsFilteredResult) continue;
                var countQuery = database.CountRowsQuery(table.Item, false, table.Condition, false);
                var result = DatabaseSv.ExecuteQuery(new QueryParams(countQuery, QueryType.Data, "", null!, QuerySyntax.Command));
                // A missing row or a count that does not parse as a long adds nothing.
                if (result?.Rows.Count > 0 && long.TryParse(result.Rows[0]?.Raw(0), out var count))
                    total += count;
            }
            SetTotal(total);

            var footer = database.DumpDatabaseFooter();
            Write(database.DumpDatabaseHeader());

            var constraints = new List<string>();
            if (database.SupportSQLExportOptions)
            {
                foreach (var table in tables)
                {
                    if (IsStopped) break;
                    if (table.IncludeDrop && new[] { "table", "view", "materializedview" }.Contains(table.Item.Type.ToLowerInvariant()))
                        Write(string.Join(Environment.NewLine, database.DeleteItemQuery(table.Item, true)) + Environment.NewLine);
                }

                var createResults = new Dictionary<string, QueryResultInterface>();
                if (multipleTables && !IsStopped)
                {
                    // Sequences and types are fetched in one call only when several tables are
                    // exported; the create results returned with them are reused per table below.
                    var (sequences, loadedCreateResults) = DatabaseSv.FetchItemSequencesAndDefineTypes(tables.Select(source => source.Item).ToList());
                    if (sequences.Count > 0)
                        Write("-- Sequence and defined type" + Environment.NewLine + string.Join(Environment.NewLine, sequences) + Environment.NewLine + Environment.NewLine);
                    createResults = loadedCreateResults;
                }

                foreach (var table in tables)
                {
                    if (IsStopped) break;
                    if (!table.IncludeStructure) continue;
                    var create = DatabaseSv.FetchItemCreationStatementsForExporting(table.Item, !multipleTables, createResults);
                    if (create.Count > 0)
                        Write(create[0].Trim().TrimEnd(';') + ";" + Environment.NewLine + Environment.NewLine);
                    constraints.AddRange(create.Skip(1));
                }
            }

            foreach (var table in tables)
            {
                if (IsStopped) break;
                if (database.SupportSQLExportOptions && !table.IncludeData) continue;
                if (table.Item.Type != "table" && !table.IsFilteredResult) continue;
                var buffer = new RowBuffer(this, table.Item);
                var query = DatabaseSv.FetchRowQuery(table.Item, table.Columns?.Select(column => column.Name).ToList(), -1, -1, table.OrderBy, table.Condition, false, AppDelegate.AppSetting.GetDefaultTableOrderByForExport());
                DatabaseSv.ExecuteQuery(query, (finished, res) =>
                {
                    if (IsStopped) return;
                    if (res?.Status != QueryResultStatus.Success) throw new InvalidOperationException(res?.Message ?? "Export failed");
                    foreach (var row in res.Rows)
                    {
                        if (IsStopped) break;
                        buffer.Append(row, res.Columns);
                    }
                });
                buffer.Flush();
            }

            if (!IsStopped && constraints.Count > 0)
                Write(Environment.NewLine + Environment.NewLine + string.Join("", constraints.Select(statement => statement.Trim().TrimEnd(';') + ";" + Environment.NewLine + Environment.NewLine)));
            if (!IsStopped) Write(footer);
        }

        private sealed class RowBuffer
        {
            private readonly SqlGzipExport Export;
            private readonly SQLItem Item;
            private List<RowInterface> Rows = new();
            private List<ColumnInterface> Columns = new();
            private int Threshold = 10000;
            private long EstimatedBytesPerRow = 500;
            private DateTime LastFlush = DateTime.UtcNow;

            public RowBuffer(SqlGzipExport export, SQLItem item)
            {
                Export = export;
                Item = item;
            }

            public void Append(RowInterface row, List<ColumnInterface> columns)
            {
                Columns = columns;
                Rows.Add(row);
                // The two-second check runs only when a row arrives, so slow sources still flush
                // at least that often while rows keep coming.
                if (Rows.Count >= Threshold || (DateTime.UtcNow - LastFlush).TotalSeconds >= 2)
                    Flush();
            }

            public void Flush()
            {
                if (Rows.Count == 0) return;
                var actual = DatabaseHelper.EstimateBytesPerRow(Rows, Columns);
                // Weights the old estimate 0.7 and this batch 0.3: with 500 estimated and 1500
                // measured, 350 + 450 gives 800, and 20,000,000 / 800 sets the threshold to 25,000
                // rows, clamped to 1,000–100,000.
                EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + actual * 0.3);
                Threshold = (int)Math.Max(1000, Math.Min(100000, 20_000_000.0 / Math.Max(1, EstimatedBytesPerRow)));
                Export.WriteRows(Item, Rows, Columns);
                // A new list rather than Clear, because the queued write closure still holds the
                // old one.
                Rows = new();
                LastFlush = DateTime.UtcNow;
            }
        }

        private void Complete()
        {
            WriteQueue.Drain(() => IsStopped);
            if (IsStopped) return;
            // Disposing the writer flushes it and closes the gzip stream, which finishes the gzip
            // data, before the final count is shown.
            Writer.Dispose();
            UpdateProgress(WrittenRows);
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            WriteQueue.Dispose();
            // On a stop only the file stream is closed, leaving the writer and gzip stream
            // unflushed; otherwise disposing the writer closes the gzip and file streams.
            if (IsStopped) Output.Dispose();
            else Writer.Dispose();
        }
    }
}
