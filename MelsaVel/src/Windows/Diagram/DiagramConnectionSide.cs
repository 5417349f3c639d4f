namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// The side of a diagram card a relation line leaves or enters, and where its foreign-key
    /// handles sit.
    /// </summary>
    public enum DiagramConnectionSide
    {
        Left,
        Right
    }
}
