/*
 * Supports a file import screen: it builds the lists of encodings, schemas or databases and tables
 * for its pickers, loads a bounded preview of a CSV, JSON or SQL file, and runs the import itself.
 * ImportAsync validates the config and dispatches by format. CSV and JSON imports first resolve
 * the target table, creating one when config.CreateTable is set, then stream the file, buffer rows
 * and hand each batch to ImportRowsAsync. SQL imports split the file into statements and run them
 * in chunks. Every database call goes through databaseSv.Queue and checks the run session for
 * cancellation both inside the queued work and after it. Column selection is state kept on the
 * config: EnsureMapping fills MappingIndices and MappingValues, and SelectedSourceIndices,
 * SelectedTargetColumns and CreateTableAsync read them back.
 */
using CsvHelper;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Tokenizers;

namespace MelsaVel.Source.Windows.Metrics.Importer
{
    internal static class MetricsImporterService
    {
        /// <summary>
        /// Values compared against config.MatchMode in MatchedTargetIndex. Any other mode value
        /// falls through to a case-sensitive search by name over all target columns.
        /// </summary>
        private const int MatchColumnsByNameAndOrder = 0;
        private const int MatchColumnsByNameAndOrderCaseInsensitive = 1;
        private const int MatchColumnsByName = 2;
        private const int MatchColumnsByNameCaseInsensitive = 3;
        private const int MatchColumnsByOrder = 4;
        /// <summary>
        /// Compared against config.MapType.
        /// </summary>
        private const int CreateTableWithAllTextColumns = 6;
        /// <summary>
        /// Upper bound on the rows collected for a CSV or JSON preview. The JSON import reuses the
        /// same bound when it rescans for column names and sample rows.
        /// </summary>
        private const int PreviewLimit = 100;
        /// <summary>
        /// Passed to SystemService.ReadFile as the read limit, so a large SQL file is only partly
        /// loaded for display.
        /// </summary>
        private const int SqlPreviewCharacters = 10000;
        /// <summary>
        /// Maximum rows per CSV or JSON insert batch. It is also the statement count per SQL chunk
        /// for drivers that SqlBatchSize does not restrict to one.
        /// </summary>
        private const int BatchRows = 500;
        /// <summary>
        /// Byte threshold for a buffered batch. A batch is flushed before the next row or statement
        /// would bring its total to this size, so a single item larger than the threshold is still
        /// sent, alone, in its own batch.
        /// </summary>
        private const double MaxChunkSize = 1000000;

        public static string FormatName(MetricsImporterFormat format)
        {
            // Anything other than SQL or JSON is labelled CSV, which matches the CSV fallback in
            // ImportAsync.
            return format switch
            {
                MetricsImporterFormat.SQL => "SQL",
                MetricsImporterFormat.JSON => "JSON",
                _ => "CSV"
            };
        }

        public static string FileSummary(string filePath)
        {
            // A blank path or a path to a missing file yields an empty summary instead of an
            // exception from the size lookup.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return "";
            }

            // Each underscore in the file name is doubled, so "daily_load.csv" is shown as
            // "daily__load.csv" followed by the formatted file size.
            return $"{Path.GetFileName(filePath).Replace("_", "__")} - {SystemService.GetFormattedSizeString(SystemService.GetFileSize(filePath))}";
        }

        /// <summary>
        /// Encoding.GetEncoding throws for names the running platform does not provide. Add catches
        /// that error and logs it, so the returned list holds only encodings that resolved, in this
        /// order, with each display name appearing once.
        /// </summary>
        public static System.Collections.Generic.List<TextEncoding> BuildEncodings()
        {
            var result = new System.Collections.Generic.List<TextEncoding>();
            Add("utf8", () => Encoding.UTF8, ref result);
            Add("ascii", () => Encoding.ASCII, ref result);
            Add("iso2022JP", () => Encoding.GetEncoding("iso-2022-jp"), ref result);
            Add("isoLatin1", () => Encoding.GetEncoding("iso-8859-1"), ref result);
            Add("isoLatin2", () => Encoding.GetEncoding("iso-8859-2"), ref result);
            Add("japaneseEUC", () => Encoding.GetEncoding("EUC-JP"), ref result);
            Add("macOSRoman", () => Encoding.GetEncoding("macintosh"), ref result);
            Add("shiftJIS", () => Encoding.GetEncoding("shift-JIS"), ref result);
            Add("unicode", () => Encoding.Unicode, ref result);
            Add("utf16", () => Encoding.GetEncoding("utf-16"), ref result);
            Add("utf16BigEndian", () => Encoding.BigEndianUnicode, ref result);
            Add("utf32", () => Encoding.UTF32, ref result);
            Add("windowsCP1250", () => Encoding.GetEncoding("windows-1250"), ref result);
            Add("windowsCP1251", () => Encoding.GetEncoding("windows-1251"), ref result);
            Add("windowsCP1252", () => Encoding.GetEncoding("windows-1252"), ref result);
            Add("windowsCP1253", () => Encoding.GetEncoding("windows-1253"), ref result);
            Add("windowsCP1254", () => Encoding.GetEncoding("windows-1254"), ref result);
            return result;
        }

        public static System.Collections.Generic.List<string> BuildSchemas(DatabaseService databaseSv)
        {
            // For databases without schemas, the picker lists databases instead. A null database
            // compares as null rather than false, so it takes the schema path.
            if (databaseSv.database?.HasSchema == false)
            {
                return BuildDatabaseScopes(databaseSv);
            }

            // Schemas are taken only from tables that pass ShouldShowTable. Blank schemas are
            // dropped, and the rest are de-duplicated and sorted.
            var schemas = databaseSv.Tables
                .Where(ShouldShowTable)
                .Select(item => item.Schema ?? "")
                .Where(schema => !string.IsNullOrWhiteSpace(schema))
                .Distinct()
                .OrderBy(schema => schema)
                .ToList();

            // The current schema is placed first even when no visible table belongs to it yet, so
            // it is still available as an import target.
            if (!schemas.Contains(databaseSv.SchemaName) && !string.IsNullOrWhiteSpace(databaseSv.SchemaName))
            {
                schemas.Insert(0, databaseSv.SchemaName);
            }

            // The list is never returned empty: the driver default from DefaultSchema fills it,
            // and that default may itself be "".
            if (schemas.Count == 0)
            {
                schemas.Add(DefaultSchema(databaseSv));
            }

            return schemas;
        }

        private static System.Collections.Generic.List<string> BuildDatabaseScopes(DatabaseService databaseSv)
        {
            // Database names are listed first. The current database is moved to the front only
            // when the server returned others but not that one.
            var databases = databaseSv.Databases
                .Select(database => database.Name ?? "")
                .Where(database => !string.IsNullOrWhiteSpace(database))
                .Distinct()
                .OrderBy(database => database)
                .ToList();

            if (databases.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(databaseSv.DatabaseName) && !databases.Contains(databaseSv.DatabaseName))
                {
                    databases.Insert(0, databaseSv.DatabaseName);
                }

                return databases;
            }

            // When no database names are known, this falls back to the schemas of the visible
            // tables. A lone "" keeps the list non-empty, and IsTableInScope treats a blank scope
            // as matching every table.
            var schemas = databaseSv.Tables
                .Where(ShouldShowTable)
                .Select(item => item.Schema ?? "")
                .Where(schema => !string.IsNullOrWhiteSpace(schema))
                .Distinct()
                .OrderBy(schema => schema)
                .ToList();

            if (schemas.Count == 0)
            {
                schemas.Add("");
            }

            return schemas;
        }

        public static System.Collections.Generic.List<ComboBoxSQLItem> BuildTables(DatabaseService databaseSv, string schema)
        {
            // The first entry is a placeholder with a null item, so index 0 of the combo box never
            // stands for a real table.
            var items = new System.Collections.Generic.List<ComboBoxSQLItem>
            {
                new ComboBoxSQLItem(Localizer.Localized("Select_table"), "", null)
            };

            // Tables are filtered by visibility and by the chosen scope through IsTableInScope,
            // then ordered by name.
            foreach (var item in databaseSv.Tables.Where(ShouldShowTable).Where(item => IsTableInScope(databaseSv, item, schema)).OrderBy(item => item.Name).ToList())
            {
                items.Add(new ComboBoxSQLItem(item.Name, item.Schema, item));
            }

            return items;
        }

        public static string DefaultSchema(DatabaseService databaseSv)
        {
            // Schemaless databases use a database name as the scope, which keeps this value
            // consistent with the entries from BuildDatabaseScopes.
            if (databaseSv.database?.HasSchema == false)
            {
                return DefaultDatabaseScope(databaseSv);
            }

            if (!string.IsNullOrWhiteSpace(databaseSv.SchemaName))
            {
                return databaseSv.SchemaName;
            }

            // Fallback by driver when no current schema is set: for example, a PostgreSQL
            // connection with a blank SchemaName yields "public", and an unlisted driver yields
            // "".
            return databaseSv.connection.Driver() switch
            {
                SQLDriver.PostgreSQL or SQLDriver.Greenplum => "public",
                SQLDriver.MicrosoftSQLServer => "dbo",
                SQLDriver.DuckDB => "main",
                SQLDriver.DynamoDB => "tables",
                _ => ""
            };
        }

        private static string DefaultDatabaseScope(DatabaseService databaseSv)
        {
            // The fallbacks run in order: the current database if the server lists it, then the
            // first listed database name, then the first non-blank schema among visible tables,
            // and finally "".
            if (!string.IsNullOrWhiteSpace(databaseSv.DatabaseName) && databaseSv.Databases.Any(database => database.Name == databaseSv.DatabaseName))
            {
                return databaseSv.DatabaseName;
            }

            var firstDatabase = databaseSv.Databases.FirstOrDefault()?.Name ?? "";
            if (!string.IsNullOrWhiteSpace(firstDatabase))
            {
                return firstDatabase;
            }

            return databaseSv.Tables
                .Where(ShouldShowTable)
                .Select(item => item.Schema ?? "")
                .Where(schema => !string.IsNullOrWhiteSpace(schema))
                .FirstOrDefault() ?? "";
        }

        private static bool IsTableInScope(DatabaseService databaseSv, SQLItem item, string scope)
        {
            // A blank scope matches every table, and an exact schema match always counts.
            if (string.IsNullOrWhiteSpace(scope))
            {
                return true;
            }

            if ((item.Schema ?? "") == scope)
            {
                return true;
            }

            // When the database has schemas, or is null, only the exact match above counts.
            if (databaseSv.database?.HasSchema ?? true)
            {
                return false;
            }

            // In a schemaless database, a table with a blank schema belongs to the default scope.
            // For example, with default scope "shop", such a table is in scope for "shop" but not
            // for "archive"; when no default scope exists, it is in scope for every scope.
            var defaultScope = DefaultDatabaseScope(databaseSv);
            return string.IsNullOrWhiteSpace(item.Schema) && (string.IsNullOrWhiteSpace(defaultScope) || defaultScope == scope);
        }

        /// <summary>
        /// Every preview column is text typed. Header cells are trimmed and stripped of the quote
        /// character, and blank header cells become "Column N". BadDataFound is a no-op, so
        /// malformed quoting does not abort the preview.
        /// </summary>
        public static MetricsImporterPreviewData LoadCsvPreview(string filePath, Encoding encoding, char quote, string delimiter, bool firstLineIsHeader)
        {
            var preview = new MetricsImporterPreviewData();
            using var reader = new StreamReader(filePath, encoding);
            using var csv = new CsvReader(reader, new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) {
            HasHeaderRecord = firstLineIsHeader,
            Delimiter = delimiter,
            Quote = quote,
            BadDataFound = _ => { } });

            var columnsDic = new System.Collections.Generic.Dictionary<int, ColumnInterface>();
            // This first Read fetches the first record. With a header, ReadHeader turns it into
            // column names; without one, the same record sets the column count and also becomes
            // the first preview row.
            if (csv.Read())
            {
                if (csv.Configuration.HasHeaderRecord && csv.ReadHeader() && csv.HeaderRecord != null)
                {
                    for (int index = 0; index < csv.HeaderRecord.Length; index++)
                    {
                        var name = csv.HeaderRecord[index].Trim().Trim(quote);
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = $"{Localizer.Localized("Column")} {index}";
                        }

                        var column = new ColumnData(name, index, -1, 25, 0, DataType.PG_text);
                        preview.Columns.Add(column);
                        columnsDic[index] = column;
                    }
                }
                else if (csv.Parser.Record != null)
                {
                    for (int index = 0; index < csv.Parser.Record.Length; index++)
                    {
                        var column = new ColumnData($"{Localizer.Localized("Column")} {index}", index, -1, 25, 0, DataType.PG_text);
                        preview.Columns.Add(column);
                        columnsDic[index] = column;
                    }
                    // Because this record is already added, the loop below stops once the total
                    // reaches PreviewLimit, so the limit counts this row as well.
                    preview.Rows.Add(BuildCsvPreviewRow(csv.Parser.Record, columnsDic, quote));
                }
            }

            // Records with more fields than columns lose the extra fields, and shorter records get
            // null for the missing ones, because BuildCsvPreviewRow walks columnsDic.
            while (csv.Read())
            {
                if (csv.Parser.Record == null)
                {
                    continue;
                }

                preview.Rows.Add(BuildCsvPreviewRow(csv.Parser.Record, columnsDic, quote));
                if (preview.Rows.Count >= PreviewLimit)
                {
                    break;
                }
            }

            return preview;
        }

        public static MetricsImporterPreviewData LoadJsonPreview(string filePath, Encoding encoding, CancellationToken cancellationToken, IProgress<double> progress = null)
        {
            // The scan result is kept on the preview as JsonScan. ImportJsonAsync can reuse it as
            // config.CachedJson and skip a second scan when the path and encoding still match.
            var parsed = JsonImportHelper.ScanPreviewRows(filePath, encoding, PreviewLimit, cancellationToken, progress);
            var columns = new System.Collections.Generic.List<ColumnInterface>();
            var columnsDic = new System.Collections.Generic.Dictionary<int, ColumnInterface>();
            for (int index = 0; index < parsed.Columns.Count; index++)
            {
                // Columns follow the order of the names found by the scan, and every column is
                // created as text.
                var column = new ColumnData(parsed.Columns[index], index, -1, 25, 0, DataType.PG_text);
                columns.Add(column);
                columnsDic[index] = column;
            }

            var rows = new System.Collections.Generic.List<RowInterface>();
            foreach (var row in parsed.PreviewRows)
            {
                rows.Add(BuildRow(row.Values, columnsDic));
            }

            return new MetricsImporterPreviewData
            {
                Columns = columns,
                Rows = rows,
                JsonScan = parsed
            };
        }

        public static string LoadSqlPreview(string filePath, Encoding encoding)
        {
            // The SQL preview is plain text rather than a grid, because statements are not parsed
            // until ImportSqlAsync runs.
            return SystemService.ReadFile(filePath, encoding, SqlPreviewCharacters);
        }

        public static async Task<MetricsImporterRunResult> ImportAsync(DatabaseService databaseSv, MetricsImporterConfig config, MetricsImporterRunSession session, IProgress<MetricsImporterProgress> progress)
        {
            // Validation runs before anything else, so a missing file, or a CSV or JSON import
            // with neither a table nor CreateTable, fails before any database work.
            ValidateConfig(config);
            return config.Format switch
            {
                MetricsImporterFormat.SQL => await ImportSqlAsync(databaseSv, config, session, progress),
                MetricsImporterFormat.JSON => await ImportJsonAsync(databaseSv, config, session, progress),
                _ => await ImportCsvAsync(databaseSv, config, session, progress)
            };
        }

        /// <summary>
        /// Streams the CSV file into the target table in batches and returns the number of rows
        /// sent. Each value list is built in the order of the selected source indices, which must
        /// match the order of importTarget.SelectedColumns.
        /// </summary>
        private static async Task<MetricsImporterRunResult> ImportCsvAsync(DatabaseService databaseSv, MetricsImporterConfig config, MetricsImporterRunSession session, IProgress<MetricsImporterProgress> progress)
        {
            MetricsImporterPreviewData preview = null;
            // The file is read for a preview only when the config lacks columns or sample rows.
            // Column names then come from the header, and AutoMapType can use the sample rows when
            // it creates a table.
            if (config.SourceColumns.Count == 0 || config.PreviewRows.Count == 0)
            {
                preview = LoadCsvPreview(config.FilePath, config.Encoding, config.CsvQuote, config.CsvDelimiter, config.CsvFirstLineIsHeader);
            }

            var sourceColumns = config.SourceColumns.Count > 0 ? config.SourceColumns : preview?.Columns ?? new System.Collections.Generic.List<ColumnInterface>();
            var previewRows = config.PreviewRows.Count > 0 ? config.PreviewRows : preview?.Rows ?? new System.Collections.Generic.List<RowInterface>();
            // The target is resolved, and created if requested, before the file is streamed. A
            // failure here leaves no rows inserted.
            var importTarget = await ResolveImportTargetAsync(databaseSv, config, sourceColumns, previewRows, session);
            var selectedSourceIndices = SelectedSourceIndices(config, sourceColumns.Count);
            if (selectedSourceIndices.Count == 0)
            {
                throw new InvalidOperationException(Localizer.Localized("No_columns_selected"));
            }

            long importedCount = 0;
            var bufferRows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            double chunkSize = 0;

            using var reader = new StreamReader(config.FilePath, config.Encoding);
            using var csv = new CsvReader(reader, new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) {
            HasHeaderRecord = config.CsvFirstLineIsHeader,
            Delimiter = config.CsvDelimiter,
            Quote = config.CsvQuote,
            BadDataFound = _ => { } });

            // The header record is consumed so that the loop below starts at the first data row.
            if (csv.Configuration.HasHeaderRecord && csv.Read())
            {
                csv.ReadHeader();
            }

            while (csv.Read())
            {
                session.ThrowIfCancelled();
                // A row's size is the byte count of its raw text in the file's encoding, so quotes
                // and delimiters count toward MaxChunkSize.
                var size = config.Encoding.GetByteCount(csv.Parser.RawRecord);
                var values = new System.Collections.Generic.List<string>();
                foreach (var index in selectedSourceIndices)
                {
                    if (csv.Parser.Record != null && index >= 0 && index < csv.Parser.Record.Length)
                    {
                        var value = csv.Parser.Record[index];
                        // A field equal to "NULL" in any letter case becomes a database null.
                        // Other fields only have the quote character trimmed, so surrounding
                        // spaces are kept.
                        values.Add(value.ToUpper() == "NULL" ? null : value.Trim(config.CsvQuote));
                    }
                    else
                    {
                        values.Add(null);
                    }
                }

                // The buffer is flushed before the current row is added. For example, the 501st
                // row triggers an insert of the first 500, and a 300-byte row arriving at 999,800
                // buffered bytes triggers a flush because 1,000,100 reaches the threshold.
                if (bufferRows.Count >= BatchRows || (bufferRows.Count > 0 && chunkSize + size >= MaxChunkSize))
                {
                    importedCount += await ImportRowsAsync(databaseSv, importTarget.Item, bufferRows, importTarget.SelectedColumns, config.OnDuplicate, session);
                    progress?.Report(new MetricsImporterProgress(importedCount, "rows"));
                    bufferRows.Clear();
                    chunkSize = 0;
                }

                bufferRows.Add(values);
                chunkSize += size;
            }

            // The final partial batch is sent here. An empty file produces a count of zero with no
            // insert at all.
            if (bufferRows.Count > 0)
            {
                importedCount += await ImportRowsAsync(databaseSv, importTarget.Item, bufferRows, importTarget.SelectedColumns, config.OnDuplicate, session);
                progress?.Report(new MetricsImporterProgress(importedCount, "rows"));
            }

            return new MetricsImporterRunResult { Count = importedCount, Unit = "rows" };
        }

        private static async Task<MetricsImporterRunResult> ImportJsonAsync(DatabaseService databaseSv, MetricsImporterConfig config, MetricsImporterRunSession session, IProgress<MetricsImporterProgress> progress)
        {
            // A cached scan is reused only when it was made for the same path and encoding.
            // Otherwise the file is scanned again, and cancellation for that scan is left to the
            // session checks.
            JsonImportScanResult parsed = config.CachedJson;
            if (parsed == null || parsed.FilePath != config.FilePath || parsed.Encoding.WebName != config.Encoding.WebName)
            {
                parsed = JsonImportHelper.ScanPreviewRows(config.FilePath, config.Encoding, PreviewLimit, CancellationToken.None);
            }

            // Source columns are rebuilt from the scanned names, so their indices line up with the
            // positions EnumerateImportRows uses for selectedIndices.
            var sourceColumns = parsed.Columns.Select((name, index) => (ColumnInterface)new ColumnData(name, index, -1, 25, 0, DataType.PG_text)).ToList();
            var previewRows = parsed.PreviewRows.Select(row =>
            {
                var columns = sourceColumns.ToDictionary(column => column.Index, column => column);
                return BuildRow(row.Values, columns);
            }).ToList();

            var importTarget = await ResolveImportTargetAsync(databaseSv, config, sourceColumns, previewRows, session);
            var selectedIndices = SelectedSourceIndices(config, sourceColumns.Count);
            if (selectedIndices.Count == 0)
            {
                throw new InvalidOperationException(Localizer.Localized("No_columns_selected"));
            }

            long importedCount = 0;
            var bufferRows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            double chunkSize = 0;

            // Each JSON row arrives with values already reduced to the selected indices and with
            // its own Size. Batching then follows the same before-add flush rule as the CSV path.
            foreach (var jsonRow in JsonImportHelper.EnumerateImportRows(config.FilePath, config.Encoding, selectedIndices, parsed.Columns, CancellationToken.None))
            {
                session.ThrowIfCancelled();
                if (bufferRows.Count >= BatchRows || (bufferRows.Count > 0 && chunkSize + jsonRow.Size >= MaxChunkSize))
                {
                    importedCount += await ImportRowsAsync(databaseSv, importTarget.Item, bufferRows, importTarget.SelectedColumns, config.OnDuplicate, session);
                    progress?.Report(new MetricsImporterProgress(importedCount, "rows"));
                    bufferRows.Clear();
                    chunkSize = 0;
                }

                bufferRows.Add(jsonRow.Values);
                chunkSize += jsonRow.Size;
            }

            if (bufferRows.Count > 0)
            {
                importedCount += await ImportRowsAsync(databaseSv, importTarget.Item, bufferRows, importTarget.SelectedColumns, config.OnDuplicate, session);
                progress?.Report(new MetricsImporterProgress(importedCount, "rows"));
            }

            return new MetricsImporterRunResult { Count = importedCount, Unit = "rows" };
        }

        /// <summary>
        /// Runs a SQL file statement by statement from a StreamTokenizer and returns the number of
        /// statements executed. Statements are joined into chunks whose size depends on the driver
        /// and on MaxChunkSize.
        /// </summary>
        private static async Task<MetricsImporterRunResult> ImportSqlAsync(DatabaseService databaseSv, MetricsImporterConfig config, MetricsImporterRunSession session, IProgress<MetricsImporterProgress> progress)
        {
            long importedCount = 0;
            var chunk = new System.Collections.Generic.List<string>();
            int chunkSize = 0;
            // For the drivers listed in SqlBatchSize this is 1, so each statement runs on its own.
            // Other drivers join up to BatchRows statements per execution.
            int batchSize = SqlBatchSize(databaseSv.connection.Driver());
            var stream = new StreamTokenizer(config.FilePath, config.Encoding);

            try
            {
                var token = stream.GetNextToken();
                while (token != null)
                {
                    session.ThrowIfCancelled();
                    var trimmed = token.Value.Trim();
                    // Tokens that are blank or only a semicolon are skipped and not counted.
                    if (trimmed == "" || trimmed == ";")
                    {
                        token = stream.GetNextToken();
                        continue;
                    }

                    // The size is measured in UTF-8 whatever the file's encoding, because the
                    // count applies to the query text sent, not to the bytes on disk.
                    var size = Encoding.UTF8.GetByteCount(token.Value);
                    if (chunk.Count > 0 && (chunkSize + size >= MaxChunkSize || chunk.Count >= batchSize))
                    {
                        importedCount += await ExecuteSqlChunkAsync(databaseSv, chunk, session);
                        progress?.Report(new MetricsImporterProgress(importedCount, "statements"));
                        chunk.Clear();
                        chunkSize = 0;
                    }

                    chunk.Add(token.Value);
                    chunkSize += size;
                    token = stream.GetNextToken();
                }

                if (chunk.Count > 0)
                {
                    importedCount += await ExecuteSqlChunkAsync(databaseSv, chunk, session);
                    progress?.Report(new MetricsImporterProgress(importedCount, "statements"));
                }
            }
            finally
            {
                // The tokenizer is closed on success, on failure and on cancellation, because
                // ThrowIfCancelled and failed chunks leave the loop by exception.
                stream.Close();
            }

            return new MetricsImporterRunResult { Count = importedCount, Unit = "statements" };
        }

        /// <summary>
        /// Returns the table to insert into and its columns, in the same order as the source
        /// indices returned by SelectedSourceIndices. The existing-table path writes fetched
        /// columns into config.TableColumns, and both paths may rebuild the mapping on config.
        /// </summary>
        private static async Task<(SQLItem Item, System.Collections.Generic.List<ColumnInterface> SelectedColumns)> ResolveImportTargetAsync(DatabaseService databaseSv, MetricsImporterConfig config, System.Collections.Generic.List<ColumnInterface> sourceColumns, System.Collections.Generic.List<RowInterface> previewRows, MetricsImporterRunSession session)
        {
            if (!config.CreateTable)
            {
                if (config.Item == null)
                {
                    throw new InvalidOperationException(Localizer.Localized("No_table_selected"));
                }

                // Target columns are fetched once and cached on the config, so later batches and
                // reruns with the same config skip this query.
                if (config.TableColumns.Count == 0)
                {
                    var targetColumns = await FetchTableColumnsAsync(databaseSv, config.Item, session);
                    config.TableColumns = targetColumns;
                }

                EnsureMapping(config, sourceColumns, config.TableColumns);
                return (config.Item, SelectedTargetColumns(config, config.TableColumns));
            }

            if (sourceColumns.Count == 0)
            {
                throw new InvalidOperationException(Localizer.Localized("No_columns_found"));
            }

            // With an empty target list, EnsureMapping marks every source column as selected when
            // it rebuilds the mapping. The type text it stores in MappingValues is then read by
            // CreateTableAsync.
            EnsureMapping(config, sourceColumns, new System.Collections.Generic.List<ColumnInterface>());
            var createdItem = await CreateTableAsync(databaseSv, config, sourceColumns, previewRows, session);
            // Columns are read back from the new table rather than built from the DDL, so each
            // selected entry is the database's own column object.
            var targetColumnsAfterCreate = await FetchTableColumnsAsync(databaseSv, createdItem, session);
            var selected = new System.Collections.Generic.List<ColumnInterface>();
            foreach (var index in SelectedSourceIndices(config, sourceColumns.Count))
            {
                if (index < 0 || index >= sourceColumns.Count)
                {
                    continue;
                }

                var sourceName = sourceColumns[index].Name;
                // Matching ignores letter case because the database may fold the case of the
                // created names; a source column "Total" still matches a column "total". Any
                // selected source column without a match aborts the import.
                var match = targetColumnsAfterCreate.FirstOrDefault(col => col.Name.Equals(sourceName, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    throw new InvalidOperationException(Localizer.Localized("Map_column_table_failed"));
                }

                selected.Add(match);
            }

            return (createdItem, selected);
        }

        private static async Task<SQLItem> CreateTableAsync(DatabaseService databaseSv, MetricsImporterConfig config, System.Collections.Generic.List<ColumnInterface> sourceColumns, System.Collections.Generic.List<RowInterface> previewRows, MetricsImporterRunSession session)
        {
            // The table is named after the file. A path with no usable name gives
            // "metrics_import".
            var fileName = Path.GetFileNameWithoutExtension(config.FilePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "metrics_import";
            }

            string schemaToUse = string.IsNullOrWhiteSpace(config.Schema) ? DefaultSchema(databaseSv) : config.Schema;
            var itemName = fileName;
            int suffix = 0;
            // A case-sensitive name clash in the same scope adds a numeric suffix. For example,
            // with "sales" and "sales_1" already present, the new table is "sales_2". Only tables
            // already in databaseSv.Tables are checked.
            while (databaseSv.Tables.Find(x => IsTableInScope(databaseSv, x, schemaToUse) && x.Name.Equals(itemName)) != null)
            {
                suffix++;
                itemName = $"{fileName}_{suffix}";
            }

            var item = new SQLItem("", schemaToUse, itemName, "table", databaseSv.database)
            {
                WillInsert = true
            };
            foreach (var index in SelectedSourceIndices(config, sourceColumns.Count))
            {
                if (index < 0 || index >= sourceColumns.Count)
                {
                    continue;
                }

                var row = item.AddEmptyRow(RowType.Structure, new System.Collections.Generic.List<ColumnInterface>(), new System.Collections.Generic.List<string>(), false);
                // A column's type is chosen by priority: a non-blank entry in MappingValues, then
                // "text" when MapType asks for all text columns, otherwise a type guessed from the
                // first preview row by AutoMapType.
                var type = index < config.MappingValues.Count && !string.IsNullOrWhiteSpace(config.MappingValues[index])
                    ? config.MappingValues[index]
                    : (config.MapType == CreateTableWithAllTextColumns ? "text" : AutoMapType(databaseSv, sourceColumns[index], previewRows));
                row.Add("column_name", 0, 25, DataType.PG_text);
                row.Add("data_type", 1, 25, DataType.PG_text);
                row.Update(sourceColumns[index].Name, 0);
                row.Update(type, 1);
            }

            if (item.WillInsertColumns.Count == 0)
            {
                throw new InvalidOperationException(Localizer.Localized("No_columns_selected"));
            }

            // The item only describes the table. DatabaseHelper turns its pending structure rows
            // into the create statement, and the resulting lines are concatenated without
            // separators.
            var lines = DatabaseHelper.GenerateInsertItemQueries(item);
            var query = string.Join("", lines);
            QueryResultInterface res = null;
            await databaseSv.Queue.Enqueue(() =>
            {
                // The check runs inside the queued work, so a cancel issued while this work waits
                // in the queue skips the statement. ThrowIfCancelled afterwards then turns that
                // skip into an exception.
                if (session.IsCancelled)
                {
                    return;
                }

                res = databaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", syntax: QuerySyntax.Command));
            });
            session.ThrowIfCancelled();

            // A skipped or failed statement reports the server's message when there is one, and a
            // localized generic message otherwise.
            if (res == null || res.Status != 0)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(res?.Message) ? Localizer.Localized("Create_table_failed") : res.Message);
            }

            // The pending-insert state is cleared because the table now exists. The item is added
            // to databaseSv.Tables only if no table with the same name and scope is already there,
            // so the pickers see it without a duplicate.
            item.WillInsert = false;
            item.WillInsertRows.Clear();
            item.WillInsertColumns.Clear();
            if (!databaseSv.Tables.Any(table => IsTableInScope(databaseSv, table, item.Schema) && table.Name == item.Name))
            {
                databaseSv.AddTable(item);
            }
            return item;
        }

        /// <summary>
        /// Reads a table's columns by running the row-fetch query from databaseSv.FetchRowQuery and
        /// taking the Columns of the result set. A successful result with no Columns yields an
        /// empty list.
        /// </summary>
        private static async Task<System.Collections.Generic.List<ColumnInterface>> FetchTableColumnsAsync(DatabaseService databaseSv, SQLItem item, MetricsImporterRunSession session)
        {
            QueryResultInterface res = null;
            await databaseSv.Queue.Enqueue(() =>
            {
                if (session.IsCancelled)
                {
                    return;
                }

                res = databaseSv.ExecuteQuery(databaseSv.FetchRowQuery(item, 1));
            });

            session.ThrowIfCancelled();
            if (res == null || res.Status != 0)
            {
                // Unlike the other helpers, this uses the server message even when it is blank,
                // and falls back to the localized text only when the result is null.
                throw new InvalidOperationException(res?.Message ?? Localizer.Localized("No_columns_found"));
            }

            return res.Columns ?? new System.Collections.Generic.List<ColumnInterface>();
        }

        /// <summary>
        /// Inserts one buffered batch and returns the number of rows in it, not a count reported by
        /// the server. All queries for the batch are built before the work is queued.
        /// </summary>
        private static async Task<long> ImportRowsAsync(DatabaseService databaseSv, SQLItem item, System.Collections.Generic.List<System.Collections.Generic.List<string>> rows, System.Collections.Generic.List<ColumnInterface> selectedColumns, SQLOnDuplicate onDuplicate, MetricsImporterRunSession session)
        {
            if (rows.Count == 0)
            {
                return 0;
            }

            if (selectedColumns.Count == 0)
            {
                throw new InvalidOperationException(Localizer.Localized("No_columns_selected"));
            }

            var queries = BuildImportQueries(databaseSv, item, rows, selectedColumns, onDuplicate);
            string errorMessage = null;
            await databaseSv.Queue.Enqueue(() =>
            {
                if (session.IsCancelled)
                {
                    return;
                }

                // Queries run in order, and the first failure stops the rest of the batch. The
                // error is raised only after the queued work returns, so the exception is thrown
                // on the importing task rather than inside the queue.
                foreach (var query in queries)
                {
                    var result = databaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", syntax: QuerySyntax.Command));
                    if (result == null || result.Status != 0)
                    {
                        errorMessage = string.IsNullOrWhiteSpace(result?.Message) ? "Error" : result.Message;
                        return;
                    }
                }
            });
            session.ThrowIfCancelled();

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new InvalidOperationException(errorMessage);
            }

            return rows.Count;
        }

        /// <summary>
        /// Gets the insert statements for a batch from DatabaseHelper. For MySQL and MariaDB
        /// targets that have a schema, each statement's table is also qualified with that schema.
        /// </summary>
        private static System.Collections.Generic.List<string> BuildImportQueries(DatabaseService databaseSv, SQLItem item, System.Collections.Generic.List<System.Collections.Generic.List<string>> rows, System.Collections.Generic.List<ColumnInterface> selectedColumns, SQLOnDuplicate onDuplicate)
        {
            var queries = DatabaseHelper.GetSQLQuery(databaseSv, item, rows, selectedColumns, onDuplicate);
            var driver = databaseSv.connection.Driver();
            if ((driver != SQLDriver.MySQL && driver != SQLDriver.MariaDB) || string.IsNullOrWhiteSpace(item.Schema))
            {
                return queries;
            }

            // The rewrite relies on the generated text containing " INTO `sales` "; it becomes "
            // INTO `shop`.`sales` " for schema "shop". A statement without that exact segment
            // aborts the batch rather than being sent unqualified.
            var quotedTableName = DatabaseUtils.AddBacktickQuote(item.Name);
            var oldSegment = " INTO " + quotedTableName + " ";
            var newSegment = " INTO " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + quotedTableName + " ";
            for (var index = 0; index < queries.Count; index++)
            {
                var tableIndex = queries[index].IndexOf(oldSegment, StringComparison.Ordinal);
                if (tableIndex < 0)
                {
                    throw new InvalidOperationException("Unable to qualify the import target table.");
                }

                queries[index] = queries[index].Remove(tableIndex, oldSegment.Length).Insert(tableIndex, newSegment);
            }

            return queries;
        }

        /// <summary>
        /// Keeps an existing mapping when it covers every source column and selects at least one.
        /// Otherwise it rebuilds both lists, so a mapping made for a different file is replaced
        /// rather than partly reused.
        /// </summary>
        private static void EnsureMapping(MetricsImporterConfig config, System.Collections.Generic.List<ColumnInterface> sourceColumns, System.Collections.Generic.List<ColumnInterface> targetColumns)
        {
            if (sourceColumns.Count == 0)
            {
                return;
            }

            // Mapping values 0 and 1 mean a column is not imported, and any value of 2 or more
            // means it is; for an existing table the value minus 2 is the target column index.
            if (config.MappingIndices.Count == sourceColumns.Count && config.MappingIndices.Any(IsSelectedMappingIndex))
            {
                return;
            }

            config.MappingIndices = new System.Collections.Generic.List<int>();
            config.MappingValues = new System.Collections.Generic.List<string>();
            for (int index = 0; index < sourceColumns.Count; index++)
            {
                if (config.CreateTable)
                {
                    // In create-table mode every column is selected with the placeholder value 2.
                    // MappingValues then holds a type, "text" or "" (the blank lets
                    // CreateTableAsync fall back to AutoMapType), instead of a target column name.
                    config.MappingIndices.Add(2);
                    config.MappingValues.Add(config.MapType == CreateTableWithAllTextColumns ? "text" : "");
                    continue;
                }

                var match = MatchedTargetIndex(index, sourceColumns, targetColumns, config.MatchMode);
                // For example, a source column matched to target column 1 gets mapping value 3 and
                // that target's name; an unmatched column gets 0 and "".
                config.MappingIndices.Add(match >= 0 ? match + 2 : 0);
                config.MappingValues.Add(match >= 0 ? targetColumns[match].Name : "");
            }
        }

        private static int MatchedTargetIndex(int index, System.Collections.Generic.List<ColumnInterface> sourceColumns, System.Collections.Generic.List<ColumnInterface> targetColumns, int matchMode)
        {
            if (index >= sourceColumns.Count || targetColumns.Count == 0)
            {
                return -1;
            }

            // Order mode pairs columns by position only. Source column 4 maps to target column 4
            // when it exists, and to nothing otherwise.
            if (matchMode == MatchColumnsByOrder)
            {
                return index < targetColumns.Count ? index : -1;
            }

            // The two name-and-order modes require the target at the same position to carry the
            // same name. For example, source column 1 "id" against target column 1 "ID" matches
            // only in the case-insensitive mode.
            if ((matchMode == MatchColumnsByNameAndOrder || matchMode == MatchColumnsByNameAndOrderCaseInsensitive) && index >= targetColumns.Count)
            {
                return -1;
            }

            var sourceName = sourceColumns[index].Name;
            var comparison = matchMode == MatchColumnsByNameAndOrderCaseInsensitive || matchMode == MatchColumnsByNameCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (matchMode == MatchColumnsByNameAndOrder || matchMode == MatchColumnsByNameAndOrderCaseInsensitive)
            {
                return targetColumns[index].Name.Equals(sourceName, comparison) ? index : -1;
            }

            // The pure name modes search every target column and take the first name match,
            // whatever its position.
            return targetColumns.FindIndex(column => column.Name.Equals(sourceName, comparison));
        }

        private static async Task<long> ExecuteSqlChunkAsync(DatabaseService databaseSv, System.Collections.Generic.List<string> chunk, MetricsImporterRunSession session)
        {
            if (chunk.Count == 0)
            {
                return 0;
            }

            // Statements in a chunk are sent as one newline-separated query. A chunk fails or
            // succeeds as a whole, and success counts every statement in it.
            string query = string.Join("\n", chunk);
            QueryResultInterface res = null;
            await databaseSv.Queue.Enqueue(() =>
            {
                if (session.IsCancelled)
                {
                    return;
                }

                res = databaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", syntax: QuerySyntax.Command));
            });
            session.ThrowIfCancelled();

            if (res == null || res.Status != 0)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(res?.Message) ? "Error" : res.Message);
            }

            return chunk.Count;
        }

        private static void ValidateConfig(MetricsImporterConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.FilePath))
            {
                throw new InvalidOperationException(Localizer.Localized("No_file_selected"));
            }

            if (!File.Exists(config.FilePath))
            {
                throw new FileNotFoundException(Localizer.Localized("File_not_found"), config.FilePath);
            }

            // Only SQL imports may run without a target table, because their statements name their
            // own targets.
            if (config.Format != MetricsImporterFormat.SQL && !config.CreateTable && config.Item == null)
            {
                throw new InvalidOperationException(Localizer.Localized("No_table_selected"));
            }
        }

        /// <summary>
        /// Builds a preview row from one CSV record: a blank field becomes "", "NULL" in any case
        /// becomes null, other fields have the quote character trimmed, and a field beyond the end
        /// of a short record is null.
        /// </summary>
        private static RowInterface BuildCsvPreviewRow(string[] record, System.Collections.Generic.Dictionary<int, ColumnInterface> columnsDic, char quote)
        {
            var values = new System.Collections.Generic.List<string>();
            for (int index = 0; index < columnsDic.Count; index++)
            {
                if (index >= record.Length)
                {
                    values.Add(null);
                    continue;
                }

                var value = record[index];
                values.Add(string.IsNullOrWhiteSpace(value) ? "" : (value.ToUpper() == "NULL" ? null : value.Trim(quote)));
            }

            return BuildRow(values, columnsDic);
        }

        /// <summary>
        /// A value that is null, empty or whitespace is stored as the "EMPTY" constant instead of
        /// as data, so a preview shows both blank and NULL fields that way. A column index beyond
        /// the end of values gets a field with neither Data nor Constant set.
        /// </summary>
        private static RowInterface BuildRow(System.Collections.Generic.List<string> values, System.Collections.Generic.Dictionary<int, ColumnInterface> columnsDic)
        {
            var fieldDatas = new System.Collections.Generic.Dictionary<int, FieldDataInterface>();
            foreach (var pair in columnsDic)
            {
                FieldDataInterface field = new FieldData();
                if (pair.Key < values.Count)
                {
                    var value = values[pair.Key];
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        field.Constant = "EMPTY";
                    }
                    else
                    {
                        field.Data = value;
                    }
                }

                fieldDatas[pair.Key] = field;
            }

            return new RowData(fieldDatas, columnsDic);
        }

        /// <summary>
        /// Returns the source positions whose mapping value marks them as selected; for example,
        /// mapping [0, 3, 2] gives [1, 2]. In create-table mode with nothing selected, every source
        /// column is used, so a fresh config still imports all columns.
        /// </summary>
        private static System.Collections.Generic.List<int> SelectedSourceIndices(MetricsImporterConfig config, int sourceColumnCount = 0)
        {
            var indices = new System.Collections.Generic.List<int>();
            for (int i = 0; i < config.MappingIndices.Count; i++)
            {
                if (IsSelectedMappingIndex(config.MappingIndices[i]))
                {
                    indices.Add(i);
                }
            }

            if (indices.Count == 0 && config.CreateTable && sourceColumnCount > 0)
            {
                return Enumerable.Range(0, sourceColumnCount).ToList();
            }

            return indices;
        }

        /// <summary>
        /// Walks the mapping in source order and converts each selected value back to a target
        /// column. For example, mapping [0, 3, 2] over targets [a, b, c] gives [b, a]. Values that
        /// point past the end of targetColumns are skipped.
        /// </summary>
        private static System.Collections.Generic.List<ColumnInterface> SelectedTargetColumns(MetricsImporterConfig config, System.Collections.Generic.List<ColumnInterface> targetColumns)
        {
            var columns = new System.Collections.Generic.List<ColumnInterface>();
            for (int i = 0; i < config.MappingIndices.Count; i++)
            {
                var index = config.MappingIndices[i];
                if (!IsSelectedMappingIndex(index))
                {
                    continue;
                }

                var targetIndex = index - 2;
                if (targetIndex >= 0 && targetIndex < targetColumns.Count)
                {
                    columns.Add(targetColumns[targetIndex]);
                }
            }

            return columns;
        }

        private static bool IsSelectedMappingIndex(int index)
        {
            return index > 1;
        }

        /// <summary>
        /// Guesses a column type from its value in the first preview row only. Integer is tested
        /// before floating point, then boolean, then text. A null value, no sample rows or a null
        /// database fall back to the database's default type, or to "TEXT" when there is no
        /// database.
        /// </summary>
        private static string AutoMapType(DatabaseService databaseSv, ColumnInterface column, System.Collections.Generic.List<RowInterface> rows)
        {
            if (rows.Count == 0 || databaseSv.database == null)
            {
                return databaseSv.database?.DefaultDataType() ?? "TEXT";
            }

            var row = rows[0];
            var driver = databaseSv.database.Driver();
            var val = row.Raw(column.Index);
            if (val != null)
            {
                // For example, "42" maps to "int4" on PostgreSQL, to "integer" on SQLite and to
                // "int" on drivers not listed.
                if (StringUtils.IsInt(val))
                {
                    if (new System.Collections.Generic.List<SQLDriver> { SQLDriver.PostgreSQL, SQLDriver.Redshift, SQLDriver.Vertica }.Contains(driver))
                    {
                        return "int4";
                    }
                    if (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB || driver == SQLDriver.LibSQL || driver == SQLDriver.CloudflareD1)
                    {
                        return "integer";
                    }
                    return "int";
                }

                if (StringUtils.IsDouble(val))
                {
                    return "float";
                }

                if (StringUtils.IsBool(val))
                {
                    if (new System.Collections.Generic.List<SQLDriver> { SQLDriver.MariaDB, SQLDriver.MySQL }.Contains(driver))
                    {
                        return "BOOLEAN";
                    }
                    if (driver == SQLDriver.MicrosoftSQLServer)
                    {
                        return "BIT";
                    }
                    if (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB || driver == SQLDriver.LibSQL || driver == SQLDriver.CloudflareD1)
                    {
                        return "integer";
                    }
                    return "bool";
                }

                // Any value that is neither numeric nor boolean becomes text, written in upper
                // case for the listed drivers and in lower case for the rest.
                if (new System.Collections.Generic.List<SQLDriver> { SQLDriver.Cassandra, SQLDriver.MySQL, SQLDriver.MariaDB }.Contains(driver))
                {
                    return "TEXT";
                }
                return "text";
            }

            return databaseSv.database.DefaultDataType();
        }

        private static int SqlBatchSize(SQLDriver driver)
        {
            // The listed drivers receive one SQL statement per execution, so ImportSqlAsync never
            // joins statements for them.
            if (new System.Collections.Generic.List<SQLDriver> { SQLDriver.SQLite, SQLDriver.DuckDB, SQLDriver.LibSQL, SQLDriver.CloudflareD1, SQLDriver.Cassandra }.Contains(driver))
            {
                return 1;
            }

            return BatchRows;
        }

        private static bool ShouldShowTable(SQLItem table)
        {
            // PostgreSQL system schemas are hidden. Tables whose type is missing are kept, because
            // some drivers leave Type blank.
            if (table.Schema == "pg_catalog" || table.Schema == "information_schema")
            {
                return false;
            }

            return table.Type == "table" || string.IsNullOrWhiteSpace(table.Type);
        }

        /// <summary>
        /// Adds a named encoding unless that display name is already listed. The factory runs
        /// inside the try block, so an encoding the runtime cannot supply is logged and left out
        /// instead of breaking the whole list.
        /// </summary>
        private static void Add(string name, Func<Encoding> factory, ref System.Collections.Generic.List<TextEncoding> result)
        {
            try
            {
                if (result.Any(e => e.DisplayName == name))
                {
                    return;
                }

                result.Add(new TextEncoding(name, factory()));
            }
            catch
            {
                AppDelegate.Logger($"Metrics importer encoding is not available: {name}");
            }
        }
    }
}
