using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.SqlFormatting;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The completion entries of one session that do not depend on the statement being typed:
    /// SQL keywords, the session's schemas and items, and the favourite queries. Each list is
    /// rebuilt when what it comes from changes; Score ranks them against the typed word.
    /// </summary>
    public class AutoCompletionSource
    {
        /// <summary>
        /// The words of standard SQL (keywords, clause and join words, data types and function
        /// names), lowercased. Names equal to one of them are quoted when inserted, and the
        /// variable parser does not take them for variables.
        /// </summary>
        public static HashSet<string> Words => words.Value;

        private static readonly Lazy<HashSet<string>> words = new Lazy<HashSet<string>>(LoadWords);

        private List<CompletionItem> WordItems = new List<CompletionItem>();
        private List<CompletionItem> DatabaseItems = new List<CompletionItem>();

        /// <summary>The favourite queries, inserted as the text of their files.</summary>
        public List<CompletionItem> QueryItems { get; private set; } = new List<CompletionItem>();

        private static HashSet<string> LoadWords()
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            var tokenizer = SQLFormatterDialectRegistry.Dialect("sql").Tokenizer;
            IEnumerable<string> phrases = new[]
            {
                tokenizer.ReservedSelect, tokenizer.ReservedClauses, tokenizer.ReservedSetOperations,
                tokenizer.ReservedJoins, tokenizer.ReservedKeywords, tokenizer.ReservedDataTypes,
                tokenizer.ReservedFunctionNames
            }.Where(list => list != null).SelectMany(list => list);
            foreach (string phrase in phrases)
            {
                foreach (string word in phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    result.Add(word.ToLowerInvariant());
                }
            }
            return result;
        }

        /// <summary>The keywords, as entries of the session's driver.</summary>
        public void BuildWordItems(DatabaseService databaseSv)
        {
            SQLDriver driver = databaseSv.connection.Driver();
            WordItems = Words.OrderBy(word => word, StringComparer.Ordinal)
                .Select(word => new CompletionItem(word, "keyword", driver, "", ""))
                .ToList();
        }

        /// <summary>
        /// The schemas, tables, views and functions the session has loaded. An item's schema is
        /// kept as its content, which prefixes the name when schema prefixing is on.
        /// </summary>
        public void BuildDatabaseItems(DatabaseService databaseSv)
        {
            SQLDriver driver = databaseSv.connection.Driver();
            var items = new List<CompletionItem>();
            foreach (string schema in databaseSv.Schemas.ToList())
            {
                items.Add(new CompletionItem(schema, "schema", driver, "", ""));
            }
            foreach (SQLItem item in databaseSv.Tables.Concat(databaseSv.Functions).ToList())
            {
                if (item == null || string.IsNullOrEmpty(item.Name)) continue;
                items.Add(new CompletionItem(item.Name, item.Type ?? "", driver, item.Schema ?? "", "") { item = item });
            }
            DatabaseItems = items;
        }

        /// <summary>The queries of the favourite groups and of their subgroups.</summary>
        public void BuildQueryItems(DatabaseService databaseSv, List<FavoriteSection> sections)
        {
            SQLDriver driver = databaseSv.connection.Driver();
            var items = new List<CompletionItem>();
            AddQueries(items, sections, driver);
            QueryItems = items;
        }

        private static void AddQueries(List<CompletionItem> items, IEnumerable<FavoriteSection> sections, SQLDriver driver)
        {
            foreach (FavoriteSection section in sections ?? Enumerable.Empty<FavoriteSection>())
            {
                foreach (object member in section.Members)
                {
                    if (member is FavoriteSection group)
                    {
                        AddQueries(items, new[] { group }, driver);
                    }
                    else if (member is Query query)
                    {
                        items.Add(new CompletionItem(query.Name, "favorite", driver, section.Name, query.FilePath));
                    }
                }
            }
        }

        /// <summary>
        /// The entries that match the word, each with its score. Keywords and tables are left
        /// out when the settings turn their completion off.
        /// </summary>
        public List<CompletionItem> Score(string word)
        {
            var candidates = new List<CompletionItem>();
            if (!AppDelegate.AppSetting.DisableAutocompleteForKeyword)
            {
                candidates.AddRange(WordItems);
            }
            if (!AppDelegate.AppSetting.DisableAutocompleteForTable)
            {
                candidates.AddRange(DatabaseItems);
            }
            candidates.AddRange(QueryItems);

            var result = new List<CompletionItem>();
            foreach (CompletionItem candidate in candidates)
            {
                double score = StringScore.ScoreSharp.score(candidate.Text, word);
                if (score > 0)
                {
                    candidate.Score = score;
                    result.Add(candidate);
                }
            }
            return result;
        }
    }
}
