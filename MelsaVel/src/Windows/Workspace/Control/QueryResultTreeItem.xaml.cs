/*
 * A control that pairs a read-only query editor header with a result grid below it. The
 * constructor stretches the given ResultController and places it in ResultContainer. It then turns
 * the editor into a plain view without line numbers, whitespace markers or editing. It also hides
 * the controller's pin button and sets it to append mode with a height of 320. HideQueryHeader
 * removes the editor row, and ReloadTheme forwards to both parts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for QueryResultTreeItem.xaml
    /// </summary>
    public partial class QueryResultTreeItem : UserControl
    {
        public readonly ResultController ResultController;

        /// <summary>
        /// Builds a fresh ResultController from the database service and passes it to the main
        /// constructor.
        /// </summary>
        public QueryResultTreeItem(DatabaseService databaseSv) : this(new ResultController(databaseSv)) {
            
        }

        public QueryResultTreeItem(ResultController controller) {
            controller.HorizontalAlignment = HorizontalAlignment.Stretch;
            controller.VerticalAlignment = VerticalAlignment.Stretch;
            controller.Margin = new Thickness(0);

            // The XAML-named parts used below, ResultContainer and EditorController, exist only
            // after InitializeComponent runs.
            InitializeComponent();

            ResultController = controller;
            ResultContainer.Child = controller;

            ScrollViewer.SetVerticalScrollBarVisibility(EditorController.QueryEditor, ScrollBarVisibility.Auto);
            EditorController.QueryEditor.ShowLineNumbers = false;
            EditorController.QueryEditor.Options.ShowEndOfLine = false;
            EditorController.QueryEditor.Options.ShowSpaces = false;
            EditorController.QueryEditor.Options.ShowTabs = false;
            EditorController.QueryEditor.DisableEditor();
            ResultController.PinButton.Visibility = Visibility.Collapsed;
            ResultController.IsAppendMode = true;
            ResultController.SetupHeight(320);
        }

        public void HideQueryHeader() {
            EditorController.Visibility = Visibility.Collapsed;
            // Clearing MinHeight lets the header row shrink to nothing once the editor collapses.
            HeaderRow.MinHeight = 0;
        }

        public void ReloadTheme() {
            EditorController.ReloadTheme();
            ResultController.ReloadTheme();
        }
    }
}
