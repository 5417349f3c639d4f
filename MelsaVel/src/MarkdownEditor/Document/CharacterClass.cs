/*
 * Character classes, with Other as the zero-valued first member.
 */
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Utils;

namespace MelsaVel.Source.MarkdownEditor.Document
{
    public enum CharacterClass
    {
        Other,
        Whitespace,
        IdentifierPart,
        LineTerminator,
        CombiningMark
    }
}
