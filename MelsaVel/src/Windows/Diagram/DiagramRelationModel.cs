/*
 * Describes a foreign-key link between two diagram objects, with its column names and lane slots,
 * plus the event arguments that carry a relation or a request to create a new key between two
 * canvas items and sides. Source and Target must be set before SourceId, TargetId or CorridorKey
 * are read.
 */
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramRelationModel
    {
        public DiagramObjectModel Source { get; set; }
        public DiagramObjectModel Target { get; set; }
        public SQLForeignKey ForeignKey { get; set; }
        public string SourceId => Source.Id;
        public string TargetId => Target.Id;
        /// <summary>
        /// Joins both ids and both column names with the ASCII unit separator, so parts cannot run
        /// together. For example, "ab" + "c" and "a" + "bc" give different keys. Relations with the
        /// same four parts share a key.
        /// </summary>
        public string CorridorKey => SourceId + "\u001F" + TargetId + "\u001F" + SourceColumn + "\u001F" + TargetColumn;
        public string SourceColumn { get; set; } = "";
        public string TargetColumn { get; set; } = "";
        /// <summary>
        /// -1 is the default when no foreign-key column position has been assigned.
        /// </summary>
        public int ForeignKeyColumnIndex { get; set; } = -1;
        /// <summary>
        /// The index and count pairs default to slot 0 of 1, which is a single lane.
        /// </summary>
        public int LaneIndex { get; set; }
        public int LaneCount { get; set; } = 1;
        public int SourceAnchorLaneIndex { get; set; }
        public int SourceAnchorLaneCount { get; set; } = 1;
        public int TargetAnchorLaneIndex { get; set; }
        public int TargetAnchorLaneCount { get; set; } = 1;
        public int SourceObjectLaneIndex { get; set; }
        public int SourceObjectLaneCount { get; set; } = 1;
        public int TargetObjectLaneIndex { get; set; }
        public int TargetObjectLaneCount { get; set; } = 1;
    }

    public sealed class DiagramRelationPairEventArgs : System.EventArgs
    {
        public DiagramRelationPairEventArgs(DiagramRelationModel relation)
        {
            Relation = relation;
        }

        public DiagramRelationModel Relation { get; }
    }

    public sealed class DiagramForeignKeyCreateRequestEventArgs : System.EventArgs
    {
        /// <summary>
        /// Carries the two canvas items and the side of each that the new key's connection was
        /// drawn between.
        /// </summary>
        public DiagramForeignKeyCreateRequestEventArgs(
            DiagramCanvasItem sourceItem,
            DiagramConnectionSide sourceSide,
            DiagramCanvasItem targetItem,
            DiagramConnectionSide targetSide)
        {
            SourceItem = sourceItem;
            SourceSide = sourceSide;
            TargetItem = targetItem;
            TargetSide = targetSide;
        }

        public DiagramCanvasItem SourceItem { get; }
        public DiagramConnectionSide SourceSide { get; }
        public DiagramColumnModel SourceColumn { get; }
        public DiagramCanvasItem TargetItem { get; }
        public DiagramConnectionSide TargetSide { get; }
    }
}
