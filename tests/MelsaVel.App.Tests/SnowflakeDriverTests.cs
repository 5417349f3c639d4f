using System.Data;
using System.Linq;
using MelsaVel.Source.Drivers.Snowflake;
using MelsaVel.Source.Drivers.SQL.Base;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>The Snowflake driver's query results (no Snowflake server here: a DataTable's reader stands for the driver's).</summary>
    public class SnowflakeDriverTests
    {
        /// <summary>
        /// The columns name the table they come from: the one the reader reports, else the one the
        /// query text names.
        /// </summary>
        [Fact]
        public void ResultColumnsNameTheirTable()
        {
            var reported = new DataTable("orders") { Columns = { { "id", typeof(int) } } };
            var fromReader = new SFQueryResult(reported.CreateDataReader(), null, false, new QueryParams("SELECT id FROM v"));
            Assert.Equal("orders", fromReader.Columns.Single().Org_Table);

            var unnamed = new DataTable { Columns = { { "id", typeof(int) } } };
            var guessed = new SFQueryResult(unnamed.CreateDataReader(), null, false, new QueryParams("SELECT id FROM sales.orders"));
            Assert.Equal(("sales", "orders"), (guessed.Columns.Single().Org_Schema, guessed.Columns.Single().Org_Table));
        }
    }
}
