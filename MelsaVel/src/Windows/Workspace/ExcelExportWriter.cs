/*
 * Writes the workbook in one pass, so calls must come in order: Start once, then WriteRows any
 * number of times, then Complete, with Abort or Dispose available at any point to close the file
 * without finishing it. All of these share the open file, the zip archive and one XmlWriter on the
 * current worksheet entry. Rows are numbered as they go, with the header as row 1. Shared-string
 * state builds up in memory while rows are written and is saved only by Complete. Complete and
 * Abort each act at most once, and neither acts after the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Writes rows into an Excel workbook (.xlsx, Office Open XML), streaming: Start opens the
    /// file and writes the header row of the column names, WriteRows adds rows to the worksheet,
    /// Complete closes the sheet and writes the workbook parts. Text goes inline into the cells,
    /// or into the shared-string table when `forceSharedStrings` is set; numbers of numeric
    /// columns are written as numbers and NULL as an empty cell. With `append`, an existing
    /// workbook written by this class keeps its sheets and the rows go into a new sheet.
    /// </summary>
    public sealed class ExcelExportWriter : IDisposable
    {
        /// The sheet size limits of the xlsx format.
        public const int MaxColumns = 16384;
        /// <summary>
        /// The header row counts toward this limit, so a sheet holds at most 1048575 data rows.
        /// </summary>
        public const int MaxRows = 1048576;
        /// <summary>
        /// Counted in UTF-16 chars. Clean stops adding characters once a cell's text reaches this
        /// length.
        /// </summary>
        private const int MaxCellText = 32767;

        private readonly string Path;
        private readonly List<ColumnInterface> Columns;
        private readonly bool ForceSharedStrings;
        private readonly bool Append;
        // Shared strings are used only in a new workbook; rows added to an existing one go inline,
        // so the table of its other sheets stays valid.
        private bool UseSharedStrings;

        /// <summary>
        /// These four are nested. Sheet writes into SheetStream, which is an entry of Archive,
        /// which sits on Output. They are closed innermost first and are null once closed.
        /// </summary>
        private FileStream Output;
        private ZipArchive Archive;
        private Stream SheetStream;
        private XmlWriter Sheet;
        /// <summary>
        /// Numbers the sheet this run writes. After Start it also equals the workbook's sheet
        /// count, because sheets are numbered 1..SheetNumber.
        /// </summary>
        private int SheetNumber = 1;
        /// <summary>
        /// The one-based number of the last row written. It is 0 until Start writes the header.
        /// </summary>
        private int RowNumber;
        private bool Completed;
        private bool Aborted;
        /// <summary>
        /// Maps each distinct text to its position in SharedStrings. SharedStringCount counts every
        /// use, duplicates included, which is the sst count attribute; SharedStrings.Count gives
        /// uniqueCount.
        /// </summary>
        private readonly Dictionary<string, int> SharedStringIndex = new Dictionary<string, int>();
        private readonly List<string> SharedStrings = new List<string>();
        private int SharedStringCount;

        /// <summary>
        /// Nothing is opened here; Start does all file work. The columns list is kept by reference,
        /// not copied.
        /// </summary>
        public ExcelExportWriter(string path, List<ColumnInterface> columns, bool forceSharedStrings = false, bool append = false)
        {
            Path = path;
            Columns = columns;
            ForceSharedStrings = forceSharedStrings;
            Append = append;
        }

        /// <summary>
        /// False, with the reason, when the columns do not fit into one worksheet.
        /// </summary>
        public static bool ValidateColumns(List<ColumnInterface> columns, out string error)
        {
            // A null list and an empty list both fail with the same message.
            if (columns == null || columns.Count == 0)
            {
                error = Localizer.Localized("Excel_no_columns");
                return false;
            }
            if (columns.Count > MaxColumns)
            {
                // The localized format gets the actual column count and then the limit.
                error = string.Format(Localizer.Localized("Excel_too_many_columns"), columns.Count, MaxColumns);
                return false;
            }
            error = null;
            return true;
        }

        public void Start()
        {
            // With append but no file at Path, this falls through to a new workbook.
            if (Append && File.Exists(Path))
            {
                Output = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                // The loop after this probes sheet entries until the first missing one. If sheet1
                // and sheet2 exist, SheetNumber becomes 3.
                Archive = new ZipArchive(Output, ZipArchiveMode.Update);
                while (Archive.GetEntry($"xl/worksheets/sheet{SheetNumber}.xml") != null) SheetNumber++;
            }
            else
            {
                Output = new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Read);
                Archive = new ZipArchive(Output, ZipArchiveMode.Create);
                // Only a new workbook takes the forced setting. On the update path
                // UseSharedStrings stays false.
                UseSharedStrings = ForceSharedStrings;
            }
            // This entry stays open until Complete. A ZipArchive in Create mode lets only one
            // entry be open at a time, so the other parts are written after it is closed.
            SheetStream = Archive.CreateEntry($"xl/worksheets/sheet{SheetNumber}.xml", CompressionLevel.Fastest).Open();
            // UTF-8 without a byte order mark.
            Sheet = XmlWriter.Create(SheetStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            Sheet.WriteStartDocument(true);
            Sheet.WriteStartElement("worksheet", SpreadsheetNs);
            Sheet.WriteStartElement("sheetData", SpreadsheetNs);
            // Passing null columns writes every column name as text, even over numeric columns.
            WriteRow(Columns.Select(column => column.Name).ToList(), null);
        }

        public void WriteRows(List<RowInterface> rows)
        {
            // Values are taken in the order of Columns, each read from the row by the column's
            // Index. Cell positions follow list order, not Index.
            foreach (var row in rows)
            {
                if (RowNumber >= MaxRows)
                {
                    // The limit is checked before each row. Rows already written stay in the open
                    // sheet, and the writer is left open for Abort or Dispose.
                    throw new InvalidOperationException(string.Format(Localizer.Localized("Excel_too_many_rows"), MaxRows));
                }
                WriteRow(Columns.Select(column => row.Raw(column.Index)).ToList(), Columns);
            }
        }

        private void WriteRow(List<string> values, List<ColumnInterface> columns)
        {
            // The row number is advanced before the element is written, so the header gets r="1".
            RowNumber++;
            Sheet.WriteStartElement("row", SpreadsheetNs);
            Sheet.WriteAttributeString("r", RowNumber.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < values.Count; i++)
            {
                var value = values[i];
                // NULL leaves the cell out, so it reads as empty.
                if (value == null) continue;
                Sheet.WriteStartElement("c", SpreadsheetNs);
                Sheet.WriteAttributeString("r", CellName(i, RowNumber));
                // Both conditions must hold. For example, "1,5" in a numeric column fails the
                // invariant parse and is written as text.
                if (columns != null && columns[i].IsNumeric() && IsNumber(value))
                {
                    // The trimmed text is written as given, not reformatted: " 1e3 " becomes 1e3.
                    Sheet.WriteElementString("v", SpreadsheetNs, value.Trim());
                }
                else
                {
                    var text = Clean(value);
                    if (UseSharedStrings)
                    {
                        // t="s" marks the value as an index into the shared-string table.
                        Sheet.WriteAttributeString("t", "s");
                        Sheet.WriteElementString("v", SpreadsheetNs, SharedString(text).ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Sheet.WriteAttributeString("t", "inlineStr");
                        Sheet.WriteStartElement("is", SpreadsheetNs);
                        WriteText(text);
                        Sheet.WriteEndElement();
                    }
                }
                Sheet.WriteEndElement();
            }
            Sheet.WriteEndElement();
        }

        /// <summary>
        /// Closes the worksheet and writes the shared strings, styles and the workbook parts that
        /// list every sheet; `status` is told what is being written.
        /// </summary>
        public void Complete(Action<string> status = null)
        {
            // A repeat call, or a call after Abort, does nothing.
            if (Completed || Aborted) return;
            status?.Invoke(Localizer.Localized("Excel_finishing_workbook"));
            // This closes sheetData and then worksheet, in reverse order of Start.
            Sheet.WriteEndElement();
            Sheet.WriteEndElement();
            Sheet.WriteEndDocument();
            // The sheet entry must be closed before WritePart creates the next entry.
            Sheet.Dispose();
            Sheet = null;
            SheetStream.Dispose();
            SheetStream = null;

            // Appending to a workbook with sheet1 and sheet2 gives 3, and every list below covers
            // sheets 1..3.
            var sheetCount = SheetNumber;
            bool updating = Archive.Mode == ZipArchiveMode.Update;
            // An updated workbook never rewrites its sharedStrings part, so its existing indexes
            // stay as they were.
            if (UseSharedStrings)
            {
                WritePart("xl/sharedStrings.xml", writer =>
                {
                    writer.WriteStartElement("sst", SpreadsheetNs);
                    writer.WriteAttributeString("count", SharedStringCount.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("uniqueCount", SharedStrings.Count.ToString(CultureInfo.InvariantCulture));
                    foreach (var text in SharedStrings)
                    {
                        writer.WriteStartElement("si", SpreadsheetNs);
                        writer.WriteStartElement("t", SpreadsheetNs);
                        writer.WriteAttributeString("xml", "space", null, "preserve");
                        writer.WriteString(text);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                });
            }
            // An updated workbook that already has a shared-string part keeps it in the content
            // types and relationships rewritten below.
            bool hasSharedStrings = UseSharedStrings || (updating && Archive.GetEntry("xl/sharedStrings.xml") != null);

            WritePart("[Content_Types].xml", writer =>
            {
                const string ns = "http://schemas.openxmlformats.org/package/2006/content-types";
                writer.WriteStartElement("Types", ns);
                Default(writer, ns, "rels", "application/vnd.openxmlformats-package.relationships+xml");
                Default(writer, ns, "xml", "application/xml");
                Override(writer, ns, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                Override(writer, ns, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
                if (hasSharedStrings)
                    Override(writer, ns, "/xl/sharedStrings.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
                // Every sheet needs its own override, so the list is rebuilt to include the new
                // one.
                for (int i = 1; i <= sheetCount; i++)
                    Override(writer, ns, $"/xl/worksheets/sheet{i}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                writer.WriteEndElement();
            });
            WritePart("_rels/.rels", writer =>
            {
                writer.WriteStartElement("Relationships", RelationshipsNs);
                // This package-level relationship points readers to the workbook part.
                Relationship(writer, "rId1", OfficeDocumentRel, "xl/workbook.xml");
                writer.WriteEndElement();
            });
            WritePart("xl/workbook.xml", writer =>
            {
                writer.WriteStartElement("workbook", SpreadsheetNs);
                writer.WriteAttributeString("xmlns", "r", null, DocumentRelNs);
                writer.WriteStartElement("sheets", SpreadsheetNs);
                for (int i = 1; i <= sheetCount; i++)
                {
                    writer.WriteStartElement("sheet", SpreadsheetNs);
                    writer.WriteAttributeString("name", $"Sheet{i}");
                    writer.WriteAttributeString("sheetId", i.ToString(CultureInfo.InvariantCulture));
                    // Sheet i refers to relationship rId{i}, which the workbook relationships part
                    // below defines.
                    writer.WriteAttributeString("id", DocumentRelNs, $"rId{i}");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
            WritePart("xl/_rels/workbook.xml.rels", writer =>
            {
                writer.WriteStartElement("Relationships", RelationshipsNs);
                for (int i = 1; i <= sheetCount; i++)
                    Relationship(writer, $"rId{i}", DocumentRelNs + "/worksheet", $"worksheets/sheet{i}.xml");
                // Styles and shared strings take the Ids after the sheets. With 3 sheets, styles
                // is rId4 and sharedStrings is rId5.
                Relationship(writer, $"rId{sheetCount + 1}", DocumentRelNs + "/styles", "styles.xml");
                if (hasSharedStrings)
                    Relationship(writer, $"rId{sheetCount + 2}", DocumentRelNs + "/sharedStrings", "sharedStrings.xml");
                writer.WriteEndElement();
            });
            // A minimal stylesheet with one empty font, fill, border and cell format. Cells carry
            // no style attribute, so they all use format 0.
            WritePart("xl/styles.xml", writer =>
            {
                writer.WriteStartElement("styleSheet", SpreadsheetNs);
                writer.WriteStartElement("fonts", SpreadsheetNs);
                writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("font", SpreadsheetNs);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("fills", SpreadsheetNs);
                writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("fill", SpreadsheetNs);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("borders", SpreadsheetNs);
                writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("border", SpreadsheetNs);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("cellXfs", SpreadsheetNs);
                writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("xf", SpreadsheetNs);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
            // Disposing the archive writes the zip directory. Until then the file is not a
            // readable workbook.
            Archive.Dispose();
            Archive = null;
            Output.Dispose();
            Output = null;
            // This is set only after every part is written. If an exception occurs earlier,
            // Completed stays false and Abort can still close and delete the file.
            Completed = true;
            status?.Invoke(Localizer.Localized("Excel_workbook_written"));
        }

        /// <summary>
        /// Drops the unfinished workbook: the file is closed and deleted.
        /// </summary>
        public void Abort()
        {
            // This runs at most once, and does nothing after Complete.
            if (Completed || Aborted) return;
            Aborted = true;
            CloseQuietly();
            try
            {
                // An append run never deletes the file, since it may hold the sheets of earlier
                // runs. A failed delete is ignored and the partial file stays.
                if (!Append && File.Exists(Path)) File.Delete(Path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Closes without writing the workbook parts and deletes nothing. After Complete or Abort
        /// the fields are null, so this does nothing.
        /// </summary>
        public void Dispose()
        {
            CloseQuietly();
        }

        /// <summary>
        /// Each close has its own try, so one failure does not stop the rest. Nulling the fields
        /// makes repeat calls harmless.
        /// </summary>
        private void CloseQuietly()
        {
            try { Sheet?.Dispose(); } catch (Exception) { }
            try { SheetStream?.Dispose(); } catch (Exception) { }
            try { Archive?.Dispose(); } catch (Exception) { }
            try { Output?.Dispose(); } catch (Exception) { }
            Sheet = null;
            SheetStream = null;
            Archive = null;
            Output = null;
        }

        private const string SpreadsheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string DocumentRelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string OfficeDocumentRel = DocumentRelNs + "/officeDocument";

        /// <summary>
        /// Every call counts as a use, and repeated text gets its earlier index back. "a", "b", "a"
        /// yields 0, 1, 0 with count 3 and uniqueCount 2. Lookup is case-sensitive.
        /// </summary>
        private int SharedString(string text)
        {
            SharedStringCount++;
            if (!SharedStringIndex.TryGetValue(text, out var index))
            {
                index = SharedStrings.Count;
                SharedStrings.Add(text);
                SharedStringIndex[text] = index;
            }
            return index;
        }

        private void WriteText(string text)
        {
            Sheet.WriteStartElement("t", SpreadsheetNs);
            // xml:space="preserve" keeps leading and trailing spaces in the cell.
            Sheet.WriteAttributeString("xml", "space", null, "preserve");
            Sheet.WriteString(text);
            Sheet.WriteEndElement();
        }

        /// <summary>
        /// Replaces an existing part when the workbook is updated.
        /// </summary>
        private void WritePart(string name, Action<XmlWriter> write)
        {
            // The lookup happens only in Update mode because GetEntry is not supported in Create
            // mode. An old part is deleted before the new one replaces it.
            var existing = Archive.Mode == ZipArchiveMode.Update ? Archive.GetEntry(name) : null;
            existing?.Delete();
            // The using declarations close the writer and then the entry when the method ends,
            // before the next part is created.
            using var stream = Archive.CreateEntry(name, CompressionLevel.Fastest).Open();
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            writer.WriteStartDocument(true);
            write(writer);
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Gives the content type for every part with this extension.
        /// </summary>
        private static void Default(XmlWriter writer, string ns, string extension, string contentType)
        {
            writer.WriteStartElement("Default", ns);
            writer.WriteAttributeString("Extension", extension);
            writer.WriteAttributeString("ContentType", contentType);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Gives the content type for one part name, taking precedence over the extension default.
        /// </summary>
        private static void Override(XmlWriter writer, string ns, string part, string contentType)
        {
            writer.WriteStartElement("Override", ns);
            writer.WriteAttributeString("PartName", part);
            writer.WriteAttributeString("ContentType", contentType);
            writer.WriteEndElement();
        }

        private static void Relationship(XmlWriter writer, string id, string type, string target)
        {
            writer.WriteStartElement("Relationship", RelationshipsNs);
            writer.WriteAttributeString("Id", id);
            writer.WriteAttributeString("Type", type);
            writer.WriteAttributeString("Target", target);
            writer.WriteEndElement();
        }

        /// The A1-style name of a cell, from its zero-based column and one-based row.
        private static string CellName(int column, int row)
        {
            // A bijective base-26 conversion. Column 0 gives "A" and column 25 gives "Z". Column
            // 26 gives n=27, which yields "A" and then n=1 gives another "A", so row 5 becomes
            // "AA5". The last column, 16383, gives "XFD".
            var name = new StringBuilder();
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
            {
                name.Insert(0, (char)('A' + (n - 1) % 26));
            }
            return name.Append(row.ToString(CultureInfo.InvariantCulture)).ToString();
        }

        private static bool IsNumber(string value)
        {
            // Allows a sign, whitespace, a decimal point and an exponent, but no thousands
            // separators. Strings such as "NaN" or "Infinity" are refused.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && !double.IsNaN(number) && !double.IsInfinity(number);
        }

        /// Characters XML cannot carry are dropped, and text is cut at the cell limit of Excel.
        private static string Clean(string value)
        {
            // The capacity is capped so that long values do not allocate beyond the cell limit.
            var text = new StringBuilder(Math.Min(value.Length, MaxCellText));
            foreach (var c in value)
            {
                // Only kept characters count toward the limit; dropped ones do not.
                if (text.Length >= MaxCellText) break;
                // IsXmlChar rejects each half of a surrogate pair, so the IsSurrogate check keeps
                // pairs such as emoji. A control character like U+0001 is dropped.
                if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)) text.Append(c);
            }
            return text.ToString();
        }
    }
}
