namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// How the auto layout orders the cards: by object name, or by number of columns.
    /// </summary>
    public enum DiagramArrangeMode
    {
        Name,
        ColumnCount
    }
}
