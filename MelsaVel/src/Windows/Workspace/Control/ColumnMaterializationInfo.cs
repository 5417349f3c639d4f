using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// What the grid needs to fill a column's cells, worked out once a column rather than once a
    /// cell: the source keys of its value, colour, background and kind, and its type flags.
    /// </summary>
    internal sealed class ColumnMaterializationInfo
    {
        public ColumnMaterializationInfo(ColumnInterface column, RowType type)
        {
            Index = column.Index;
            Key = column.Index.ToString();
            ColorKey = Key + "_color";
            BackgroundKey = Key + "_background";
            KindKey = Key + "_kind";
            IsBool = column.IsBool();
            IsBytea = column.IsBytea();
            IsNumeric = column.IsNumeric();
            IsMoney = column.IsMoney();
            IsMoment = column.IsMoment();
            IsString = column.IsString();
            // Only the name column of an overview carries its row's kind.
            IsOverviewName = type == RowType.Overview && column.Name == "name";
        }

        public int Index { get; }
        public string Key { get; }
        public string ColorKey { get; }
        public string BackgroundKey { get; }
        public string KindKey { get; }
        public bool IsBool { get; }
        public bool IsBytea { get; }
        public bool IsNumeric { get; }
        public bool IsMoney { get; }
        public bool IsMoment { get; }
        public bool IsString { get; }
        public bool IsOverviewName { get; }
    }
}
