/*
 * Pairs an SQLItem with a RowType in two settable properties, both set through the constructor.
 */
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Models
{
    public class QueryTable
    {
        public QueryTable(SQLItem item, RowType type)
        {
            Table = item;
            Type = type;
        }
            
        public SQLItem Table { get; set; }
        public RowType Type { get; set; }
    }
}
