// Stands in for ClickHouse.Ado's column types (Impl.ColumnTypes), which no registry here serves:
// a column's ClickHouse type, parsed from its name. Nullable(...) and Enum8/Enum16(...) get their own
// classes, with the inner type and the enum's values (names as written, still escaped).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ClickHouse.Ado.Impl.ColumnTypes
{
    public class ColumnType
    {
        /// <summary>The type name without arguments, e.g. "DateTime" for "DateTime('UTC')".</summary>
        internal string Name { get; private set; }

        internal static ColumnType Parse(string typeName)
        {
            typeName = (typeName ?? "").Trim();
            int open = typeName.IndexOf('(');
            string name = open < 0 ? typeName : typeName.Substring(0, open);
            string arguments = open < 0 || !typeName.EndsWith(")", StringComparison.Ordinal)
                ? ""
                : typeName.Substring(open + 1, typeName.Length - open - 2);
            ColumnType type;
            switch (name)
            {
                case "Nullable":
                    type = new NullableColumnType(Parse(arguments));
                    break;
                case "Enum8":
                case "Enum16":
                    type = new EnumColumnType(name == "Enum8" ? 8 : 16, EnumColumnType.ParseValues(arguments));
                    break;
                default:
                    type = new ColumnType();
                    break;
            }
            type.Name = name;
            return type;
        }
    }

    public class NullableColumnType : ColumnType
    {
        internal NullableColumnType(ColumnType innerType)
        {
            InnerType = innerType;
        }

        public ColumnType InnerType { get; }
    }

    public class EnumColumnType : ColumnType
    {
        private static readonly Regex Value = new Regex(@"'((?:[^'\\]|\\.)*)'\s*=\s*(-?\d+)");

        internal EnumColumnType(int baseSize, List<Tuple<string, int>> values)
        {
            BaseSize = baseSize;
            Values = values;
        }

        /// <summary>8 for Enum8, 16 for Enum16.</summary>
        public int BaseSize { get; }

        /// <summary>Each value's name (as written in the type, escapes kept) and number.</summary>
        public List<Tuple<string, int>> Values { get; }

        internal static List<Tuple<string, int>> ParseValues(string arguments)
        {
            var values = new List<Tuple<string, int>>();
            foreach (Match match in Value.Matches(arguments))
            {
                values.Add(Tuple.Create(match.Groups[1].Value, int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)));
            }
            return values;
        }
    }
}
