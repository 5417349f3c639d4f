/*
 * Streams exported rows into a temporary part file as CSV, JSON, SQL inserts (optionally gzipped)
 * or Excel, then moves it to its final path. Start opens the writer and writes any header.
 * AppendRows buffers rows and hands a batch to a write queue once an adaptive row count or a time
 * limit is reached. Complete or CompleteGzip forces a last flush, queues the finishing step and
 * drains the queue. Writers, first-item flags and Cancelled are shared between the caller and the
 * queued actions. Dispose deletes the part file unless the move happened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Metrics.Exporter;

internal sealed class MetricsExporterStreamSession : IDisposable
{
	/// <summary>
	/// The flush threshold is TargetBufferBytes divided by the running bytes-per-row estimate,
	/// clamped to the min and max row counts; MaxWaitSeconds flushes a small buffer once that long
	/// has passed since the last flush.
	/// </summary>
	private const int TargetBufferBytes = 20_000_000;
	private const int MinFlushThreshold = 1_000;
	private const int MaxFlushThreshold = 100_000;
	private const int InitialFlushThreshold = 10_000;
	private const double MaxWaitSeconds = 2;
	private readonly DatabaseService DatabaseSv;
	private readonly MetricsExporterConfig Config;
	private readonly ExportWriteQueue WriteQueue = new ExportWriteQueue(6);
	private readonly List<RowInterface> BufferRows = [];
	private List<ColumnInterface> Columns = [];
	private StreamWriter? Writer;
	private FileStream? FileStream;
	private GZipStream? GZipStream;
	private ExcelExportWriter? ExcelWriter;
	private SQLItem? SqlItem;
	private bool Started;
	private bool Completed;
	private bool Cancelled;
	private bool FirstCsvLine = true;
	private bool FirstJsonRow = true;
	private bool FirstSqlBatch = true;
	private int CurrentFlushThreshold = InitialFlushThreshold;
	private long EstimatedBytesPerRow = 500;
	private DateTime LastFlushTime = DateTime.UtcNow;

	public string FilePath { get; private set; }

	public string TempFilePath { get; }

	public long RowsCount { get; private set; }

	public bool HasStarted => Started;

	public bool IsCancelled => Cancelled;

	public MetricsExporterStreamSession(DatabaseService databaseSv, MetricsExporterConfig config, string filePath)
	{
		DatabaseSv = databaseSv;
		Config = config;
		FilePath = filePath;
		// A fresh GUID gives a distinct part file beside the target, so the target is untouched
		// until the final move.
		TempFilePath = $"{filePath}.{Guid.NewGuid():N}.part";
	}

	public void Start(List<ColumnInterface> columns)
	{
		// Repeat calls do nothing; the column list is copied so later changes to the caller's list
		// do not alter the export.
		if (Started) return;
		if (columns.Count == 0) throw new InvalidOperationException("No data to export");
		Columns = columns.ToList();
		string? directory = Path.GetDirectoryName(FilePath);
		if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
		if (Config.Format == MetricsExporterFormat.EXCEL)
		{
			if (!ExcelExportWriter.ValidateColumns(Columns, out string? error))
			{
				throw new InvalidOperationException(error);
			}
			// Excel output uses its own writer on the part file and skips the stream setup below.
			if (File.Exists(TempFilePath)) File.Delete(TempFilePath);
			ExcelWriter = new ExcelExportWriter(TempFilePath, Columns, false);
			ExcelWriter.Start();
			Started = true;
			LastFlushTime = DateTime.UtcNow;
			return;
		}
		if (File.Exists(TempFilePath)) File.Delete(TempFilePath);
		// The leftover part file is deleted first because FileMode.CreateNew throws when the file
		// exists.
		FileStream = new FileStream(TempFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		if (Config.Format == MetricsExporterFormat.SQL && Config.SqlCompressGzip)
		{
			GZipStream = new GZipStream(FileStream, CompressionMode.Compress);
			Writer = new StreamWriter(GZipStream, new UTF8Encoding(false));
		}
		else
		{
			Writer = new StreamWriter(FileStream, new UTF8Encoding(false));
		}
		switch (Config.Format)
		{
			case MetricsExporterFormat.JSON:
				Writer.Write("[");
				break;
			case MetricsExporterFormat.SQL:
				string tableName = string.IsNullOrWhiteSpace(Config.SqlTableName) ? "metrics_export" : Config.SqlTableName;
				SqlItem = new SQLItem("", "", tableName, "table", DatabaseSv.database);
				break;
			default:
				// Writing the header clears FirstCsvLine, so the first data row gets a leading
				// line break like every later row.
				if (Config.CsvIncludeHeaders)
				{
					IEnumerable<string> headers = Columns.Select((ColumnInterface e) => DatabaseUtils.AddQuote(e.Name, Config.CsvQuote));
					Writer.Write(string.Join(Config.CsvDelimiter, headers));
					FirstCsvLine = false;
				}
				break;
		}
		Started = true;
		LastFlushTime = DateTime.UtcNow;
	}

	public void AppendRows(List<RowInterface> rows)
	{
		if (Cancelled || rows.Count == 0) return;
		RowsCount += rows.Count;
		BufferRows.AddRange(rows);
		FlushIfNeeded(force: false);
	}

	public void Complete()
	{
		if (Cancelled) return;
		FlushIfNeeded(force: true);
		WriteQueue.Enqueue(CompleteCore);
		// Draining aborts on the cancel flag; an error from any queued write is rethrown here once
		// the queue is disposed.
		WriteQueue.Drain(() => Cancelled);
		WriteQueue.Dispose();
		if (WriteQueue.Error != null) throw WriteQueue.Error;
	}

	public void CompleteGzip(Func<bool> shouldAbort)
	{
		// Unlike Complete, no JSON or Excel finishing runs: the queued action closes the stream
		// chain writer-first, so buffered text reaches the compressor, then moves the part file
		// unless shouldAbort returns true.
		FlushIfNeeded(force: true);
		WriteQueue.Enqueue(() =>
		{
			Writer?.Dispose();
			Writer = null;
			GZipStream?.Dispose();
			GZipStream = null;
			FileStream?.Dispose();
			FileStream = null;
			if (shouldAbort()) return;
			string finalPath = ResolveFinalPathForMove();
			File.Move(TempFilePath, finalPath);
			FilePath = finalPath;
			Completed = true;
		});
		WriteQueue.Drain(null);
		WriteQueue.Dispose();
	}

	public void Cancel()
	{
		Cancelled = true;
		BufferRows.Clear();
		WriteQueue.Cancel();
	}

	public void Dispose()
	{
		// A session that never completed counts as cancelled, so queued work skips its writes and
		// the part file is deleted.
		Cancelled |= !Completed;
		try
		{
			WriteQueue.Dispose();
		}
		catch { }
		DisposeWriters();
		if (!Completed) TryDelete(TempFilePath);
	}

	private void FlushIfNeeded(bool force)
	{
		if (BufferRows.Count == 0) return;
		bool hitCountThreshold = BufferRows.Count >= CurrentFlushThreshold;
		bool timedOut = (DateTime.UtcNow - LastFlushTime).TotalSeconds > MaxWaitSeconds;
		if (!force && !hitCountThreshold && !timedOut) return;
		// The batch is copied so the queued action owns its list while BufferRows is cleared and
		// refilled.
		List<RowInterface> rows = BufferRows.ToList();
		BufferRows.Clear();
		UpdateAdaptiveState(rows);
		WriteQueue.WaitForCapacity(() => Cancelled);
		WriteQueue.Enqueue(() =>
		{
			if (Cancelled) return;
			WriteRowsCore(rows);
		});
	}

	private void UpdateAdaptiveState(List<RowInterface> rows)
	{
		long estimatedBytesPerRow = DatabaseHelper.EstimateBytesPerRow(rows, Columns, 20);
		// Smoothing keeps 70% of the old estimate. Example: old 500 and sample 1,000 give 650
		// bytes per row, so the threshold is 20,000,000 / 650 = 30,769 rows; an estimate of 100
		// gives 200,000, clamped to 100,000.
		EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + estimatedBytesPerRow * 0.3);
		int threshold = EstimatedBytesPerRow > 0 ? (int)(TargetBufferBytes / EstimatedBytesPerRow) : InitialFlushThreshold;
		CurrentFlushThreshold = threshold < MinFlushThreshold ? MinFlushThreshold : threshold > MaxFlushThreshold ? MaxFlushThreshold : threshold;
		LastFlushTime = DateTime.UtcNow;
	}

	private void WriteRowsCore(List<RowInterface> rows)
	{
		switch (Config.Format)
		{
			case MetricsExporterFormat.JSON:
				WriteJsonRows(rows);
				break;
			case MetricsExporterFormat.SQL:
				WriteSqlRows(rows);
				break;
			case MetricsExporterFormat.EXCEL:
				ExcelWriter?.WriteRows(rows);
				break;
			default:
				WriteCsvRows(rows);
				break;
		}
	}

	private void WriteCsvRows(List<RowInterface> rows)
	{
		if (Writer == null) return;
		foreach (RowInterface row in rows)
		{
			if (Cancelled) return;
			// The break precedes each row except the very first line, so the file ends without a
			// trailing break.
			if (!FirstCsvLine) Writer.Write(Config.CsvLineBreak);
			Writer.Write(DatabaseHelper.GetCSVLine(row, Columns, Config.CsvQuote, Config.CsvDelimiter, Config.CsvDecimal, Config.CsvNullToEmpty, Config.CsvLineBreakToSpace, false));
			FirstCsvLine = false;
		}
	}

	private void WriteJsonRows(List<RowInterface> rows)
	{
		if (Writer == null) return;
		foreach (RowInterface row in rows)
		{
			if (Cancelled) return;
			// Output reads "[", newline, row, ",", newline, row; CompleteCore adds the last
			// newline and "]", so an export with no rows is "[]".
			if (FirstJsonRow)
			{
				Writer.Write(Environment.NewLine);
				FirstJsonRow = false;
			}
			else
			{
				Writer.Write(',');
				Writer.Write(Environment.NewLine);
			}
			Writer.Write(DatabaseHelper.GetJSONString(row, Columns, false));
		}
	}

	private void WriteSqlRows(List<RowInterface> rows)
	{
		if (Writer == null || SqlItem == null || DatabaseSv.database == null || Cancelled) return;
		// Columns named in the table item's cached virtual columns are dropped from both the
		// values and the INSERT column list.
		List<ColumnInterface> columns = Columns.Where((column) => !SqlItem.CachedVirtualColumns.Contains(column.name)).ToList();
		List<List<string>> values = DatabaseHelper.ConvertRowsToValues(DatabaseSv, SqlItem, rows, columns);
		foreach (string query in BuildSqlInsertQueries(SqlItem.Name, values, columns))
		{
			if (!FirstSqlBatch) Writer.Write(Environment.NewLine);
			Writer.Write(query);
			FirstSqlBatch = false;
		}
	}

	private List<string> BuildSqlInsertQueries(string tableName, List<List<string>> values, List<ColumnInterface> columns)
	{
		if (DatabaseSv.database == null || values.Count == 0 || columns.Count == 0) return [];
		string quotedTableName = DatabaseSv.database.AddQuote(tableName);
		List<string> quotedColumns = columns.Select((ColumnInterface column) => DatabaseSv.database!.AddQuote(column.Name)).ToList();
		List<string> queries = [];
		const int maxInsertChunkBytes = 256_000;
		List<string> currentValues = [];
		int currentChunkBytes = 0;
		// Tuples are grouped into statements of at most 256,000 UTF-8 bytes. Example: three
		// 100,000-byte tuples put two in one INSERT and the third in the next; a single oversized
		// tuple still gets its own statement.
		foreach (string value in values.Select((List<string> row) => "(" + string.Join(", ", row) + ")"))
		{
			int valueBytes = Encoding.UTF8.GetByteCount(value);
			if (currentChunkBytes + valueBytes > maxInsertChunkBytes && currentValues.Count > 0)
			{
				queries.Add("INSERT INTO " + quotedTableName + " (" + string.Join(", ", quotedColumns) + ") VALUES\n" + string.Join(",\n", currentValues) + ";");
				currentValues.Clear();
				currentChunkBytes = 0;
			}
			currentValues.Add(value);
			currentChunkBytes += valueBytes;
		}
		if (currentValues.Count > 0)
		{
			queries.Add("INSERT INTO " + quotedTableName + " (" + string.Join(", ", quotedColumns) + ") VALUES\n" + string.Join(",\n", currentValues) + ";");
		}
		return queries;
	}

	private void CompleteCore()
	{
		// Runs as the last queued action; the JSON closing text is written before the writers are
		// disposed, and the streams close before File.Move.
		if (Cancelled || Completed) return;
		if (Config.Format == MetricsExporterFormat.EXCEL)
		{
			ExcelWriter?.Complete(null);
		}
		else if (Writer != null && Config.Format == MetricsExporterFormat.JSON)
		{
			if (!FirstJsonRow) Writer.Write(Environment.NewLine);
			Writer.Write("]");
		}
		Writer?.Dispose();
		Writer = null;
		GZipStream?.Dispose();
		GZipStream = null;
		FileStream?.Dispose();
		FileStream = null;
		ExcelWriter?.Dispose();
		ExcelWriter = null;
		DisposeWriters();
		string finalPath = ResolveFinalPathForMove();
		File.Move(TempFilePath, finalPath);
		FilePath = finalPath;
		Completed = true;
	}

	private string ResolveFinalPathForMove()
	{
		if (!File.Exists(FilePath)) return FilePath;
		if (Config.DuplicateAction == MetricsExporterDuplicateAction.Replace)
		{
			File.Delete(FilePath);
			return FilePath;
		}
		string directory = Path.GetDirectoryName(FilePath);
		if (string.IsNullOrWhiteSpace(directory)) directory = ".";
		string extension = MetricsExporterService.Extension(Config);
		string fileName = Path.GetFileName(FilePath);
		string suffix = "." + extension;
		// The configured extension is stripped as a whole suffix: if it were "sql.gz",
		// "dump.sql.gz" would give "dump" rather than "dump.sql".
		string baseName = fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? fileName[..^suffix.Length] : Path.GetFileNameWithoutExtension(FilePath);
		return ExportFileNameService.BuildUniquePath(directory, baseName, extension, []);
	}

	private void DisposeWriters()
	{
		// Each dispose is guarded on its own so one failure does not skip the rest; cleared
		// references make a later call harmless.
		try { Writer?.Dispose(); } catch { }
		try { GZipStream?.Dispose(); } catch { }
		try { FileStream?.Dispose(); } catch { }
		try { ExcelWriter?.Dispose(); } catch { }
		Writer = null;
		GZipStream = null;
		FileStream = null;
		ExcelWriter = null;
	}

	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path)) File.Delete(path);
		}
		catch { }
	}
}
