namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The views of the quick look window. The value is the index of the view's tab, so the
    /// order follows the TabItems of QuickLookWindow.xaml: text editor, JSON tree, map, foreign
    /// key.
    /// </summary>
    public enum QuickLookMode
    {
        Raw = 0,
        Json = 1,
        Map = 2,
        ForeignKey = 3
    }
}
