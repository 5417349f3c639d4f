namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// What part of a diagram card a context menu was opened on: the whole object, its title, or
    /// one column.
    /// </summary>
    public enum DiagramObjectContextKind
    {
        Object,
        Title,
        Column
    }
}
