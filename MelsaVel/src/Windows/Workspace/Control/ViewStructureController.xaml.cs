/*
 * Structure view with no state of its own that passes a delete command and search-box edits on as
 * events, so its host does the actual deleting and filtering.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class ViewStructureController : UserControl
    {
        public event EventHandler? DeleteSelectedRows;
        public event EventHandler? SearchKeywordEvent;
        public ViewStructureController()
        {
            InitializeComponent();
        }

        private void DeleteRows(object sender, ExecutedRoutedEventArgs e)
        {
            DeleteSelectedRows?.Invoke(sender, e);
        }

        /// <summary>
        /// The sender slot carries the search text as a string, matching the SQL view's search
        /// event.
        /// </summary>
        private void SearchForColumn(object sender, TextChangedEventArgs e)
        {
            SearchKeywordEvent?.Invoke(SearchField.Text ?? "", e);
        }
    }
}
