/*
 * Shows a database function's creation statement in an editor and passes user edits back to its
 * SQLItem. The constructor sets the header and name field and makes the editor read-only when
 * ShouldAlowEditing refuses. The first Loaded event starts LoadDataAsync, which fetches the
 * definition through DatabaseSv.Queue unless the item is still to be inserted. DataLoadingState
 * decides which calls act: LoadItemIfNeeded acts only from Idle, and ReloadItemIfNeeded only from
 * Loaded. FunctionQueryEditorTextChanged is detached around every programmatic SetText and
 * reattached only when editing is allowed, so only typed text reaches Item.UpdateCreationStatement
 * and CreationStatementChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Models;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Tab showing the definition of a function
    /// </summary>
    public class FunctionTab : ItemTabBase
    {
        /// <summary>
        /// Idle until the first load. LoadDataAsync moves it to Loading, or to Reloading when it
        /// was Loaded, and always ends at Loaded, even after a failed or empty fetch.
        /// </summary>
        private LoadingState DataLoadingState;
        public event ClosedEventHandler Closed; // Define the Closed event
        public readonly FunctionViewController FunctionController = new FunctionViewController();
        public event EventHandler CreationStatementChanged;
        /// <summary>
        /// Negative available sizes become zero before measuring, and a finite available width is
        /// reported as the width. For example, 300 by -5 is measured as 300 by 0 and reports width
        /// 300.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var safeSize = availableSize;
            if (safeSize.Width < 0)
                safeSize.Width = 0;
            if (safeSize.Height < 0)
                safeSize.Height = 0;

            var measured = base.MeasureOverride(safeSize);
            measured.Width = double.IsInfinity(safeSize.Width) ? measured.Width : safeSize.Width;
            return new Size(Math.Max(measured.Width, 0), Math.Max(measured.Height, 0));
        }
        
        public FunctionTab(SQLItem item, DatabaseService database) : base(item, database)
        {
            SetResourceReference(FrameworkElement.StyleProperty, typeof(TabItem));
            DatabaseSv = database;
            Item = item;
            SetHeader(item);
            this.Content = FunctionController;
            FunctionController.EditorController.AutoCompletionSv.DatabaseSv = database;
            FunctionController.NameField.Text = item.WillInsert ? "" : item.Name;

            // A read-only editor also has autocompletion turned off, and no text handler is
            // attached to it later.
            if (!ShouldAlowEditing())
            {
                FunctionController.EditorController.QueryEditor.IsReadOnly = true;
                FunctionController.EditorController.AutoCompletionSv.IsEnabled = false;
            }
            this.Loaded += FunctionTabLoaded;
        }

        private void FunctionTabLoaded(object sender, RoutedEventArgs e)
        {
            // Detached first, so a later Loaded, such as when the tab is re-added to the tree,
            // does not start another load.
            this.Loaded -= FunctionTabLoaded;
            LoadItemIfNeeded();
        }

        public void SetItem(SQLItem item)
        {
            Item = item;
            SetHeader(item);
            FunctionController.NameField.Text = item.WillInsert ? "" : item.Name;
        }

        public void LoadItemIfNeeded()
        {
            // Only the first request loads; while Loading, Reloading or Loaded it does nothing.
            if (DataLoadingState != LoadingState.Idle)
                return;

            LoadDataAsync();
        }

        public void ReloadItemIfNeeded()
        {
            // Reloads only after a finished load, so a request before or during the first load is
            // dropped.
            if (DataLoadingState != LoadingState.Loaded)
                return;

            LoadDataAsync();
        }

        private void FunctionQueryEditorTextChanged(object sender, EventArgs e)
        {
            if (Item == null) return;
            // The first typed edit clears IsUnusedTab, which also turns off the header's italic
            // style.
            IsUnusedTab = false;
            Item.UpdateCreationStatement(FunctionController.EditorController.QueryEditor.Text);
            CreationStatementChanged?.Invoke(sender, e);
        }

        public void SetHeader(SQLItem item)
        {
            var tabHeader = new TabHeader(item.Name)
            {
                ToolTip = item.Schema + "." + item.Name
            };
            
            tabHeader.NameTbl.FontStyle = IsUnusedTab ? FontStyles.Italic : FontStyles.Normal;
            
            this.Header = tabHeader;
        }
        
        public void DiscardChanges()
        {
            var allowEditing = ShouldAlowEditing();
            // Removing the handler before adding it keeps at most one subscription. It also keeps
            // SetText from counting as an edit that would write the reset text, or the warning,
            // back into Item.
            FunctionController.EditorController.QueryEditor.TextChanged -= FunctionQueryEditorTextChanged;
            if (allowEditing)
                FunctionController.EditorController.SetText(Item.CreationStatement);
            else
            {
                // Show the user the warning and not subscribe the text changed event
                FunctionController.EditorController.SetText(WarningMessage() + "\n" + Item.CreationStatement);
            }
            if (allowEditing)
                FunctionController.EditorController.QueryEditor.TextChanged += FunctionQueryEditorTextChanged;
        }

        public async Task LoadDataAsync()
        {
            if (DataLoadingState == LoadingState.Loaded)
                DataLoadingState = LoadingState.Reloading;
            else
                DataLoadingState = LoadingState.Loading;
            
            var allowEditing = ShouldAlowEditing();
            // Unsubscribe event during load content on editor
            FunctionController.EditorController.QueryEditor.TextChanged -= FunctionQueryEditorTextChanged;
            // An item not yet in the database has nothing to fetch, so the editor is seeded with
            // LastCreationStatement and no warning is prepended.
            if (Item.WillInsert)
            {
                FunctionController.EditorController.SetText(Item.LastCreationStatement);
                if (allowEditing)
                    FunctionController.EditorController.QueryEditor.TextChanged += FunctionQueryEditorTextChanged;
                DataLoadingState = LoadingState.Loaded;
                return;
            }

            QueryResultInterface ResDefine = null;
            try
            {
                // The fetch runs as a job on the service queue; the closure writes ResDefine,
                // which is read after the await.
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    // Fetch latest item definition
                    ResDefine = DatabaseSv.FetchItemDefinition(Item);
                });
            }
            catch (Exception)
            {
                // A failed fetch is treated like an empty result, so the editor and state recover.
                ResDefine = null;
            }

            if (ResDefine != null && ResDefine.Rows.Count > 0)
            {
                // Only the first row supplies the definition. A null or empty result leaves both
                // the editor and Item.CreationStatement as they were.
                Item.CreationStatement = DatabaseHelper.GetItemDefinition(ResDefine.Rows[0]);
                if (allowEditing)
                    FunctionController.EditorController.SetText(Item.CreationStatement);
                else
                    FunctionController.EditorController.SetText(WarningMessage() + "\n" + Item.CreationStatement);
            }
            // Subscribe event after load content on editor
            if (allowEditing)
                FunctionController.EditorController.QueryEditor.TextChanged += FunctionQueryEditorTextChanged;
            DataLoadingState = LoadingState.Loaded;
        }
        
        // Method to raise the Closed event
        private void CloseTab(object sender, EventArgs e)
        {
            this.Closed?.Invoke(this);
        }

        /// <summary>
        /// Starts true when the workspace uses native tabs, so such a tab's header begins in
        /// italics until its first edit; IsUnusedTab reads and writes this field.
        /// </summary>
        private bool _isTabbed = AppDelegate.AppSetting.WorkspaceTabMode == (int)WorkspaceTabMode.NativeTab;
        private string WarningMessage()
        {
            return string.Format(Localizer.Localized("Comment_melsavel_does_not_support_editing_funtion_at_moment"),
                DatabaseSv.connection.Driver().ToString());
        }
        
        private bool ShouldAlowEditing()
        {
            // PostgreSQL versions below 9 do not allow editing
            var database = DatabaseSv.database;
            // Without a database, or for any driver other than PostgreSQL, editing is allowed.
            if (database != null)
            {
                if (database.Driver() == SQLDriver.PostgreSQL)
                {
                   var version =  StringUtils.GetPGVersion(database.Version);
                    if (version < 9)
                        return false;
                }
            }
            return true;
        }
        public bool IsUnusedTab
        {
            get { return _isTabbed; }
            set
            {
                _isTabbed = value;
                UpdateHeaderTabbedStyle(value);
            }
        }

        private void UpdateHeaderTabbedStyle(bool isTabbed)
        {
            if (Header is TabHeader tabHeader)
                tabHeader.NameTbl.FontStyle = isTabbed ? FontStyles.Italic : FontStyles.Normal;
        }

        /// <summary>
        /// Reloads whatever DataLoadingState holds, unlike ReloadItemIfNeeded; the returned task is
        /// not awaited.
        /// </summary>
        public override void ReloadTabData()
        {
            LoadDataAsync();
        }
    }
}
