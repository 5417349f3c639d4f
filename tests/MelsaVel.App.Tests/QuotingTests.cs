/*
 * Checks that AddDoubleQuote wraps text in double quotes and doubles each quote inside it.
 */
using MelsaVel.Source.Drivers.SQL.Base;
using Xunit;

namespace MelsaVel.App.Tests
{
    public class QuotingTests
    {
        [Fact]
        public void DoubleQuoteDoublesTheQuoteInside()
        {
            Assert.Equal("\"a\"\"b\"", DatabaseUtils.AddDoubleQuote("a\"b"));
        }
    }
}
