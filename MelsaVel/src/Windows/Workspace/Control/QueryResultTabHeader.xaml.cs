/*
 * Code-behind for a tab header control: the constructor builds its XAML-defined content, and the
 * tab name is whatever the Title element's text currently holds.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for QueryResultTabHeader.xaml
    /// </summary>
    public partial class QueryResultTabHeader : UserControl, ITabHeader
    {
        public QueryResultTabHeader()
        {
            InitializeComponent();
        }

        #region ITabHeader Members
        public string TabName()
        {
            return this.Title.Text;
        }
        #endregion
    }
}
