/*
 * A quick-open panel that fuzzy-scores the names of tables, functions, sequences, databases,
 * schemas and favorite queries against the text box and lists the 20 best matches in a tree.
 * LoadDataSource must be called first; until then the key, double-click and text handlers return
 * at once. Each text change rebuilds OpenAnythingItems and selects the first entry, and the arrow
 * keys move that selection. Return or double-click closes the panel, then either raises
 * LoadItemEvent or, when the service is disconnected, asks the hosting WorkspaceWindow to show its
 * reconnect dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StringScore;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class OpenAnythingController : UserControl
    {
        /// <summary>
        /// Both invokes in this control pass newTab as false and cache as null.
        /// </summary>
        public delegate void OpenAnythingLoadItemEventHandler(object item , bool newTab , ItemTabCache cache);
        /// <summary>
        /// Holds mixed item types, at most 20 at a time, and is cleared and refilled on every
        /// search.
        /// </summary>
        public ObservableCollection<object> OpenAnythingItems { get; } = new ObservableCollection<object>();
        public event OpenAnythingLoadItemEventHandler LoadItemEvent;
        public event EventHandler Closed;

        /// <summary>
        /// Stays null until LoadDataSource runs, and each handler checks it before doing anything.
        /// </summary>
        private DatabaseService DatabaseSv;
        public OpenAnythingController()
        {
            InitializeComponent();
        }
        /// <summary>
        /// When the service has no databases yet, LoadDatabases is put on the service's Queue
        /// instead of being called here, so database entries can be missing from searches that run
        /// before that work completes.
        /// </summary>
        public void LoadDataSource(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            if (DatabaseSv.Databases.Count == 0)
            {
                DatabaseSv.Queue.Enqueue(() =>
                {
                    DatabaseSv.LoadDatabases();
                });
            }
        }

        /// <summary>
        /// Ctrl+P and Escape are marked handled; the arrow keys and Return are left unhandled.
        /// </summary>
        private void SearchForAnythhingPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DatabaseSv == null)
            {
                return;
            }
            if (e.Key == Key.P && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                Closed?.Invoke(this, e);
                e.Handled = true;
                return;
            }
            // With text present, Escape only clears the text; a second Escape on the now empty box
            // closes the panel.
            if (e.Key == Key.Escape)
            {
                if (string.IsNullOrEmpty(OpenAnythingTextBox.Text))
                {
                    Closed?.Invoke(this, e);
                }
                else
                {
                    OpenAnythingTextBox.Text = "";
                }
                e.Handled = true;
                return;
            }
            // Navigation and opening need at least one item, which NextItem and PreviousItem also
            // rely on, since both index items[0].
            if (OpenAnythingItems.Count == 0)
            {
                return;
            }
            var selectedItem = OpenAnythingListTree.SelectedItem;
            if (e.IsDown)
            {
                if (e.Key == Key.Down)
                {
                    // The selection moves through the item's TreeViewItem container; if
                    // ContainerFromItem returns no container, the selection stays where it was.
                    var nextItem = NextItem(OpenAnythingItems, selectedItem);
                    var nextContainer = OpenAnythingListTree.ItemContainerGenerator.ContainerFromItem(nextItem) as TreeViewItem;
                    if (nextContainer != null)
                    {
                        nextContainer.IsSelected = true;
                    }
                }
                if (e.Key == Key.Up)
                {
                    var prevItem = PreviousItem(OpenAnythingItems, OpenAnythingListTree.SelectedItem);
                    var prevContainer = OpenAnythingListTree.ItemContainerGenerator.ContainerFromItem(prevItem) as TreeViewItem;
                    if(prevContainer != null)
                    {
                        prevContainer.IsSelected = true;
                    }
                }
                // selectedItem was read before the text is cleared, so the entry being opened is
                // kept even if the list is rebuilt.
                if (e.Key == Key.Return && selectedItem != null)
                {
                    OpenAnythingTextBox.Text = "";
                    Closed?.Invoke(this, e);
                    // While disconnected, the item is not opened; a flag is set and the reconnect
                    // dialog is requested instead.
                    if (DatabaseSv.IsDisconnected)
                    {
                        AppDelegate.ShouldShowDisconnectedWarning = true;
                        var ws = Window.GetWindow(this) as WorkspaceWindow;
                        if (ws != null)
                        {
                            ws.ShowReconnectDialog();
                        }
                    }
                    else
                    {
                        LoadItemEvent?.Invoke(selectedItem, false, null);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Return, which opens any selected entry, this only opens a selection that is an
        /// SQLItem, and only when the sender is a TreeViewItem.
        /// </summary>
        private void OpenAnythingDoubleClick(object sender, MouseButtonEventArgs args)
        {
            if (DatabaseSv == null)
            {
                return;
            }
            if (sender is TreeViewItem)
            {
                if (OpenAnythingListTree.SelectedItem is SQLItem item)
                {
                    OpenAnythingTextBox.Text = "";
                    Closed?.Invoke(this, args);
                    if (DatabaseSv.IsDisconnected)
                    {
                        AppDelegate.ShouldShowDisconnectedWarning = true;
                        var ws = Window.GetWindow(this) as WorkspaceWindow;
                        if (ws != null)
                        {
                            ws.ShowReconnectDialog();
                        }
                    }
                    else
                    {
                        LoadItemEvent?.Invoke(item, false, null);
                    }
                }
            }
        }

        #region Support

        /// <summary>
        /// Returns next item in the List, staying on the last item at the end
        /// </summary>
        private object NextItem(ObservableCollection<object> items, object currentItem)
        {
            // A null selection starts at the first item. A selection not in the list gives IndexOf
            // -1, so items[0] is returned. With 5 items, index 4 returns items[4], so the
            // selection stops at the end rather than wrapping.
            if (currentItem == null)
            {
                return items[0];
            }
            var i = items.IndexOf(currentItem);
            if (i == items.Count - 1)
            {
                return items[i];
            }
            return items[i + 1];
        }
        
        /// <summary>
        /// Mirrors NextItem. At index 0 it stays on the first item, and with no selection it also
        /// returns the first item.
        /// </summary>
        private object PreviousItem(ObservableCollection<object> items, object currentItem)
        {
            if (currentItem == null)
            {
                return items[0];
            }
            var i = items.IndexOf(currentItem);

            if (i == 0)
            {
                return items[0];
            }

            // A selection that is no longer in the collection jumps to the last item; for example,
            // with 5 items it returns items[4].
            if(i < 0)
            {
                return items[items.Count - 1];
            }

            return items[i - 1];
        }

        #endregion

        private void SearchForAnything(object sender, TextChangedEventArgs e)
        {
            // Searching needs a current database as well as the service, because HasSchema is read
            // from it below.
            if (DatabaseSv?.database == null)
            {
                return;
            }
            OpenAnythingItems.Clear();
            List<object> list = new List<object>();
            string m_KeyWord = OpenAnythingTextBox.Text;
            foreach (var item in DatabaseSv.Tables)
            {
                // The score is written onto the shared item itself. Items scoring 0 or less are
                // left out of the results.
                item.Score = ScoreSharp.score(item.Name , m_KeyWord , 0);
                if (item.Score > 0)
                {
                    list.Add(item);
                }
            }
            foreach (var item in DatabaseSv.Functions)
            {
                item.Score = ScoreSharp.score(item.Name , m_KeyWord , 0);
                if (item.Score > 0)
                {
                    list.Add(item);
                }
            }
            foreach (var item in DatabaseSv.Sequences)
            {
                item.Score = ScoreSharp.score(item.Name , m_KeyWord , 0);
                if (item.Score > 0)
                {
                    list.Add(item);
                }
            }
            foreach (var item in DatabaseSv.Databases)
            {
                item.Score = ScoreSharp.score(item.Name , m_KeyWord , 0);
                if (item.Score > 0)
                {
                    list.Add(item);
                }
            }
            // Schemas are only searched when the current database supports them. Each one is
            // wrapped in a new SQLSchema, so the scores are stored on those new objects.
            if (DatabaseSv.database.HasSchema)
            {
                foreach (var item in DatabaseSv.Schemas.Select(o => new SQLSchema(o)))
                {
                    item.Score = ScoreSharp.score(item.Name , m_KeyWord , 0);
                    if (item.Score > 0)
                    {
                        list.Add(item);
                    }
                }
            }
            list.AddRange(GetQueriesSource(m_KeyWord));
            // The key is typed as dynamic, so the differently declared Score properties can share
            // one sort. OrderByDescending is stable, so equal scores keep the gathering order:
            // tables, functions, sequences, databases, schemas, then queries.
            list = list.OrderByDescending(o =>
            {
                if (o is SQLItem sQLItem)
                {
                    return sQLItem.Score as dynamic;
                }
                if (o is SQLDatabase sQLDatabase)
                {
                    return sQLDatabase.Score as dynamic;
                }
                if (o is SQLSchema sQLSchema)
                {
                    return sQLSchema.Score as dynamic;
                }
                if (o is Query query)
                {
                    return query.Score as dynamic;
                }
                return o;
            }).ToList();
            // Only the 20 highest-scoring matches are shown.
            if (list.Count > 20)
            {
                list = list.Take(20).ToList();
            }
            foreach (var item in list)
            {
                OpenAnythingItems.Add(item);
            }
            if (OpenAnythingItems.Count > 0)
            {
                // Preselecting the best match lets Return open it straight away. If the container
                // has not been generated yet, nothing is selected.
                var container = OpenAnythingListTree.ItemContainerGenerator.ContainerFromItem(OpenAnythingItems[0]) as TreeViewItem;
                if (container != null)
                {
                    container.IsSelected = true;
                }
            }
            // Focus goes back to the text box so typing and key navigation continue there.
            OpenAnythingTextBox.Focus();
        }

        #region Query

        private List<Query> GetQueriesSource(string keyword)
        {
            List<Query> result = new List<Query>();
            // Results from every top-level favorite group are concatenated in group order.
            foreach (FavoriteSection favorite in AppDelegate.FavoriteGroups)
            {
                var anotherResult = GetQueryiesInGroup(favorite, keyword);
                result.AddRange(anotherResult);
            }
            return result;
        }

        /// <summary>
        /// Walks the group depth-first: queries are scored by name, nested sections are searched
        /// recursively, and other members are ignored. A query that is reachable through two groups
        /// is added twice.
        /// </summary>
        private List<Query> GetQueryiesInGroup(FavoriteSection group, string keyword)
        {
            List<Query> result = new List<Query>();
            foreach (var element in group.Members)
            {
                if (element is Query query)
                {
                    query.Score = ScoreSharp.score(query.Name , keyword , 0);
                    if (query.Score > 0)
                    {
                        result.Add(query);
                    }
                    continue;
                }
                if (element is FavoriteSection childGroup)
                {
                    var anotherResult = GetQueryiesInGroup(childGroup , keyword);
                    result.AddRange(anotherResult);
                }
            }
            return result;
        }
        #endregion

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops mouse-down from bubbling further up the element
            // tree.
            e.Handled = true;
        }
    }
}
