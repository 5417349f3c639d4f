using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaVel.Source.Tokenizers;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Board;
using MelsaVel.Source.Windows.Metrics.Importer;
using MelsaVel.Source.Windows.Metrics.Models;
using Newtonsoft.Json;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Metrics boards below their WPF tab. MetricsController (the tab), the cards
    /// (MetricsChartObjectView and the others) and MetricsChartController (which turns rows into
    /// LiveCharts series in its private BuildLabels/LoadSeries) are WPF controls that cannot be
    /// created here. The tests take the steps they take: the board file written as
    /// MetricsController.SaveData writes it (MetricsBoardStore.FileData, indented Json.NET), read
    /// back as the board list reads it (HistoryService.LoadMetricsBoards, new MetricsBoard), the
    /// card's query run as MetricsObjectView.Execute runs it (DatabaseService.ExecuteQuery with a
    /// Data/Command QueryParams) on SQLite in a temp file, and its $variables filled as the event
    /// cards fill them (QueryParamsTokenizer with string search, StringUtils.Replace).
    /// </summary>
    public class MetricsBoardTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "melsavel-mb-" + Guid.NewGuid().ToString("N"));
        private readonly SLDatabase database = new SLDatabase();
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "SQLite" });

        public MetricsBoardTests()
        {
            Directory.CreateDirectory(dir);
            var p = TestSessions.SqliteParams(Path.Combine(dir, "shop.db"));
            Assert.True(database.Connect(p), database.LastError());
            service.database = database;
            Run("CREATE TABLE mb_sales (month TEXT, region TEXT, total REAL);");
            Run("INSERT INTO mb_sales VALUES ('2026-01', 'north', 10.25), ('2026-01', 'south', 4.5), ('2026-02', 'north', 7.75), ('2026-03', 'south', 1.5);");
        }

        public void Dispose()
        {
            database.Close();
            service.Shutdown();
            Directory.Delete(dir, true);
        }

        /// <summary>The run of MetricsObjectView.Execute.</summary>
        private QueryResultInterface Run(string query)
        {
            var result = service.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
            Assert.True(result.Status == QueryStatus.Success, result.Message);
            return result;
        }

        /// <summary>MetricsController.SaveData from the settings on: FileData over what the board loaded, indented JSON.</summary>
        private static string Save(MetricsBoard board, Dictionary<string, object> settings, List<Dictionary<string, object>> items)
        {
            var text = JsonConvert.SerializeObject(MetricsBoardStore.FileData(settings, items, board.Document), Formatting.Indented);
            File.WriteAllText(board.FilePath, text);
            return text;
        }

        private static Dictionary<string, object> Settings(string id) => new Dictionary<string, object>
        {
            { "id", id }, { "is_show_grid", false }, { "is_show_connections", true }, { "is_stop_refresh", false }, { "is_locked", true },
        };

        /// <summary>The keys MetricsChartObjectView.GetObjectData writes for a bar chart.</summary>
        private static Dictionary<string, object> ChartCard(string id, string query, params object[] position) => new Dictionary<string, object>
        {
            { "id", id }, { "type", "bar_chart" }, { "label", "Sales by month" }, { "query", query },
            { "refresh_rate", 3 }, { "event_type", "tick" },
            { "y_axis", new List<object> { "total", "orders" } }, { "x_axis", "month" },
            { "label_count", 1.0 }, { "label_rotation_angle", 0.0 },
            { "position", new Dictionary<string, object> { { "x", position[0] }, { "y", position[1] }, { "w", position[2] }, { "h", position[3] } } },
        };

        [Fact]
        public void SavedChartCardLoadsBackAndItsQueryGivesTheLabelsAndValuesOfItsAxes()
        {
            // A new board is an empty file (MetricsBoardTreeView), listed and shown empty.
            var path = Path.Combine(dir, "sales.metricsboard");
            using (File.Create(path)) { }
            var board = new MetricsBoard(path);
            Assert.Empty(board.Objects);

            const string query = "SELECT month, SUM(total) AS total, COUNT(*) AS orders FROM mb_sales GROUP BY month ORDER BY month;";
            Save(board, Settings(board.ID), new List<Dictionary<string, object>> { ChartCard("sales", query, 30, 30, 360, 240) });

            var loaded = Assert.Single(HistoryService.LoadMetricsBoards(dir));
            Assert.Equal(("sales", board.ID, false, true), (loaded.Name, loaded.ID, loaded.IsShowGrid, loaded.IsLocked));
            var card = Assert.Single(loaded.Objects);
            Assert.Equal(("sales", "bar_chart", "Sales by month"), (card.ID, card.Type, card.Label));
            // SetObjectData reads y_axis only as a List<object>, x_axis and the query as text.
            Assert.Equal(new object[] { "total", "orders" }, Assert.IsType<List<object>>(card.Raw["y_axis"]));
            Assert.Equal("month", card.Raw["x_axis"]);
            Assert.Equal("tick", card.Raw["event_type"]);

            var result = Run((string)card.Raw["query"]);
            var yAxis = ((List<object>)card.Raw["y_axis"]).Cast<string>().ToList();
            Assert.Equal(new[] { "month", "total", "orders" }, result.Columns.Select(c => c.Name));
            // One label per row from the x column, one value list per y column, each cell read
            // by its column name as BuildLabels reads it.
            Assert.Equal(new[] { "2026-01", "2026-02", "2026-03" }, result.Rows.Select(r => r.Raw((string)card.Raw["x_axis"])));
            Assert.Equal(new[] { new[] { "14.75", "7.75", "1.5" }, new[] { "2", "1", "1" } },
                yAxis.Select(y => result.Rows.Select(r => r.Raw(y)).ToArray()));
        }

        [Fact]
        public void ResavingAnImportedBoardKeepsWhatTheCardsDoNotKnowAndWritesTheSameText()
        {
            // A file of a newer version: a board key, a chart key and an item type this version
            // doesn't know, and an arrow to that item. Export and import copy the file as it is.
            var exported = Path.Combine(dir, "exported.metricsboard");
            File.WriteAllText(exported, @"{ ""id"": ""b1"", ""format_version"": 1, ""theme"": ""sunset"", ""objects"": [
                { ""id"": ""c1"", ""type"": ""bar_chart"", ""label"": ""old"", ""query"": ""SELECT 1"", ""note_v9"": ""keep me"",
                  ""y_axis"": [""total""], ""x_axis"": ""month"", ""position"": { ""x"": 0, ""y"": 0, ""w"": 360, ""h"": 240 },
                  ""connections"": [ { ""target"": ""f1"", ""side"": ""right"", ""curve_v9"": 2 } ] },
                { ""id"": ""f1"", ""type"": ""sparkline"", ""position"": { ""x"": 400, ""y"": 0, ""w"": 90, ""h"": 90 } } ] }");
            var imported = Path.Combine(dir, "imported.metricsboard");
            File.Copy(exported, imported);
            var board = new MetricsBoard(imported);
            Assert.Equal("c1", Assert.Single(board.Objects).ID);

            // The card writes only its own keys and no arrows (the arrow's target has no card).
            var card = ChartCard("c1", "SELECT 2", 0, 0, 360, 240);
            var text = Save(board, Settings(board.ID), new List<Dictionary<string, object>> { card });

            var file = (Dictionary<string, object>)MelsaVel.Source.Windows.Metrics.JsonHelper.Deserialize(text);
            Assert.Equal(("b1", "sunset", 2L), ((string)file["id"], (string)file["theme"], (long)file["format_version"]));
            var objects = ((List<object>)file["objects"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "c1", "f1" }, objects.Select(o => (string)o["id"]));
            Assert.Equal(("SELECT 2", "keep me"), ((string)objects[0]["query"], (string)objects[0]["note_v9"]));
            var arrow = (Dictionary<string, object>)Assert.Single((List<object>)objects[0]["connections"]);
            Assert.Equal(("f1", 2L), ((string)arrow["target"], (long)arrow["curve_v9"]));

            // Read again, with the card writing the same, the text is unchanged: SaveData writes nothing.
            var again = new MetricsBoard(imported);
            Assert.Equal(text, Save(again, Settings(again.ID), new List<Dictionary<string, object>> { ChartCard("c1", "SELECT 2", 0, 0, 360, 240) }));
        }

        [Fact]
        public void LoadingGivesEachCardItsOwnIdAPlaceAndItsEventKindFromTheRefreshRate()
        {
            File.WriteAllText(Path.Combine(dir, "ids.metricsboard"), @"{ ""objects"": [
                { ""id"": ""a"", ""type"": ""line_chart"", ""refresh_rate"": 3, ""position"": { ""x"": 60, ""y"": 30, ""w"": 360, ""h"": 240 } },
                { ""id"": ""a"", ""type"": ""bar_chart"", ""refresh_rate"": -1, ""event_type"": ""tick"" } ] }");

            var board = Assert.Single(HistoryService.LoadMetricsBoards(dir));

            Assert.Equal(2, board.Objects.Count);
            Assert.Equal("a", board.Objects[0].ID);
            Assert.NotEqual("a", board.Objects[1].ID);
            // The unplaced card goes one grid step below the placed ones, at their left edge,
            // with its type's size (12 x 8 steps of 30).
            var position = (Dictionary<string, object>)board.Objects[1].Raw["position"];
            Assert.Equal(new object[] { 60, 300, 360, 240 }, new[] { "x", "y", "w", "h" }.Select(k => position[k]));
            // A chart's event kind follows its refresh rate: -1 waits for events.
            Assert.Equal("event", board.Objects[1].Raw["event_type"]);
        }

        [Fact]
        public void BrokenBoardFileIsLeftOutOfTheListAndANonObjectOneShowsNoCards()
        {
            File.WriteAllText(Path.Combine(dir, "broken.metricsboard"), @"{ ""objects"": [ { ""id"": ");
            File.WriteAllText(Path.Combine(dir, "list.metricsboard"), "[1, 2]");

            var board = Assert.Single(HistoryService.LoadMetricsBoards(dir));

            Assert.Equal("list", board.Name);
            Assert.Empty(board.Objects);
        }

        [Fact]
        public void EventVariablesFillTheCardQueryInsideQuotesAndUnknownOnesBecomeEmpty()
        {
            // What an input card sends: its name with the $. The chart writes the quotes itself.
            var variables = new Dictionary<string, object> { { "$region", "north" }, { "$min.total", 5 } };
            var query = "SELECT month FROM mb_sales WHERE region = '$region' AND total >= $min.total AND region <> '$missing' ORDER BY month;";

            var tokenizer = new QueryParamsTokenizer(query, true);
            var matches = tokenizer.GetVariables("\\$[\\w.]+");
            for (var i = matches.Count - 1; i >= 0; i--)
            {
                var match = matches[i];
                match.Value = variables.ContainsKey(match.Name) ? variables[match.Name]?.ToString() ?? "" : "";
                query = StringUtils.Replace(query, match.Start, match.Length, match.Value);
            }

            Assert.Equal("SELECT month FROM mb_sales WHERE region = 'north' AND total >= 5 AND region <> '' ORDER BY month;", query);
            Assert.Equal(new[] { "2026-01", "2026-02" }, Run(query).Rows.Select(r => r.Raw("month")));
        }

        /// <summary>
        /// The importer card's SQL run (MetricsImporterObjectView starts MetricsImporterService.ImportAsync
        /// on a worker): each statement of the file read by StreamTokenizer, one at a time on SQLite.
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task ImporterCardRunsEachStatementOfASqlFileAndStopsAtTheFirstFailureWithItsReason()
        {
            var file = Path.Combine(dir, "load.sql");
            File.WriteAllText(file, "INSERT INTO mb_sales VALUES ('2026-04', 'a;b', 2.0);\n;\n-- note\nINSERT INTO mb_sales VALUES ('2026-04', 'east', 3.0);\n");
            var config = new MetricsImporterConfig { FilePath = file, Format = MetricsImporterFormat.SQL };

            var result = await MetricsImporterService.ImportAsync(service, config, new MetricsImporterRunSession(file), null);

            // (The count also takes the file's trailing text: StreamTokenizer keeps the end-of-input NUL, as its comment says.)
            Assert.Equal("statements", result.Unit);
            Assert.Equal(new[] { "a;b", "east" }, Run("SELECT region FROM mb_sales WHERE month = '2026-04' ORDER BY total;").Rows.Select(r => r.Raw("region")));

            File.WriteAllText(file, "INSERT INTO mb_sales VALUES ('2026-05', 'west', 1.0);\nINSERT INTO mb_nowhere VALUES (1);\nINSERT INTO mb_sales VALUES ('2026-05', 'late', 1.0);\n");
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                MetricsImporterService.ImportAsync(service, config, new MetricsImporterRunSession(file), null));
            Assert.Contains("no such table: mb_nowhere", failure.Message);
            Assert.Equal(new[] { "west" }, Run("SELECT region FROM mb_sales WHERE month = '2026-05';").Rows.Select(r => r.Raw("region")));
        }

        [Fact]
        public void ImporterReadsAMacRomanFileAsMacRoman()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var macRoman = MetricsImporterService.BuildEncodings().Single(e => e.DisplayName == "macOSRoman").Encoding;
            Assert.Equal("Æø", macRoman.GetString(new byte[] { 0xAE, 0xBF }));
        }

        [Fact]
        public void ChartHintOfAQueryNamesItsStyleAndAxes()
        {
            var bar = DatabaseHelper.GetChartInfo("  -- melsavel barchart x: `month` y: total, \"orders\"\nSELECT 1", "-- melsavel barchart");
            Assert.Equal(TPChartStyle.Bar, bar["ChartStyle"]);
            Assert.Equal("month", bar["ChartXColumn"]);
            Assert.Equal(new[] { "total", "orders" }, (List<string>)bar["ChartYColumns"]);

            // A bare "chart" names no style; only the first line is read.
            var bare = DatabaseHelper.GetChartInfo("-- chart y= total\n-- x: month\nSELECT 1", "-- chart");
            Assert.Equal(new[] { "ChartYColumns" }, bare.Keys);

            Assert.Empty(DatabaseHelper.GetChartInfo("SELECT 1 -- barchart x: a", "-- barchart"));
        }
    }
}
