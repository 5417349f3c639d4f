/*
 * Holds one database entry: a name, an optional edited name that takes precedence through
 * LastName, a score, a selection flag and an icon found in application resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Drivers.SQL.Base;

public class SQLDatabase(string name)
{
    public string Name { get; set; } = name;
    public string EditedName { get; set; } = null;
    public ImageSource Logo => Application.Current?.TryFindResource("TemplateDatabaseIcon") as ImageSource;
    public string LastName => EditedName ?? Name;
    public double Score = 0;
    public bool IsSelected { get; set; } = false;
    public SQLDatabase() : this("") { }

}
