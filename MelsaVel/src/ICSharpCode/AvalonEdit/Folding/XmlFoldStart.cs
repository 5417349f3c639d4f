/*
 * Extends NewFolding with a StartLine field recorded alongside the fold.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Folding
{
    internal sealed class XmlFoldStart : NewFolding
    {
        internal int StartLine;
    }
}
