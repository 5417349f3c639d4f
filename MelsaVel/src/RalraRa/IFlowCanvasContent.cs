namespace RalraRa
{
    /// <summary>
    /// Content of a FlowCanvasItem that has an editing state: the item shows it while selected and
    /// not moving, and closes it otherwise.
    /// </summary>
    public interface IFlowCanvasContent
    {
        void ShowEditing();
        void CloseEditing();
    }
}
