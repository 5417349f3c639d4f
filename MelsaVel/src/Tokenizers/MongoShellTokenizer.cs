using System.Collections.Generic;
using System.Text;

namespace MelsaVel.Source.Tokenizers
{
    /// <summary>
    /// Cuts a MongoDB shell script into its statements. A statement ends at a ';' or at a line
    /// break outside brackets, strings and comments, unless the statement plainly goes on: the
    /// next line starts with '.' (a chained call) or the line ends with an operator, ',' or '.'.
    /// Statements holding only blanks and comments are left out.
    /// </summary>
    public class MongoShellTokenizer
    {
        private readonly string source;

        public MongoShellTokenizer(string source)
        {
            this.source = source ?? "";
        }

        public List<string> SplitStringIntoQueries()
        {
            var queries = new List<string>();
            var current = new StringBuilder();
            bool hasCode = false;
            int depth = 0;
            int i = 0;
            while (i < source.Length)
            {
                char c = source[i];
                char next = i + 1 < source.Length ? source[i + 1] : '\0';
                if (c == '/' && next == '/')
                {
                    int end = source.IndexOf('\n', i);
                    if (end < 0) end = source.Length;
                    current.Append(source, i, end - i);
                    i = end;
                    continue;
                }
                if (c == '/' && next == '*')
                {
                    int end = source.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
                    end = end < 0 ? source.Length : end + 2;
                    current.Append(source, i, end - i);
                    i = end;
                    continue;
                }
                if (c == '\'' || c == '"' || c == '`')
                {
                    int end = i + 1;
                    while (end < source.Length && source[end] != c)
                    {
                        if (source[end] == '\\') end++;
                        end++;
                    }
                    end = end < source.Length ? end + 1 : source.Length;
                    current.Append(source, i, end - i);
                    hasCode = true;
                    i = end;
                    continue;
                }
                if (c == '(' || c == '[' || c == '{') depth++;
                else if ((c == ')' || c == ']' || c == '}') && depth > 0) depth--;

                bool ends = depth == 0 && (c == ';' || (c == '\n' && !Continues(current, i + 1)));
                if (ends)
                {
                    if (c == ';') current.Append(c);
                    if (hasCode) queries.Add(current.ToString().Trim());
                    current.Clear();
                    hasCode = false;
                    i++;
                    continue;
                }
                current.Append(c);
                if (!char.IsWhiteSpace(c)) hasCode = true;
                i++;
            }
            if (hasCode) queries.Add(current.ToString().Trim());
            return queries;
        }

        /// <summary>Whether the statement read so far goes on past the line break at <paramref name="from"/>.</summary>
        private bool Continues(StringBuilder statement, int from)
        {
            int last = statement.Length - 1;
            while (last >= 0 && char.IsWhiteSpace(statement[last])) last--;
            if (last < 0) return true;
            if ("+-*/%=&|<>!?:,.(".IndexOf(statement[last]) >= 0) return true;
            int next = from;
            while (next < source.Length && char.IsWhiteSpace(source[next])) next++;
            return next < source.Length && source[next] == '.';
        }
    }
}
