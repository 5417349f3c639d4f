namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// A column default chosen in the default editor: a string, an expression, a sequence or unknown
/// (the ColumnDefault*Value structs).
/// </summary>
public interface IColumnDefaultValue
{
}
