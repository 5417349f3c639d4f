using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.Cassandra;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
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
    }
}
