using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Header of an item or query tab: the name on one line, cut with an ellipsis. Tabs set
    /// NameTbl's font style to italic while they are unused (preview) tabs.
    /// </summary>
    public class TabHeader : UserControl, ITabHeader
    {
        public readonly TextBlock NameTbl;

        public TabHeader(string name)
        {
            NameTbl = new TextBlock
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Content = NameTbl;
        }

        public string TabName()
        {
            return NameTbl.Text;
        }
    }
}
