using System;
using System.ComponentModel;
using MelsaVel.Source.MarkdownEditor.Document;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.MarkdownEditor
{
    /// <summary>
    /// Extends IServiceProvider, so GetService is part of this contract too.
    /// </summary>
    public interface ITextEditorComponent : IServiceProvider
    {
        /// <summary>
        /// Gets the document that is being edited.
        /// </summary>
        TextDocument Document { get; }

        /// <summary>
        /// Occurs when the document instance has changed.
        /// </summary>
        event EventHandler DocumentChanged;


        /// <summary>
        /// Gets the options used by the text editor component.
        /// </summary>
        TextEditorOptions Options { get; }

        /// <summary>
        /// Uses PropertyChangedEventHandler, so handlers receive the changed property's name in
        /// PropertyName.
        /// </summary>
        event PropertyChangedEventHandler OptionChanged;
    }
}
