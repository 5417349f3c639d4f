using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Writes an export as an Excel workbook (.xlsx): one sheet, the column names in the first
    /// row, then the rows as they come, streamed into the sheet. Numbers of numeric columns are
    /// written as numbers, everything else as text (inline, or through the shared string table
    /// when forceSharedStrings is set), NULL as an empty cell. Rows past Excel's limit are left
    /// out.
    /// </summary>
    public sealed class ExcelExportWriter : IDisposable
    {
        public const int MaxColumns = 16384;
        public const int MaxRows = 1048576;

        private readonly string FilePath;
        private readonly List<ColumnInterface> Columns;
        private readonly bool ForceSharedStrings;
        private readonly Dictionary<string, int> SharedStrings = new Dictionary<string, int>();
        private FileStream Output;
        private ZipArchive Archive;
        private StreamWriter Sheet;
        private int RowCount;
        private bool IsFinished;

        public ExcelExportWriter(string filePath, IEnumerable<ColumnInterface> columns, bool forceSharedStrings = false)
        {
            FilePath = filePath;
            Columns = columns?.ToList() ?? new List<ColumnInterface>();
            ForceSharedStrings = forceSharedStrings;
        }

        /// <summary>Whether a sheet can hold these columns; error says why not.</summary>
        public static bool ValidateColumns(IEnumerable<ColumnInterface> columns, out string error)
        {
            var count = columns?.Count() ?? 0;
            if (count == 0)
            {
                error = "There are no columns to export.";
                return false;
            }
            if (count > MaxColumns)
            {
                error = $"Excel sheets hold at most {MaxColumns} columns; this result has {count}.";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>Creates the file and writes the header row.</summary>
        public void Start()
        {
            Output = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            Archive = new ZipArchive(Output, ZipArchiveMode.Create, leaveOpen: false);
            var entry = Archive.CreateEntry("xl/worksheets/sheet1.xml", CompressionLevel.Fastest);
            Sheet = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            Sheet.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            Sheet.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            Sheet.Write("<row>");
            foreach (var column in Columns)
                WriteText(column.Name);
            Sheet.Write("</row>");
            RowCount = 1;
        }

        public void WriteRows(List<RowInterface> rows)
        {
            if (Sheet == null || rows == null)
                return;
            foreach (var row in rows)
            {
                if (RowCount >= MaxRows)
                    return;
                Sheet.Write("<row>");
                for (int index = 0; index < Columns.Count; index++)
                {
                    var value = row.Raw(index);
                    if (value == null)
                        Sheet.Write("<c/>");
                    else if (Columns[index].IsNumeric() && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !double.IsInfinity(number) && !double.IsNaN(number))
                        Sheet.Write("<c><v>" + number.ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                    else
                        WriteText(value);
                }
                Sheet.Write("</row>");
                RowCount++;
            }
        }

        /// <summary>
        /// Closes the sheet and writes the rest of the workbook; status hears what is being done.
        /// </summary>
        public void Complete(Action<string> status)
        {
            if (Sheet == null || IsFinished)
                return;
            status?.Invoke("Finishing the Excel file…");
            Sheet.Write("</sheetData></worksheet>");
            Sheet.Dispose();
            Sheet = null;

            var hasSharedStrings = SharedStrings.Count > 0;
            WriteEntry("[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                (hasSharedStrings ? "<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\"/>" : "") +
                "</Types>");
            WriteEntry("_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                "</Relationships>");
            WriteEntry("xl/workbook.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                "<sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            WriteEntry("xl/_rels/workbook.xml.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                (hasSharedStrings ? "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings\" Target=\"sharedStrings.xml\"/>" : "") +
                "</Relationships>");
            if (hasSharedStrings)
            {
                var entry = Archive.CreateEntry("xl/sharedStrings.xml", CompressionLevel.Fastest);
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                writer.Write($"<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" uniqueCount=\"{SharedStrings.Count}\">");
                foreach (var text in SharedStrings.OrderBy(pair => pair.Value).Select(pair => pair.Key))
                    writer.Write("<si><t xml:space=\"preserve\">" + Escape(text) + "</t></si>");
                writer.Write("</sst>");
            }
            Archive.Dispose();
            Archive = null;
            Output = null;
            IsFinished = true;
        }

        /// <summary>Stops the export: the file is closed and removed.</summary>
        public void Abort()
        {
            if (IsFinished)
                return;
            IsFinished = true;
            Close();
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void Dispose()
        {
            Close();
        }

        private void Close()
        {
            try { Sheet?.Dispose(); } catch (Exception) { }
            try { Archive?.Dispose(); } catch (Exception) { }
            try { Output?.Dispose(); } catch (Exception) { }
            Sheet = null;
            Archive = null;
            Output = null;
        }

        private void WriteText(string text)
        {
            text ??= "";
            if (ForceSharedStrings)
            {
                if (!SharedStrings.TryGetValue(text, out var index))
                {
                    index = SharedStrings.Count;
                    SharedStrings[text] = index;
                }
                Sheet.Write("<c t=\"s\"><v>" + index + "</v></c>");
            }
            else
            {
                Sheet.Write("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Escape(text) + "</t></is></c>");
            }
        }

        private void WriteEntry(string name, string content)
        {
            var entry = Archive.CreateEntry(name, CompressionLevel.Fastest);
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(content);
        }

        /// <summary>XML text: markup characters escaped, and characters XML can't hold left out.</summary>
        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '&': builder.Append("&amp;"); break;
                    case '<': builder.Append("&lt;"); break;
                    case '>': builder.Append("&gt;"); break;
                    case '"': builder.Append("&quot;"); break;
                    default:
                        if (c >= 0x20 || c == '\t' || c == '\n' || c == '\r')
                            builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
