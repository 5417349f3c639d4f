/*
 * Provides the row models behind several preferences lists and the pane that manages connection
 * sources. ThemeRow and VendorRow wrap one theme or AI vendor each and expose the text, image and
 * edit state the lists bind to. ConnectionSourcesPane reads ConnectionService.SourceInfos into an
 * ObservableCollection of ConnectionSourcesPaneRow, selects one row, and fills the editor fields
 * from it. From there the user can rename, move, reveal or remove a non-local source. The shared
 * SelectedSourceID says which source the editor shows. IsReloadingSources mutes TreeView selection
 * events while rows are changed in code, so only explicit calls load a source.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace;

public partial class PreferencesWindow : Window, INotifyPropertyChanged
{
    internal sealed partial class McpTokenRow
    {
        public Guid Id { get; }

        public string Name { get; }

        public string Prefix { get; }

        public string Permissions { get; }

        public string Status { get; }

        public DateTime CreatedAtDate { get; }

        public string CreatedAt { get; }

        public string LastUsedAt { get; }

        public bool IsRevocable { get; }
    }

    public enum PreferencesTab
    {
        General,
        Table,
        Editor,
        FontsAndColors,
        Security,
        Connections,
        Keymap,
        AI,
        MCP,
        License,
        About
    }
}

/// <summary>
/// A theme list entry, or a non-selectable group heading when IsSectionHeader is set. Only
/// IsEditing raises change notification; every other value is fixed once the row is built.
/// </summary>
public class ThemeRow : INotifyPropertyChanged
{
    /// <summary>
    /// Set only by the constructor; its sole effect is the "default" suffix in Detail.
    /// </summary>
    private bool IsDefault;

    private bool isEditing;

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(string name)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Name { get; set; }

    /// <summary>
    /// Headings show their raw text; theme rows show the catalog's display name for the stored key.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (this.IsSectionHeader) return this.Name;
            return ThemeCatalog.GetDisplayName(this.Name);
        }
    }

    public bool IsSectionHeader { get; private set; }

    /// <summary>
    /// Only user-defined themes are editable: headings, system themes and catalog built-ins all
    /// give false.
    /// </summary>
    public bool CanEdit => !(this.IsSectionHeader || TPTheme.SystemThemes.Contains(this.Name) || ThemeCatalog.IsBuiltIn(this.Name));

    /// <summary>
    /// Headings get an empty BaseOn and are never default or selected; the initializer can set
    /// IsSectionHeader because it runs inside the class.
    /// </summary>
    public static ThemeRow Section(string name) => new(name, "", false, false) { IsSectionHeader = true };

    /// <summary>
    /// Any BaseOn other than exactly "light", including empty or "dark", gives the dark
    /// description.
    /// </summary>
    private string ThemeDescription => Localizer.Localized(this.BaseOn == "light" ? "ThemeLight" : "ThemeDark");

    public string Tooltip
    {
        get
        {
            // Section headers and system themes carry no name/author metadata.
            if (this.IsSectionHeader || TPTheme.SystemThemes.Contains(this.Name)) return null;

            // The name and the light/dark line always come first; version and author lines follow
            // only when present and non-blank.
            var lines = new List<string> { this.DisplayName, this.ThemeDescription };
            // Catalog metadata takes precedence, so a user setting stored under a built-in name is
            // not consulted for its tooltip.
            if (ThemeCatalog.IsBuiltIn(this.Name) && ThemeCatalog.TryGetBuiltIn(this.Name, out var builtIn))
            {
                AppendLine(builtIn.Version, ref lines);
                AppendLine(builtIn.AuthorName, ref lines);
                AppendLine(builtIn.AuthorEmail, ref lines);
            }
            else if (AppDelegate.AppSetting?.Themes?.TryGetValue(this.Name, out var theme) is true)
            {
                // The author is stored as JSON, so guard the parse.
                if (theme.TryGetValue("version", out var version)) AppendLine(version, ref lines);
                // The author value is expected as a JSON object; only its "name" and "email"
                // fields of string type are shown, so a numeric email or a missing key adds
                // nothing.
                if (theme.TryGetValue("author", out var author) && !string.IsNullOrWhiteSpace(author))
                {
                    try
                    {
                        var attribution = Newtonsoft.Json.Linq.JObject.Parse(author);
                        // A missing key yields null through ?. and fails the type check instead of
                        // throwing.
                        if (attribution["name"]?.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            AppendLine((string)attribution["name"], ref lines);
                        if (attribution["email"]?.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            AppendLine((string)attribution["email"], ref lines);
                    }
                    catch (JsonException) { /* author isn't a JSON object — nothing to show */ }
                }
            }
            // For example, name "Night", description dark and version "2.1" with no author give a
            // three-line tooltip.
            return string.Join(Environment.NewLine, lines);
        }
    }

    public string Detail
    {
        get
        {
            string newValue;
            switch (this.Name)
            {
                // "Auto" returns at once, so it never gets the default suffix; "Dark" and "Light"
                // share the same text but can.
                case "Auto": return Localizer.Localized("System_theme");
                case "Dark":
                case "Light":
                    newValue = Localizer.Localized("System_theme");
                    break;
                default:
                    newValue = this.ThemeDescription;
                    break;
            }

            // For example, a default "Light" row reads as the localized system theme text followed
            // by " - default" in lower case.
            if (IsDefault)
                newValue = newValue + " - " + Localizer.Localized("Default").ToLower();

            return newValue;
        }
    }

    public string Image
    {
        get
        {
            // The name is checked before BaseOn so the system Light and Dark rows pick their
            // images; anything else, such as "Auto" or an empty BaseOn, gets the auto image.
            if (this.Name == "Light" || this.BaseOn == "light")
                return "/Images/theme_light.png";
            else if (this.Name == "Dark" || this.BaseOn == "dark")
                return "/Images/theme_dark.png";
            else
                return "/Images/theme_auto.png";
        }
    }

    /// <summary>
    /// Plain property with no notification; a change after binding won't refresh the view.
    /// </summary>
    public bool IsSelected { get; set; }

    public string BaseOn { get; private set; }

    public bool IsEditing
    {
        get => this.isEditing;
        set
        {
            this.isEditing = value;
            OnPropertyChanged("IsEditing");
        }
    }

    public ThemeRow(string name, string baseOn, bool isDefault, bool isSelected)
    {
        this.Name = name;
        this.BaseOn = baseOn;
        this.IsDefault = isDefault;
        this.IsSelected = isSelected;
    }

    /// <summary>
    /// Trims the value and drops null, empty or whitespace-only values, so blank metadata leaves no
    /// empty tooltip line.
    /// </summary>
    private static void AppendLine(string value, ref List<string> lines)
    {
        if (value == null) return;
        value = value.Trim();
        if (value.Length > 0) lines.Add(value);
    }
}

/// <summary>
/// A vendor list entry wrapping an AIVendorModel; selection and edit state notify, while the name
/// and the extra-vendor flag are refreshed only by Refresh.
/// </summary>
public class VendorRow : INotifyPropertyChanged
{
    private bool isSelected;
    private bool isEditing;
    public VendorRow(AIVendorModel vendor, bool isExtraVendor)
    {
        Vendor = vendor;
        IsExtraVendor = isExtraVendor;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(string name)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public AIVendorModel Vendor { get; }
    /// <summary>
    /// Setting this raises no notification; call Refresh afterwards.
    /// </summary>
    public bool IsExtraVendor { get; set; }

    public string Name
    {
        get => Vendor.DisplayName;
        // Writes are ignored, so a two-way binding cannot change the vendor's name.
        set { }
    }

    public bool IsSelected
    {
        get => this.isSelected;
        set
        {
            this.isSelected = value;
            OnPropertyChanged("IsSelected");
        }
    }

    public bool IsEditing
    {
        get => this.isEditing;
        set
        {
            this.isEditing = value;
            OnPropertyChanged("IsEditing");
        }
    }

    /// <summary>
    /// Call after the vendor's display name or IsExtraVendor changes, since neither notifies on its
    /// own.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged("Name");
        OnPropertyChanged("IsExtraVendor");
    }
}

public partial class ConnectionSourcesPane : UserControl
{
    /// <summary>
    /// With 28-pixel rows the tree is capped at 8 × 28 = 224 pixels; longer lists scroll inside it.
    /// </summary>
    private const int VisibleSourceRows = 8;
    private const double SourceRowHeight = 28;

    /// <summary>
    /// The TreeView's ItemsSource; ReloadSources edits it in place rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<ConnectionSourcesPaneRow> Rows = [];
    /// <summary>
    /// Starts on "local" and always names the source shown in the editor; CommitName and the
    /// buttons act on it.
    /// </summary>
    private string SelectedSourceID = "local";
    /// <summary>
    /// True while rows are moved or selected in code, so SourcesTreeViewSelectedItemChanged ignores
    /// the events that causes.
    /// </summary>
    private bool IsReloadingSources;
    /// <summary>
    /// Guards against subscribing twice when Loaded fires more than once.
    /// </summary>
    private bool ObservesSources;

    /// <summary>
    /// Rows are filled at once so the list isn't empty before Loaded; the service event is watched
    /// only between Loaded and Unloaded, so the service does not hold a pane that is off screen.
    /// </summary>
    public ConnectionSourcesPane()
    {
        InitializeComponent();
        this.SourcesTreeView.MaxHeight = VisibleSourceRows * SourceRowHeight;
        this.SourcesTreeView.ItemsSource = this.Rows;
        this.Loaded += this.PaneLoaded;
        this.Unloaded += this.PaneUnloaded;
        ReloadSources();
    }

    /// <summary>
    /// Prefers the folder the service reports for the source id, then the stored path; an empty
    /// stored path gives null.
    /// </summary>
    internal static string FolderPath(ConnectionSource source)
    {
        var folder = ConnectionService.FolderOf(source.Id);
        if (folder != null) return folder;
        return string.IsNullOrEmpty(source.Path) ? null : source.Path;
    }

    private void PaneLoaded(object sender, RoutedEventArgs e)
    {
        if (!this.ObservesSources)
        {
            ConnectionService.SourcesChanged += ConnectionSourcesChanged;
            this.ObservesSources = true;
        }

        // Catches up on changes made while the pane was unloaded and not listening.
        ReloadSources();
    }

    private void PaneUnloaded(object sender, RoutedEventArgs e)
    {
        if (!this.ObservesSources) return;
        ConnectionService.SourcesChanged -= ConnectionSourcesChanged;
        this.ObservesSources = false;
    }

    // SourcesChanged can fire on a background thread, so the reload is marshalled onto the UI thread.
    private void ConnectionSourcesChanged(object sender, EventArgs e)
    {
        this.Dispatcher.BeginInvoke(ReloadSources);
    }

    // Syncs Rows with the current sources. Rows are matched by id and reconciled in place so the
    // TreeView's scroll position and selection survive a reload.
    private void ReloadSources()
    {
        // Captured before the loop: the loop moves the old selection row as it rebuilds rows.
        var fallbackIndex = Math.Max(IndexOf(this.SelectedSourceID), 0);
        // The loop keeps Rows[0..i) matching infos[0..i), which is why each search starts at j =
        // i. For example, Rows [A,B,C] and infos [B,C,D]: B moves to 0, giving [B,A,C]; C moves to
        // 1, giving [B,C,A]; D is inserted at 2, giving [B,C,D,A]; the trailing loop then removes
        // A.
        var infos = ConnectionService.SourceInfos();
        this.IsReloadingSources = true;
        try
        {
            for (var i = 0; i < infos.Count; i++)
            {
                var info = infos[i];
                var index = -1;
                for (var j = i; j < this.Rows.Count; j++)
                {
                    if (this.Rows[j].Id != info.Id) continue;
                    index = j;
                    break;
                }

                // A new id gets a fresh row; a known id keeps its row object, so its container and
                // state survive.
                if (index < 0) this.Rows.Insert(i, new ConnectionSourcesPaneRow(info));
                else
                {
                    if (index != i) this.Rows.Move(index, i);
                    this.Rows[i].Update(info);
                }
            }

            while (this.Rows.Count > infos.Count) this.Rows.RemoveAt(this.Rows.Count - 1);
        }
        finally
        {
            this.IsReloadingSources = false;
        }

        // If the selected source is gone, the row now at its old index is chosen; SelectSource
        // clamps it, so removing the last row selects the new last one.
        var selectIndex = IndexOf(this.SelectedSourceID);
        SelectSource(selectIndex >= 0 ? selectIndex : fallbackIndex);
    }

    /// <summary>
    /// Linear search by id; -1 when absent.
    /// </summary>
    private int IndexOf(string sourceID)
    {
        for (var i = 0; i < this.Rows.Count; i++)
            if (this.Rows[i].Id == sourceID) return i;
        return -1;
    }

    // `index` is clamped into the list of rows.
    private void SelectSource(int index)
    {
        // With no rows nothing is selected and the editor keeps whatever it showed.
        if (this.Rows.Count == 0) return;
        // Clamps into range: index 5 with 3 rows selects row 2, and -1 selects row 0.
        var row = this.Rows[Math.Min(Math.Max(index, 0), this.Rows.Count - 1)];
        // Setting IsSelected on bound rows would fire SelectedItemChanged and load the source a
        // second time, so that event is muted here.
        this.IsReloadingSources = true;
        try
        {
            foreach (var item in this.Rows)
                if (!ReferenceEquals(item, row)) item.IsSelected = false;
            row.IsSelected = true;
        }
        finally
        {
            this.IsReloadingSources = false;
        }

        ScrollRowIntoView(row);
        // Called directly because the selection event was muted above.
        LoadSource(row.Info);
    }

    /// <summary>
    /// An unknown id leaves the selection unchanged.
    /// </summary>
    private void SelectSource(string sourceID)
    {
        var index = IndexOf(sourceID);
        if (index >= 0) SelectSource(index);
    }

    // Scrolls just enough to bring `row` into view, once its container has been laid out.
    private void ScrollRowIntoView(ConnectionSourcesPaneRow row)
    {
        // Queued at Loaded priority so the row's container exists and has been measured.
        this.Dispatcher.BeginInvoke(() =>
        {
            if (this.SourcesTreeView.ItemContainerGenerator.ContainerFromItem(row) is not TreeViewItem item)
                return;
            var scrollViewer = ViewUtils.VisualDownwardSearch<ScrollViewer>(this.SourcesTreeView);
            if (scrollViewer == null) return;
            // Nothing to do if the list can't scroll or the item sits outside its scroll viewer.
            if (scrollViewer.ScrollableHeight <= 0 || !item.IsDescendantOf(scrollViewer)) return;
            // Top is measured from the viewport's top edge. For example, top -10 scrolls up by 10;
            // bottom 240 in a 224 viewport scrolls down by 16.
            var top = item.TranslatePoint(new Point(0, 0), scrollViewer).Y;
            var bottom = top + item.ActualHeight;
            if (top < 0) scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + top);
            else if (bottom > scrollViewer.ViewportHeight) scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + bottom - scrollViewer.ViewportHeight);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Fills the editor from one source. Selecting the same source again only refreshes its fields.
    /// </summary>
    private void LoadSource(ConnectionSourceInfo info)
    {
        var sameSource = this.SelectedSourceID == info.Id;
        // The pending rename must go to the previous source, and CommitName reads
        // SelectedSourceID, so it runs before that field changes.
        if (!sameSource) CommitName();

        this.SelectedSourceID = info.Id;
        this.SourceHeading.Text = info.DisplayName;
        this.RemoveButton.IsEnabled = !info.IsLocal;
        this.NameRow.Visibility = info.IsLocal ? Visibility.Collapsed : Visibility.Visible;
        // While the user is typing in the name box for this same source, a reload won't overwrite
        // their text.
        if (!sameSource || !this.NameTextBox.IsKeyboardFocusWithin)
            this.NameTextBox.Text = info.Name;
        // The local source shows no folder text, and its name and folder controls are hidden.
        this.FolderTextBox.Text = info.IsLocal ? "" : info.Path;
        this.FolderTextBox.ToolTip = FolderPath(info.Source);
        this.ChooseFolderButton.Visibility = info.IsLocal ? Visibility.Collapsed : Visibility.Visible;
        // Revealing is disabled while the source's folder is unavailable.
        this.ShowInExplorerButton.IsEnabled = info.Status != ConnectionSourceStatus.Unavailable;
    }

    /// <summary>
    /// Handles selection by the user only; code-driven selection is skipped through
    /// IsReloadingSources.
    /// </summary>
    private void SourcesTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (this.IsReloadingSources) return;
        if (this.SourcesTreeView.SelectedItem is ConnectionSourcesPaneRow row)
            LoadSource(row.Info);
    }

    // Lets the enclosing scroll take over once the list can no longer scroll by itself.
    private void SourcesTreeViewPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled) return;
        var scrollViewer = ViewUtils.VisualDownwardSearch<ScrollViewer>(this.SourcesTreeView);
        // Only when the list has nothing to scroll, or has no scroll viewer, is the wheel passed
        // on; otherwise the list scrolls itself.
        if (scrollViewer is { ScrollableHeight: > 0 }) return;

        // The original event is marked handled and a copy is raised on the visual parent, so an
        // enclosing scroll viewer receives it.
        e.Handled = true;
        if (VisualTreeHelper.GetParent(this.SourcesTreeView) is UIElement parent)
            parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = sender });
    }

    /// <summary>
    /// Builds a fresh menu for each right-click. The actions capture the source id rather than the
    /// row, so each looks the source up again when clicked.
    /// </summary>
    private void SourceRowRightClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem { DataContext: ConnectionSourcesPaneRow row }) return;
        e.Handled = true;

        var sourceID = row.Id;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };

        var showInExplorer = new MenuItem
        {
            Header = Localizer.Localized("Sources_show_in_explorer"),
            IsEnabled = ConnectionService.Status(sourceID) != ConnectionSourceStatus.Unavailable
        };
        showInExplorer.Click += (_, _) => ShowInExplorer(sourceID);
        menu.Items.Add(showInExplorer);

        menu.Items.Add(new Separator());

        // The local source cannot be removed, so its Remove item is disabled.
        var remove = new MenuItem { Header = Localizer.Localized("Remove"), IsEnabled = !row.IsLocal };
        remove.Click += (_, _) => RemoveSource(sourceID);
        menu.Items.Add(remove);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Flow: choose a folder, check it exists off the UI thread, reject a folder another source
    /// uses, add a source named after the folder, then reload and select it.
    /// </summary>
    private async void AddClick(object sender, RoutedEventArgs e)
    {
        var path = ChooseFolder(null);
        if (path is null || !await IsFolderAsync(path)) return;
        if (!CheckFolderIsFree(path, null)) return;

        var source = ConnectionService.AddSource(path, FolderName(path));
        // A null result from AddSource is reported as an invalid location.
        if (source == null)
        {
            ShowInvalidLocation();
            return;
        }

        ReloadSources();
        SelectSource(source.Id);
    }

    private void RemoveClick(object sender, RoutedEventArgs e)
    {
        RemoveSource(this.SelectedSourceID);
    }

    /// <summary>
    /// Saves any pending rename first. Missing or local sources are ignored, and nothing is removed
    /// unless the user answers Yes.
    /// </summary>
    private void RemoveSource(string sourceID)
    {
        CommitName();
        var source = ConnectionService.Source(sourceID);
        if (source is not { IsLocal: false }) return;

        if (Alert.Show(Localizer.Localized("Sources_remove_detail"),
                       string.Format(Localizer.Localized("Sources_remove_title"), source.Name),
                       new AlertOption(Window.GetWindow(this), null, MessageBoxButton.YesNo,
                                       null, 0, Localizer.Localized("Remove"), 0,
                                       Localizer.Localized("Cancel"))) != MessageBoxResult.Yes) return;

        // The removal runs inside MCPConnectionResolver.KeepingTokenAccess, as the folder move in
        // MoveSource does.
        MCPConnectionResolver.KeepingTokenAccess(() => ConnectionService.RemoveSource(sourceID));
        ReloadSources();
    }

    private void NameTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Return commits the name; marking it handled keeps the key from going further.
        if (e.Key != Key.Return) return;
        e.Handled = true;
        CommitName();
    }

    private void NameTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitName();
    }

    /// <summary>
    /// Applies the name box to the selected non-local source. Blank text restores the stored name,
    /// and an unchanged name does nothing.
    /// </summary>
    private void CommitName()
    {
        var source = ConnectionService.Source(this.SelectedSourceID);
        if (source is not { IsLocal: false }) return;

        var name = this.NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            this.NameTextBox.Text = source.Name;
            return;
        }
        if (name == source.Name) return;

        ConnectionService.RenameSource(source.Id, name);
        // The heading updates at once. The reload is queued because CommitName can run from
        // LoadSource inside ReloadSources, and a direct call would re-enter it.
        this.SourceHeading.Text = name;
        this.Dispatcher.BeginInvoke(ReloadSources);
    }

    private void ShowInExplorerClick(object sender, RoutedEventArgs e)
    {
        ShowInExplorer(this.SelectedSourceID);
    }

    /// <summary>
    /// Does nothing when the source has no folder path or the folder doesn't exist; errors from
    /// opening the folder are logged, not shown.
    /// </summary>
    private async void ShowInExplorer(string sourceID)
    {
        var source = ConnectionService.Source(sourceID);
        var path = source == null ? null : FolderPath(source);
        if (string.IsNullOrEmpty(path)) return;
        if (!await IsFolderAsync(path)) return;

        try
        {
            AppUtils.OpenContainingFolder(path);
        }
        catch (Exception exception)
        {
            AppDelegate.Logger("Failed to show a connection source folder in Explorer: " + exception.Message);
        }
    }

    private async void ChooseFolderClick(object sender, RoutedEventArgs e)
    {
        var source = ConnectionService.Source(this.SelectedSourceID);
        if (source is not { IsLocal: false }) return;
        var sourceID = source.Id;

        // Starts at the folder the source is on right now; an unavailable source has none.
        var currentFolder = ConnectionService.Status(sourceID) == ConnectionSourceStatus.Unavailable
            ? null : FolderPath(source);
        var path = ChooseFolder(currentFolder);
        if (path is null || !await IsFolderAsync(path)) return;

        // The source is fetched again after the dialog and the await, since it may have been
        // removed meanwhile; its own id is excluded from the conflict check.
        source = ConnectionService.Source(sourceID);
        if (source == null) return;
        if (!CheckFolderIsFree(path, sourceID)) return;
        await MoveSource(source, path);
    }

    // Points the source at a new folder and reloads it.
    private async Task MoveSource(ConnectionSource source, string path)
    {
        // Choosing the folder a source is already on is a no-op.
        if (SourceFolder.IsSameFolder(FolderPath(source), path)) return;

        // The path change and reload run on a thread pool thread. A false result or any exception
        // both end in the invalid-location alert.
        var sourceID = source.Id;
        bool moved;
        try
        {
            moved = await Task.Run(() => MCPConnectionResolver.KeepingTokenAccess(() =>
            {
                if (!ConnectionService.SetSourcePath(sourceID, path)) return false;
                ConnectionService.ReloadSource(sourceID);
                return true;
            }));
        }
        catch (Exception exception)
        {
            AppDelegate.Logger("Failed to change the folder of a connection source: " + exception.Message);
            moved = false;
        }
        if (!moved)
        {
            ShowInvalidLocation();
            return;
        }

        // Reloads the rows so the list reflects the source's new folder.
        ReloadSources();
        SelectSource(sourceID);
    }

    /// <summary>True if nothing else uses the folder; otherwise explains and returns false.</summary>
    private bool CheckFolderIsFree(string path, string exceptID)
    {
        // exceptID lets a source keep its own folder; null checks against every source. The alert
        // shows the path and names the conflicting source.
        var conflict = ConnectionService.SourceUsingFolder(path, exceptID);
        if (conflict == null) return true;

        Alert.Show(path,
                   string.Format(Localizer.Localized("Sources_folder_in_use"), conflict.DisplayName),
                   new AlertOption(Window.GetWindow(this)));
        return false;
    }

    private void ShowInvalidLocation()
    {
        Alert.Show(Localizer.Localized("Error"), Localizer.Localized("Invalid_location"),
                   new AlertOption(Window.GetWindow(this)));
    }

    /// <summary>
    /// Shows the Windows Forms folder dialog, starting at selectedPath when one is given. It
    /// returns the chosen path only for OK or Yes with a non-blank path, and null otherwise.
    /// </summary>
    private static string ChooseFolder(string selectedPath)
    {
        using var browse = new System.Windows.Forms.FolderBrowserDialog();
        browse.Description = Localizer.Localized("Choose_folder_dots");
        browse.ShowNewFolderButton = true;
        if (!string.IsNullOrEmpty(selectedPath)) browse.SelectedPath = selectedPath;
        return browse.ShowDialog() is System.Windows.Forms.DialogResult.OK or System.Windows.Forms.DialogResult.Yes
            && !string.IsNullOrWhiteSpace(browse.SelectedPath) ? browse.SelectedPath : null;
    }

    /// <summary>
    /// Runs the existence check off the UI thread.
    /// </summary>
    private static Task<bool> IsFolderAsync(string path) => Task.Run(() => SourceFolder.Exists(path));

    private static string FolderName(string path)
    {
        try
        {
            // Trailing separators are trimmed first, so a folder path ending in a separator, such
            // as a path to a folder named Data, still yields "Data". An ArgumentException from the
            // path gives an empty name.
            return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (ArgumentException)
        {
            return "";
        }
    }
}

/// <summary>
/// A bindable view of one ConnectionSourceInfo. Update swaps in a new info object so ReloadSources
/// can keep the same row.
/// </summary>
public sealed class ConnectionSourcesPaneRow : INotifyPropertyChanged
{
    private bool isSelected;

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string name)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public ConnectionSourcesPaneRow(ConnectionSourceInfo info)
    {
        this.Info = info;
    }

    public ConnectionSourceInfo Info { get; private set; }
    public string Id => this.Info.Id;
    public bool IsLocal => this.Info.IsLocal;
    public string DisplayName => this.Info.DisplayName;
    public string StateText => this.Info.StateText;
    public string FolderPath => ConnectionSourcesPane.FolderPath(this.Info.Source);

    public bool IsSelected
    {
        get => this.isSelected;
        set
        {
            // Raises no event when the value is unchanged.
            if (this.isSelected == value) return;
            this.isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Each exposed property reads Info, so all of them are re-announced when Info is replaced.
    /// </summary>
    public void Update(ConnectionSourceInfo info)
    {
        this.Info = info;
        OnPropertyChanged(nameof(Info));
        OnPropertyChanged(nameof(IsLocal));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(FolderPath));
    }
}
