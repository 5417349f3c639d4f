using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Drivers.SQL.Base;

/// <summary>
/// A schema entry shown in a search list (open anything), wrapping the schema's name with the
/// search score it got.
/// </summary>
public class SQLSchema(string name)
{
    public string Name { get; set; } = name;
    public ImageSource Logo => Application.Current?.TryFindResource("CompletionSchemaIcon") as ImageSource;
    public double Score = 0;
}
