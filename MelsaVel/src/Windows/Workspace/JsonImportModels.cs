/*
 * Read-only holders for the result of scanning a JSON import: the file path, encoding, column
 * names, row count and a list of preview rows. Each preview row is a list of string values plus a
 * numeric size, and all values are set only in the constructors.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace MelsaVel.Source.Windows.Workspace
{
    public sealed class JsonImportScanResult
    {
        public JsonImportScanResult(string filePath, Encoding encoding, List<string> columns, int rowCount, List<JsonImportRow> previewRows)
        {
            FilePath = filePath;
            Encoding = encoding;
            // The lists are stored by reference, not copied, so later changes the caller makes to
            // them show through these objects.
            Columns = columns;
            RowCount = rowCount;
            PreviewRows = previewRows;
        }

        public string FilePath { get; }
        public Encoding Encoding { get; }
        public List<string> Columns { get; }
        public int RowCount { get; }
        public List<JsonImportRow> PreviewRows { get; }
    }

    public sealed class JsonImportRow
    {
        public JsonImportRow(List<string> values, double size)
        {
            Values = values;
            Size = size;
        }

        public List<string> Values { get; }
        public double Size { get; }
    }
}
