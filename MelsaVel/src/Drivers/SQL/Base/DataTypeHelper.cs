/*
 * Turns the type each database client reports for a result column, either an integer code or a
 * type name, into one DataType member, and GetName turns a member back into the text shown to the
 * user. Code-based engines (PostgreSQL oids, MySQL field codes, Cassandra value codes) go through
 * the read-only oid dictionary or a switch. Name-based engines first cut the name down with
 * BaseName, match a few engine-specific aliases, and then ask ByName for the member spelled with
 * the engine's prefix. Each method depends only on its argument, and each engine has its own
 * fallback member for anything it cannot map.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.MariaDB;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// Maps the type code or type name each engine reports for a result column to DataType. A
    /// type the map does not know is db_unknown (PostgreSQL then looks extension types such as
    /// geometry up by name).
    /// </summary>
    public static class DataTypeHelper
    {
        /// <summary>The type as shown to the user: the DataType name without its engine prefix.</summary>
        public static string GetName(this ColumnInterface column)
        {
            // Member names carry an engine prefix up to the first underscore, so PG_int4 gives
            // "int4" and MS_TINY_BLOB gives "TINY_BLOB", keeping later underscores. A value with
            // no defined member prints as a number, has no underscore and comes back whole.
            var name = column.Type.ToString();
            int index = name.IndexOf('_');
            if (index < 0) return name;
            // For PG__int4 the cut at the first underscore leaves "_int4", which the next line
            // turns into "int4[]".
            name = name.Substring(index + 1);
            // PostgreSQL array types are named after their element type with a leading underscore.
            return name.StartsWith("_") ? name.Substring(1) + "[]" : name;
        }

        /// <summary>The text before any parenthesis, trimmed, in lower case: "decimal(10,2)" gives "decimal".</summary>
        private static string BaseName(string name)
        {
            // A null name becomes empty rather than throwing, so the mappers below can be handed a
            // missing name.
            name = (name ?? "").Trim();
            // Only the first '(' or '<' counts, so parameters and generic arguments both go:
            // "Decimal(10,2)" gives "decimal", "Array<int>" gives "array", and a wrapper such as
            // "LowCardinality(String)" gives "lowcardinality".
            int index = name.IndexOfAny(new[] { '(', '<' });
            if (index >= 0) name = name.Substring(0, index);
            // The second Trim drops a space left before the bracket, so "VARCHAR (20)" gives
            // "varchar" and still matches the switch cases below.
            return name.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Looks up the DataType member named prefix + name, ignoring case. For example, "SS_" +
        /// "nvarchar" finds SS_NVARCHAR. When nothing parses, it returns the engine's own fallback.
        /// </summary>
        private static DataType ByName(string prefix, string name, DataType fallback)
        {
            // The prefix check rejects a parse whose value does not print with this engine's
            // prefix, such as a combination parsed from a comma-separated list. Such a value falls
            // back instead of leaking another engine's member or a bare number.
            return Enum.TryParse(prefix + name, true, out DataType type) && type.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? type : fallback;
        }

        #region PostgreSQL

        /// <summary>
        /// The keys are oids and the order does not matter for lookup. An array type's member has a
        /// double underscore (PG__int4), which GetName shows as "int4[]". With the indexer form of
        /// initializer, a repeated key keeps its last value instead of throwing.
        /// </summary>
        private static readonly Dictionary<int, DataType> PGTypes = new Dictionary<int, DataType>
        {
            [16] = DataType.PG_bool, [17] = DataType.PG_bytea, [18] = DataType.PG_char, [19] = DataType.PG_name,
            [20] = DataType.PG_int8, [21] = DataType.PG_int2, [22] = DataType.PG_int2vector, [23] = DataType.PG_int4,
            [24] = DataType.PG_regproc, [25] = DataType.PG_text, [26] = DataType.PG_oid, [27] = DataType.PG_tid,
            [28] = DataType.PG_xid, [29] = DataType.PG_cid, [30] = DataType.PG_oidvector, [32] = DataType.PG_pg_ddl_command,
            [75] = DataType.PG_pg_attribute, [81] = DataType.PG_pg_proc, [83] = DataType.PG_pg_class,
            [114] = DataType.PG_json, [142] = DataType.PG_xml, [143] = DataType.PG__xml, [199] = DataType.PG__json,
            [194] = DataType.PG_pg_node_tree, [3361] = DataType.PG_pg_ndistinct, [3402] = DataType.PG_pg_dependencies,
            [210] = DataType.PG_smgr, [600] = DataType.PG_point, [601] = DataType.PG_lseg, [602] = DataType.PG_path,
            [603] = DataType.PG_box, [604] = DataType.PG_polygon, [628] = DataType.PG_line, [629] = DataType.PG__line,
            [700] = DataType.PG_float4, [701] = DataType.PG_float8, [702] = DataType.PG_abstime, [703] = DataType.PG_reltime,
            [704] = DataType.PG_tinterval, [705] = DataType.PG_unknown, [718] = DataType.PG_circle, [719] = DataType.PG__circle,
            [790] = DataType.PG_money, [791] = DataType.PG__money, [829] = DataType.PG_macaddr, [869] = DataType.PG_inet,
            [650] = DataType.PG_cidr, [774] = DataType.PG_macaddr8, [1000] = DataType.PG__bool, [1001] = DataType.PG__bytea,
            [1002] = DataType.PG__char, [1003] = DataType.PG__name, [1005] = DataType.PG__int2, [1006] = DataType.PG__int2vector,
            [1007] = DataType.PG__int4, [1008] = DataType.PG__regproc, [1009] = DataType.PG__text, [1028] = DataType.PG__oid,
            [1010] = DataType.PG__tid, [1011] = DataType.PG__xid, [1012] = DataType.PG__cid, [1013] = DataType.PG__oidvector,
            [1014] = DataType.PG__bpchar, [1015] = DataType.PG__varchar, [1016] = DataType.PG__int8, [1017] = DataType.PG__point,
            [1018] = DataType.PG__lseg, [1019] = DataType.PG__path, [1020] = DataType.PG__box, [1021] = DataType.PG__float4,
            [1022] = DataType.PG__float8, [1023] = DataType.PG__abstime, [1024] = DataType.PG__reltime, [1025] = DataType.PG__tinterval,
            [1027] = DataType.PG__polygon, [1033] = DataType.PG_aclitem, [1034] = DataType.PG__aclitem, [1040] = DataType.PG__macaddr,
            [775] = DataType.PG__macaddr8, [1041] = DataType.PG__inet, [651] = DataType.PG__cidr, [1263] = DataType.PG__cstring,
            [1042] = DataType.PG_bpchar, [1043] = DataType.PG_varchar, [1082] = DataType.PG_date, [1083] = DataType.PG_time,
            [1114] = DataType.PG_timestamp, [1115] = DataType.PG__timestamp, [1182] = DataType.PG__date, [1183] = DataType.PG__time,
            [1184] = DataType.PG_timestamptz, [1185] = DataType.PG__timestamptz, [1186] = DataType.PG_interval, [1187] = DataType.PG__interval,
            [1231] = DataType.PG__numeric, [1266] = DataType.PG_timetz, [1270] = DataType.PG__timetz, [1560] = DataType.PG_bit,
            [1561] = DataType.PG__bit, [1562] = DataType.PG_varbit, [1563] = DataType.PG__varbit, [1700] = DataType.PG_numeric,
            [1790] = DataType.PG_refcursor, [2201] = DataType.PG__refcursor, [2202] = DataType.PG_regprocedure, [2203] = DataType.PG_regoper,
            [2204] = DataType.PG_regoperator, [2205] = DataType.PG_regclass, [2206] = DataType.PG_regtype, [4096] = DataType.PG_regrole,
            [4089] = DataType.PG_regnamespace, [2207] = DataType.PG__regprocedure, [2208] = DataType.PG__regoper,
            [2209] = DataType.PG__regoperator, [2210] = DataType.PG__regclass, [2211] = DataType.PG__regtype, [4097] = DataType.PG__regrole,
            [4090] = DataType.PG__regnamespace, [2950] = DataType.PG_uuid, [2951] = DataType.PG__uuid, [3220] = DataType.PG_pg_lsn,
            [3221] = DataType.PG__pg_lsn, [3614] = DataType.PG_tsvector, [3642] = DataType.PG_gtsvector, [3615] = DataType.PG_tsquery,
            [3734] = DataType.PG_regconfig, [3769] = DataType.PG_regdictionary, [3643] = DataType.PG__tsvector,
            [3644] = DataType.PG__gtsvector, [3645] = DataType.PG__tsquery, [3735] = DataType.PG__regconfig,
            [3770] = DataType.PG__regdictionary, [3802] = DataType.PG_jsonb, [3807] = DataType.PG__jsonb,
            [2970] = DataType.PG_txid_snapshot, [2949] = DataType.PG__txid_snapshot, [3904] = DataType.PG_int4range,
            [3905] = DataType.PG__int4range, [3906] = DataType.PG_numrange, [3907] = DataType.PG__numrange, [3908] = DataType.PG_tsrange,
            [3909] = DataType.PG__tsrange, [3910] = DataType.PG_tstzrange, [3911] = DataType.PG__tstzrange, [3912] = DataType.PG_daterange,
            [3913] = DataType.PG__daterange, [3926] = DataType.PG_int8range, [3927] = DataType.PG__int8range, [2249] = DataType.PG_record,
            [2287] = DataType.PG__record, [2275] = DataType.PG_cstring, [2276] = DataType.PG_any, [2277] = DataType.PG_anyarray,
            [2278] = DataType.PG_void, [2279] = DataType.PG_trigger, [3838] = DataType.PG_event_trigger,
            [2280] = DataType.PG_language_handler, [2281] = DataType.PG_internal, [2282] = DataType.PG_opaque,
            [2283] = DataType.PG_anyelement, [2776] = DataType.PG_anynonarray, [3500] = DataType.PG_anyenum,
            [3115] = DataType.PG_fdw_handler, [325] = DataType.PG_index_am_handler, [3310] = DataType.PG_tsm_handler,
            [3831] = DataType.PG_anyrange,
        };

        /// <summary>A PostgreSQL type by its built-in oid.</summary>
        public static DataType PGTypeStr(int oid)
        {
            // An oid not in the map, including any user-defined or extension type, gives
            // db_unknown.
            return PGTypes.TryGetValue(oid, out var type) ? type : DataType.db_unknown;
        }

        #endregion

        #region MySQL and MariaDB

        /// <summary>A MySQL field type code (enum_field_types).</summary>
        public static DataType MSTypeStr(int type)
        {
            // Each listed code maps to exactly one member. Codes 17 to 19 reuse the members of 7,
            // 12 and 11, and any unlisted code, such as a negative one or one between 20 and 244,
            // gives db_unknown.
            switch (type)
            {
                case 0: return DataType.MS_DECIMAL;
                case 1: return DataType.MS_TINY;
                case 2: return DataType.MS_SHORT;
                case 3: return DataType.MS_LONG;
                case 4: return DataType.MS_FLOAT;
                case 5: return DataType.MS_DOUBLE;
                case 6: return DataType.MS_NULL;
                case 7: return DataType.MS_TIMESTAMP;
                case 8: return DataType.MS_LONGLONG;
                case 9: return DataType.MS_INT24;
                case 10: return DataType.MS_DATE;
                case 11: return DataType.MS_TIME;
                case 12: return DataType.MS_DATETIME;
                case 13: return DataType.MS_YEAR;
                case 14: return DataType.MS_NEWDATE;
                case 15: return DataType.MS_VARCHAR;
                case 16: return DataType.MS_BIT;
                // The fractional-second forms are the same types on the wire.
                case 17: return DataType.MS_TIMESTAMP;
                case 18: return DataType.MS_DATETIME;
                case 19: return DataType.MS_TIME;
                case 245: return DataType.MS_JSON;
                case 246: return DataType.MS_NEWDECIMAL;
                case 247: return DataType.MS_ENUM;
                case 248: return DataType.MS_SET;
                case 249: return DataType.MS_TINY_BLOB;
                case 250: return DataType.MS_MEDIUM_BLOB;
                case 251: return DataType.MS_LONG_BLOB;
                case 252: return DataType.MS_BLOB;
                case 253: return DataType.MS_VAR_STRING;
                case 254: return DataType.MS_STRING;
                case 255: return DataType.MS_GEOMETRY;
                default: return DataType.db_unknown;
            }
        }

        /// <summary>
        /// Codes above int.MaxValue give db_unknown without being cast. Every other value goes
        /// through the int switch, so 253u gives MS_VAR_STRING.
        /// </summary>
        public static DataType MSTypeStr(uint type)
        {
            return type > int.MaxValue ? DataType.db_unknown : MSTypeStr((int)type);
        }

        /// <summary>
        /// Casts the enum to its number and reuses the MySQL switch, so the result is right only as
        /// far as mysql_types members carry the same numbers as the cases there.
        /// </summary>
        public static DataType MATypeStr(mysql_types type)
        {
            return MSTypeStr((int)type);
        }

        #endregion

        #region By type name

        /// <summary>A SQL Server type name (int, nvarchar, datetime2, ...), or a Snowflake one (FIXED, TEXT, TIMESTAMP_LTZ, ...).</summary>
        public static DataType SSTypeStr(string name)
        {
            // A few names that have no member of their own are mapped first. Snowflake's
            // "TIMESTAMP_NTZ(9)" becomes "timestamp_ntz" and gives SS_DATETIME2, and "geography"
            // shares SS_GEOMETRY.
            switch (BaseName(name))
            {
                case "smallmoney": return DataType.SS_MONEY4;
                case "float": return DataType.SS_FLT8;
                case "geography": return DataType.SS_GEOMETRY;
                case "boolean": return DataType.SS_BIT;
                case "timestamp_ntz": return DataType.SS_DATETIME2;
                case "timestamp_tz": return DataType.SS_DATETIMEOFFSET;
                case "sql_variant": return DataType.SS_NVARCHAR;
                // Any other name is looked up as "SS_" plus its base name, ignoring case:
                // "NVARCHAR(50)" gives SS_NVARCHAR, and a name with no such member gives
                // db_unknown.
                default: return ByName("SS_", BaseName(name), DataType.db_unknown);
            }
        }

        /// <summary>A SQLite declared type, by its name first and then by SQLite's affinity rules.</summary>
        public static DataType SLTypeStr(string name)
        {
            var type = BaseName(name);
            // Exact declared names are checked first. For example, "decimal(10,2)" and "double"
            // both give SL_num, and "date" and "timestamp" share SL_datetime.
            switch (type)
            {
                case "integer": return DataType.SL_integer;
                case "int": return DataType.SL_int;
                case "bigint": return DataType.SL_bigint;
                case "tinyint": return DataType.SL_tinyint;
                case "serial": return DataType.SL_serial;
                case "bool":
                case "boolean": return DataType.SL_boolean;
                case "date":
                case "datetime":
                case "timestamp": return DataType.SL_datetime;
                case "blob": return DataType.SL_blob;
                case "varchar": return DataType.SL_varchar;
                case "text":
                case "string": return DataType.SL_text;
                case "json": return DataType.SL_json;
                case "xml": return DataType.SL_xml;
                case "null": return DataType.SL_null;
                case "num":
                case "number":
                case "numeric":
                case "real":
                case "float":
                case "double":
                case "decimal": return DataType.SL_num;
            }
            // Substring rules follow in a fixed order, so the first match wins. "unsigned big int"
            // gives SL_integer, "character varying" gives SL_text, and "floating point" gives
            // SL_integer because "int" is tested before "floa". A name matching nothing, such as
            // an empty one, gives SL_unknown.
            if (type.Contains("int")) return DataType.SL_integer;
            if (type.Contains("char") || type.Contains("clob") || type.Contains("text")) return DataType.SL_text;
            if (type.Contains("blob")) return DataType.SL_blob;
            if (type.Contains("real") || type.Contains("floa") || type.Contains("doub")) return DataType.SL_num;
            return DataType.SL_unknown;
        }

        /// <summary>A DuckDB type name as the .NET client reports it (Integer, Varchar, TimestampTz, ...).</summary>
        public static DataType DuTypeStr(string name)
        {
            // Spaces and underscores are removed after lower-casing, so "TIMESTAMP WITH TIME ZONE"
            // becomes "timestampwithtimezone" and "time_tz" becomes "timetz" before the switch.
            var type = BaseName(name).Replace(" ", "").Replace("_", "");
            switch (type)
            {
                case "bool": return DataType.Du_Boolean;
                case "int1": return DataType.Du_TinyInt;
                case "int2":
                case "short": return DataType.Du_SmallInt;
                case "int":
                case "int4":
                case "signed": return DataType.Du_Integer;
                case "int8":
                case "long": return DataType.Du_BigInt;
                case "real":
                case "float4": return DataType.Du_Float;
                case "float8": return DataType.Du_Double;
                case "numeric": return DataType.Du_Decimal;
                case "string":
                case "text":
                case "char":
                case "bpchar": return DataType.Du_Varchar;
                case "bytea":
                case "binary": return DataType.Du_Blob;
                case "datetime": return DataType.Du_Timestamp;
                case "timestampwithtimezone": return DataType.Du_TimestampTz;
                case "timewithtimezone": return DataType.Du_TimeTz;
                // Names not aliased here are looked up as "Du_" plus the squeezed name: "Varchar"
                // finds Du_Varchar. Anything unmatched is Du_Invalid rather than db_unknown.
                default: return ByName("Du_", type, DataType.Du_Invalid);
            }
        }

        /// <summary>
        /// A ClickHouse type (Nullable already taken off by the caller): the name before its
        /// parameters, so DateTime64(3) is DateTime64 and Enum8('a' = 1) is Enum.
        /// </summary>
        public static DataType CHTypeString(string name)
        {
            // BaseName keeps only the text before the first parenthesis, so "Enum8('a' = 1)"
            // becomes "enum8" and "Decimal32(2)" becomes "decimal32". The prefix tests then fold
            // every width into CH_Enum or CH_Decimal.
            var type = BaseName(name);
            if (type.StartsWith("enum")) return DataType.CH_Enum;
            if (type.StartsWith("decimal")) return DataType.CH_Decimal;
            if (type == "boolean") return DataType.CH_Bool;
            // Other names, such as "datetime64" from "DateTime64(3)", are looked up as "CH_" plus
            // the name, ignoring case, and unmatched ones give db_unknown.
            return ByName("CH_", type, DataType.db_unknown);
        }

        /// <summary>A BigQuery schema type (STRING, INTEGER, RECORD, ...).</summary>
        public static DataType BQTypeStr(string name)
        {
            // "STRING" and "string" both look up BQ_string, ignoring case, and a parameterised
            // "NUMERIC(10,2)" is looked up as "numeric".
            return ByName("BQ_", BaseName(name), DataType.db_unknown);
        }

        /// <summary>An Athena (Presto/Trino) type: varchar(10), decimal(10,2), array(integer), ...</summary>
        public static DataType ATTypeStr(string name)
        {
            // Inner spaces stay, so "timestamp with time zone" matches its case whole.
            // "timestamp(3) with time zone" is cut at the parenthesis to "timestamp" and goes to
            // the ByName lookup.
            switch (BaseName(name))
            {
                case "char":
                case "string": return DataType.AT_varchar;
                case "int": return DataType.AT_integer;
                case "float": return DataType.AT_real;
                case "struct": return DataType.AT_row;
                case "timestamp with time zone": return DataType.AT_timestamp;
                case "time with time zone": return DataType.AT_time;
                case "binary": return DataType.AT_varbinary;
                // "array(integer)" becomes "array" and is looked up as AT_array. Any other
                // unmatched name gives db_unknown.
                default: return ByName("AT_", BaseName(name), DataType.db_unknown);
            }
        }

        /// <summary>
        /// An InfluxDB 3 (Arrow) column type: Utf8, Int64, UInt64, Float64, Boolean, Timestamp(...),
        /// Date32, Time64(...), Binary; Dictionary(Int32, Utf8) is a tag.
        /// </summary>
        public static DataType IXTypeStr(string name)
        {
            // The tests run in order, and the first match wins. "Dictionary(Int32, Utf8)" is cut
            // to "dictionary" and is a tag before its Utf8 value type is seen.
            var type = BaseName(name);
            if (type.StartsWith("dictionary")) return DataType.IX_tag;
            if (type.StartsWith("utf8") || type.StartsWith("largeutf8") || type == "string") return DataType.IX_string;
            if (type.StartsWith("uint")) return DataType.IX_uint;
            if (type.StartsWith("int")) return DataType.IX_int;
            if (type.StartsWith("float") || type.StartsWith("decimal")) return DataType.IX_float;
            if (type.StartsWith("bool")) return DataType.IX_boolean;
            // Timestamp must be tested before time, since "timestamp" also starts with "time".
            // "Timestamp(Nanosecond, None)" gives IX_timestamp and "Time64(ns)" gives IX_time.
            if (type.StartsWith("timestamp")) return DataType.IX_timestamp;
            if (type.StartsWith("date")) return DataType.IX_date;
            if (type.StartsWith("time")) return DataType.IX_time;
            // Contains rather than StartsWith lets "LargeBinary" and "FixedSizeBinary(16)" both
            // give IX_binary. A name matching none of the tests gives IX_other.
            if (type.Contains("binary")) return DataType.IX_binary;
            if (type == "json") return DataType.IX_json;
            return DataType.IX_other;
        }

        /// <summary>An Oracle type name as ODP.NET reports it (Varchar2, Decimal for NUMBER, TimeStampTZ, ...).</summary>
        public static DataType OCTypeStr(string name)
        {
            // Spaces and underscores are removed, so "TIMESTAMP WITH LOCAL TIME ZONE" matches
            // "timestampwithlocaltimezone" and "Long Raw" matches "longraw". .NET type names such
            // as Int32 or Double fold into OC_number, and any other name gives OC_other.
            switch (BaseName(name).Replace(" ", "").Replace("_", ""))
            {
                case "varchar2":
                case "varchar": return DataType.OC_varchar2;
                case "nvarchar2":
                case "nvarchar": return DataType.OC_nvarchar2;
                case "char": return DataType.OC_char;
                case "nchar": return DataType.OC_nchar;
                case "long": return DataType.OC_long;
                case "clob": return DataType.OC_clob;
                case "nclob": return DataType.OC_nclob;
                case "number":
                case "decimal":
                case "int16":
                case "int32":
                case "int64":
                case "byte":
                case "single":
                case "double": return DataType.OC_number;
                case "binaryfloat": return DataType.OC_binary_float;
                case "binarydouble": return DataType.OC_binary_double;
                case "date": return DataType.OC_date;
                case "timestamp": return DataType.OC_timestamp;
                case "timestamptz":
                case "timestampwithtimezone": return DataType.OC_timestamp_tz;
                case "timestampltz":
                case "timestampwithlocaltimezone": return DataType.OC_timestamp_ltz;
                case "intervalds":
                case "intervalym": return DataType.OC_interval;
                case "raw":
                case "longraw": return DataType.OC_raw;
                case "blob": return DataType.OC_blob;
                case "bfile": return DataType.OC_bfile;
                case "json": return DataType.OC_json;
                case "boolean": return DataType.OC_boolean;
                case "xmltype": return DataType.OC_xml;
                default: return DataType.OC_other;
            }
        }

        #endregion

        #region Cassandra

        /// <summary>A Cassandra CassValueType code.</summary>
        public static DataType CSTypeStr(int type)
        {
            // Scalar codes run from 0x0000 to 0x0014, and collections and composite types use the
            // codes listed after them. Every other code, including those in the gaps between
            // these, gives CS_UNKNOWN.
            switch (type)
            {
                case 0x0000: return DataType.CS_CUSTOM;
                case 0x0001: return DataType.CS_ASCII;
                case 0x0002: return DataType.CS_BIGINT;
                case 0x0003: return DataType.CS_BLOB;
                case 0x0004: return DataType.CS_BOOLEAN;
                case 0x0005: return DataType.CS_COUNTER;
                case 0x0006: return DataType.CS_DECIMAL;
                case 0x0007: return DataType.CS_DOUBLE;
                case 0x0008: return DataType.CS_FLOAT;
                case 0x0009: return DataType.CS_INT;
                case 0x000A: return DataType.CS_TEXT;
                case 0x000B: return DataType.CS_TIMESTAMP;
                case 0x000C: return DataType.CS_UUID;
                case 0x000D: return DataType.CS_VARCHAR;
                case 0x000E: return DataType.CS_VARINT;
                case 0x000F: return DataType.CS_TIMEUUID;
                case 0x0010: return DataType.CS_INET;
                case 0x0011: return DataType.CS_DATE;
                case 0x0012: return DataType.CS_TIME;
                case 0x0013: return DataType.CS_SMALL_INT;
                case 0x0014: return DataType.CS_TINY_INT;
                case 0x0020: return DataType.CS_LIST;
                case 0x0021: return DataType.CS_MAP;
                case 0x0022: return DataType.CS_SET;
                case 0x0030: return DataType.CS_UDT;
                case 0x0031: return DataType.CS_TUPLE;
                default: return DataType.CS_UNKNOWN;
            }
        }

        #endregion
    }
}
