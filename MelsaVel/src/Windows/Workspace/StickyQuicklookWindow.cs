using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Highlighting;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.JsonViewer;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class WorkspaceWindow
    {
        /// <summary>
        /// The open sticky quick look panel, or null. While it is open, the grids show the
        /// selected cell in it instead of opening a quick look popup.
        /// </summary>
        public static StickyQuicklookWindow Quicklook;
    }

    /// <summary>
    /// The quick look "opened in panel": a window that stays open beside the workspace and shows
    /// the cell the grid hands it (SetData), as text or indented JSON. An edit is written back to
    /// the row, with an undo entry, when another cell is shown or the panel closes, like the quick
    /// look popup does when it closes. Its bounds are kept in the settings.
    /// </summary>
    public class StickyQuicklookWindow : Window
    {
        private readonly TextBlock HeaderText = new TextBlock { Margin = new Thickness(8, 6, 8, 6), TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly EditorController EditorController = new EditorController();

        private ColumnInterface Column;
        private RowInterface Row;
        private SQLItem Table;
        private RowType Type = RowType.Unknown;
        private DatabaseService DatabaseSv;
        private EventHandler Dismiss;
        // The text shown when the cell was loaded; an edit is any difference from it.
        private string ShownValue;

        public StickyQuicklookWindow(ColumnInterface column, RowInterface row, SQLItem table, RowType type, DatabaseService databaseSv, byte[] binary, EventHandler dismiss, QuickLookMode mode = QuickLookMode.Raw)
        {
            Title = Localizer.Localized("Quick_look");
            ShowInTaskbar = false;
            Topmost = true;
            SetResourceReference(BackgroundProperty, "AppWindowSurfaceBrush");
            HeaderText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

            var layout = new DockPanel();
            DockPanel.SetDock(HeaderText, Dock.Top);
            layout.Children.Add(HeaderText);
            layout.Children.Add(EditorController);
            Content = layout;

            if (AppDelegate.AppSetting.StickyQuicklookRestorable())
            {
                Top = AppDelegate.AppSetting.StickyQuicklookTop;
                Left = AppDelegate.AppSetting.StickyQuicklookLeft;
                Width = AppDelegate.AppSetting.StickyQuicklookWidth;
                Height = AppDelegate.AppSetting.StickyQuicklookHeight;
            }
            else
            {
                Width = 600;
                Height = 400;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            if (AppDelegate.AppSetting.StickyQuicklookState == 1)
            {
                Loaded += (_, _) => WindowState = WindowState.Maximized;
            }

            SetData(column, row, table, type, databaseSv, binary, dismiss, mode);
        }

        /// <summary>
        /// Shows another cell; an edit of the cell shown so far is applied first.
        /// </summary>
        public void SetData(ColumnInterface column, RowInterface row, SQLItem table, RowType type, DatabaseService databaseSv, byte[] binary, EventHandler dismiss, QuickLookMode mode = QuickLookMode.Raw)
        {
            ApplyEdit();
            Column = column;
            Row = row;
            Table = table;
            Type = type;
            DatabaseSv = databaseSv;
            Dismiss = dismiss;

            HeaderText.Text = column == null ? "" : (table == null ? column.Name : table.Name + "." + column.Name);
            var value = row != null && column != null ? row.LastRaw(column.Index) : null;
            // Binary cells without a text value show their bytes in hex.
            if (value == null && binary != null && binary.Length > 0)
            {
                value = "0x" + Convert.ToHexString(binary);
            }
            string shown = value ?? "";
            // JSON is shown indented, as the quick look's text view shows it; a map or foreign-key
            // view shows the stored text.
            JToken json = null;
            if (mode != QuickLookMode.Map && mode != QuickLookMode.ForeignKey
                && value != null && LosslessJson.TryParseDocument(value, out json) && json != null)
            {
                shown = LosslessJson.Serialize(json, Formatting.Indented);
                EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition(TPTheme.IsDarkTheme() ? "Json-Dark" : "Json");
            }
            else
            {
                EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
            }
            ShownValue = shown;
            EditorController.SetText(shown);
            // Rows without a table behind them (query results of joins) are shown read-only.
            EditorController.QueryEditor.IsReadOnly = row == null || column == null || (table == null && type != RowType.Overview);
        }

        /// <summary>
        /// Writes the edited text into the row, as the quick look popup does on close: an
        /// overview comment updates the item's comment, other rows get an undo entry and a
        /// pending update.
        /// </summary>
        private void ApplyEdit()
        {
            if (Row == null || Column == null || EditorController.QueryEditor.IsReadOnly) return;
            var editedValue = EditorController.QueryEditor.Text ?? "";
            if (editedValue == ShownValue) return;
            // Reformatted JSON that still means the same document is no edit.
            if (LosslessJson.TryParseDocument(editedValue, out var edited) && edited != null
                && LosslessJson.TryParseDocument(Row.LastRaw(Column.Index) ?? "", out var original) && original != null
                && JToken.DeepEquals(edited, original))
            {
                return;
            }
            if (Type == RowType.Overview && Column.Name == "comment")
            {
                var item = DatabaseSv.Tables.Find(o => o.Name == Row.Raw("name"));
                if (item == null) return;
                item.UpdateComment(editedValue);
                Row.Update(editedValue, Column.Index);
            }
            else
            {
                DatabaseSv.AddUndoStack(Table, Type, Row, Column, ActionType.Modified);
                Row.Update(editedValue, Column.Index);
                Table.AddUpdateRow(Type, Row);
            }
            ShownValue = editedValue;
            Dismiss?.Invoke(true, EventArgs.Empty);
        }

        public void ReloadTheme()
        {
            EditorController.ReloadTheme();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            ApplyEdit();
            var bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, ActualWidth, ActualHeight);
            AppDelegate.AppSetting.StickyQuicklookTop = bounds.Top;
            AppDelegate.AppSetting.StickyQuicklookLeft = bounds.Left;
            AppDelegate.AppSetting.StickyQuicklookWidth = bounds.Width;
            AppDelegate.AppSetting.StickyQuicklookHeight = bounds.Height;
            AppDelegate.AppSetting.StickyQuicklookState = WindowState == WindowState.Maximized ? 1 : 0;
            AppDelegate.AppSetting.Save();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            if (WorkspaceWindow.Quicklook == this) WorkspaceWindow.Quicklook = null;
            base.OnClosed(e);
        }
    }
}
