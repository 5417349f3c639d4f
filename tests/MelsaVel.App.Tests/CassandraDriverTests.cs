using MelsaVel.Source.Drivers.Cassandra;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The CQL text the Cassandra driver builds for the grid's and the structure tab's edits (no
    /// Cassandra server here: the statements are read, not run).
    /// </summary>
    public class CassandraDriverTests
    {
        /// <summary>An edited list cell becomes a list literal, a set cell a set literal.</summary>
        [Fact]
        public void EditedNumericListAndSetCellsKeepTheirOwnBrackets()
        {
            Assert.Equal("[1,2]", CSDatabase.ArrayTransform("{1,2}", DataType.CS_LIST));
            Assert.Equal("{1,2}", CSDatabase.ArrayTransform("{1,2}", DataType.CS_SET));
        }

        /// <summary>A column's type changed in the structure tab, as the grid commits the cell.</summary>
        [Fact]
        public void ChangedColumnTypeIsCqlsAlterType()
        {
            var row = SqlServerStructureEditTests.Row(("column_name", "qty"), ("data_type", "int"));
            row.Update("data_type", "varint");
            var item = new SQLItem("", "shop", "orders", "table", null);
            item.AddUpdateRow(RowType.Structure, row);

            Assert.Equal(new[] { "ALTER TABLE \"shop\".\"orders\" ALTER \"qty\" TYPE varint;" }, new CSDatabase().AlterItemQuery(item));
        }
    }
}
