using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using MelsaVel.Source.Drivers.ElasticSearch;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The table tab's filter bar on an Elasticsearch index (TableDataController.Condition calls
    /// DatabaseHelper.GetFilterCondition): the driver's own query DSL, not SQL text.
    /// </summary>
    public class ElasticSearchFilterTests
    {
        private static readonly List<ColumnInterface> Columns = new List<ColumnInterface>
        {
            new ESColumnData("_id", 0, DataType.MG_string, "", "", "", null),
            new ESColumnData("name", 1, DataType.MG_string, "", "", "", null),
        };

        [Fact]
        public void FilterOnAnIndexIsTheDriversQueryDsl()
        {
            var database = new ESDatabase();

            // A text value matches the exact text: the keyword subfield or the field itself.
            var named = JsonNode.Parse(DatabaseHelper.GetFilterCondition(database, "Zoë", "name", "=", Columns))["bool"]["should"];
            Assert.Equal("Zoë", (string)named[0]["term"]["name.keyword"]["value"]);
            Assert.Equal("Zoë", (string)named[1]["term"]["name"]["value"]);

            var missing = JsonNode.Parse(DatabaseHelper.GetFilterCondition(database, "", "name", "is null", Columns));
            Assert.Equal("name", (string)missing["bool"]["must_not"][0]["exists"]["field"]);

            // "Any column" leaves out the metadata columns (_id) and searches the others.
            var any = JsonNode.Parse(DatabaseHelper.GetFilterCondition(database, "Ann", "Any column", "=", Columns))["bool"]["should"];
            Assert.Equal(new[] { "name.keyword", "name" }, any.AsArray().Select(clause => ((JsonObject)clause["term"]).First().Key));
        }
    }
}
