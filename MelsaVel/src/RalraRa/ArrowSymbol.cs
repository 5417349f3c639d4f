namespace RalraRa
{
    /// <summary>
    /// The mark drawn at an end of a Connection.
    /// </summary>
    public enum ArrowSymbol
    {
        Arrow,
        Circle
    }
}
