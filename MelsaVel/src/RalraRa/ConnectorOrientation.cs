namespace RalraRa
{
    /// <summary>
    /// The side of its item a Connector sits on (the SourceLeft/SourceTop/SourceRight/SourceBottom
    /// parts of the connector template); None for a connector whose side is not set.
    /// </summary>
    public enum ConnectorOrientation
    {
        None,
        Left,
        Top,
        Right,
        Bottom
    }
}
