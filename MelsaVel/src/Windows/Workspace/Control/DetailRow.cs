/*
 * Holds the state of one named field and its value as settable properties with no logic of its
 * own. It carries the name with its highlight ranges, several text forms of the value with display
 * flags, a link back to the source table and rows, and type and binary-preview details.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed class DetailRow
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Both range lists start as empty arrays, so a row that has not been searched reads as
        /// having no matches rather than null.
        /// </summary>
        public IReadOnlyList<QuerySearchRange> NameHighlights { get; set; } = Array.Empty<QuerySearchRange>();
        public IReadOnlyList<QuerySearchRange> ValueMatches { get; set; } = Array.Empty<QuerySearchRange>();
        public RowDetailV3NativeDocument? ValueMatchesDocument { get; set; }
        public RowDetailV3TextOrigin TextOrigin { get; set; }

        /// <summary>
        /// These three value strings start empty, so code reading them before assignment gets ""
        /// rather than null.
        /// </summary>
        public string OriginalContent { get; set; } = "";
        public string Content { get; set; } = "";
        public string DisplayContent { get; set; } = "";
        public bool DisplayContentTruncated { get; set; }
        public bool DisplayContentIsPretty { get; set; }
        public bool NeedsCellScrollbar { get; set; }
        /// <summary>
        /// Nullable, so null can stand for no override as a third state next to true and false.
        /// </summary>
        public bool? DisplayPrettyOverride { get; set; }
        public RowDetailV3NativeDocument? DisplayDocument { get; set; }
        public int DisplayViewportCharacter { get; set; }
        public RowDetailV3LargeTextBuffer.Snapshot? PendingDisplaySnapshot { get; set; }
        public bool RequiresFullDocument { get; set; }
        public int ColumnIndex { get; set; }
        public long Generation { get; set; }
        public MelsaVel.Source.Drivers.SQL.Base.SQLItem? Table { get; set; }
        public IReadOnlyList<RowInterface> SourceRows { get; set; } = Array.Empty<RowInterface>();
        public double Score { get; set; }
        public bool ReadOnly { get; set; }
        public string PlaceHolder { get; set; } = "";
        public string? Constant { get; set; }
        public DatabaseType DatabaseType { get; set; }
        public string DataType { get; set; }="";
        public DetailRowType RowType { get; set; }
        /// <summary>
        /// The enum is fully qualified because inside this class the bare name RowType would
        /// resolve to the property above.
        /// </summary>
        public MelsaVel.Source.Drivers.SQL.Interfaces.RowType Type { get; set; } = MelsaVel.Source.Drivers.SQL.Interfaces.RowType.Unknown;
        public bool IsBinary { get; set; }
        public Image? BinaryPreview { get; set; }
    }
}
