// Stands in for enums of the app's modified AvalonEdit copy that its SQL folding files (src/ICSharpCode/AvalonEdit/Folding) use.
namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>What a SQL fold range covers: a whole query, or a section inside one.</summary>
    public enum SqlFoldKind
    {
        Query,
        Section
    }

    /// <summary>The SQL dialect whose comment and block rules the fold ranges follow.</summary>
    public enum SqlFoldingDialect
    {
        Generic,
        MySql,
        PostgreSql,
        SQLite
    }

    /// <summary>The way a folding marker's chevron points: down when expanded, right when folded.</summary>
    public enum FoldingMarkerDirection
    {
        Down,
        Right
    }

    /// <summary>Which theme colour a folding marker takes.</summary>
    public enum SqlFoldingThemeRole
    {
        None,
        Query,
        Section,
        RowHover
    }
}
