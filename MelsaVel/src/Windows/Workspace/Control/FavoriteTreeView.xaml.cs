/*
 * Shows favorite query files and their folder groups as a tree that can be filtered, edited
 * through context menus and rearranged by drag and drop. ReloadFavorites loads the groups on a
 * worker thread into the shared AppDelegate.FavoriteGroups list. FilterItems then rebuilds
 * FilteredFavorites, the bound list, from that list for the current keyword. Folder watchers on
 * user groups, and a 15-second timer for user groups that are unavailable, both lead back to
 * ReloadFavorites. Right-click builds a new menu for a query, a group or empty space, and the menu
 * handlers act on the right-clicked item. A drag stores its drop target in fields during Drop and
 * moves the file or folder on disk after DoDragDrop returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Layout;
using Query = MelsaVel.Source.Drivers.SQL.Base.Query;
using System.Diagnostics;

namespace MelsaVel.Source.Windows.Workspace.Control;

public class FavoriteTreeView : TreeView
{
    /// <summary>
    /// Counter raised by each ReloadFavorites call. A load whose captured value no longer matches
    /// when its background work ends throws its result away, so only the newest reload updates the
    /// tree.
    /// </summary>
    private int ReloadGeneration;
    /// <summary>
    /// Set by CleanUpForRemoval and checked after awaits, so reloads and folder checks that finish
    /// after removal change nothing.
    /// </summary>
    private bool IsRemoved;
    /// <summary>
    /// Created on first need by WatchUnavailableFolders and kept running only while some user group
    /// is unavailable.
    /// </summary>
    private DispatcherTimer? UnavailableFoldersTimer;
    /// <summary>
    /// Keeps CheckUnavailableFolders from starting a second Directory.Exists check while an earlier
    /// one is still being awaited.
    /// </summary>
    private bool IsCheckingUnavailableFolders;
    private ContextMenu CtxMenu;
    /// <summary>
    /// True from a menu's Opened event until about 300 ms after its Closed event. TreeViewMouseMove
    /// reads it so that a click on a menu entry does not start a drag.
    /// </summary>
    private bool IsContextMenuOpen = false;
    /// <summary>
    /// Position of the last left-button press, relative to this control. Both the drag-start and
    /// drag-over distance thresholds are measured from it.
    /// </summary>
    private Point _lastMouseDown;
    /// <summary>
    /// Item that was selected when the drag started. DragOver, Drop and the code after DoDragDrop
    /// read it instead of the drag data object.
    /// </summary>
    private object draggedItem;
    /// <summary>
    /// Tree item under the pointer at the drop, or null for blank space. CopyItem takes it as the
    /// destination.
    /// </summary>
    private TreeViewItem? _target;
    private object _dropPoint;
    /// <summary>
    /// Header of the tree item that was right-clicked last, or null for empty space. It is set
    /// before each context menu is built.
    /// </summary>
    public object ClickedItem { get; private set; }
    public DatabaseService? DatabaseSv { get; set; }
    /// <summary>
    /// The same list instance stays bound as ItemsSource. FilterItems clears and refills it, then
    /// calls Items.Refresh, because a List raises no change notifications.
    /// </summary>
    private List<FavoriteSection> FilteredFavorites { get; set; } = new List<FavoriteSection>();
    /// <summary>
    /// Last keyword given to FilterItems. ReloadFavorites passes it again, so a reload keeps the
    /// current filter.
    /// </summary>
    string Keyword = string.Empty;
    /// <summary>
    /// One watcher per user group. The set is replaced on every successful reload.
    /// </summary>
    private readonly List<DirectoryWatcher> Watchers = new List<DirectoryWatcher>();

    /// <summary>
    /// Callers in this file pass either a Query object or the file's text as a string as the
    /// sender, and always pass null event args.
    /// </summary>
    public event EventHandler? InsertQueryHandler;
    public event EventHandler? RunQueryHandler;
    public event EventHandler? OpenQueryInNewTabHandler;
    public event EventHandler? FavoriteReloadedHandler;

    /// <summary>
    /// Binds the filtered list and wires double-click, right-click and the three drag events.
    /// CleanUpForRemoval detaches the same handlers.
    /// </summary>
    public FavoriteTreeView()
    {
        ItemsSource = FilteredFavorites;
        AllowDrop = true;
        MouseDoubleClick += FavoriteDoubleClick;
        MouseRightButtonDown += OnPreviewMouseRightButtonDown;
        AddHandler(DragOverEvent, new DragEventHandler(TreeViewDragOver));
        AddHandler(MouseMoveEvent, new MouseEventHandler(TreeViewMouseMove));
        AddHandler(DropEvent, new DragEventHandler(TreeViewDrop));
    }

    public async void ReloadFavorites()
    {
        // The generation is taken before the await. If another reload starts in the meantime, this
        // one's result is dropped at the check below.
        int generation = ++ReloadGeneration;
        // The folder list is read on the UI thread, and only the loading of sections runs on the
        // thread pool.
        List<string> folders = HistoryService.ExtendedFolders();

        List<FavoriteSection> sections;
        try
        {
            sections = await Task.Run(() => HistoryService.LoadFavoriteSection(folders));
        }
        catch (Exception e)
        {
            // On failure the current groups, watchers and tree stay as they were, and
            // FavoriteReloadedHandler is not raised.
            AppDelegate.Logger($"Load queries error: {e.Message}");
            return;
        }

        if (generation != ReloadGeneration || IsRemoved)
        {
            return;
        }

        // Old watchers go before the group list changes. AddWatchers below creates a new set from
        // the new groups.
        RemoveWatchers();

        // The shared list is refilled in place, so anything holding this list instance sees the
        // new groups.
        AppDelegate.FavoriteGroups.Clear();
        AppDelegate.FavoriteGroups.AddRange(sections);

        // Completion items are built from the new sections only when a DatabaseService has been
        // set.
        DatabaseSv?.CompletionSource.BuildQueryItems(DatabaseSv, sections);
        // Reapplies the last keyword so that the filter and selection survive the reload.
        FilterItems(Keyword);
        AddWatchers();
        WatchUnavailableFolders();

        // Raised only after a reload that was current and succeeded.
        FavoriteReloadedHandler?.Invoke(this, null);
    }

    /// <summary>
    /// Starts the timer when any user group is unavailable and stops it otherwise. The timer is
    /// created once and reused, and its Tick handler is attached only at creation.
    /// </summary>
    private void WatchUnavailableFolders()
    {
        if (!AppDelegate.FavoriteGroups.Any(group => group.IsUserGroup && !group.IsAvailable))
        {
            UnavailableFoldersTimer?.Stop();
            return;
        }

        if (UnavailableFoldersTimer == null)
        {
            UnavailableFoldersTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            UnavailableFoldersTimer.Tick += CheckUnavailableFolders;
        }
        UnavailableFoldersTimer.Start();
    }

    /// <summary>
    /// Each tick checks on a worker thread whether any unavailable user-group folder now exists,
    /// and reloads if one does. Example: groups A (available) and B (unavailable) give missing =
    /// [B.Path]. Once B's folder appears, Any returns true and ReloadFavorites runs. That reload's
    /// WatchUnavailableFolders then stops the timer if no user group is unavailable any more.
    /// </summary>
    private async void CheckUnavailableFolders(object? sender, EventArgs e)
    {
        List<string> missing = AppDelegate.FavoriteGroups
            .Where(group => group.IsUserGroup && !group.IsAvailable)
            .Select(group => group.Path)
            .ToList();
        // Skips the tick when no folder is missing or when an earlier check has not finished.
        if (missing.Count == 0 || IsCheckingUnavailableFolders)
        {
            return;
        }

        IsCheckingUnavailableFolders = true;
        bool available;
        try
        {
            available = await Task.Run(() => missing.Any(Directory.Exists));
        }
        finally
        {
            // The flag is cleared in finally so that a check that throws does not block later
            // ticks.
            IsCheckingUnavailableFolders = false;
        }

        if (available && !IsRemoved)
        {
            ReloadFavorites();
        }
    }

    /// <summary>
    /// Returns SelectedItem only when it is the same object as ClickedItem, and ClickedItem in
    /// every other case. The result therefore always equals ClickedItem, which can be null.
    /// </summary>
    private object FavoriteForAction()
    {
        object favorite = SelectedItem;
        if (favorite == null || ClickedItem != favorite)
        {
            favorite = ClickedItem;
        }

        return favorite;
    }

    /// <summary>
    /// Rebuilds the bound list from AppDelegate.FavoriteGroups for a keyword. The previous
    /// selection is carried into the rebuilt tree by path, not by object.
    /// </summary>
    public void FilterItems(string keyword)
    {
        string selectedPath = string.Empty;
        // Stays empty when nothing is selected, and then CheckSelection marks no item as selected.
        if (SelectedItem is Query item)
        {
            selectedPath = item.FilePath;
        }
        else if (SelectedItem is FavoriteSection section)
        {
            selectedPath = section.Path;
        }

        Keyword = keyword;
        FilteredFavorites.Clear();
        FilteredFavorites.AddRange(FilterQueries(keyword, selectedPath));
        Items.Refresh();
    }

    /// <summary>
    /// With an empty keyword every top-level group is kept, even one with no members. With a
    /// keyword, a group whose filtered copy ends up with no members is left out.
    /// </summary>
    private List<FavoriteSection> FilterQueries(string keyword, string selectedPath)
    {
        var result = new List<FavoriteSection>();
        foreach (FavoriteSection group in AppDelegate.FavoriteGroups)
        {
            FavoriteSection section = FilterGroup(group, keyword, selectedPath);
            if (string.IsNullOrEmpty(keyword) || section.Members.Count > 0)
            {
                result.Add(section);
                CheckSelection(section, selectedPath);
                // Groups whose path is in the recently opened list come back expanded after each
                // rebuild.
                if (AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Contains(section.Path))
                {
                    section.IsExpanded = true;
                }
            }

        }
        return result;
    }

    /// <summary>
    /// Builds a filtered copy of a group from Clone with its members cleared, recursing into
    /// subgroups. Subgroups keep their order and come before every query, because matching queries
    /// are collected in sectionQueries and appended last.
    /// </summary>
    private FavoriteSection FilterGroup(FavoriteSection source, string keyword, string selectedPath)
    {
        FavoriteSection section = source.Clone();
        section.Members.Clear();
        var sectionQueries = new List<Query>();
        foreach (object item in source.Members)
        {
            if (item is FavoriteSection nextGroup)
            {
                FavoriteSection secMember = FilterGroup(nextGroup, keyword, selectedPath);
                // Subgroups follow the same keep-or-drop rule as the top-level groups in
                // FilterQueries.
                if (string.IsNullOrEmpty(keyword) || secMember.Members.Count > 0)
                {
                    section.Members.Add(secMember);
                    CheckSelection(secMember, selectedPath);
                    if (AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Contains(secMember.Path))
                    {
                        secMember.IsExpanded = true;
                    }
                }
            }
            else if (item is Query query)
            {
                // Each query is filtered alone through RegexFilter on its Name with the configured
                // matching strategy. A non-empty result counts as a match.
                var filtered = RegexFilter.Filter(keyword, new List<Query> { query },
                    AppDelegate.AppSetting.SearchMatchingStategy, item => item.Name);
                if (filtered.Count > 0)
                {
                    sectionQueries.AddRange(filtered);
                    filtered.ForEach(query => { CheckSelection(query, selectedPath); });
                }
            }
        }

        foreach (Query drv in sectionQueries)
        {
            section.Members.Add(drv);
        }

        return section;
    }

    /// <summary>
    /// Sets IsSelected to true when the path matches and to false otherwise. This also clears
    /// selection flags left on items from an earlier filter.
    /// </summary>
    private void CheckSelection(object item, string selectedPath)
    {
        if (item is FavoriteSection section)
        {
            if (!string.IsNullOrEmpty(selectedPath) && section.Path == selectedPath)
            {
                section.IsSelected = true;
            }
            else
            {
                section.IsSelected = false;
            }
        }
        else if (item is Query query)
        {
            if (!string.IsNullOrEmpty(selectedPath) && query.FilePath == selectedPath)
            {
                query.IsSelected = true;
            }
            else
            {
                query.IsSelected = false;
            }
        }
    }
    /// <summary>
    /// Keeps the list of expanded group paths and saves settings on every change. When it holds
    /// more than 100 entries, index 0 is removed first. Example: with 101 entries one is removed,
    /// leaving 100, and an expand can then bring it back to 101.
    /// </summary>
    public void ExpandationChangedOnGroup(FavoriteSection group)
    {
        if (AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Count > 100)
        {
            AppDelegate.AppSetting.RecentOpenedFavoriteGroups.RemoveAt(0);
        }

        // Expanding adds the path only when it is absent, and collapsing removes it.
        if (group.IsExpanded)
        {
            if (!AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Contains(group.Path))
            {
                AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Add(group.Path);
            }

        }
        else
        {
            if (AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Contains(group.Path))
            {
                AppDelegate.AppSetting.RecentOpenedFavoriteGroups.Remove(group.Path);
            }
        }

        AppDelegate.AppSetting.Save();
    }

    //Get TreeViewItem from mouse right click
    private TreeViewItem? VisualUpwardSearch(DependencyObject source)
    {
        // Walks up the visual parents until a TreeViewItem is found or the parent becomes null.
        // Null means the click was not on an item, and an exception is logged and also gives null.
        try
        {
            while (source != null && !(source is TreeViewItem))
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source as TreeViewItem;
        }
        catch (Exception ex)
        {
            AppDelegate.Logger($"Upward search error: {ex.Message}");
            return null;
        }
    }

    //Show Main Context Menu when user right click on datatree
    private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A source that is not a DependencyObject counts as a click on empty space, and the
        // empty-area menu is still shown.
        DependencyObject originalSource = e.OriginalSource as DependencyObject;
        if (originalSource != null)
        {
            TreeViewItem? element = VisualUpwardSearch(originalSource);
            if (element != null)
            {
                ClickedItem = element.Header;
            }
            else
            {
                ClickedItem = null;
            }
        }
        else
        {
            ClickedItem = null;
        }
        // ShowContextMenu does nothing while a menu is already open.
        ShowContextMenu(ClickedItem);
    }

    private void EditFavorite(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is Query query)
        {
            // Queries flagged IsNew are skipped here, as in the run, copy, delete, new-tab and
            // insert actions.
            if (query.IsNew) return;
            FavoriteEditorWindow editor = new FavoriteEditorWindow(query) { Owner = Window.GetWindow(this) };
            editor.ShowDialog();
        }
    }

    private void CopyFavorite(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is Query query)
        {
            if (query.IsNew) return;
            SystemService.TrySaveToClipboard(SystemService.ReadFile(query.FilePath));
        }
    }
    private void DeleteFavorite(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is Query query)
        {
            if (query.IsNew) return;
            // The companion file's name is the full query path plus .tag, so a.sql is paired with
            // a.sql.tag.
            SystemService.DelFile(query.FilePath);
            SystemService.DelFile(query.FilePath + ".tag");
        }
    }
    /// <summary>
    /// Only editable groups can be renamed. The dialog is given a null path, its components are
    /// initialized, and its name box is filled from the group before FavoriteGroup is set and the
    /// dialog is shown modally.
    /// </summary>
    private void EditFavoriteGroup(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is FavoriteSection favoriteSection)
        {
            if (!favoriteSection.IsEditable)
            {
                Alert.ShowInMain(Localizer.Localized("You_cannot_edit_this_group"), Localizer.Localized("Error"));
                return;
            }

            FavoriteGroupEditorWindow favoriteGroupEditorWindow = new FavoriteGroupEditorWindow(null) { Owner = Window.GetWindow(this) };
            favoriteGroupEditorWindow.InitializeComponent();
            favoriteGroupEditorWindow.GroupName.Text = favoriteSection.Name;

            favoriteGroupEditorWindow.FavoriteGroup = favoriteSection;

            favoriteGroupEditorWindow.ShowDialog();
        }
    }

    public void AddFavorite(object sender, RoutedEventArgs e)
    {
        bool isUserGroup = false;
        string favoritePath;
        object favoriteForAction = FavoriteForAction();


        // Determine destination folder for the new item
        if (favoriteForAction is FavoriteSection favoriteSection)
        {
            // Group (section) selected → new query goes INSIDE that group (as child)
            favoritePath = favoriteSection.Path;
            isUserGroup = favoriteSection.IsUserGroup; // respect that this group is a real user folder
        }
        else if (favoriteForAction is Query query)
        {
            // Query (file) selected → new query is SIBLING in the QUERY'S OWN GROUP
            favoritePath = query.GetGroupPath();
        }
        else
        {
            // Unknown/empty → default to Favorite root
            favoritePath = HistoryService.GetFavoriteRootPath();
        }

        var simpleInputWindow = new SimpleInputWindow(
           "Query name", // Title
           "Please enter your query name", // Message
           "Query name...", // Placeholder
           null, //Default value
          "Ok" // Button Okay Text
       )
        { Owner = Window.GetWindow(this) };

        // Nothing happens when the dialog is cancelled.
        if (simpleInputWindow.ShowInputDialog())
        {
            if (simpleInputWindow.ValueTextBox.Text != null)
            {
                //new query name
                string fileName = simpleInputWindow.ValueTextBox.Text;
                // An empty name is rejected before any file is touched.
                if (String.IsNullOrEmpty(fileName))
                {
                    Alert.ShowInMain(Localizer.Localized("Name_cant_be_empty"), Localizer.Localized("Error"));
                    return;
                }

                // Example: folder Q and the name report give Q\report.sql with companion
                // Q\report.sql.tag. If a .sql file with that name already exists, an alert is
                // shown and nothing is created.
                string queryPath = Path.Combine(favoritePath, fileName + ".sql");
                if (File.Exists(queryPath))
                {
                    Alert.ShowInMain(String.Format(Localizer.Localized("Query_name_exists_create"), fileName), Localizer.Localized("Error"));
                    return;
                }
                bool queryCreated = false;
                string tagPath = queryPath + ".tag";
                string tagValue = @"";
                // The .tag file is written only after the .sql file succeeds. queryCreated is true
                // only when both writes succeed, so the insert event fires only then.
                if (SystemService.WriteFile("", queryPath))
                {
                    queryCreated = SystemService.WriteFile(tagValue, tagPath);
                }
                if (queryCreated)
                {
                    // The tree is reloaded only for user groups. The new Query is then built from
                    // the file's times and sent as the sender of InsertQueryHandler.
                    if (isUserGroup)
                    {
                        ReloadFavorites();
                    }
                    Query newQuery = new Query(fileName, queryPath, tagValue)
                    {
                        DisplayName = Path.GetFileName(queryPath),
                        CreatedDate = File.GetCreationTime(queryPath),
                        ModifiedDate = File.GetLastWriteTime(queryPath),
                        FolderName = HistoryService.GetFavoriteFolderDisplayName(favoritePath),
                    };
                    InsertQueryHandler?.Invoke(newQuery, null);
                }
            }
            else
            {
                Alert.ShowInMain(Localizer.Localized("Invalid_url"), Localizer.Localized("Error"));
            }
        }

    }

    /// <summary>
    /// Non-editable groups are refused with an alert. A user group needs confirmation: Delete
    /// removes the settings entry and the folder on disk, Remove_references removes only the
    /// settings entry and reloads, and any other result does nothing. Other groups are deleted from
    /// disk with no prompt.
    /// </summary>
    private void DeleteFavoriteGroup(object sender, RoutedEventArgs e)
    {
        object favoriteForAction = FavoriteForAction();
        if (favoriteForAction is FavoriteSection section)
        {
            if (!section.IsEditable)
            {
                Alert.ShowInMain(Localizer.Localized("You_cannot_delete_this_group"), Localizer.Localized("Error"));
                return;
            }

            if (section.IsUserGroup)
            {
                FavoriteConfirmWindow alert = new FavoriteConfirmWindow(section.Name) { Owner = Window.GetWindow(this) };
                alert.ShowDialog();

                if (alert.Result == Localizer.Localized("Delete"))
                {
                    //Delete from Setting.JSON
                    AppDelegate.AppSetting.Favorites.RemoveAll(o =>
                    {
                        // Removes every entry whose "path" value equals the group path exactly.
                        // Null entries and entries without a path key are kept.
                        if (o != null)
                        {
                            Dictionary<string, string> dictionary = o;
                            if (dictionary.ContainsKey("path"))
                            {
                                if (dictionary["path"].ToString() == section.Path)
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    });
                    // Delete from disk
                    HistoryService.DelFavoriteGroup(section);
                }
                else if (alert.Result == Localizer.Localized("Remove_references"))
                {
                    //Delete from Setting.JSON
                    AppDelegate.AppSetting.Favorites.RemoveAll(o =>
                    {
                        if (o != null)
                        {
                            Dictionary<string, string> dictionary = o;
                            if (dictionary.ContainsKey("path"))
                            {
                                if (dictionary["path"].ToString() == section.Path)
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    });
                    //Just reload FavoriteTreeView
                    ReloadFavorites();
                }
            }
            else
            {
                // Delete from disk
                HistoryService.DelFavoriteGroup(section);
            }

        }
    }

    /// <summary>
    /// The parent folder comes from the menu's CommandParameter: a group's own path, a query's
    /// group path, or null for the empty-area menu. The tree is reloaded afterwards only when the
    /// parameter was a user group.
    /// </summary>
    public void AddFavoriteGroup(object sender, RoutedEventArgs e)
    {
        MenuItem menu = sender as MenuItem;
        if (menu != null)
        {
            bool isUserGroup = false;
            string favoritePath = null;
            if (menu.CommandParameter is FavoriteSection menuParameter)
            {
                favoritePath = menuParameter.Path;
                isUserGroup = menuParameter.IsUserGroup;
            }
            else if (menu.CommandParameter is Query query)
            {
                favoritePath = query.GetGroupPath();
            }
            FavoriteGroupEditorWindow favoriteGroupEditorWindow = new FavoriteGroupEditorWindow(favoritePath) { Owner = Window.GetWindow(this) };
            favoriteGroupEditorWindow.ShowDialog();
            if (isUserGroup)
            {
                ReloadFavorites();
            }
        }
    }

    private void Refresh(object sender, RoutedEventArgs e)
    {
        ReloadFavorites();
    }
    private void RunFavorite(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is Query query)
        {
            if (query.IsNew) return;
            RunQueryHandler?.Invoke(query, null);
        }
    }
    public void AddFolder(object sender, RoutedEventArgs e)
    {
        // Only OK or Yes from the folder dialog adds anything; every other result leaves settings
        // untouched.
        var fbd = new System.Windows.Forms.FolderBrowserDialog();
        System.Windows.Forms.DialogResult folderResult = fbd.ShowDialog();
        switch (folderResult)
        {
            case System.Windows.Forms.DialogResult.OK:
            case System.Windows.Forms.DialogResult.Yes:
                string selectedPath = fbd.SelectedPath;

                
                // Creates the Favorites list on first use so that the duplicate check and the Add
                // below have a list to work on.
                if ( AppDelegate.AppSetting.Favorites == null)
                {
                    AppDelegate.AppSetting.Favorites = new List<Dictionary<string, string>>();
                }

                // Check if the selectedPath is already in the list
                bool pathExists = false;

                foreach (var item in AppDelegate.AppSetting.Favorites)
                {
                    if (item != null)
                    {
                        Dictionary<string, string> dictionary = item;
                        if (dictionary.ContainsKey("path"))
                        {
                            // Paths are compared as exact strings, so the same folder written with
                            // different case counts as a new entry.
                            if (dictionary["path"].ToString() == selectedPath)
                            {                          
                                pathExists = true;
                                break;
                            }
                        }
                    }
                }

                if (!pathExists)
                {                    
                    var newItem = new Dictionary<string, string>
                    {
                        { "path", selectedPath }
                    };
                    AppDelegate.AppSetting.Favorites.Add(newItem);

                    // Settings are saved and the tree reloaded only when a new folder was added.
                    AppDelegate.AppSetting.Save();
                    ReloadFavorites();
                }
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// A group opens its folder through the shell, and a query opens Explorer with its file
    /// selected. Missing paths and any exception thrown are reported in an alert.
    /// </summary>
    private void OpenContainingFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            object item = FavoriteForAction();
            if (item is FavoriteSection favoriteSection)
            {
                if (Directory.Exists(favoriteSection.Path))
                {
                    // A folder opens through the shell, as AppDelegate.OpenURL opens a link.
                    Process.Start(new ProcessStartInfo(favoriteSection.Path) { UseShellExecute = true });
                }
                else
                {
                    Alert.Show("Folder does not exist", "Error");
                }
            }
            if (item is Query favorite)
            {
                if (File.Exists(favorite.FilePath))
                {
                    // The path is quoted after /select so that paths containing spaces stay one
                    // argument.
                    Process.Start("explorer.exe", "/select, \"" + favorite.FilePath + "\"");
                }
                else
                {
                    Alert.Show("File does not exist", "Error");
                }
            }
        }
        catch (Exception error)
        {
            Alert.Show(error.Message, "Error");
        }
    }
    private void FavoriteDoubleClick(object sender, RoutedEventArgs e)
    {
        // Double-click acts on SelectedItem, not ClickedItem, and ignores groups.
        if (SelectedItem is Query favorite)
        {
            InsertQuery(favorite);
        }
    }
    /// <summary>
    /// With DoubleClickToInsertFavorite off, the Query object itself is sent. With it on, the
    /// file's text is sent, so receivers must handle both sender types.
    /// </summary>
    private void InsertQuery(Query query)
    {
        if (!AppDelegate.AppSetting.DoubleClickToInsertFavorite)
        {
            InsertQueryHandler?.Invoke(query, null);
            return;
        }

        string query2 = SystemService.ReadFile(query.FilePath);
        InsertQueryHandler?.Invoke(query2, null);
    }

    private void OpenFavoriteInNewTab(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is Query favorite)
        {
            if (favorite.IsNew) return;
            OpenQueryInNewTabHandler?.Invoke(favorite, null);
        }
    }
    private void InsertFavoriteIntoEditor(object sender, RoutedEventArgs e)
    {
        if (FavoriteForAction() is Query favorite)
        {
            if (favorite.IsNew) return;
            string query = SystemService.ReadFile(favorite.FilePath);
            InsertQueryHandler?.Invoke(query, null);
        }
    }

    //Show context menu base on what user clicked
    private void ShowContextMenu(object item)
    {
        // A new menu is built for every right-click unless the current one is still open.
        if (CtxMenu?.IsOpen ?? false)
        {
            return;
        }

        CtxMenu = new ContextMenu();

        if (item is Query query)
        {
            BuildFileContextMenu(query);
        }
        else if (item is FavoriteSection section)
        {
            BuildFolderContextMenu(section);
        }
        else
        {
            BuildEmptyAreaContextMenu();
        }

        AttachContextMenuLifecycle(CtxMenu);
        CtxMenu.IsOpen = true;
    }

    /// <summary>
    /// Clearing the flag waits 300 ms after Closed. It stays set if a menu is open again by then,
    /// so the drag guard in TreeViewMouseMove stays on.
    /// </summary>
    private void AttachContextMenuLifecycle(ContextMenu menu)
    {
        menu.Opened += (o, e) => IsContextMenuOpen = true;
        menu.Closed += (o, e) => Dispatcher.Delay(300, () =>
        {
            if (!IsAnyContextMenuOpen())
            {
                IsContextMenuOpen = false;
            }
        });
    }

    /// <summary>
    /// Only the Folder entry carries CommandParameter. The File entry finds its target through
    /// FavoriteForAction, and Add folder asks for a folder with a dialog.
    /// </summary>
    private MenuItem BuildNewSubmenu(object commandParameter)
    {
        MenuItem menuNew = new MenuItem().SetLocalizedHeader("New");

        MenuItem menuAddFavorite = new MenuItem().SetLocalizedHeader("File_dots");
        menuAddFavorite.Click += AddFavorite;

        MenuItem menuAddGroup = new MenuItem { CommandParameter = commandParameter }.SetLocalizedHeader("Folder_dots");
        menuAddGroup.Click += AddFavoriteGroup;

        MenuItem menuAddFolder = new MenuItem().SetLocalizedHeader("Add_folder_to_queries_dots");
        menuAddFolder.Click += AddFolder;

        menuNew.Items.Add(menuAddFavorite);
        menuNew.Items.Add(menuAddGroup);
        menuNew.Items.Add(new Separator());
        menuNew.Items.Add(menuAddFolder);
        return menuNew;
    }

    private void BuildEmptyAreaContextMenu()
    {
        CtxMenu.Items.Add(BuildNewSubmenu(null));
    }

    private void BuildFolderContextMenu(FavoriteSection section)
    {
        MenuItem menuEdit = new MenuItem().SetLocalizedHeader("Edit_rename_dots");
        menuEdit.Click += EditFavoriteGroup;

        MenuItem menuOpenContainingFolder = new MenuItem().SetLocalizedHeader("Open_containing_folder_dots");
        menuOpenContainingFolder.Click += OpenContainingFolder;

        MenuItem menuDelete = new MenuItem().SetLocalizedHeader("Delete");
        menuDelete.Click += DeleteFavoriteGroup;

        CtxMenu.Items.Add(menuEdit);
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(menuOpenContainingFolder);
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(BuildNewSubmenu(section));
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(menuDelete);
    }

    private void BuildFileContextMenu(Query query)
    {
        // Queries flagged IsNew get disabled new-tab and insert entries.
        bool isRealFile = !query.IsNew;

        MenuItem menuRun = new MenuItem().SetLocalizedHeader("Run");
        menuRun.Click += RunFavorite;

        MenuItem menuCopy = new MenuItem().SetLocalizedHeader("Copy");
        menuCopy.Click += CopyFavorite;

        MenuItem menuEdit = new MenuItem().SetLocalizedHeader("Edit_rename_dots");
        menuEdit.Click += EditFavorite;

        MenuItem menuOpenFileInNewTab = new MenuItem { IsEnabled = isRealFile }.SetLocalizedHeader("Open_file_in_new_tab");
        menuOpenFileInNewTab.Click += OpenFavoriteInNewTab;

        MenuItem menuInsertIntoEditor = new MenuItem { IsEnabled = isRealFile }.SetLocalizedHeader("Menu_Insert_into_SQL_Editor");
        menuInsertIntoEditor.Click += InsertFavoriteIntoEditor;

        MenuItem menuOpenContainingFolder = new MenuItem().SetLocalizedHeader("Open_containing_folder_dots");
        menuOpenContainingFolder.Click += OpenContainingFolder;

        MenuItem menuRefresh = new MenuItem().SetLocalizedHeader("Refresh");
        menuRefresh.Click += Refresh;

        MenuItem menuDelete = new MenuItem().SetLocalizedHeader("Delete");
        menuDelete.Click += DeleteFavorite;

        CtxMenu.Items.Add(menuRun);
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(menuCopy);
        CtxMenu.Items.Add(menuEdit);

        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(menuOpenFileInNewTab);
        CtxMenu.Items.Add(menuInsertIntoEditor);
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(menuOpenContainingFolder);
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(BuildNewSubmenu(query));
        CtxMenu.Items.Add(menuRefresh);
        CtxMenu.Items.Add(new Separator());
        CtxMenu.Items.Add(menuDelete);
    }

    //Map drag and drop event
    //1. Handle MouseMove event
    //2. Handle DragOver event
    //3. Handle Drop event
    //4. Copy Item

    private void ClearDragAndDropItems()
    {
        // Resets the drag state after a completed move so that the next drag starts clean.
        _target = null;
        draggedItem = null;
        _dropPoint = null;
    }
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Records where the press happened so that TreeViewMouseMove can tell a drag from a click.
        _lastMouseDown = e.GetPosition(this);
        base.OnPreviewMouseLeftButtonDown(e);
    }
    /// <summary>
    /// A drag starts when the left button is held, no menu is open, and the pointer has moved more
    /// than 20 px on either axis. Example: press at (100,100) and move to (115,125): Y differs by
    /// 25, so the drag begins. DoDragDrop returns only after the drop, by which time TreeViewDrop
    /// has set _target.
    /// </summary>
    private void TreeViewMouseMove(object sender, MouseEventArgs e)
    {
        try
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!IsContextMenuOpen)
                {
                    Point currentPosition = e.GetPosition(this);
                    if ((Math.Abs(currentPosition.X - _lastMouseDown.X) > 20) ||
                        (Math.Abs(currentPosition.Y - _lastMouseDown.Y) > 20))
                    {
                        draggedItem = SelectedItem;
                        if (draggedItem != null)
                        {
                            if (DragDrop.DoDragDrop(this, SelectedValue, DragDropEffects.Move) == DragDropEffects.Move)
                            {
                                // Only queries and groups are moved. The drag state is cleared
                                // only after a Move result.
                                if (draggedItem is Query || draggedItem is FavoriteSection)
                                {
                                    CopyItem(draggedItem, _target);
                                    ClearDragAndDropItems();
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppDelegate.Logger("Favorite tree mouse moved error: " + ex.Message);
        }
    }
    /// <summary>
    /// Within 10 px of the press, Effects are left as they are. Beyond that, Move is allowed over
    /// any item other than the dragged one. The event is marked handled in every case.
    /// </summary>
    private void TreeViewDragOver(object sender, DragEventArgs e)
    {
        try
        {
            Point currentPosition = e.GetPosition(this);
            if ((Math.Abs(currentPosition.X - _lastMouseDown.X) > 10) ||
                (Math.Abs(currentPosition.Y - _lastMouseDown.Y) > 10))
            {
                var treeViewItem = GetNearestContainer(e.OriginalSource as UIElement);
                if (treeViewItem != null && CheckDropTarget(draggedItem, treeViewItem))
                {
                    e.Effects = DragDropEffects.Move;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            e.Handled = true;
        }
        catch (Exception ex)
        {
            AppDelegate.Logger("Item tree drag over error: " + ex.Message);
        }
    }

    /// <summary>
    /// Both branches set Effects to Move, so DoDragDrop returns Move and CopyItem runs. A drop on
    /// blank space leaves _target null, which CopyItem treats as the favorite root.
    /// </summary>
    private void TreeViewDrop(object sender, DragEventArgs e)
    {
        try
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            var treeViewItem = GetNearestContainer(e.OriginalSource as UIElement);
            if (treeViewItem != null && draggedItem != null)
            {
                _dropPoint = e.GetPosition(treeViewItem);
                _target = treeViewItem;
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                _dropPoint = new Point(-1, -1);
                _target = null;
                e.Effects = DragDropEffects.Move;
            }
        }
        catch (Exception ex)
        {
            AppDelegate.Logger("Item tree drop error: " + ex.Message);
        }
    }

    /// <summary>
    /// True only when a target item exists and its header is not the dragged item itself.
    /// </summary>
    private bool CheckDropTarget(object _sourceItem, TreeViewItem? _targetItem)
    {
        bool _isDropable = false;
        if (_targetItem != null && _sourceItem != _targetItem.Header)
        {
            //CAN DROP
            _isDropable = true;
        }
        return _isDropable;
    }
    /// <summary>
    /// Moves, rather than copies, the dragged query or group on disk; the tree is not rebuilt here.
    /// Example: query a at G1\a.sql dropped on a query in G2 gives G2\a.sql, and both a.sql and
    /// a.sql.tag are moved. When the new path equals the current one, nothing moves.
    /// </summary>
    private void CopyItem(object _sourceItem, TreeViewItem? _targetItem)
    {
        if (_sourceItem is Query sourceFavorite) //Source is a file...
        {
            //Drop position is blank space //MOVE TO FAVORITE,
            if (_targetItem == null)
            {
                // The new path is joined with a backslash, as in every branch below.
                string newPath = $@"{HistoryService.FavoritePath()}\{sourceFavorite.Name}.sql";
                if (newPath != sourceFavorite.FilePath)
                {
                    SystemService.MoveFile(sourceFavorite.FilePath, newPath);
                    SystemService.MoveFile(sourceFavorite.FilePath + ".tag", newPath + ".tag");
                }
            }
            //Drop position is a file... //MOVE TO FILE'S FOLDER
            else if (_targetItem.Header is Query targetQuery)
            {
                string newPath = $@"{targetQuery.GetGroupPath()}\{sourceFavorite.Name}.sql";
                if (newPath != sourceFavorite.FilePath)
                {
                    SystemService.MoveFile(sourceFavorite.FilePath, newPath);
                    SystemService.MoveFile(sourceFavorite.FilePath + ".tag", newPath + ".tag");
                }
            }
            //Drop position is a group... //MOVE TO GROUP
            else if (_targetItem.Header is FavoriteSection targetSection)
            {
                string newPath = $@"{targetSection.Path}\{sourceFavorite.Name}.sql"; ;
                if (newPath != sourceFavorite.FilePath)
                {
                    SystemService.MoveFile(sourceFavorite.FilePath, newPath);
                    SystemService.MoveFile(sourceFavorite.FilePath + ".tag", newPath + ".tag");
                }
            }
        }
        else if (_sourceItem is FavoriteSection sourceSection) //Source is a group...
        {
            // A non-editable group is never moved, wherever it is dropped.
            if (!sourceSection.IsEditable) return;
            //Drop position is blank space
            if (_targetItem == null)
            {
                //MOVE TO FAVORITE
                string newPath = $@"{HistoryService.FavoritePath()}\{sourceSection.GroupName}";
                // A group dropped on blank space moves under the favorite root, keeping its
                // GroupName as the folder name.
                if (newPath != sourceSection.Path)
                {
                    SystemService.MoveDir(sourceSection.Path, newPath);
                }
            }
            //Drop position is a favorite... //MOVE TO FAVORITE'S GROUP
            else if (_targetItem.Header is Query targetQuery)
            {
                string newPath = $@"{targetQuery.GetGroupPath()}\{sourceSection.GroupName}";
                if (newPath != sourceSection.Path)
                {
                    SystemService.MoveDir(sourceSection.Path, newPath);
                }
            }
            //Drop position is a group... //MOVE BETWEEN GROUPS
            else if (_targetItem.Header is FavoriteSection targetSection)
            {
                // The moved group takes the target's IsUserGroup value before its folder is moved.
                sourceSection.IsUserGroup = targetSection.IsUserGroup;
                string newPath = $@"{targetSection.Path}\{sourceSection.GroupName}";
                if (newPath != sourceSection.Path)
                {
                    SystemService.MoveDir(sourceSection.Path, newPath);
                }

            }
        }
    }
    /// <summary>
    /// Walks up the visual parents to the nearest TreeViewItem. The walk ends with null when a
    /// parent is not a UIElement or the top of the tree is reached.
    /// </summary>
    private TreeViewItem? GetNearestContainer(UIElement? element)
    {
        try
        {
            if (element == null)
            {
                return null;
            }

            // Get treeviewitem
            UIElement? current = element;
            TreeViewItem? container = current as TreeViewItem;
            while (container == null && current != null)
            {
                current = VisualTreeHelper.GetParent(current) as UIElement;
                container = current as TreeViewItem;
            }

            return container;
        }
        catch (Exception ex)
        {
            AppDelegate.Logger("Nearest container error: " + ex.Message);
            return null;
        }
    }

    //Watch user folders for changes
    private void AddWatchers()
    {
        // Any existing watchers are replaced. One watcher is created per top-level user group and
        // reports file-name, directory-name and last-write changes for every file.
        if (Watchers.Count > 0)
        {
            RemoveWatchers();
        }
        var groups = AppDelegate.FavoriteGroups.FindAll(o => o.IsUserGroup);
        foreach (var dir in groups.ToList())
        {
            DirectoryWatcher watcher = new DirectoryWatcher(dir.Path, "*.*", NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite);
            watcher.OnChanged += UserGroupOnChanged;
            Watchers.Add(watcher);
        }
    }

    private void RemoveWatchers()
    {
        // Iterates over a copy, closing and detaching each watcher, then empties the list.
        foreach (DirectoryWatcher? watcher in Watchers.ToList())
        {
            if (watcher != null)
            {
                watcher.Close();
                watcher.OnChanged -= UserGroupOnChanged;
            }
        }
        Watchers.Clear();
    }

    private void UserGroupOnChanged(object sender, EventArgs e)
    {
        // Every change reloads the whole tree. When a burst of events starts several reloads, the
        // generation check keeps only the last result.
        ReloadFavorites();
    }

    // Select multitem in list
    public void SelectItems(List<Query> files)
    {
        // Clears the selection across the whole bound tree first, so that only the given queries
        // end up selected.
        DeselectAll();

        foreach (Query item in files)
        {
            item.IsSelected = true;
        }
    }

    //Deselect multi items in sections
    private void DeselectSection(FavoriteSection section)
    {
        // Clears the flag on the group itself, on its queries and, through recursion, on all
        // nested groups.
        section.IsSelected = false;
        foreach (var item in section.Members)
        {
            if (item is Query query)
            {
                query.IsSelected = false;
            }
            else if (item is FavoriteSection sub)
            {
                DeselectSection(sub);
            }
        }
    }

    private void DeselectAll()
    {
        foreach (var item in this.FilteredFavorites)
        {
            DeselectSection(item);
        }
    }

    /// <summary>
    /// Only the menu built last is checked; earlier menus are no longer referenced.
    /// </summary>
    private bool IsAnyContextMenuOpen() => CtxMenu?.IsOpen == true;

    //MARK: Clean
    internal void CleanUpForRemoval()
    {
        // IsRemoved is set first so that reloads and folder checks still being awaited return
        // early. After that, the timer, watchers, event handlers, subscribers and the bound list
        // are released.
        IsRemoved = true;
        UnavailableFoldersTimer?.Stop();
        UnavailableFoldersTimer = null;
        RemoveWatchers();

        MouseDoubleClick -= FavoriteDoubleClick;
        MouseRightButtonDown -= OnPreviewMouseRightButtonDown;
        RemoveHandler(DragOverEvent, new DragEventHandler(TreeViewDragOver));
        RemoveHandler(MouseMoveEvent, new MouseEventHandler(TreeViewMouseMove));
        RemoveHandler(DropEvent, new DragEventHandler(TreeViewDrop));

        InsertQueryHandler = null;
        RunQueryHandler = null;
        OpenQueryInNewTabHandler = null;
        FavoriteReloadedHandler = null;
        DatabaseSv = null;
        ClickedItem = null;
        CtxMenu = null;
        ItemsSource = null;
        FilteredFavorites.Clear();
    }

}
