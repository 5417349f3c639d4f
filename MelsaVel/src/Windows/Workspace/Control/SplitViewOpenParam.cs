namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// What a new split pane opens: an item (SplitViewOpenItem), a schema's overview
    /// (SplitViewOpenOverview) or a new query editor (SplitViewOpenEditor).
    /// </summary>
    public interface SplitViewOpenParam
    {
    }

    /// <summary>
    /// A new split pane that opens with an empty query editor.
    /// </summary>
    public struct SplitViewOpenEditor : SplitViewOpenParam
    {
    }
}
