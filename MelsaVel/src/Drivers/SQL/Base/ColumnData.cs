/*
 * Holds the metadata of one result column (name, position, charset, type id, size and a DataType)
 * and sorts its DataType into categories such as string, JSON, binary, integer, float, boolean,
 * date/time and geometry. Each category test checks Type against a fixed list of prefixed enum
 * values. NonQuoteNeeded builds on the numeric and boolean tests, and Compare matches two columns
 * by identity or by a few key fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Drivers.SQL.Base {
    /// <summary>
    /// Every property is fixed at construction except Type, DefinedType and ForeignKeys. Because
    /// Type can be reassigned, the category tests always use its current value.
    /// </summary>
    class ColumnData: ColumnInterface {
		/// <summary>
		/// Lower-case alias that returns the same value as Name.
		/// </summary>
		public string name { get { return this.Name; } }
        public string Name { get; }
		/// <summary>
		/// Never blank after construction: the constructor falls back to Name when no original name
		/// is given.
		/// </summary>
		public string Org_Name { get; }
        public string Org_TableOid { get; }
        public string Org_Schema { get; }
        public string Org_Table{ get; }
        public int Index { get; }
        public int TypeID { get; }
        public int Charset { get; }
        public int Size { get; }
        public DataType Type { get; set; }
        public DatabaseType? DefinedType { get; set; }

        /// <summary>
        /// PG_money is in neither the integer nor the float list, so a money column is not numeric
        /// and is recognised only by IsMoney.
        /// </summary>
        public bool IsNumeric() => IsInteger() || IsFloat();

        public bool IsMoney() => (this.Type == DataType.PG_money);

        /// <summary>
        /// Each category test builds a new list on every call and checks whether Type is in it. The
        /// lists are independent, so a type can pass more than one test.
        /// </summary>
        public bool IsString() =>  ( new List<DataType>{
                                        DataType.PG_text, DataType.PG_varchar, DataType.PG_char,
                                        DataType.MS_VARCHAR, DataType.MS_VAR_STRING, DataType.MS_BLOB,
                                        DataType.MS_TINY_BLOB, DataType.MS_MEDIUM_BLOB, DataType.MS_STRING, DataType.MS_LONG_BLOB,
                                        DataType.SS_TEXT, DataType.SS_NVARCHAR, DataType.SS_VARCHAR, DataType.SS_CHAR, DataType.SS_NCHAR,
                                        DataType.CS_TEXT, DataType.CS_VARCHAR,
                                        DataType.SL_varchar, DataType.SL_text, DataType.SL_xml,
                                        DataType.MG_string,
                                        DataType.CH_String,
                                        DataType.BQ_STRING,
                                        DataType.Du_Varchar,
                                        DataType.Du_Enum,
                                        DataType.Du_Bit,
                                        DataType.AT_varchar,
                                        DataType.IX_string, DataType.IX_tag, DataType.IX_other,
                                        DataType.OC_varchar2,DataType.OC_nvarchar2,DataType.OC_char,DataType.OC_nchar,DataType.OC_long,DataType.OC_clob,DataType.OC_nclob,DataType.OC_xml
                                    }.Contains(this.Type) );

        /// <summary>
        /// The PG__ values are separate enum members from their PG_ counterparts, so both spellings
        /// are listed.
        /// </summary>
        public bool IsJson() => ( new List<DataType>{DataType.MG_json, DataType.MG_array, DataType.PG_json, DataType.PG__json, DataType.PG_jsonb, DataType.PG__jsonb, DataType.SL_json, DataType.MS_JSON, DataType.AT_json, DataType.IX_json,DataType.OC_json}.Contains(this.Type) );

        public bool IsBytea() => ( new List<DataType>{DataType.PG_bytea, DataType.BQ_BYTES, DataType.SL_blob, DataType.Du_Blob, DataType.OC_raw,DataType.OC_blob}.Contains(this.Type) );

        public bool IsInteger() => ( new List<DataType>{
            DataType.PG_int2, DataType.PG_int4, DataType.PG_int8,
            DataType.MS_SHORT, DataType.MS_BIT, DataType.MS_TINY,
            DataType.MS_INT24, DataType.MS_LONG, DataType.MS_LONGLONG,
            DataType.SS_INT, DataType.SS_BIGINT, DataType.SS_INT1, DataType.SS_INT2, DataType.SS_INT4, DataType.SS_INT8, DataType.SS_INTN,
            DataType.CS_INT,DataType.CS_TINY_INT,DataType.CS_SMALL_INT,DataType.CS_BIGINT,DataType.CS_COUNTER,
            DataType.SL_integer,DataType.SL_int,DataType.SL_bigint,DataType.SL_serial,DataType.SL_tinyint,
            DataType.CS_VARINT,DataType.CH_UInt8,DataType.CH_UInt16,DataType.CH_UInt32,DataType.CH_UInt64,DataType.CH_UInt128,DataType.CH_UInt256,
            DataType.CH_Int8,DataType.CH_Int16,DataType.CH_Int32,DataType.CH_Int64,DataType.CH_Int128,DataType.CH_Int256,
            DataType.BQ_BIGNUMERIC,DataType.BQ_INT64,DataType.BQ_INTEGER,DataType.BQ_NUMERIC,
            DataType.Du_Integer, DataType.Du_UnsignedInteger,
            DataType.Du_TinyInt, DataType.Du_BigInt, DataType.Du_HugeInt, DataType.Du_SmallInt,
            DataType.Du_UnsignedBigInt, DataType.Du_UnsignedHugeInt, DataType.Du_UnsignedSmallInt, DataType.Du_UnsignedTinyInt,
            DataType.AT_tinyint,DataType.AT_smallint,DataType.AT_integer,DataType.AT_bigint,
            DataType.IX_int, DataType.VE_int, DataType.IX_uint
           }.Contains(this.Type) );

        public bool IsFloat() => ( new List<DataType>{
            DataType.PG_float4, DataType.PG_float8, DataType.PG_numeric,
            DataType.MS_DECIMAL, DataType.MS_DOUBLE, DataType.MS_FLOAT,
            DataType.SS_DECIMAL,
            DataType.CS_FLOAT,DataType.CS_DOUBLE,DataType.CS_DECIMAL,
            DataType.MG_number,
            DataType.CH_Float32,DataType.CH_Float64,DataType.CH_Single,DataType.CH_Double,
            DataType.BQ_FLOAT,DataType.BQ_FLOAT64,
            DataType.SL_num,
            DataType.Du_Decimal,
            DataType.Du_Double,
            DataType.Du_Float,
            DataType.AT_real, DataType.AT_double, DataType.AT_decimal,
            DataType.IX_float,
            DataType.OC_number, DataType.OC_binary_float, DataType.OC_binary_double
           }.Contains(this.Type) );

        public bool IsBool() => ( new List<DataType>{
            DataType.PG_bool,
            DataType.CS_BOOLEAN,
            DataType.BQ_BOOL,DataType.BQ_BOOLEAN,
            DataType.SL_boolean,
            DataType.Du_Boolean,
            DataType.AT_boolean,
            DataType.IX_boolean,
            DataType.OC_boolean
           }.Contains(this.Type) );

        /// <summary>
        /// True for every numeric or boolean type, plus the listed CS_ and CH_ types. Every other
        /// type gives false, including strings, JSON, dates and PG_money.
        /// </summary>
        public bool NonQuoteNeeded() {
            if( this.IsNumeric() || this.IsBool() ){
                return true;
            }

            return ( new List<DataType>{
                DataType.CS_UUID, DataType.CS_TIMEUUID, DataType.CS_SET, DataType.CS_MAP, DataType.CS_UDT, DataType.CS_TUPLE,
                DataType.CH_Map,
                }.Contains(this.Type) );
        }

        /// <summary>
        /// Counts as a date/time type if Type is in this list, including the PG__ variants of the
        /// date and time types.
        /// </summary>
        public bool IsMoment() => (new List<DataType>{
            DataType.PG_date,DataType.PG_time,DataType.PG_timetz,DataType.PG_timestamp,DataType.PG_timestamptz,
            DataType.PG__date,DataType.PG__time,DataType.PG__timetz,DataType.PG__timestamp,DataType.PG__timestamptz,
            DataType.MS_DATE,DataType.MS_DATETIME, DataType.MS_TIME, DataType.MS_TIMESTAMP,
            DataType.SS_DATE,
            DataType.SS_TIME,
            DataType.SS_BIGDATETIME,
            DataType.SS_BIGTIME,
            DataType.SS_MSDATE,
            DataType.SS_DATETIME2,
            DataType.SS_DATETIMEOFFSET,
            DataType.SS_DATETIME,
            DataType.CH_Date,DataType.CH_Date32,DataType.CH_DateTime,DataType.CH_DateTime64,
            DataType.BQ_DATE, DataType.BQ_DATETIME, DataType.BQ_TIME, DataType.BQ_TIMESTAMP,
            DataType.SL_datetime,
            DataType.Du_Date, DataType.Du_Time, DataType.Du_TimeNs, DataType.Du_Timestamp, DataType.Du_TimestampMs, DataType.Du_TimestampNs, DataType.Du_TimestampS, DataType.Du_TimestampTz, DataType.Du_TimeTz,
            DataType.AT_date, DataType.AT_timestamp, DataType.AT_time,
            DataType.IX_date, DataType.IX_timestamp, DataType.IX_time,
            DataType.OC_date, DataType.OC_timestamp, DataType.OC_timestamp_tz, DataType.OC_timestamp_ltz
            }.Contains(this.Type) );

        /// <summary>
        /// Only these four types are geometry. They are not in the string list, so IsString is
        /// false for them.
        /// </summary>
        public bool IsGeometry() => (new List<DataType>{
            DataType.MS_GEOMETRY,
            DataType.PG_geometry, DataType.PG_geography,
            DataType.Du_Geometry
        }.Contains(this.Type) );
        /// <summary>
        /// Starts as an empty list, so it is not null right after construction.
        /// </summary>
        public List<MelsaVel.Source.Drivers.SQL.Base.SQLForeignKey> ForeignKeys { get; set; } = new();

        /// <summary>
        /// The org_* arguments default to empty strings. Org_Table, Org_Schema and Org_TableOid
        /// keep whatever is passed, while Org_Name replaces a blank value with name.
        /// </summary>
        public ColumnData(string name, int index, int charset, int typeID, int size, DataType type, string org_name = "",  string org_tableOid = "", string org_schema = "", string org_table = "") {
            this.Name = name;
            this.Index = index;
            this.Charset = charset;
            this.TypeID = typeID;
            this.Size = size;
            this.Type = type;
            // Example: name "id" with org_name "   " gives Org_Name "id", because whitespace-only
            // text counts as blank.
            this.Org_Name = string.IsNullOrWhiteSpace(org_name) ? name : org_name;
            this.Org_Table = org_table;
            this.Org_Schema = org_schema;
            this.Org_TableOid = org_tableOid;
        }
        /// <summary>
        /// Checks the same reference first, then Name, Index, Charset and TypeID. Size, Type and
        /// the Org_* values are ignored. For example, two "id" columns at index 0 with the same
        /// charset and TypeID but different sizes compare equal. If column is null, the reference
        /// check fails and reading column.Name then throws.
        /// </summary>
        public bool Compare(ColumnInterface column) {
            if( this == column) {
                return true;
            }
            if( this.Name == column.Name && this.Index == column.Index && this.Charset == column.Charset && this.TypeID == column.TypeID ) {
                return true;
            }
            return false;
        }
    }
}
