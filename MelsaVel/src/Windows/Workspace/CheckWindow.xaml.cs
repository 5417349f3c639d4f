/*
 * A dialog that lists an SQL item's check constraints in a check-typed table, loads them through
 * the database service queue, and maps keyboard shortcuts to undo, redo, add, duplicate and
 * delete. On commit it either saves and closes at once or, inside a workspace, waits for that
 * workspace's commit to finish before closing. Closing commits the pending cell edit and raises
 * ChecksChanged, and after closing the table is detached and cleaned up.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for CheckWindow.xaml
    /// </summary>
    public partial class CheckWindow : CommonDialog
    {
        public WorkspaceController Workspace { get; set; }

        public readonly TableContentV4 TableCheck;

        private readonly DatabaseService DatabaseSv;
        private readonly SQLItem Item;

        public event EventHandler ChecksChanged;

        /// The nearest workspace above the node in the visual or logical tree, or null.
        public static WorkspaceController WorkspaceOf(DependencyObject node)
        {
            // Climbs the visual parent first and falls back to the logical parent for non-visual
            // nodes or when there is no visual parent; reaching the root gives null.
            while (node != null && !(node is WorkspaceController))
            {
                var parent = node is Visual ? VisualTreeHelper.GetParent(node) : null;
                node = parent ?? LogicalTreeHelper.GetParent(node);
            }
            return node as WorkspaceController;
        }

        public CheckWindow(SQLItem item, DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            Item = item;
            // The table is built before InitializeComponent, but it can only be added to
            // CheckContent afterwards, once that element exists.
            TableCheck = new TableContentV4(databaseSv)
            {
                Table = Item,
                Type = RowType.Check,
                HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column
            };
            InitializeComponent();
            CheckContent.Children.Add(TableCheck);

            // Adding checks is enabled only when the database's check support is Editable.
            AddCheckButton.IsEnabled = SQLCheck.Support(databaseSv.database) == SQLCheckSupport.Editable;
            LoadChecks();
        }

        private async void LoadChecks()
        {
            QueryResultInterface res = null;
            // The fetch runs on the service queue; res is filled by the closure and read only
            // after the await.
            await DatabaseSv.Queue.Enqueue(() =>
            {
                res = DatabaseSv.FetchChecks(Item);
            });
            // The window may close while the fetch runs, and its table is then already cleaned up,
            // so nothing is loaded.
            if (res == null || IsClosed) return;

            // Rows are registered as update rows only when the item already has pending check
            // updates.
            if (Item.WillUpdateChecks.Count > 0)
            {
                foreach (var row in res.Rows)
                {
                    Item.AddUpdateRow(RowType.Check, row);
                }
            }
            TableCheck.LoadData(res, res.Columns);
            TableCheck.FinishLoadingData();
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AddNewCheck(object sender, RoutedEventArgs e)
        {
            TableCheck.AddEmptyRow();
        }

        public override void DialogDragWindow(object sender, MouseButtonEventArgs e) { }
        
        private bool IsClosed;

        public override void DialogKeydown(object sender, KeyEventArgs e)
        {
            base.DialogKeydown(sender, e);
            // Only unhandled keys whose sender is the window itself are handled here.
            if (sender != this || e.Handled) return;
            // A key that rewrites text input is swallowed here
            if (KeyboardExtension.IsTextInputRewrite(e))
            {
                e.Handled = true;
                return;
            }
            // Redo is tested before undo, and both reload the table after stepping the service by
            // one change; neither marks the key handled.
            if (KeyboardExtension.IsShiftControlOn(e, Key.Z))
            {
                DatabaseSv.Redo(1);
                TableCheck.ReloadData();
            }
            else if (KeyboardExtension.IsControlOn(e, Key.Z))
            {
                DatabaseSv.Undo(1);
                TableCheck.ReloadData();
            }
            else if (KeyboardExtension.IsControlOn(e, Key.I))
            {
                TableCheck.AddEmptyRow();
                e.Handled = true;
            }
            else if (KeyboardExtension.IsControlOn(e, Key.D))
            {
                TableCheck.DuplicateRows();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                // Delete and Backspace remove rows only with no modifier or Control alone.
                if (Keyboard.Modifiers == ModifierKeys.None
                    || Keyboard.Modifiers == ModifierKeys.Control)
                {
                    TableCheck.DeleteRows();
                    e.Handled = true;
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            TableCheck.CommitEdit();
            // The edit is committed first, so ChecksChanged listeners see the edited rows.
            ChecksChanged?.Invoke(this, EventArgs.Empty);
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Set after the base close, so a fetch still in flight and a commit handler still
            // subscribed both skip this window.
            IsClosed = true;
            StopWaitingForCommit();
            
            CheckContent.Children.Remove(TableCheck);
            TableCheck.CleanUpForRemoval();
        }

        public override void Discard()
        {
            TableCheck.CancelEdit();
            base.Discard();
            // After the base discard, the checks are fetched again to show the stored state.
            LoadChecks();
        }

        private EventHandler<DatabaseChangesFinalizedEventArgs> CommitFinished;

        public override void Commit()
        {
            if (!TableCheck.CommitEdit()) return; // nothing committed: stay open
            // Standalone, there is no workspace to wait for: save and close.
            if (Workspace == null)
            {
                base.Commit();
                Close();
                return;
            }
            // Dropping any earlier subscription keeps repeated commits from stacking handlers.
            StopWaitingForCommit();
            CommitFinished = (sender, e) =>
            {
                // Only commit finalizations count; the first one unsubscribes whether it succeeded
                // or not, and a failed save leaves the window open.
                if (e.Reason != DatabaseFinalizeReason.Commit) return;
                StopWaitingForCommit();
                if (e.Success && !IsClosed) Close();
            };
            // Subscribed before base.Commit, so a finalization raised during that call is not
            // missed.
            Workspace.DatabaseChangesFinalized += CommitFinished;
            base.Commit();
        }

        // Drops the pending close-after-save subscription, so a stale one cannot close the window
        // after a later save.
        private void StopWaitingForCommit()
        {
            if (Workspace != null && CommitFinished != null)
                Workspace.DatabaseChangesFinalized -= CommitFinished;
            CommitFinished = null;
        }
    }
}
