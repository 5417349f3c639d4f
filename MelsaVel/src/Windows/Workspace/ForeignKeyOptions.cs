using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// A database or schema the foreign-key window offers in its scope combos: the shown name and
/// the raw value the tables are looked up by.
/// </summary>
public sealed record ForeignKeyScopeOption(string DisplayName, string Value)
{
    public override string ToString() => DisplayName;
}

/// <summary>
/// A table of the table combos; the leading placeholder entry has no item.
/// </summary>
public sealed record ForeignKeyTableOption(string DisplayName, SQLItem Item)
{
    public override string ToString() => DisplayName;
}

/// <summary>
/// A column offered while typing into a column token field: its name (shown, and inserted as the
/// token) and its data type.
/// </summary>
public sealed record ForeignKeyColumnSuggestion(string Name, string DataType)
{
    public override string ToString() => Name;
}
