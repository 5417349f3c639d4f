/*
 * Shows the current query and, if one is given, the filtered query in two read-only editors in one
 * window.
 */
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class ViewSQLWindow : Window {
        public ViewSQLWindow(string currentQuery, string filteredQuery) {
            this.InitializeComponent();
            
            this.CurrentQueryEditor.QueryEditor.IsReadOnly = true;
            this.CurrentQueryEditor.Container.BorderThickness = new Thickness(1);
            this.CurrentQueryEditor.QueryEditor.Text = currentQuery;
            
            this.FilteredQueryEditor.QueryEditor.IsReadOnly = true;
            this.FilteredQueryEditor.Container.BorderThickness = new Thickness(1);
            this.FilteredQueryEditor.QueryEditor.Text = filteredQuery;
            
            // With no filtered query, its pane is collapsed to zero height and the current
            // editor's margin is reset for the single-pane layout.
            if (string.IsNullOrEmpty(filteredQuery)) {
                this.FilteredPane.Height = new GridLength(0);
                this.CurrentQueryEditor.Margin = new Thickness(15, 5, 15, 15);
            }
        }

        /// <summary>
        /// Drags the window on a left-button press; DragMove needs the left button held down.
        /// </summary>
        private void DragWindow(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) {
                this.DragMove();
            }
        }
    }
}
