using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Drivers.SQL.Base;

/// <summary>
/// A schema entry of a search list (the open-anything palette): its name, its icon and the
/// score of the current search, kept on the wrapper rather than on the service's schema list.
/// </summary>
public class SQLSchema(string name)
{
    public string Name { get; set; } = name;
    public ImageSource Logo => Application.Current?.TryFindResource("CompletionSchemaIcon") as ImageSource;
    public double Score = 0;
}
