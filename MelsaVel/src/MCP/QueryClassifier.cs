using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelsaVel.Source.Tokenizers;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Splits an agent's query text into the statements the workspace runs, and tells whether
    /// running them can only read. Anything not known to be read-only counts as Unsafe, so a
    /// statement this cannot read is treated like one that changes data.
    /// </summary>
    public static class QueryClassifier
    {
        /// <summary>Statement keywords that only read, for the SQL-speaking drivers.</summary>
        private static readonly HashSet<string> ReadKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "SHOW", "DESCRIBE", "DESC", "EXPLAIN", "WITH", "VALUES", "TABLE", "PRAGMA", "EXISTS"
        };

        /// <summary>
        /// Words that change data or schema wherever they stand in a statement, such as a
        /// data-changing CTE, SELECT ... INTO, or EXPLAIN ANALYZE (which runs the statement).
        /// </summary>
        private static readonly HashSet<string> WriteKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT", "REPLACE", "CREATE", "DROP", "ALTER", "TRUNCATE",
            "RENAME", "GRANT", "REVOKE", "INTO", "CALL", "EXEC", "EXECUTE", "COPY", "VACUUM", "ANALYZE",
            "OPTIMIZE", "ATTACH", "DETACH", "KILL", "SHUTDOWN", "BACKUP", "RESTORE", "DBCC"
        };

        /// <summary>Drivers whose strings and quoted names read a backslash as itself.</summary>
        private static readonly HashSet<SQLDriver> StandardStrings = new HashSet<SQLDriver>
        {
            SQLDriver.PostgreSQL, SQLDriver.Greenplum, SQLDriver.Cockroach, SQLDriver.MicrosoftSQLServer, SQLDriver.Oracle,
            SQLDriver.SQLite, SQLDriver.DuckDB
        };

        /// <summary>SQLite pragmas that take an argument in parentheses and only report.</summary>
        private static readonly HashSet<string> ReportingPragmas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "table_info", "table_xinfo", "table_list", "index_list", "index_info", "index_xinfo",
            "foreign_key_list", "foreign_key_check", "integrity_check", "quick_check"
        };

        /// <summary>Redis commands that only read.</summary>
        private static readonly HashSet<string> RedisReadCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GET", "MGET", "GETRANGE", "STRLEN", "EXISTS", "KEYS", "SCAN", "TYPE", "TTL", "PTTL", "EXPIRETIME",
            "PEXPIRETIME", "RANDOMKEY", "DBSIZE", "INFO", "PING", "ECHO", "TIME", "LASTSAVE", "OBJECT", "MEMORY",
            "HGET", "HMGET", "HGETALL", "HKEYS", "HVALS", "HLEN", "HEXISTS", "HSTRLEN", "HSCAN", "HRANDFIELD",
            "LRANGE", "LLEN", "LINDEX", "LPOS", "SMEMBERS", "SISMEMBER", "SMISMEMBER", "SCARD", "SSCAN",
            "SRANDMEMBER", "SINTER", "SUNION", "SDIFF", "SINTERCARD", "ZRANGE", "ZRANGEBYSCORE", "ZRANGEBYLEX",
            "ZREVRANGE", "ZREVRANGEBYSCORE", "ZREVRANGEBYLEX", "ZSCORE", "ZMSCORE", "ZCARD", "ZCOUNT", "ZLEXCOUNT",
            "ZRANK", "ZREVRANK", "ZSCAN", "ZRANDMEMBER", "XRANGE", "XREVRANGE", "XLEN", "XINFO", "XPENDING",
            "BITCOUNT", "BITPOS", "GETBIT", "PFCOUNT", "GEOPOS", "GEODIST", "GEOHASH", "GEOSEARCH", "GEORADIUS_RO",
            "GEORADIUSBYMEMBER_RO", "SUBSTR", "LCS", "DUMP", "TOUCH"
        };

        /// <summary>MongoDB shell calls that only read (collection, cursor and database helpers).</summary>
        private static readonly HashSet<string> MongoReadMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            "find", "findOne", "aggregate", "count", "countDocuments", "estimatedDocumentCount", "distinct",
            "getIndexes", "stats", "explain", "getCollection", "getCollectionNames", "getCollectionInfos",
            "getSiblingDB", "getName", "limit", "skip", "sort", "project", "projection", "hint", "batchSize",
            "toArray", "pretty", "itcount", "size", "hasNext", "next", "max", "min", "comment", "maxTimeMS",
            "collation", "readPref", "allowDiskUse", "ObjectId", "ISODate", "Date", "NumberLong", "NumberInt",
            "NumberDecimal", "UUID", "Timestamp", "RegExp"
        };

        /// <summary>ElasticSearch endpoints that only read when POSTed to.</summary>
        private static readonly string[] ElasticReadEndpoints =
        {
            "_search", "_msearch", "_count", "_mget", "_explain", "_validate", "_field_caps", "_sql", "_analyze"
        };

        /// <summary>
        /// The statements the workspace runs for the text, and whether it is one statement. With
        /// safe mode on, text wrapped in DELIMITER blocks never counts as one statement, since a
        /// block can hold several.
        /// </summary>
        public static (List<string> Queries, bool SingleStatement) SplitQueries(DatabaseService databaseSv, string query, bool safeMode)
        {
            var (queries, hasDelimiter) = Split(DriverOf(databaseSv), query ?? string.Empty);
            return (queries, queries.Count == 1 && !(safeMode && hasDelimiter));
        }

        /// <summary>
        /// Safe when every statement of the text only reads; Unsafe as soon as one may change
        /// data, schema, session settings or server state, or cannot be read.
        /// </summary>
        public static QueryClassification ClassifyTier(string query, DatabaseService databaseSv)
        {
            SQLDriver driver = DriverOf(databaseSv);
            var (queries, _) = Split(driver, query ?? string.Empty);
            foreach (string statement in queries)
            {
                if (!IsReadOnly(driver, statement))
                {
                    return new QueryClassification(QueryTier.Unsafe);
                }
            }
            return new QueryClassification(QueryTier.Safe);
        }

        private static SQLDriver DriverOf(DatabaseService databaseSv)
        {
            if (databaseSv == null) return SQLDriver.Unknown;
            if (databaseSv.database != null) return databaseSv.database.Driver();
            return databaseSv.connection?.Driver() ?? SQLDriver.Unknown;
        }

        /// <summary>
        /// As the workspace splits a script: SQL Server and Redis text, and ElasticSearch text that
        /// is a JSON body, go whole; other drivers split on their statement ends. Statements that
        /// hold nothing but blanks and comments are left out.
        /// </summary>
        private static (List<string> Queries, bool HasDelimiter) Split(SQLDriver driver, string query)
        {
            List<string> parts;
            bool hasDelimiter = false;
            if (driver == SQLDriver.Unknown || driver == SQLDriver.MicrosoftSQLServer || driver == SQLDriver.Redis ||
                (driver == SQLDriver.ElasticSearch && query.TrimStart().StartsWith("{", StringComparison.Ordinal)))
            {
                parts = new List<string> { query };
            }
            else
            {
                (parts, hasDelimiter) = new Tokenizer(query, driver).SplitStringIntoQueries();
            }
            var queries = parts.Where(part => Words(part, driver).Count > 0 || IsJsonText(part)).ToList();
            return (queries, hasDelimiter);
        }

        private static bool IsJsonText(string text)
        {
            string trimmed = text.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal);
        }

        private static bool IsReadOnly(SQLDriver driver, string statement)
        {
            switch (driver)
            {
                case SQLDriver.Redis:
                    return IsRedisReadOnly(statement);
                case SQLDriver.MongoDB:
                    return IsMongoReadOnly(statement);
                case SQLDriver.ElasticSearch:
                    return IsElasticReadOnly(statement);
                default:
                    return IsSqlReadOnly(driver, statement);
            }
        }

        private static bool IsSqlReadOnly(SQLDriver driver, string statement)
        {
            List<string> words = Words(statement, driver);
            if (words.Count == 0) return true;
            if (!ReadKeywords.Contains(words[0])) return false;
            // PRAGMA name = value changes the database; PRAGMA name(value) does for most names,
            // the reporting ones aside.
            if (string.Equals(words[0], "PRAGMA", StringComparison.OrdinalIgnoreCase) &&
                (statement.IndexOf('=') >= 0 || (statement.IndexOf('(') >= 0 && !(words.Count > 1 && ReportingPragmas.Contains(words[words.Count > 2 && statement.Contains('.') ? 2 : 1])))))
            {
                return false;
            }
            // SELECT ... FOR UPDATE / FOR SHARE takes locks that hold until the transaction ends.
            for (int i = 1; i < words.Count; i++)
            {
                if (WriteKeywords.Contains(words[i]) && !IsFunctionCall(statement, words[i])) return false;
                if (string.Equals(words[i - 1], "FOR", StringComparison.OrdinalIgnoreCase) &&
                    (string.Equals(words[i], "SHARE", StringComparison.OrdinalIgnoreCase) || string.Equals(words[i], "NO", StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// REPLACE(...) and INSERT(...) are also string functions; used as one, the word reads.
        /// Only those two are taken as functions, and only when every use of the word is a call.
        /// </summary>
        private static bool IsFunctionCall(string statement, string word)
        {
            if (!string.Equals(word, "REPLACE", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(word, "INSERT", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int index = 0;
            bool found = false;
            while ((index = statement.IndexOf(word, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = index + word.Length;
                bool wordStart = index == 0 || !IsWordChar(statement[index - 1]);
                bool wordEnd = end >= statement.Length || !IsWordChar(statement[end]);
                if (wordStart && wordEnd)
                {
                    found = true;
                    int next = end;
                    while (next < statement.Length && char.IsWhiteSpace(statement[next])) next++;
                    if (next >= statement.Length || statement[next] != '(') return false;
                }
                index = end;
            }
            return found;
        }

        private static bool IsRedisReadOnly(string statement)
        {
            foreach (string line in statement.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
                string command = space < 0 ? trimmed : trimmed.Substring(0, space);
                if (!RedisReadCommands.Contains(command)) return false;
            }
            return true;
        }

        private static bool IsMongoReadOnly(string statement)
        {
            string text = statement.Trim();
            if (text.StartsWith("show ", StringComparison.OrdinalIgnoreCase) || text.StartsWith("use ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Every called name must be a reading one; $out and $merge make an aggregation write.
            if (text.Contains("$out") || text.Contains("$merge")) return false;
            bool called = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '(') continue;
                int end = i;
                while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
                int start = end;
                while (start > 0 && IsWordChar(text[start - 1])) start--;
                if (start == end) continue;
                called = true;
                if (!MongoReadMethods.Contains(text.Substring(start, end - start))) return false;
            }
            return called;
        }

        private static bool IsElasticReadOnly(string statement)
        {
            string text = statement.TrimStart();
            int lineEnd = text.IndexOfAny(new[] { '\n', '\r' });
            string requestLine = (lineEnd < 0 ? text : text.Substring(0, lineEnd)).Trim();
            string[] parts = requestLine.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            string method = parts[0].ToUpperInvariant();
            if (method == "GET" || method == "HEAD") return true;
            if (method != "POST" || parts.Length < 2) return false;
            string path = parts[1];
            int queryStart = path.IndexOf('?');
            if (queryStart >= 0) path = path.Substring(0, queryStart);
            string last = path.TrimEnd('/').Split('/').LastOrDefault() ?? string.Empty;
            return ElasticReadEndpoints.Contains(last, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The bare words of a statement in order, leaving out comments, string literals and
        /// quoted identifiers.
        /// </summary>
        private static List<string> Words(string text, SQLDriver driver)
        {
            var words = new List<string>();
            bool hashComments = driver == SQLDriver.MySQL || driver == SQLDriver.MariaDB;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-' || hashComments && c == '#')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? text.Length : close + 2;
                }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    // Standard SQL strings take no backslash escapes; PostgreSQL's E'...' does.
                    i = SkipQuoted(text, i, c, !StandardStrings.Contains(driver) || (i > 0 && (text[i - 1] == 'E' || text[i - 1] == 'e')));
                }
                else if (c == '[' && driver == SQLDriver.MicrosoftSQLServer)
                {
                    int close = text.IndexOf(']', i + 1);
                    i = close < 0 ? text.Length : close + 1;
                }
                else if (c == '$' && (driver == SQLDriver.PostgreSQL || driver == SQLDriver.Greenplum || driver == SQLDriver.Cockroach || driver == SQLDriver.Redshift) && TryDollarQuote(text, i, out int after))
                {
                    i = after;
                }
                else if (IsWordChar(c) && !char.IsDigit(c))
                {
                    int start = i;
                    while (i < text.Length && IsWordChar(text[i])) i++;
                    words.Add(text.Substring(start, i - start));
                }
                else
                {
                    i++;
                }
            }
            return words;
        }

        private static int SkipQuoted(string text, int start, char quote, bool backslashEscapes)
        {
            int i = start + 1;
            while (i < text.Length)
            {
                if (text[i] == '\\' && quote != '`' && backslashEscapes)
                {
                    i += 2;
                    continue;
                }
                if (text[i] == quote)
                {
                    // A doubled quote stands for itself inside the literal.
                    if (i + 1 < text.Length && text[i + 1] == quote)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return text.Length;
        }

        /// <summary>PostgreSQL's $tag$ ... $tag$ literal; the body is skipped whole.</summary>
        private static bool TryDollarQuote(string text, int start, out int after)
        {
            after = start;
            int tagEnd = start + 1;
            while (tagEnd < text.Length && IsWordChar(text[tagEnd]) && !char.IsDigit(text[start + 1])) tagEnd++;
            if (tagEnd >= text.Length || text[tagEnd] != '$') return false;
            string tag = text.Substring(start, tagEnd - start + 1);
            int close = text.IndexOf(tag, tagEnd + 1, StringComparison.Ordinal);
            after = close < 0 ? text.Length : close + tag.Length;
            return true;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
