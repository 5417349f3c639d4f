using MelsaVel.Source.Service;

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// The app's own members of the query editor (the TextEditor that EditorController.QueryEditor
    /// names).
    /// </summary>
    public partial class TextEditor
    {
        /// <summary>The database service of the tab the editor works for.</summary>
        public DatabaseService DatabaseSv { get; set; }
    }
}
