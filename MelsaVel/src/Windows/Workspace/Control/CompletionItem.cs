/*
 * Builds the autocomplete entries for an AvalonEdit SQL editor and turns a chosen entry into the
 * text it inserts. Complete asks GetTextForReplace for that text. GetTextForReplace uses
 * InsertText when it is set. Otherwise it quotes identifiers in the style of the driver, expands
 * "*" into the column list from the cached structure of item, adds a schema prefix taken from
 * Content, reads a file for favorites or uppercases keywords. Every replacement also records the
 * entry's lowercased Text in a recent-keywords list in the app settings and saves the settings.
 * Two small structs carry either an SQLItem or a schema name as parameters for opening a split
 * view.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MelsaVel.Source;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control {

    /// <summary>
    /// Carries the SQLItem to open in a split view.
    /// </summary>
    public struct SplitViewOpenItem : SplitViewOpenParam {
        public SplitViewOpenItem(SQLItem item) {
            Item = item;
        }

        public SQLItem Item { get; set; }
    }

    /// <summary>
    /// Carries only a schema name, for opening an overview of that schema in a split view.
    /// </summary>
    public struct SplitViewOpenOverview : SplitViewOpenParam {
        public SplitViewOpenOverview(string schema) {
            Schema = schema;
        }

        public string Schema { get; set; }
    }

    /// <summary>
    /// Priority exposes Score, so whoever builds the list sets Score to rank this entry against the
    /// others.
    /// </summary>
    public class CompletionItem : ICompletionData {
        public double Score = 0;
        public string Type { get; set; } = "";
        public string Path = "";

        public SQLDriver Driver;
        public SQLItem item;
        public string ReplacedString;
        public string InsertText;
        /// <summary>
        /// Type is lowercased so it matches the lowercase category names tested in
        /// GetTextForReplace. The info argument becomes Content, which later also serves as the
        /// schema name for the prefix.
        /// </summary>
        public CompletionItem(string text, string type, SQLDriver driver, string info, string path) {
            Text = text;
            Content = info;
            Type = type.ToLowerInvariant();
            Driver = driver;
            Path = path;
        }
        public ImageSource Image => null;

        public string Text { get; private set; }

        public object Content { get; private set; }

        public object Description => null;

        public double Priority => Score;

        string GetTextForReplace() {
            if (InsertText != null) {
                return RememberAndReturn(InsertText);
            }
            var result = Text;
            if (new List<string> { "column", "table", "schema", "function", "procedure", "view", "materializedview" }.Contains(Type)) {
                if (ShouldAddQuote(result)) {
                    result = AddQuote(result);
                }
                // When the whole column list is wanted, columns id and Order on PostgreSQL give:
                // id, "Order". If item is null, the list is empty and the replacement becomes an
                // empty string.
                if (Text == "*" && Type == "column") {
                    var names = new List<string>();
                    if (item != null) {
                        foreach (var column in item.CachedStructure) {
                            var name = (column.Raw("column_name")) ?? "";
                            if (ShouldAddQuote(name)) {
                                names.Add(AddQuote(name));
                            } else {
                                names.Add(name);
                            }

                        }

                    }

                    result = string.Join(", ", names);
                }
                // The prefix applies only to tables, routines and views, not to columns or
                // schemas. An empty Content leaves the name without a prefix.
                if (AppDelegate.AppSetting.EnableAutoPrefixSchema) {
                    if (new List<string> { "table", "function", "procedure", "view", "materializedview" }.Contains(Type)) {
                        if (!string.IsNullOrEmpty(Content.ToString())) {
                            var schema = ShouldAddQuote(Content.ToString()) ? AddQuote(Content.ToString()) : Content.ToString();
                            result = $"{schema}.{result}";
                        }

                    }
                }

            } else if (Type == "favorite") {
                // A favorite inserts the contents of the file at Path, not its Text.
                result = SystemService.ReadFile(Path);
            } else if (Type == "keyword" && !AppDelegate.AppSetting.DisableAutoUppercaseKeyword) {
                result = result.ToUpper();
            }
            return RememberAndReturn(result);


        }

        /// <summary>
        /// Before adding, the oldest entry is dropped once the count is over 100. Removing and then
        /// adding Text moves a repeated entry to the end, so the list runs from least to most
        /// recently used. Settings are saved on every completion.
        /// </summary>
        string RememberAndReturn(string replacement) {
            if (AppDelegate.AppSetting.RecentMatchedKeywords == null) {
                AppDelegate.AppSetting.RecentMatchedKeywords = new List<string>();
            }
            if (AppDelegate.AppSetting.RecentMatchedKeywords.Count > 100) {
                AppDelegate.AppSetting.RecentMatchedKeywords.RemoveAt(0);
            }
            AppDelegate.AppSetting.RecentMatchedKeywords.Remove(Text.ToLower());
            AppDelegate.AppSetting.RecentMatchedKeywords.Add(Text.ToLower());
            AppDelegate.AppSetting.Save();
            return replacement;
        }

        /// <summary>
        /// A leading digit counts only for names longer than one character. For example,
        /// "2020sales" is quoted, while "Users" is quoted on PostgreSQL or Cockroach but not on
        /// MySQL, unless it is in AutoCompletionSource.Words.
        /// </summary>
        bool ShouldAddQuote(string keyword) {
            var keywords = AutoCompletionSource.Words;
            var result = false;
            if (keyword.Length > 1) {
                var addQuote2 = int.TryParse(keyword.Substring(0, 1), out _);
                result = addQuote2;
            }

            if ((keyword.ToLower() != keyword && (Driver == SQLDriver.PostgreSQL || Driver == SQLDriver.Cockroach)) ||
                keyword.Contains(" ") ||
                keyword.Contains(".") ||
                keyword.Contains("-") || result ||
                keywords.Contains(keyword.ToLower())
                ) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drivers not listed get the keyword back unchanged.
        /// </summary>
        public string AddQuote(string keyword) {
            switch (Driver) {
                case SQLDriver.PostgreSQL:
                case SQLDriver.Cockroach:
                case SQLDriver.Redshift:
                case SQLDriver.Snowflake:
                case SQLDriver.SQLite:
                case SQLDriver.DuckDB:
                case SQLDriver.Vertica:
                case SQLDriver.LibSQL:
                case SQLDriver.CloudflareD1:
                case SQLDriver.Athena:
                case SQLDriver.InfluxDB:
                case SQLDriver.Oracle:
                    return DatabaseUtils.AddDoubleQuote(keyword);
                case SQLDriver.MySQL:
                    return DatabaseUtils.AddBacktickQuote(keyword);
                case SQLDriver.MicrosoftSQLServer:
                    return DatabaseUtils.AddSquareBracketQuote(keyword);
                case SQLDriver.BigQuery:
                    return StringUtils.Backtick(keyword);
                default:
                    return keyword;
            }
        }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs e) {
            var result = GetTextForReplace();
            if (Text == "*" && Type == "column") {
                // The typed qualifier plus one character for the dot: with users.* the range is 6,
                // so the replacement also covers "users.".
                var range = (ReplacedString ?? item?.Name ?? "").Length + 1;

                if (completionSegment.Offset > 2) {

                    // The character two places before the segment is the one just before the dot.
                    // A closing quote there means the qualifier was quoted, so two more characters
                    // are taken for the quote pair; for "users".* the range becomes 8.
                    var seg = textArea.Document.GetCharAt(completionSegment.Offset - 2);
                    switch (seg) {
                        case '\"':
                        case '\'':
                        case ']':
                        case '`':
                            range += 2;
                            break;

                    }
                    // If the widened start would not stay above 0, the code falls through to
                    // replacing only the completion segment.
                    if (completionSegment.Offset - range > 0) {
                        var segment = new AnchorSegment(textArea.Document, completionSegment.Offset - range, completionSegment.Length + range);
                        textArea.ReplaceSegmentWithText(segment, result);
                        return;
                    }
                }
            }
            textArea.ReplaceSegmentWithText(completionSegment, result);


        }
    }
}
