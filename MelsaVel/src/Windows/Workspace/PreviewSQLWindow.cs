/*
 * A read-only dialog that shows an SQL query under an optional title; both of its buttons run the
 * base commit or discard step and then close the window.
 */
using MelsaVel.Source.Windows.Workspace.Control;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class PreviewSQLWindow : CommonDialog
    {
        internal delegate void SQLPreviewCallBack(int code);

        public PreviewSQLWindow(string title = null, string query = null)
        {
            InitializeComponent();
            // The editor is made read-only before any text is loaded, and nothing in this class
            // turns that back off.
            EditorController.QueryEditor.IsReadOnly = true;
            if (!string.IsNullOrEmpty(title))
            {
                this.Title = title;
            }
            // When the query is null or empty, SetText is never called, so the editor keeps
            // whatever text it starts with.
            if (query != null && !string.IsNullOrEmpty(query))
            {
                EditorController.SetText(query);
            }
        }
        private void CommitChange(object sender, RoutedEventArgs e)
        {
            Commit();
        }
        private void Discard(object sender, RoutedEventArgs e)
        {
            Discard();
        }
        /// <summary>
        /// The base step runs before Close in both Commit and Discard, so the window is still open
        /// while the base class does its work.
        /// </summary>
        public override void Commit()
        {
            base.Commit();
            Close();
        }
        public override void Discard()
        {
            base.Discard();
            Close();
        }
    }
}
