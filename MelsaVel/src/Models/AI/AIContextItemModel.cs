using System;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Protocols;

namespace MelsaVel.Source.Models.AI
{
    /// <summary>
    /// A database object chosen as chat context, saved by what names it (type, schema, name, oid)
    /// rather than as the live item.
    /// </summary>
    public class AIContextItemModel
    {
        public string Oid { get; set; } = "";
        public string Schema { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";

        public static AIContextItemModel FromItem(SQLItem item)
        {
            return new AIContextItemModel
            {
                Oid = item.Oid ?? "",
                Schema = item.Schema ?? "",
                Name = item.Name ?? "",
                Type = item.Type ?? "",
            };
        }

        /// <summary>
        /// An item built from the saved fields, for when the live schema no longer lists it.
        /// </summary>
        public SQLItem ToItem(DatabaseInterface database)
        {
            return new SQLItem(Oid, Schema, Name, Type, database);
        }

        public bool Matches(SQLItem item)
        {
            return item != null && Same(Type, Schema, Name, item.Type, item.Schema, item.Name);
        }

        /// <summary>
        /// Two items are the same object when type, schema and name agree; the type's case does
        /// not matter, a missing schema equals an empty one.
        /// </summary>
        public static bool SameItem(SQLItem a, SQLItem b)
        {
            if (a == null || b == null) return a == b;
            return Same(a.Type, a.Schema, a.Name, b.Type, b.Schema, b.Name);
        }

        private static bool Same(string typeA, string schemaA, string nameA, string typeB, string schemaB, string nameB)
        {
            return string.Equals(typeA ?? "", typeB ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(schemaA ?? "", schemaB ?? "", StringComparison.Ordinal)
                && string.Equals(nameA ?? "", nameB ?? "", StringComparison.Ordinal);
        }
    }
}
