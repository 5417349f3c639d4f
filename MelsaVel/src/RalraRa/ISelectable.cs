namespace RalraRa
{
    /// <summary>
    /// An element of a FlowCanvas that the canvas can select: items and connections.
    /// </summary>
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }
}
