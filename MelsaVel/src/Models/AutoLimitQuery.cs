using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A statement as the user wrote it and as it runs, after the workspace's row limit was added
    /// to it, with where it came from in the editor.
    /// </summary>
    public class AutoLimitQuery
    {
        /// <summary>The statement as written.</summary>
        public string OriginalQuery { get; set; }

        /// <summary>The statement that runs (the original one with the row limit, if any).</summary>
        public string FinalQuery { get; set; }

        /// <summary>How the statement is read; SQL text runs as a command, as QueryParams takes it.</summary>
        /// <summary>Whether the workspace's row limit was added (the statement runs changed).</summary>
        public bool IsLimit => !string.Equals(OriginalQuery, FinalQuery, System.StringComparison.Ordinal);

        public QuerySyntax Syntax { get; set; } = QuerySyntax.Command;

        /// <summary>The statement's offset in the editor text, or -1 when unknown.</summary>
        public int SourceOffset { get; set; } = -1;

        /// <summary>The editor text the statement was read from, kept to check that it still stands there.</summary>
        public string SourceSnapshot { get; set; }

        /// <summary>A statement that runs as written.</summary>
        public AutoLimitQuery(string query)
        {
            OriginalQuery = query;
            FinalQuery = query;
        }
    }
}
