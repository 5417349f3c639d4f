/*
 * Shows a connection's metrics boards as a tree and turns clicks, selection changes and
 * context-menu choices into events for the hosting window. SetData stores the database service and
 * loads boards from a per-connection folder into originalSource. FilterSource then rebuilds the
 * bound BoardsSource from originalSource and restores a selection. HandlePreviewMouseDown records
 * the clicked item before selection and right-click handlers run. Rename, duplicate, import,
 * export and object deletion are only raised as events, while board deletion and new-board
 * creation touch the file system here and then reload.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;

namespace MelsaVel.Source.Windows.Metrics
{
    public class MetricsBoardTreeView : TreeView
    {
        /// <summary>
        /// The bool is false when a board itself is selected and true when the board is raised as
        /// the owner of a selected MetricsObject.
        /// </summary>
        public delegate void BoardClickedEventHandler(MetricsBoard board, bool isItemSelected);
        public event BoardClickedEventHandler BoardClicked;
        public delegate void ObjectClickedEventHandler(MetricsObject mObject);
        public event ObjectClickedEventHandler ObjectClicked;
        public delegate void BoardRequestActionOnObjectEventHandler(MetricsObject mObject);
        public event BoardRequestActionOnObjectEventHandler RequestDeleteItem;
        public event BoardRequestActionOnObjectEventHandler RequestDuplicateItem;
        public delegate void BoardTreeRequestRenameBoardEventHandler(MetricsBoard board);
        public event BoardTreeRequestRenameBoardEventHandler RequestRenameBoard;
        public delegate void BoardTreeExportEventHandler(MetricsBoard board);
        public event BoardTreeExportEventHandler ExportBoard;
        public delegate void BoardTreeImportEventHandler();
        public event BoardTreeImportEventHandler ImportBoard;
        /// <summary>
        /// Receives the file path of the board whose file DeleteItem just removed.
        /// </summary>
        public event Action<string> BoardDeleted;

        /// <summary>
        /// Null until SetData runs; LoadSource and NewBoard return without effect while it is null.
        /// </summary>
        public DatabaseService? DatabaseSv { get; set; }
        /// <summary>
        /// File paths of expanded items, kept across reloads so LoadSource can restore each board's
        /// IsExpanded.
        /// </summary>
        private List<string> ExpandingPaths = new List<string>();
        /// <summary>
        /// Last keyword given to FilterSource, reused when boards are added or reloaded so the
        /// current filter stays applied.
        /// </summary>
        private string Keyword = string.Empty;
        /// <summary>
        /// Re-entrancy guard for FilterSource: a call made while a filter pass is running returns
        /// at once instead of clearing BoardsSource mid-rebuild.
        /// </summary>
        private bool IsSearching = false;
        //Filtering
        public List<MetricsBoard> originalSource = new List<MetricsBoard>();
        /// <summary>
        /// The filtered, sorted view bound as ItemsSource; it is rebuilt from originalSource on
        /// every FilterSource call.
        /// </summary>
        public ObservableCollection<MetricsBoard> BoardsSource { get; set; } = new ObservableCollection<MetricsBoard>();
        public MetricsBoardTreeView() : base()
        {
            // Binding to the collection instance means the Clear and Add calls in FilterSource
            // update the tree, so BoardsSource must not be replaced by a new collection.
            Binding binding = new Binding
            {
                Source = BoardsSource
            };
            SetBinding(ItemsSourceProperty, binding);
            PreviewMouseDown += HandlePreviewMouseDown;
            MouseRightButtonDown += HandleRightButtonDown;
            SelectedItemChanged += HandleSelectedItemChanged;
            // Expanded and Collapsed bubble up from every TreeViewItem, so one handler on the tree
            // covers all nodes.
            AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(GroupExpanded));
            AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler(GroupCollapsed));
        }

        private void HandleSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)

        {
            // A board selection raises BoardClicked with false; an object selection raises
            // BoardClicked with true for its owning board and then ObjectClicked. An object whose
            // ID is in no displayed board raises nothing.
            var item = e.NewValue;
            var board = item as MetricsBoard;
            if (board != null)
            {
                BoardClicked?.Invoke(board, false);
            }
            var mObject = item as MetricsObject;
            if (mObject != null)
            {
                var findBoard = FindBoardByObjectID(mObject.ID);
                if (findBoard != null)
                {
                    BoardClicked?.Invoke(findBoard, true);
                    // Dispatcher.Invoke runs synchronously when already on the UI thread, so
                    // ObjectClicked still fires after BoardClicked.
                    Dispatcher.Invoke(() =>
                    {
                        ObjectClicked?.Invoke(mObject);
                    });
                }
            }
        }

        public void SetData(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            ReloadSource();
        }
        public object? ClickedItem { get; private set; }
        /// <summary>
        /// Preview events tunnel before the tree changes selection and before MouseRightButtonDown,
        /// so ClickedItem already holds the item under the pointer when those handlers read it.
        /// </summary>
        private void HandlePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dependencyObject)
            {
                if (ViewUtils.VisualUpwardSearch<TreeViewItem>(dependencyObject) is TreeViewItem treeViewItem)
                {
                    // For containers generated from ItemsSource, Header is the data item, so
                    // ClickedItem is a MetricsBoard or MetricsObject rather than the visual.
                    ClickedItem = treeViewItem.Header;
                    return;
                }
            }
            // A click outside any TreeViewItem clears ClickedItem, which makes the context menu
            // show only New and Import.
            ClickedItem = null;
        }

        public void AddBoard(MetricsBoard board)
        {
            // FilterSource rebuilds the displayed list, and SelectItem then moves the selection to
            // the new board, overriding the one FilterSource restored.
            originalSource.Add(board);
            FilterSource(Keyword);
            SelectItem(board);
        }

        public void AddBoardKeepingSelection(MetricsBoard board)
        {
            // Paths are compared case-insensitively, so "A.metricsboard" and "a.metricsboard"
            // count as the same board and the second is ignored.
            if (originalSource.Any(o => string.Equals(o.FilePath, board.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            originalSource.Add(board);
            // No SelectItem call follows, so FilterSource keeps the previous selection when that
            // board is still visible.
            FilterSource(Keyword);
        }

        public void ReloadSource()
        {
            // Clearing first prevents boards from the previous load from being duplicated when
            // LoadSource appends.
            originalSource.Clear();
            LoadSource();
        }

        private void LoadSource()
        {
            if (DatabaseSv == null) { return; }
            // Boards are stored in a folder per connection ID, so each connection sees only its
            // own boards.
            string metricsFolderPath = SystemService.GetMetricsPath($"Metrics\\{DatabaseSv.connection.ID}");
            var results = HistoryService.LoadMetricsBoards(metricsFolderPath);
            foreach (var board in results)
            {
                // Restores expansion from ExpandingPaths; a board whose path is not recorded
                // starts collapsed.
                board.IsExpanded = ExpandingPaths.Contains(board.FilePath) ? true : false;
                originalSource.Add(board);
            }

            //Create new If none exist
            if (originalSource.Count == 0)
            {
                try
                {
                    // A fixed name is enough here because the folder has no boards yet; NewBoard
                    // handles name clashes.
                    string newMetricsFilePath = $"{metricsFolderPath}\\untitled metrics.metricsboard";
                    // File.Create returns an open stream; disposing it at once releases the handle
                    // so the empty file can be opened later.
                    using (File.Create(newMetricsFilePath)) { }
                    var newBoard = new MetricsBoard(newMetricsFilePath);
                    originalSource.Add(newBoard);
                }
                catch (Exception exc)
                {
                    Alert.Show(exc.Message, "Error", new AlertOption() { Owner = Window.GetWindow(this) });
                    // Returning here skips FilterSource, so BoardsSource is not rebuilt after a
                    // failed create.
                    return;
                }
            }
            FilterSource(Keyword);
        }

        public void FilterSource(string keyword)
        {
            // SelectItem raises BoardClicked, and a handler may call back into FilterSource; the
            // flag stops that nested call.
            if (IsSearching) { return; }
            IsSearching = true;
            Keyword = keyword;
            // Captured before BoardsSource is cleared, because clearing the bound collection can
            // drop the tree's selection; it is null when a MetricsObject is selected.
            var currentSelectedBoard = SelectedItem as MetricsBoard;
            // Filters the full list by the keyword, matched against each board's Name with the
            // app's configured matching strategy.
            var results = RegexFilter.Filter(keyword, originalSource, AppDelegate.AppSetting.SearchMatchingStategy, item => item.Name);
            // Sorting on lowercased names puts "Alpha" before "beta" even though uppercase letters
            // would otherwise order differently.
            results.Sort((l, r) => l.Name.ToLower().CompareTo(r.Name.ToLower()));
            List<object> finalResults = new List<object>();
            finalResults.AddRange(results);
            BoardsSource.Clear();
            foreach (var item in finalResults)
            {
                if (item is MetricsBoard board) { BoardsSource.Add(board); }
            }
            // Selection is restored in priority order: the previously selected board, then the
            // item last clicked, then the first board in the list. Each successful branch resets
            // IsSearching before returning.
            if (currentSelectedBoard != null)
            {
                //Select Current Item
                var foundItem = FindItem(currentSelectedBoard, finalResults);
                if (foundItem != null)
                {
                    SelectItem(foundItem);
                    IsSearching = false;
                    return;
                }
            }

            //Select Clicked Item
            if (ClickedItem != null)
            {
                var foundItem = FindItem(ClickedItem, finalResults);
                if (foundItem != null)
                {
                    SelectItem(foundItem);
                    IsSearching = false;
                    return;
                }
            }

            //Select First Item
            if (finalResults.Count > 0)
            {
                // With an empty result no item is selected and no BoardClicked is raised.
                if (finalResults[0] is MetricsBoard board)
                {
                    SelectItem(board);
                }
            }
            IsSearching = false;
        }

        public void SelectItem(object item)
        {
            // A board is selected by clearing IsSelected on every displayed board and object and
            // then setting it on the board; BoardClicked is raised with false.
            if (item is MetricsBoard board)
            {
                foreach (var bd in BoardsSource)
                {
                    bd.IsSelected = false;
                    foreach (var o in bd.Objects)
                    {
                        o.IsSelected = false;
                    }
                }
                board.IsSelected = true;
                BoardClicked?.Invoke(board, false);
            }
            // An object argument does not change any IsSelected flag; it only raises BoardClicked
            // with true for its owning board and then ObjectClicked.
            var mObject = item as MetricsObject;
            if (mObject != null)
            {
                var findBoard = FindBoardByObjectID(mObject.ID);

                if (findBoard != null)
                {
                    BoardClicked?.Invoke(findBoard, true);
                    Dispatcher.Invoke(() =>
                    {
                        ObjectClicked?.Invoke(mObject);
                    });
                }
            }
        }

        /// <summary>
        /// Clears every selection flag first, so a single item ends up selected; an unknown ID
        /// leaves nothing selected.
        /// </summary>
        public void SelectObjectByID(string id)
        {
            foreach (var bd in BoardsSource)
            {
                bd.IsSelected = false;
                foreach (var o in bd.Objects)
                {
                    o.IsSelected = false;
                }
            }
            var findObject = FindObjectByID(id);

            if (findObject != null)
            {
                var findBoard = FindBoardByObjectID(id);

                if (findBoard != null)
                {
                    // The owning board is expanded so the selected object is shown as a visible
                    // child.
                    if (!findBoard.IsExpanded)
                    {
                        findBoard.IsExpanded = true;
                    }
                }
                findObject.IsSelected = true;
            }
        }

        /// <summary>
        /// Also clears every selection flag; the board is searched only in BoardsSource, so a board
        /// hidden by the filter cannot be selected.
        /// </summary>
        public void SelectBoardByID(string id)
        {
            foreach (var bd in BoardsSource)
            {
                bd.IsSelected = false;
                foreach (var o in bd.Objects)
                {
                    o.IsSelected = false;
                }
            }
            var findBoard = FindBoardByID(id);

            if (findBoard != null)
            {
                findBoard.IsSelected = true;
            }
        }

        /// <summary>
        /// Recursive lookup that matches by ID, not by reference, so a board or object recreated by
        /// a reload is still found. A board target is compared against boards at this level and
        /// then searched for among their Objects; an object target is compared against objects and
        /// searched for inside each board's Objects.
        /// </summary>
        private object? FindItem(object item, List<object> items)
        {
            foreach (var objectItem in items)
            {
                //If BoardID is the objectID item
                var board = item as MetricsBoard;
                if (board != null)
                {
                    var objectBoard = objectItem as MetricsBoard;
                    if (objectBoard != null)
                    {
                        //Check if current Board is object Board
                        if (board.ID == objectBoard.ID)
                        {
                            return objectBoard;
                        }

                        //Check if Current Board has the item
                        List<object> children = new List<object>();
                        foreach (var obj in objectBoard.Objects)
                        {
                            children.Add(obj);
                        }
                        // Children are MetricsObjects, so within the nested call a board target
                        // matches none of them and the result is null.
                        var find = FindItem(item, children);
                        if (find != null)
                        {
                            return find;
                        }
                    }
                }

                //If ObjectID is the objectID item
                var obj1 = item as MetricsObject;
                if (obj1 != null)
                {
                    //Check if Current Object is the selected Object
                    var mObject = objectItem as MetricsObject;
                    if (mObject != null)
                    {
                        if (obj1.ID == mObject.ID)
                        {
                            return mObject;
                        }
                    }

                    //Check if Current Board is the selected Object
                    var objectBoard1 = objectItem as MetricsBoard;
                    if (objectBoard1 != null)
                    {
                        //Check if Current Board has the item
                        List<object> children = new List<object>();
                        foreach (var obj2 in objectBoard1.Objects)
                        {
                            children.Add(obj2);
                        }
                        var find = FindItem(item, children);
                        if (find != null)
                        {
                            return find;
                        }
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Returns the first displayed board that holds an object with this ID; boards hidden by
        /// the filter are not searched.
        /// </summary>
        private MetricsBoard? FindBoardByObjectID(string id)
        {
            if (id == null)
            {
                return null;
            }
            if (BoardsSource.Count == 0)
            {
                return null;
            }
            foreach (var board in BoardsSource)
            {
                foreach (var o in board.Objects)
                {
                    if (id == o.ID)
                    {
                        return board;
                    }
                }
            }
            return null;
        }

        private MetricsBoard? FindBoardByID(string id)
        {
            if (id == null)
            {
                return null;
            }
            if (BoardsSource.Count == 0)
            {
                return null;
            }
            foreach (var board in BoardsSource)
            {
                if (id == board.ID)
                {
                    return board;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as FindBoardByObjectID but returns the object itself.
        /// </summary>
        private MetricsObject? FindObjectByID(string id)
        {
            if (id == null)
            {
                return null;
            }
            if (BoardsSource.Count == 0)
            {
                return null;
            }
            foreach (var board in BoardsSource)
            {
                foreach (var o in board.Objects)
                {
                    if (id == o.ID)
                    {
                        return o;
                    }
                }
            }
            return null;
        }

        public void RemoveObjectWithID(string id)
        {
            if (id == null)
            {
                return;
            }

            var board = FindBoardByObjectID(id);
            if (board != null)
            {
                // Removal works from a copy, because removing from board.Objects while enumerating
                // it would throw; every object with that ID in the owning board is removed.
                var tmpObjects = board.Objects.ToList();
                var rm = tmpObjects.FindAll(o => o.ID == id);
                foreach (var o in rm)
                {
                    board.Objects.Remove(o);
                }
            }
        }

        /// <summary>
        /// Marks boards whose files are gone as deleted and drops them from originalSource.
        /// Enumerating a copy allows removal inside the loop. BoardsSource is not changed until
        /// FilterSource runs.
        /// </summary>
        public void CleanupDeletedBoards()
        {
            var tmpBoards = originalSource.ToList();
            foreach (var board in tmpBoards)
            {
                if (!File.Exists(board.FilePath))
                {
                    board.IsDeleted = true;
                    originalSource.Remove(board);
                }
            }
        }

        /// <summary>
        /// Adds the selected item's FilePath when it is a Query; the check keeps ExpandingPaths
        /// free of duplicates.
        /// </summary>
        private void GroupExpanded(object sender, RoutedEventArgs e)
        {
            var group = SelectedItem as Query;
            if (group != null && !ExpandingPaths.Contains(group.FilePath))
            {
                ExpandingPaths.Add(group.FilePath);
            }
        }

        /// <summary>
        /// Removes the path so the item starts collapsed after the next LoadSource.
        /// </summary>
        private void GroupCollapsed(object sender, RoutedEventArgs e)
        {
            var group = SelectedItem as Query;
            if (group != null && ExpandingPaths.Contains(group.FilePath))
            {
                ExpandingPaths.Remove(group.FilePath);
            }
        }

        private void HandleRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Uses ClickedItem, already set by the preview handler, instead of the selected item,
            // so the menu fits the node under the pointer.
            ShowContextMenu(ClickedItem);
        }

        private void ShowContextMenu(object? item)
        {
            ContextMenu contextMenu = new ContextMenu();

            // The menu depends on what was clicked. A board offers new, rename, delete, import and
            // export; an object offers duplicate and delete; empty space offers new and import.
            bool isItem = item is MetricsBoard;
            bool isObject = item is MetricsObject;

            MenuItem newBoard = new MenuItem() { Header = Localizer.Localized("New_dots") };
            MenuItem renameMenu = new MenuItem() { Header = Localizer.Localized("Menu_Rename_dots") };
            // Each menu item carries the clicked item as CommandParameter, which its Click handler
            // reads back.
            renameMenu.CommandParameter = ClickedItem;
            MenuItem deleteMenu = new MenuItem() { Header = Localizer.Localized("Delete") };
            deleteMenu.CommandParameter = ClickedItem;
            MenuItem duplicateMenu = new MenuItem() { Header = Localizer.Localized("Duplicate") };
            duplicateMenu.CommandParameter = ClickedItem;
            MenuItem importMenu = new MenuItem() { Header = Localizer.Localized("Menu_Import_Metrics_Board") };
            importMenu.CommandParameter = ClickedItem;
            MenuItem exportMenu = new MenuItem() { Header = Localizer.Localized("Menu_Export_Metrics_Board") };
            exportMenu.CommandParameter = ClickedItem;


            newBoard.Click += NewBoard;
            duplicateMenu.Click += DuplicateItem;
            deleteMenu.Click += DeleteItem;
            renameMenu.Click += RenameBoard;
            importMenu.Click += ImportMetricsBoard;
            exportMenu.Click += ExportMetricsBoard;

            if (isItem)
            {
                contextMenu.Items.Add(newBoard);
                contextMenu.Items.Add(renameMenu);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(deleteMenu);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(importMenu);
                contextMenu.Items.Add(exportMenu);
            }
            else if (isObject)
            {
                contextMenu.Items.Add(duplicateMenu);
                contextMenu.Items.Add(deleteMenu);
            }
            else
            {
                contextMenu.Items.Add(newBoard);
                contextMenu.Items.Add(importMenu);
            }

            // Setting IsOpen shows a newly built menu on every right-click, so no menu state is
            // shared between clicks.
            contextMenu.IsOpen = true;
        }

        public void NewBoard(object sender, RoutedEventArgs e)
        {
            if (DatabaseSv == null) { return; }
            try
            {
                string metricsFolderPath = SystemService.GetMetricsPath($"Metrics\\{DatabaseSv.connection.ID}");
                string newMetricsFilePath = $"{metricsFolderPath}\\untitled metrics.metricsboard";
                // Picks the first free name: if "untitled metrics.metricsboard" exists it tries
                // "untitled metrics 1.metricsboard", then "untitled metrics 2.metricsboard", and
                // so on.
                int i = 1;
                while (File.Exists(newMetricsFilePath))
                {
                    newMetricsFilePath = metricsFolderPath + string.Format("\\untitled metrics {0}.metricsboard", i);
                    i++;
                }
                using (File.Create(newMetricsFilePath)) { }
                var newBoard = new MetricsBoard(newMetricsFilePath);
                // AddBoard also applies the current filter, so a keyword that does not match
                // "untitled metrics" leaves the new board out of the visible tree.
                AddBoard(newBoard);
                AppDelegate.LogEvent("Add new metrics board", "metrics", "info");
            }
            catch (Exception exc)
            {
                // Any failure to resolve the folder or create the file is shown as an alert, and
                // no board is added.
                Alert.Show(exc.Message, "Error", new AlertOption() { Owner = Window.GetWindow(this) });
            }
        }

        private void RenameBoard(object sender, RoutedEventArgs e)
        {
            var menu = sender as MenuItem;
            if (menu != null)
            {
                // Rename is only raised for a board; the handler performs the actual rename.
                var data = menu.CommandParameter as MetricsBoard;
                if (data != null)
                {
                    RequestRenameBoard?.Invoke(data);
                }
            }
        }

        private void DuplicateItem(object sender, RoutedEventArgs e)
        {
            var menu = sender as MenuItem;
            if (menu != null)
            {
                var data = menu.CommandParameter as MetricsObject;
                if (data != null)
                {
                    RequestDuplicateItem?.Invoke(data);
                }
            }
        }

        private void DeleteItem(object sender, RoutedEventArgs e)
        {
            var menu = sender as MenuItem;
            if (menu != null)
            {
                // Boards are deleted here: the file is removed, the board is marked deleted,
                // BoardDeleted gets the path and the list reloads from disk. A missing file makes
                // the click do nothing.
                var data = menu.CommandParameter as MetricsBoard;
                if (data != null)
                {
                    if (!File.Exists(data.FilePath))
                    {
                        return;
                    }

                    File.Delete(data.FilePath);
                    data.IsDeleted = true;
                    BoardDeleted?.Invoke(data.FilePath);
                    // Reloading from disk rather than removing one entry keeps originalSource in
                    // step with the files that remain; if none remain, LoadSource creates a new
                    // untitled board.
                    ReloadSource();
                }

                // Objects are not deleted here; the request goes to RequestDeleteItem subscribers.
                var mObject = menu.CommandParameter as MetricsObject;
                if (mObject != null)
                {
                    RequestDeleteItem?.Invoke(mObject);
                }
            }
        }

        private void ImportMetricsBoard(object sender, RoutedEventArgs e)
        {
            // Takes no board argument because an import adds a new board rather than acting on the
            // clicked one.
            ImportBoard?.Invoke();
        }

        private void ExportMetricsBoard(object sender, RoutedEventArgs e)
        {
            var menu = sender as MenuItem;
            if (menu != null)
            {
                var data = menu.CommandParameter as MetricsBoard;
                if (data != null)
                {
                    ExportBoard?.Invoke(data);
                }
            }
        }

    }
}
