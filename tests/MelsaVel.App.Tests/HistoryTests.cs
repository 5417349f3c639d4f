using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.AvalonEdit.Document;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace.Control;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The query history (what the workspace records after a run, the history tab's day list, the
    /// history search), the retention question's judging of old days, and the editors' recent SQL.
    /// </summary>
    [Collection("App settings")]
    public class HistoryTests : IDisposable
    {
        private readonly List<string> folders = new List<string>();

        public void Dispose()
        {
            foreach (var folder in folders)
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>A connection as its form saves it; its history and scratch folders go at the end.</summary>
        private Connection NewConnection()
        {
            var connection = ConnectionStoreTests.FormConnection();
            folders.Add(Path.Combine(HistoryService.HistoryPath(), connection.ID));
            folders.Add(Path.Combine(HistoryService.TmpPath(), connection.ID));
            return connection;
        }

        /// <summary>
        /// A run as the workspace records it: the query tab hands the run's text on (CustomQuerySave)
        /// and the history tree writes it through HistoryService.SaveHistory (the tree itself is a
        /// WPF TreeView, whose type cannot even initialize here).
        /// </summary>
        private static string Record(Connection connection, string text)
        {
            var query = HistoryService.SaveHistory(connection, text);
            Assert.True(query.IsHistory);
            Thread.Sleep(2);
            return query.FilePath;
        }

        private static QuerySearchPattern Pattern(string text, bool matchCase = false, bool wholeWord = false, bool regex = false)
        {
            var pattern = QuerySearchPattern.Create(text, new QuerySearchOptions(matchCase, wholeWord, regex), out var error);
            Assert.Null(error);
            return pattern;
        }

        /// <summary>
        /// Queries run on a connection, saved as the workspace saves them after a run, are listed
        /// from disk as the history tab lists them (HistoryDays, then each day's Reload), and found by the history search (QuerySearchSources.History through
        /// QuerySearchService.Search) at their line and column; another connection's history with
        /// the same text is not among them.
        /// </summary>
        [Fact]
        public void RunQueriesAreListedAndFoundForTheirConnectionOnly()
        {
            var connection = NewConnection();
            var other = NewConnection();
            const string orders = "SELECT id\n  FROM hist_orders WHERE total > 10";
            const string customers = "SELECT name FROM hist_customers";
            Record(connection, orders);
            Record(connection, customers);
            Record(other, "DELETE FROM hist_orders");

            var days = HistoryService.HistoryDays(Path.Combine(HistoryService.HistoryPath(), connection.ID));
            var day = new HistoryDaySection(Assert.Single(days));
            day.Reload();
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), day.Name);
            Assert.All(day.Members, query => Assert.True(query.IsHistory));
            Assert.Equal(new[] { customers, orders }.OrderBy(t => t), day.Members.Select(query => File.ReadAllText(query.FilePath)).OrderBy(t => t));

            var results = QuerySearchService.Search(QuerySearchSources.History(connection), Pattern("HIST_ORDERS"), CancellationToken.None);
            var result = Assert.Single(results);
            Assert.Equal(orders, File.ReadAllText(result.Item.Path));
            Assert.True(result.Item.IsHistory);
            var match = Assert.Single(result.Matches);
            Assert.Equal((1, 7, 11), (match.Line, match.Column, match.Length));
            Assert.Equal("FROM hist_orders WHERE total > 10", match.Preview);
            Assert.Equal(new QuerySearchRange(5, 11), match.PreviewMatch);
        }

        /// <summary>
        /// The search options: Match case compares plain text exactly; Whole word needs word
        /// edges (also around text that starts with a non-word character); Regex matches a pattern;
        /// a bad pattern is an error, and empty text is no search and no error.
        /// </summary>
        [Fact]
        public void SearchOptionsDecideWhatMatches()
        {
            var results = new List<QuerySearchRange>();
            int[] Starts(QuerySearchPattern pattern, string text)
            {
                pattern.Find(text, results);
                return results.Select(range => range.Start).ToArray();
            }
            const string text = "SELECT Id, o.id, idx FROM hist_orders WHERE id = @id";

            Assert.Equal(new[] { 13, 17, 44, 50 }, Starts(Pattern("id", matchCase: true), text));
            Assert.Equal(new[] { 7, 13, 44, 50 }, Starts(Pattern("id", wholeWord: true), text));
            Assert.Equal(new[] { 49 }, Starts(Pattern("@id", wholeWord: true), text));
            Assert.Equal(new[] { 11, 31 }, Starts(Pattern(@"[a-z]\.|o\w+s", regex: true), text));

            Assert.Null(QuerySearchPattern.Create("(", new QuerySearchOptions(false, false, true), out var error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Null(QuerySearchPattern.Create("", new QuerySearchOptions(false, false, true), out error));
            Assert.Null(error);
        }

        /// <summary>
        /// Replace with Whole word but no Regex puts the replacement in as typed: a dollar sign in
        /// it is no group reference.
        /// </summary>
        [Fact]
        public void WholeWordReplaceInsertsDollarSignsAsTyped()
        {
            Assert.Equal("SELECT $0$$x FROM t", Pattern("id", wholeWord: true).Replace("SELECT id FROM t", "$0$$x"));
        }

        /// <summary>
        /// Whether the retention question finds history older than three years
        /// (ShouldAskAsync, the same day judging the retention setting's truncation uses): a day
        /// counts only when its newest entry is old; shell files are skipped; an unknown file or a
        /// subfolder keeps the day; an empty day ages by its folder time.
        /// </summary>
        [Fact]
        public async Task OldHistoryDaysAreJudgedByTheirNewestEntry()
        {
            AppDelegate.AppSetting.HistoryRetentionAsked = false;
            AppDelegate.AppSetting.HistoryRetentionYears = 0;
            var old = DateTimeOffset.UtcNow.AddYears(-4).ToUnixTimeMilliseconds();
            var recent = DateTimeOffset.UtcNow.AddMonths(-1).ToUnixTimeMilliseconds();

            Task<bool> Asks(Action<string> fillDay)
            {
                var folder = Path.Combine(HistoryService.HistoryPath(), "retention-" + Guid.NewGuid().ToString("N"));
                folders.Add(folder);
                var day = Directory.CreateDirectory(Path.Combine(folder, "2020-01-01")).FullName;
                fillDay(day);
                return HistoryRetention.ShouldAskAsync(folder);
            }
            void Entries(string day, params string[] names)
            {
                foreach (var name in names) File.WriteAllText(Path.Combine(day, name), "SELECT 1");
            }

            Assert.True(await Asks(day => Entries(day, old + ".sql", old + ".sql.tag", "desktop.ini")));
            Assert.False(await Asks(day => Entries(day, old + ".sql", recent + ".sql")));
            Assert.False(await Asks(day => Entries(day, old + ".sql", "notes.txt")));
            Assert.False(await Asks(day => { Entries(day, old + ".sql"); Directory.CreateDirectory(Path.Combine(day, "sub")); }));
            Assert.True(await Asks(day => Directory.SetLastWriteTimeUtc(day, DateTime.UtcNow.AddYears(-4))));
        }

        /// <summary>
        /// The question is asked at most once per folder, and not once it was answered or a period
        /// is set.
        /// </summary>
        [Fact]
        public async Task RetentionQuestionIsNotRepeated()
        {
            var folder = Path.Combine(HistoryService.HistoryPath(), "retention-" + Guid.NewGuid().ToString("N"));
            folders.Add(folder);
            var day = Directory.CreateDirectory(Path.Combine(folder, "2020-01-01")).FullName;
            File.WriteAllText(Path.Combine(day, DateTimeOffset.UtcNow.AddYears(-4).ToUnixTimeMilliseconds() + ".sql"), "SELECT 1");
            try
            {
                AppDelegate.AppSetting.HistoryRetentionAsked = true;
                Assert.False(await HistoryRetention.ShouldAskAsync(folder));
                AppDelegate.AppSetting.HistoryRetentionAsked = false;
                AppDelegate.AppSetting.HistoryRetentionYears = 2;
                Assert.False(await HistoryRetention.ShouldAskAsync(folder));
                AppDelegate.AppSetting.HistoryRetentionYears = 0;
                Assert.True(await HistoryRetention.ShouldAskAsync(folder));
                Assert.False(await HistoryRetention.ShouldAskAsync(folder));
            }
            finally
            {
                AppDelegate.AppSetting.HistoryRetentionAsked = false;
                AppDelegate.AppSetting.HistoryRetentionYears = 0;
            }
        }

        /// <summary>
        /// Each editor tab's text is kept in its own recent-SQL file (GetLastSQLPath per connection,
        /// database and editor index) as SaveQueryToHistory writes it, in chunks, and comes back
        /// from disk as LoadRecentSqlAsync reads it.
        /// </summary>
        [Fact]
        public async Task RecentSqlOfEachEditorTabComesBack()
        {
            var connection = NewConnection();
            var first = "SELECT * FROM hist_orders; -- ü";
            var second = string.Concat(Enumerable.Repeat("SELECT 'hist_recent_sql';\n", 8000));
            var firstPath = HistoryService.GetLastSQLPath(connection, "shop", 0);
            var secondPath = HistoryService.GetLastSQLPath(connection, "shop", 1);
            Assert.NotEqual(firstPath, secondPath);

            await RecentSqlPersistence.SaveAsync(firstPath, new TextDocument(first).CreateSnapshot(), CancellationToken.None);
            await RecentSqlPersistence.SaveAsync(secondPath, new TextDocument(second).CreateSnapshot(), CancellationToken.None);

            Assert.Equal(first, (await RecentSqlPersistence.LoadAsync(HistoryService.GetLastSQLPath(connection, "shop", 0), CancellationToken.None)).Text);
            Assert.Equal(second, (await RecentSqlPersistence.LoadAsync(HistoryService.GetLastSQLPath(connection, "shop", 1), CancellationToken.None)).Text);
            Assert.Null(await RecentSqlPersistence.LoadAsync(HistoryService.GetLastSQLPath(connection, "shop", 2), CancellationToken.None));
        }

        /// <summary>A text source that cancels the save while its last chunk is written.</summary>
        private sealed class CancelsOnLastChunk : ITextSource
        {
            private readonly ITextSource text;
            private readonly CancellationTokenSource cancellation;
            public CancelsOnLastChunk(string text, CancellationTokenSource cancellation) { this.text = new RopeTextSource(text); this.cancellation = cancellation; }
            public ITextSourceVersion Version => text.Version;
            public string Text => text.Text;
            public int TextLength => text.TextLength;
            public char GetCharAt(int offset) => text.GetCharAt(offset);
            public string GetText(int offset, int length) => text.GetText(offset, length);
            public ITextSource CreateSnapshot() => this;
            public TextReader CreateReader() => text.CreateReader();
            public TextReader CreateReader(int offset, int length) => text.CreateReader(offset, length);
            public void WriteTextTo(TextWriter writer) => text.WriteTextTo(writer);
            public void WriteTextTo(TextWriter writer, int offset, int length)
            {
                text.WriteTextTo(writer, offset, length);
                if (offset + length == TextLength) cancellation.Cancel();
            }
        }

        /// <summary>
        /// A save cancelled by a newer one leaves the kept text as it was and no temporary file; a
        /// kept text of more lines than the editor keeps is not restored.
        /// </summary>
        [Fact]
        public async Task CancelledSaveKeepsTheOldTextAndOverlongTextIsNotRestored()
        {
            var connection = NewConnection();
            var path = HistoryService.GetLastSQLPath(connection, "shop", 0);
            await RecentSqlPersistence.SaveAsync(path, new TextDocument("SELECT 'kept';").CreateSnapshot(), CancellationToken.None);

            using (var cancellation = new CancellationTokenSource())
            {
                var save = RecentSqlPersistence.SaveAsync(path, new CancelsOnLastChunk(new string('x', 70000), cancellation), cancellation.Token);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => save);
            }
            Assert.Equal("SELECT 'kept';", (await RecentSqlPersistence.LoadAsync(path, CancellationToken.None)).Text);
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));

            var manyLines = HistoryService.GetLastSQLPath(connection, "shop", 1);
            File.WriteAllText(manyLines, new string('\n', 200_000));
            Assert.Null(await RecentSqlPersistence.LoadAsync(manyLines, CancellationToken.None));
        }
    }
}
