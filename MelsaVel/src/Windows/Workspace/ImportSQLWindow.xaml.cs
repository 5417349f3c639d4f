/*
 * A window for importing a SQL file. It first shows a preview of up to 10,000 characters of the
 * file, decoded with the encoding chosen in the combo box. On import it hides itself and runs a
 * background task. That task reads the file through SqlImportReader, splits it into statements
 * with StreamTokenizer, and groups them into chunks limited by size and count. Each chunk is
 * queued on the database's Queue and run there. The task and the UI thread share the Stop flag,
 * ProgressPoint, the chunk list and its byte count, and the error list. The progress window's
 * Cancel event and closing this window both end the run through the cancellation sources, and
 * Dismiss then closes both windows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Service;
using MelsaVel.Source.Models;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace;

public partial class ImportSQLWindow
{
    /// <summary>
    /// Built and wired in the constructor; the import run reports progress, errors and completion
    /// through it.
    /// </summary>
    public readonly ProgressBarWindow ProgressBar;

    // Strict UTF-8: unlike Encoding.UTF8 (which silently replaces malformed
    // bytes with U+FFFD), throws DecoderFallbackException on the first bad byte.
    // That makes encoding mismatches detectable instead of corrupting the import.
    private static readonly Encoding StrictUTF8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);

    /// <summary>
    /// Replaced in StartImporting by the progress window's WorkingDatabase, so later queries go to
    /// whatever database that window settled on.
    /// </summary>
    private DatabaseService DatabaseSv { get; set; }

    internal DatabaseService WorkingDatabase
    {
        set => DatabaseSv = value;
    }

    /// <summary>
    /// Written by the cancel handler on the UI thread and by the import task; the token loop and
    /// FlushChunk check it to stop issuing statements.
    /// </summary>
    private bool Stop;
    /// <summary>
    /// Each ReloadData cancels the previous source, so only the newest preview request may write to
    /// the editor.
    /// </summary>
    private CancellationTokenSource PreviewCancellation;
    /// <summary>
    /// Token for the current import run, cancelled by the progress window's Cancel or by closing
    /// this window; Dismiss clears it.
    /// </summary>
    private CancellationTokenSource GzipCancellation;
    /// <summary>
    /// Set in OnClosed so continuations that finish late leave the UI alone.
    /// </summary>
    private bool IsClosed;
    private bool IgnoresErrors;
    /// <summary>
    /// Counts every failed statement while errors are ignored, whereas Errors keeps only the first
    /// MaxListedErrors of them.
    /// </summary>
    private int ErrorCount;
    private readonly List<(string Message, string Statement)> Errors = [];
    private const int MaxListedErrors = 10;
    private const string WrongDataEncoding = "Import_sql_wrong_data_encoding";

    private string FileName { get; set; }

    private string FilePath { get; set; }

    /// <summary>
    /// Starts as the on-disk size; for gzip input the import replaces it with the reader's Length.
    /// </summary>
    private double FileSize { get; set; }

    private double ProgressPoint { get; set; }

    public ImportSQLWindow(DatabaseService databaseSv, string filePath)
    {
        DatabaseSv = databaseSv;
        FileName = Path.GetFileNameWithoutExtension(filePath);
        FileSize = SystemService.GetFileSize(filePath);
        FilePath = filePath;
        ProgressBar = new ProgressBarWindow(databaseSv);
        ProgressBar.InitializeComponent();
        ProgressBar.ProgressBar.Minimum = 0;
        InitializeComponent();
        InitialLizeProgressBar();
        // A WPF Label treats a single underscore as an access-key marker, so underscores are
        // doubled to show them literally.
        FileNameAndSizeLabel.Content = FileName.Replace("_", "__") + " - " + SystemService.GetFormattedSizeString((long)FileSize);
        EditorController.QueryEditor.IsReadOnly = true;
        EditorController.Container.BorderThickness = new Thickness(1);
        LoadEncodings();
        // Runs after LoadEncodings so the preview uses the selected UTF-8 entry.
        ReloadData();
    }

    private void InitialLizeProgressBar()
    {
        ProgressBar.InitializeComponent();
        ProgressBar.TitleLabel.SetResourceReference(ContentProperty, "Import_sql");
        ProgressBar.FileName.Content = FileName;
        ProgressBar.ProgressBar.Minimum = 0;
        // Wires the progress window's cancel button to ProgressBarCancelHandler.
        ProgressBar.Cancel += ProgressBarCancelHandler;
    }

    private void LoadEncodings()
    {
        // Only this entry uses the strict decoder; the other encodings keep their default
        // replacement fallback, so only UTF-8 triggers the full pre-read check during import.
        TextEncoding utf8 = new("utf8", StrictUTF8);
        var encodings = new TextEncoding[]
        {
            utf8,
            new("ascii",             Encoding.ASCII),
            new("iso2022JP",         Encoding.GetEncoding("iso-2022-jp")),
            new("isoLatin1",         Encoding.GetEncoding("iso-8859-1")),
            new("isoLatin2",         Encoding.GetEncoding("iso-8859-2")),
            new("japaneseEUC",       Encoding.GetEncoding("EUC-JP")),
            new("macOSRoman",        Encoding.GetEncoding("macintosh")),
            new("shiftJIS",          Encoding.GetEncoding("shift-JIS")),
            new("unicode",           Encoding.Unicode),
            new("utf16",             Encoding.GetEncoding("utf-16")),
            new("utf16BigEndian",    Encoding.BigEndianUnicode),
            new("utf32",             Encoding.UTF32),
            new("windowsCP1250",     Encoding.GetEncoding("windows-1250")),
            new("windowsCP1251",     Encoding.GetEncoding("windows-1251")),
            new("windowsCP1252",     Encoding.GetEncoding("windows-1252")),
            new("windowsCP1253",     Encoding.GetEncoding("windows-1253")),
            new("windowsCP1254",     Encoding.GetEncoding("windows-1254")),
        };
        ListCollectionView view = new(encodings);
        EncodingComboBox.ItemsSource = view;
        // The selection is set before SelectionChanged is subscribed, so it does not start a
        // second preview; the constructor calls ReloadData itself.
        EncodingComboBox.SelectedValue = utf8;
        EncodingComboBox.SelectionChanged += EncodingChanged;
    }

    private void EncodingChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ReloadData();
    }

    private async void ReloadData()
    {
        // Cancelling the earlier preview lets rapid encoding switches settle on the last choice.
        PreviewCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        PreviewCancellation = cancellation;

        TextEncoding textEncoding = EncodingComboBox.SelectedValue as TextEncoding;
        // With nothing selected, the strict UTF-8 decoder is used.
        Encoding encoding = textEncoding?.Encoding ?? StrictUTF8;

        // Import stays off until the preview settles; StartImporting checks this flag, so the
        // Enter/button path cannot start on a stale encoding.
        ImportButton.IsEnabled = false;
        EditorController.SetText("");
        try
        {
            string text = await Task.Run(() =>
            {
                using var reader = new SqlImportReader(FilePath, encoding, cancellation.Token);
                char[] buffer = new char[10000];
                // Reads up to 10,000 characters; a shorter file yields fewer and an empty file
                // yields an empty preview.
                int length = reader.Reader.ReadBlock(buffer, 0, buffer.Length);
                cancellation.Token.ThrowIfCancellationRequested();
                return new string(buffer, 0, length);
            });
            // A newer selection or a closed window makes this result stale, so it is dropped.
            if (IsClosed || cancellation.IsCancellationRequested)
            {
                return;
            }
            EditorController.SetText(text);
            ImportButton.IsEnabled = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Superseded by a newer selection.
        }
        catch (DecoderFallbackException)
        {
            // The chosen encoding doesn't match the file's bytes: an empty
            // preview here rather than a false "file is corrupt" error.
            if (!IsClosed && !cancellation.IsCancellationRequested)
            {
                // Import stays possible; with strict UTF-8 the import's pre-read will hit the same
                // decode error and report it then.
                ImportButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            if (!IsClosed && !cancellation.IsCancellationRequested)
            {
                ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"), new AlertOption
                {
                    DatabaseSv = DatabaseSv
                });
            }
        }
        finally
        {
            // Clears the field only when no newer ReloadData has replaced it, so the newer source
            // stays reachable for cancellation.
            if (ReferenceEquals(PreviewCancellation, cancellation))
            {
                PreviewCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Formats progress as done/total, e.g. "5 MB/20 MB".
    /// </summary>
    private string GetProgressTitle(double progress)
    {
        return SystemService.GetFormattedSizeString((long)progress) + "/" + SystemService.GetFormattedSizeString((long)FileSize);
    }

    private void ProgressBarCancelHandler(object sender, EventArgs e)
    {
        // Stop breaks the token loop at the next statement; cancelling the token makes a pre-read
        // in progress throw OperationCanceledException.
        Stop = true;
        GzipCancellation?.Cancel();
        ProgressBar.IsCancel = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        IsClosed = true;
        PreviewCancellation?.Cancel();
        GzipCancellation?.Cancel();
        base.OnClosed(e);
    }

    private void Close(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void StartImporting(object sender, RoutedEventArgs e)
    {
        if (!ImportButton.IsEnabled)
        {
            return;
        }
        // Validation runs on the editor text, which holds the previewed start of the file.
        if (!SafeMode.Validate(EditorController.QueryEditor.Text, DatabaseSv, this, true, null, "Run"))
        {
            return;
        }

        StartImporting();
    }

    /// <summary>
    /// Called from the background task's finally, so the window work is marshalled to the UI
    /// thread; a window the user already closed is not closed again.
    /// </summary>
    private void Dismiss()
    {
        Dispatcher.Invoke(delegate
        {
            GzipCancellation = null;
            ProgressBar.Close();
            if (!IsClosed)
            {
                Close();
            }
        });
    }

    private async void StartImporting()
    {
        // Returns without starting anything if the progress window declines the transfer.
        if (!await ProgressBar.BeginTransferAsync(this, true, "", false, Path.GetFileName(FilePath), false))
        {
            return;
        }

        DatabaseSv = ProgressBar.WorkingDatabase;

        ProgressPoint = 0;

        CancellationTokenSource cancellation = new();
        GzipCancellation = cancellation;

        ProgressBar.IsCancel = false;
        ProgressBar.ProgressBar.Maximum = FileSize;
        ProgressBar.Total = FileSize;
        ProgressBar.ProgressTitle.Content = GetProgressTitle(ProgressPoint);
        ProgressBar.ProgressBar.Value = ProgressPoint;

        TextEncoding textEncoding = EncodingComboBox.SelectedValue as TextEncoding;
        Encoding encoding = textEncoding?.Encoding ?? StrictUTF8;

        var chunk = new List<string>();

        int chunkSize = 0;
        // Measured in UTF-8 bytes of the statements, whatever encoding the file is read with.
        int maxSize = 1000000; // ~ 1MB

        int batchSize = 500;

        SQLDriver driver = DatabaseSv.connection.Driver();
        List<SQLDriver> jdbctDrivers = [
                SQLDriver.SQLite,
                SQLDriver.DuckDB,
                SQLDriver.LibSQL,
                SQLDriver.CloudflareD1,
                SQLDriver.Cassandra,
            ];

        // For these drivers each chunk holds a single statement.
        if (jdbctDrivers.Contains(driver))
        {
            batchSize = 1;
        }

        IgnoresErrors = IgnoreErrorsCheckBox.IsChecked == true;
        if (IgnoresErrors)
        {
            // One statement per chunk lets RecordError tie each failure to exactly one statement.
            batchSize = 1;
        }
        ErrorCount = 0;
        Errors.Clear();

        // Not awaited: the window hides at the end of this method while the task runs on.
        _ = Task.Run(async () =>
        {
            try
            {
                // With a strict decoder the whole file is read once up front,
                // so an encoding mismatch is reported before any statement runs.
                if (encoding.DecoderFallback is DecoderExceptionFallback)
                {
                    using var gzip = new SqlImportReader(FilePath, encoding, cancellation.Token);
                    char[] preloadBuffer = new char[65536];
                    while (gzip.Reader.Read(preloadBuffer, 0, preloadBuffer.Length) > 0)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        if (Stop)
                        {
                            return;
                        }
                    }
                }

                // A fresh reader starts again from the first byte after the pre-read.
                using var input = new SqlImportReader(FilePath, encoding, cancellation.Token);

                // Runs the pending statements; when more follow, the chunk starts
                // over with the statement that did not fit.
                void FlushChunk(string nextStatement, int nextSize, bool isLast)
                {
                    string chunkedQuery = string.Join("\n", chunk);
                    QueryParams chunkedParams = new(chunkedQuery, QueryType.Data, "", null, QuerySyntax.Command);

                    // Gzip progress follows the reader's BytesRead, capped at 99% (FileSize 1000
                    // gives at most 990) until the finishing step sets it full; plain files add
                    // the chunk's UTF-8 byte count.
                    ProgressPoint = input.IsGzip
                        ? (Math.Min(input.BytesRead, FileSize * 0.99))
                        : (ProgressPoint + chunkSize);

                    // The chunk is reset to the statement that triggered the flush before
                    // execution, because chunk and chunkSize are shared with the token loop.
                    if (!isLast)
                    {
                        chunk.Clear();
                        chunk.Add(nextStatement);
                        chunkSize = nextSize;
                    }

                    QueryResultInterface result = DatabaseSv.ExecuteQuery(chunkedParams);

                    // A non-zero Status is a failure: recorded and skipped when ignoring errors,
                    // otherwise reported once and the run stopped.
                    if (result.Status != 0 && IgnoresErrors && !Stop)
                    {
                        RecordError(result.Message, chunkedQuery);
                    }
                    else if (result.Status != 0)
                    {
                        ProgressBar.ReportError(result.Message, Localizer.Localized("Error"), new AlertOption
                        {
                            DatabaseSv = DatabaseSv
                        });
                        Stop = true;
                    }

                    ProgressBar.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.ProgressTitle.Content = GetProgressTitle(ProgressPoint);
                        ProgressBar.ProgressBar.Value = ProgressPoint;
                        // The final flush skips the taskbar update.
                        if (!isLast)
                        {
                            ProgressBar.UpdateTaskbar(ProgressPoint);
                        }
                    });
                }

                if (input.IsGzip)
                {
                    ProgressBar.Dispatcher.Invoke(() =>
                    {
                        // Updated on the UI thread because the progress bar's Maximum and Total
                        // are set from it.
                        FileSize = input.Length;
                        ProgressBar.ProgressBar.Maximum = FileSize;
                        ProgressBar.Total = FileSize;
                    });
                }

                MelsaVel.Source.Tokenizers.StreamTokenizer tokenizer = new(input.Reader);

                var token = tokenizer.GetNextToken();
                while (token != null)
                {
                    string query = token.Value.Trim();
                    if (Stop) break;

                    // Blank tokens and lone semicolons are skipped without touching the chunk.
                    if (query == "" || query == ";")
                    {
                        token = tokenizer.GetNextToken();
                        continue;
                    }

                    int length = System.Text.Encoding.UTF8.GetByteCount(token.Value);

                    // Both limits must hold. With batchSize 1, the first statement fills the empty
                    // chunk and the next one forces a flush. With chunkSize 999,900 and a 200-byte
                    // statement, 1,000,100 is not below 1,000,000, so the chunk flushes.
                    if (chunkSize + length < maxSize && chunk.Count < batchSize)
                    {
                        chunk.Add(token.Value);
                        chunkSize += length;
                        token = tokenizer.GetNextToken();
                        continue;
                    }

                    // Awaiting the queue before reading on keeps flushes in file order and
                    // prevents the loop from changing the chunk while it runs.
                    await DatabaseSv.Queue.Enqueue(() => FlushChunk(token.Value, length, false));
                    token = tokenizer.GetNextToken();
                }

                // chunkSize above zero means statements are still pending after the last token.
                if (chunkSize > 0 && !Stop)
                {
                    await DatabaseSv.Queue.Enqueue(() => FlushChunk(null, 0, true));
                }

                if (input.IsGzip && !Stop)
                {
                    ProgressBar.Dispatcher.Invoke(() =>
                    {
                        // Gzip progress was held below 100%, so a successful run ends it at the
                        // full size here.
                        ProgressPoint = FileSize;
                        ProgressBar.ProgressTitle.Content = GetProgressTitle(ProgressPoint);
                        ProgressBar.ProgressBar.Value = ProgressPoint;
                        ProgressBar.UpdateTaskbar(ProgressPoint);
                    });
                }

                tokenizer.Close();

                // The summary appears only for a run that finished with failures it skipped, not
                // for a stopped one.
                if (ErrorCount > 0 && !Stop)
                {
                    ProgressBar.Dispatcher.Invoke(() => ProgressBar.CompleteWithErrors(FailedStatementsText(), ErrorSummary()));
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancelled by the user or by closing the window.
                Stop = true;
            }
            catch (DecoderFallbackException)
            {
                // Reports only if nothing had stopped the run, so a cancel or an earlier error
                // shows no second alert.
                bool displayErrors = !Stop;
                Stop = true;
                if (displayErrors)
                {
                    ProgressBar.ReportError(Localizer.Localized(WrongDataEncoding), Localizer.Localized("Error"), new AlertOption
                    {
                        DatabaseSv = DatabaseSv
                    });
                }
            }
            catch (Exception ex)
            {
                var displayErrors = !Stop;
                Stop = true;
                if (displayErrors)
                {
                    ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"), new AlertOption
                    {
                        DatabaseSv = DatabaseSv
                    });
                }
            }
            finally
            {
                // The nested finally disposes the token source even if Dismiss throws.
                try
                {
                    Dismiss();
                }
                finally
                {
                    cancellation.Dispose();
                }
            }
        });

        Hide();
    }

    private void RecordError(string message, string statement)
    {
        // Every failure is counted, but only the first ten are described; ErrorSummary reports the
        // rest as a number.
        ErrorCount++;
        if (Errors.Count < MaxListedErrors)
        {
            Errors.Add(DescribeError((message ?? "").Trim(), statement));
        }
    }

    // One failing statement, condensed enough to scan line by line: the
    // server message first, then a whitespace-collapsed preview of the
    // statement.
    private static (string Message, string Statement) DescribeError(string message, string statement)
    {
        // Trims to the limit and appends an ellipsis, e.g. a 350-character message becomes 300
        // characters plus "…".
        string cut(string text, int limit) => text.Length > limit ? text.Substring(0, limit) + "…" : text;

        // Truncating to 2,000 characters before stripping comments bounds the work on very large
        // statements.
        string body = DatabaseHelper.RemoveComment(statement.Length > 2000 ? statement.Substring(0, 2000) : statement);
        // Splitting on null separators splits on any whitespace, so newlines and runs of spaces
        // collapse to single spaces.
        string compact = string.Join(" ", body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        return (cut(message, 300), cut(compact, 120));
    }

    private string FailedStatementsText()
    {
        // Chooses the singular text for one failure and the formatted plural text otherwise.
        return ErrorCount == 1
            ? Localizer.Localized("Import_one_statement_failed")
            : string.Format(Localizer.Localized("Import_statements_failed"), ErrorCount);
    }

    private string ErrorSummary()
    {
        List<string> lines = [FailedStatementsText()];
        foreach ((string message, string statement) in Errors)
        {
            // An empty statement preview leaves only the message.
            lines.Add(statement.Length == 0 ? message : message + "\n" + statement);
        }
        if (ErrorCount > Errors.Count)
        {
            // With ErrorCount 13 and ten listed, a final line reports the 3 failures that are not
            // shown.
            lines.Add(string.Format(Localizer.Localized("Import_more_failures"), ErrorCount - Errors.Count));
        }
        return string.Join("\n\n", lines);
    }
}
