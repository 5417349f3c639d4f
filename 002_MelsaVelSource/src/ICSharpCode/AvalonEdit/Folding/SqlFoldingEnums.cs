namespace ICSharpCode.AvalonEdit.Folding {
    /// <summary>
    /// A fold over a whole query (its anchor is the query's first line) or over a section inside
    /// one (a bracket, a block body).
    /// </summary>
    public enum SqlFoldKind {
        Query,
        Section
    }

    /// <summary>
    /// The SQL flavour the fold scanner reads comments, quotes and blocks by.
    /// </summary>
    public enum SqlFoldingDialect {
        Generic,
        MySql,
        PostgreSql,
        SQLite
    }

    /// <summary>
    /// Which theme colour a fold marker takes.
    /// </summary>
    public enum SqlFoldingThemeRole {
        None,
        Query,
        Section,
        RowHover
    }

    /// <summary>
    /// Where a fold marker's arrow points: Right when folded, Down when open.
    /// </summary>
    public enum FoldingMarkerDirection {
        Down,
        Right
    }
}
