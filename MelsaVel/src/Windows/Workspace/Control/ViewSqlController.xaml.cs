/*
 * Read-only SQL view that gives one database service to both the editor's autocompletion and its
 * query editor, and passes search-box edits on to subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class ViewSqlController : UserControl
    {
        public event EventHandler? SearchKeywordEvent;
        public ViewSqlController(DatabaseService databaseSv)
        {
            InitializeComponent();
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
            EditorController.QueryEditor.IsReadOnly = true;
        }
        /// <summary>
        /// Subscribers get the search text, never null, as the sender argument, so they must cast
        /// it to string rather than expect this control.
        /// </summary>
        private void SearchForColumn(object sender, TextChangedEventArgs e)
        {
            SearchKeywordEvent?.Invoke(SearchField.Text ?? "", e);
        }
    }
}
