/*
 * Describes a result column: its names, source table and schema, index, type numbers, charset and
 * size, along with predicates that classify its type and a comparison with another column.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.SQL.Interfaces;

public interface ColumnInterface
{
    string name { get; }
    string Name { get; }
    string Org_Name { get; }
    string Org_TableOid { get; }
    string Org_Schema { get; }
    string Org_Table { get; }
    int Index { get; }
    int TypeID { get; }
    int Charset { get; }
    int Size { get; }
    /// <summary>
    /// Type, ForeignKeys and DefinedType have setters, so callers can change them after the column
    /// is created.
    /// </summary>
    DataType Type { get; set; }
    List<SQLForeignKey> ForeignKeys { get; set; }
    DatabaseType DefinedType { get; set; }

    bool IsInteger();
    bool IsFloat();
    bool IsNumeric();
    bool IsMoney();
    bool NonQuoteNeeded();
    bool IsBytea();
    bool IsBool();
    bool IsMoment();
    bool IsString();
    bool IsGeometry();
    bool IsJson();
    bool Compare(ColumnInterface column);
}
