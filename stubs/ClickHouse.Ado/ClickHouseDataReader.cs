// Stands in for ClickHouse.Ado's ClickHouseDataReader, which no registry here serves: the members
// the ClickHouse driver calls, over a reader of the served ClickHouse.Client. The result comes as one
// block: NextResult moves onto it once (HasBlock tells whether the query returned columns at all),
// then Read walks its rows. Column types are parsed from the ClickHouse type names, and wide
// integers come back as the Impl.Compress types.
using System;
using System.Numerics;
using System.Text.RegularExpressions;
using ClickHouse.Ado.Impl.ColumnTypes;
using Wide = ClickHouse.Ado.Impl.Compress;

namespace ClickHouse.Ado
{
    public class ClickHouseDataReader
    {
        private readonly ClickHouseConnection connection;
        private readonly ClickHouse.Client.ADO.Readers.ClickHouseDataReader inner;
        private readonly ColumnType[] columnTypes;
        private static readonly Regex ZonedDateTime = new Regex(@"^(?:Nullable\()?DateTime\('[^']+'\)");
        private bool blockTaken;
        private bool released;

        internal ClickHouseDataReader(ClickHouseConnection connection, ClickHouse.Client.ADO.Readers.ClickHouseDataReader inner)
        {
            this.connection = connection;
            this.inner = inner;
            columnTypes = new ColumnType[inner.FieldCount];
            for (int i = 0; i < columnTypes.Length; i++) columnTypes[i] = ColumnType.Parse(inner.GetDataTypeName(i));
        }

        /// <summary>Whether the query returned a data block (columns); inserts and DDL do not.</summary>
        public bool HasBlock => inner.FieldCount > 0;

        public int FieldCount => inner.FieldCount;

        public int RecordsAffected => inner.RecordsAffected;

        public bool NextResult()
        {
            if (blockTaken) return false;
            blockTaken = true;
            return HasBlock;
        }

        public bool Read() => inner.Read();

        public string GetName(int ordinal) => inner.GetName(ordinal);

        /// <summary>The column's ClickHouse type, e.g. "Nullable(DateTime('UTC'))".</summary>
        public string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);

        public string GetServerTypeName(int ordinal) => inner.GetDataTypeName(ordinal);

        public ColumnType GetColumnType(int ordinal) => columnTypes[ordinal];

        public bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);

        public DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);

        public object GetValue(int ordinal)
        {
            object value = inner.GetValue(ordinal);
            if (value is DBNull) return null;
            // A DateTime with its own zone is given as the UTC instant; the driver shows it in that zone.
            if (value is DateTime && ZonedDateTime.IsMatch(inner.GetDataTypeName(ordinal)))
                return inner.GetDateTimeOffset(ordinal).UtcDateTime;
            if (value is System.Int128 int128) value = (BigInteger)int128;
            if (value is System.UInt128 uint128) value = (BigInteger)uint128;
            if (value is BigInteger big)
            {
                var type = columnTypes[ordinal] is NullableColumnType nullable ? nullable.InnerType : columnTypes[ordinal];
                switch (type.Name)
                {
                    case "Int128": return new Wide.Int128(big);
                    case "UInt128": return new Wide.UInt128(big);
                    case "Int256": return new Wide.Int256(big);
                    case "UInt256": return new Wide.UInt256(big);
                }
            }
            return value;
        }

        /// <summary>Closes the reader and gives the connection's DialogueLock back, if it is still taken.</summary>
        public void Close()
        {
            inner.Close();
            if (!released)
            {
                released = true;
                if (connection.DialogueLock.CurrentCount == 0) connection.DialogueLock.Release();
            }
        }
    }
}
