using ICSharpCode.AvalonEdit.Editing;
namespace MelsaVel.Source.MarkdownEditor.Editing
{
    /// <summary>
    /// TextArea is get-only, so through this interface a handler stays tied to one text area.
    /// </summary>
    public interface ITextAreaInputHandler
    {
        /// <summary>
        /// Gets the text area to which this input handlers is attached.
        /// </summary>
        TextArea TextArea { get; }
        
        /// <summary>
        /// Attaches this input handler to the text area.
        /// </summary>
        void Attach();
        
        /// <summary>
        /// Detaches this input handler from the text area.
        /// </summary>
        void Detach();
    }
}
