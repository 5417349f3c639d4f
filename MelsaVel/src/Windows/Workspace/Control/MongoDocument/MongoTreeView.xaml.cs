/*
 * Shows the documents of a projection as a flattened, expandable tree inside a list, with one list
 * row per visible node. Large child lists are paged, a background search can mask the tree, and
 * selection and delete requests are reported through events. SetProjectionAsync stores the
 * projection, keeps expansion and selection across a refresh of the same item by remapping keys,
 * then calls Rebuild, which walks the tree from MongoTree.Root() through AddChildren and Add into
 * the bound rows collection. Expansion, paging counts, selection and the search filter are all
 * held as string keys built by NodeKey, so they outlive the row objects. No edit session or draft
 * is held: PrepareAsync yields null and FlushAsync only reports whether a commit is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument {
  internal partial class MongoTreeView : UserControl, IMongoDocumentView {
    /// <summary>
    /// Brush properties for the selected row, and for the selected row and its text when the list
    /// lacks focus; ApplyPalette assigns them from the current palette.
    /// </summary>
    public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register("SelectionBrush", typeof(Brush), typeof(MongoTreeView));
    public static readonly DependencyProperty InactiveSelectionBrushProperty = DependencyProperty.Register("InactiveSelectionBrush", typeof(Brush), typeof(MongoTreeView));
    public static readonly DependencyProperty InactiveSelectionTextBrushProperty = DependencyProperty.Register("InactiveSelectionTextBrush", typeof(Brush), typeof(MongoTreeView));

    public Brush InactiveSelectionTextBrush {
      get { return (Brush)GetValue(InactiveSelectionTextBrushProperty); }
      set { SetValue(InactiveSelectionTextBrushProperty, value); }
    }
    public Brush SelectionBrush {
      get { return (Brush)GetValue(SelectionBrushProperty); }
      set { SetValue(SelectionBrushProperty, value); }
    }
    public Brush InactiveSelectionBrush {
      get { return (Brush)GetValue(InactiveSelectionBrushProperty); }
      set { SetValue(InactiveSelectionBrushProperty, value); }
    }

    /// <summary>
    /// Flattened visible rows bound to the list; Rebuild replaces the whole content each time.
    /// </summary>
    private readonly ObservableCollection<MongoTreeRow> rows = new ObservableCollection<MongoTreeRow>();
    /// <summary>
    /// Node keys whose expansion differs from allExpanded; IsOpen reads the pair as an
    /// exclusive-or.
    /// </summary>
    private readonly HashSet<string> toggled = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Per-container limit on listed children, raised by 256 each time its overflow row is used;
    /// containers missing here show 256.
    /// </summary>
    private readonly Dictionary<string, int> shownChildren = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly DocumentViewHeader header = new DocumentViewHeader(false);

    /// <summary>
    /// When true, every container is open except those in toggled.
    /// </summary>
    private bool allExpanded;
    private MongoDocumentProjection projection;
    private MongoTreeNode root;
    /// <summary>
    /// Key of the selected node, kept even while search hides it, so Rebuild can select it or its
    /// nearest shown ancestor.
    /// </summary>
    private string selectedKey;
    /// <summary>
    /// Keys that answer the current search, with every ancestor and "root" included; null means no
    /// search is active.
    /// </summary>
    private HashSet<string> filter;
    private CancellationTokenSource search;
    /// <summary>
    /// True while rows are replaced, so the list's own SelectionChanged is not taken as a user
    /// choice.
    /// </summary>
    private bool rebuilding;
    /// <summary>
    /// Set by CleanUp; SetProjectionAsync then ignores any later projection.
    /// </summary>
    private bool removed;
    /// <summary>
    /// Row to select and scroll to once a projection containing it arrives; set by RevealWhenShown.
    /// </summary>
    private RowInterface reveal;
    private DocumentViewPalette palette = DocumentViewPalette.Current;

    internal MongoTreeView() {
      InitializeComponent();
      Nodes.ItemsSource = this.rows;
      Root.Children.Add(this.header);
      this.header.ToggleClicked += (s, e) => ToggleAll();
      this.header.SearchChanged += (s, e) => RunSearch();
      ApplyPalette();
    }

    public FrameworkElement Element { get { return this; } }
    public MongoEditSession Session { get { return null; } }
    public bool HasDraft { get { return false; } }
    /// <summary>
    /// A projection is held between SetProjectionAsync and Reset.
    /// </summary>
    public bool HasWarmCache { get { return projection != null; } }
    public Func<bool> CommitInProgress { get; set; }
    public Func<long> CommitRevision { get; set; }
    public Func<Task> FinishOtherEditors { get; set; }
    /// <summary>
    /// These accessors store no handlers, so subscribers are never notified.
    /// </summary>
    public event EventHandler Applied { add { } remove { } }
    public event EventHandler DraftChanged { add { } remove { } }
    internal event EventHandler<RowInterfaceEventArgs> DeleteDocumentRequested;
    internal event EventHandler<DocumentSelectionEventArgs> DocumentSelectionChanged;

    private void ApplyPalette() {
      this.palette = DocumentViewPalette.Current;
      Root.Background = this.palette.Body;
      SelectionBrush = this.palette.Selection;
      InactiveSelectionBrush = this.palette.InactiveSelection;
      InactiveSelectionTextBrush = this.palette.InactiveSelectionText;
      this.header.ReloadTheme();
    }

    public Task SetProjectionAsync(MongoDocumentProjection next, CancellationToken token) {
      token.ThrowIfCancellationRequested();
      // A stale projection is dropped without touching the current view.
      if (this.removed || !next.IsCurrent()) return Task.CompletedTask;
      // Row selected before the update, compared at the end to decide whether a selection change
      // is reported.
      RowInterface selectedRow = CurrentSelection.Row;
      // A different item starts with everything collapsed and nothing selected; the same item
      // keeps its state through Remap.
      if (this.projection == null || this.projection.Item != next.Item) {
        this.toggled.Clear();
        this.shownChildren.Clear();
        this.selectedKey = null;
      } else {
        // Same document, freshly snapshotted: keys follow the rows themselves.
        Remap(this.projection, next);
      }
      this.projection = next;
      this.root = MongoTree.Root();
      // A row waiting to be revealed is located by the row itself, once.
      int target = this.reveal == null ? -1 : Array.FindIndex(next.Rows, r => ReferenceEquals(r.Row, this.reveal));
      if (target >= 0) {
        this.selectedKey = "d" + target.ToString(CultureInfo.InvariantCulture);
        this.reveal = null;
      }
      // Without a kept or revealed selection, the first document is selected, unless the
      // projection has no rows.
      if (this.selectedKey == null && next.Rows.Length > 0) this.selectedKey = "d0";
      // Rebuild may replace selectedKey with a shown ancestor, so the wanted key is saved here for
      // the search rerun.
      string keptKey = this.selectedKey;
      Rebuild();
      Status.Visibility = Visibility.Collapsed;
      IsEnabled = true;
      // A new projection makes the old filter keys refer to old rows, so the search is run again
      // against it.
      // The selection kept above is restored first, so the old filter cannot move it to an
      // ancestor before the search runs again.
      if (this.filter != null) {
        this.selectedKey = keptKey;
        RunSearch();
      }
      if (target >= 0) {
        MongoTreeRow revealed = Nodes.SelectedItem as MongoTreeRow;
        if (revealed != null) Nodes.ScrollIntoView(revealed);
      }
      // Only a selection that actually moved to another row is reported.
      if (!ReferenceEquals(CurrentSelection.Row, selectedRow)) DocumentSelectionChanged?.Invoke(this, CurrentSelection);
      // All work is synchronous; the search rerun continues on its own after this returns.
      return Task.CompletedTask;
    }

    internal void RevealWhenShown(RowInterface row) { this.reveal = row; }

    // A refreshed projection may renumber the documents. Every expansion and the
    // selection are kept by the row they belong to; a key whose row no longer
    // exists drops from the set.
    private void Remap(MongoDocumentProjection old, MongoDocumentProjection next) {
      // Maps each row object to its new index; if one object appears twice, the later index wins.
      Dictionary<RowInterface, int> findRow = new Dictionary<RowInterface, int>();
      for (int i = 0; i < next.Rows.Length; i++) findRow[next.Rows[i].Row] = i;
      // Old index to new index, holding only rows present in both projections.
      Dictionary<int, int> map = new Dictionary<int, int>();
      for (int i = 0; i < old.Rows.Length; i++) {
        int found;
        if (findRow.TryGetValue(old.Rows[i].Row, out found)) map[i] = found;
      }
      // The set is filled from a copied list because it cannot be changed while being enumerated.
      List<string> keys = this.toggled.Select(k => RemapKey(k, map)).Where(k => k != null).ToList();
      this.toggled.Clear();
      foreach (string k in keys) this.toggled.Add(k);
      List<ValueTuple<string, int>> counts = this.shownChildren
        .Select(p => new ValueTuple<string, int>(RemapKey(p.Key, map), p.Value)).Where(p => p.Item1 != null).ToList();
      this.shownChildren.Clear();
      foreach (ValueTuple<string, int> p in counts) this.shownChildren[p.Item1] = p.Item2;
      // A selection whose document disappeared becomes null, and SetProjectionAsync then falls
      // back to the first document.
      this.selectedKey = this.selectedKey == null ? null : RemapKey(this.selectedKey, map);
    }

    // Node keys are "root", "d<Row>" for a document and "f<Row>[<sep>col[<sep>seg…]]".
    private static string RemapKey(string key, Dictionary<int, int> map) {
      // The number runs from after the kind letter to the first separator, or to the end for a
      // document key. With map {3→1}, "f3\x1F2\x1Fkname" becomes "f1\x1F2\x1Fkname", while "d7"
      // with no entry for 7 returns null.
      if (key == "root") return key;
      int cut = key.IndexOf('\x1F');
      int old;
      int mapped;
      if (!int.TryParse(cut < 0 ? key.Substring(1) : key.Substring(1, cut - 1), NumberStyles.None, CultureInfo.InvariantCulture, out old) ||
          !map.TryGetValue(old, out mapped)) return null;
      return key[0] + mapped.ToString(CultureInfo.InvariantCulture) + (cut < 0 ? "" : key.Substring(cut));
    }

    public void BeginCapture() {
    }

    public void ShowLoading() {
      // The view is disabled until the next projection arrives; SetProjectionAsync enables it
      // again.
      Status.Text = Localizer.Localized("Loading_dots");
      Status.Visibility = Visibility.Visible;
      IsEnabled = false;
    }

    public void ShowUnavailable() {
      Reset();
      Status.Text = Localizer.Localized("Mongo_tree_unavailable");
      Status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The search filter is left in place; only a running search is cancelled and the rows emptied.
    /// </summary>
    public void Reset() {
      this.projection = null;
      this.root = null;
      if (this.search != null) this.search.Cancel();
      this.rebuilding = true;
      // Clearing raises a selection change, which the flag keeps from overwriting selectedKey.
      try { this.rows.Clear(); } finally { this.rebuilding = false; }
    }

    public void ReloadTheme() {
      ApplyPalette();
      if (this.projection != null) Rebuild();
    }

    public void FocusView() { Nodes.Focus(); }
    internal void FocusSearch() { this.header.FocusSearch(); }

    public Task<MongoPreparedEdit> PrepareAsync() { return Task.FromResult((MongoPreparedEdit)null); }
    /// <summary>
    /// Reports true, letting the flush proceed, unless CommitInProgress is set and returns true.
    /// </summary>
    public Task<bool> FlushAsync(MongoFlushReason reason) { return Task.FromResult<bool>(CommitInProgress?.Invoke() != true); }
    public void Accepted() { }

    public void CleanUp() {
      // Detaching every handler and callback lets this control be released while the owner still
      // holds references to its events.
      this.removed = true;
      this.header.CleanUp();
      Reset();
      DeleteDocumentRequested = null;
      DocumentSelectionChanged = null;
      FinishOtherEditors = null;
      CommitInProgress = null;
      CommitRevision = null;
    }

    // Keys name NODES, not rows: rebuilding a row's container must keep its
    // expander state, so identity cannot be the row object itself.
    private static string NodeKey(MongoTreeNode node) {
      // Documents have a negative Column; field keys add the column, then each path segment as
      // "#index" or "k" plus the key, separated by \x1F.
      if (node.Kind == MongoTreeKind.Root) return "root";
      if (node.Column < 0) return "d" + node.Row.ToString(CultureInfo.InvariantCulture);
      StringBuilder key = new StringBuilder("f").Append(node.Row).Append('\x1F').Append(node.Column);
      foreach (MongoTreeSegment segment in node.Path) key.Append('\x1F').Append(segment.IsIndex ? "#" + segment.Index.ToString(CultureInfo.InvariantCulture) : "k" + segment.Key);
      return key.ToString();
    }

    /// <summary>
    /// Yields the nearest ancestor first, and never the key itself. For "f3\x1F2\x1Fkname\x1F#0":
    /// "f3\x1F2\x1Fkname", then "f3\x1F2", then "d3", then "root"; "d3" yields only "root".
    /// </summary>
    private static IEnumerable<string> AncestorKeys(string key) {
      if (key == "root") yield break;
      if (key.StartsWith("f", StringComparison.Ordinal)) {
        string[] parts = key.Split('\x1F');
        for (int i = parts.Length - 1; i >= 2; i--) yield return string.Join("\x1F", parts, 0, i);
        yield return "d" + parts[0].Substring(1);
      }
      yield return "root";
    }

    /// <summary>
    /// Example: with allExpanded false a key is open only if toggled; after expand-all, a toggled
    /// key is closed.
    /// </summary>
    private bool IsOpen(string key) { return this.allExpanded != this.toggled.Contains(key); }

    private void Rebuild() {
      // Skipped until SetProjectionAsync has set both.
      if (this.projection == null || this.root == null) return;
      // Capture the selection before the rows change: clearing them raises a
      // SelectionChanged that is ignored while rebuilding, and keyboard focus on
      // the selected row has to be restored afterwards.
      MongoTreeRow wasSelected = Nodes.SelectedItem as MongoTreeRow;
      string wasKey = wasSelected == null ? null : NodeKey(wasSelected.Node);
      MongoTreeRow revived = null;
      bool hadFocus = Nodes.IsKeyboardFocusWithin;
      this.rebuilding = true;
      try {
        // The full list is built before the collection is touched, so the bound list sees one
        // clear followed by the adds.
        List<MongoTreeRow> list = new List<MongoTreeRow>();
        AddChildren(this.root, list);
        this.rows.Clear();
        foreach (MongoTreeRow row in list) this.rows.Add(row);
        // The remembered pointer is kept and reapplied, so search masking a row
        // out never loses where the user was: the nearest shown ancestor takes it.
        if (this.selectedKey != null)
          foreach (string key in Enumerable.Concat(new[] { this.selectedKey }, AncestorKeys(this.selectedKey)))
            if ((revived = this.rows.FirstOrDefault(r => r.MoreStart < 0 && NodeKey(r.Node) == key)) != null) break;
        Nodes.SelectedItem = revived;
        this.selectedKey = revived == null ? null : NodeKey(revived.Node);
      } finally { this.rebuilding = false; }
      // Compares by key, so recreating the same node's row raises no event, while a move to an
      // ancestor does.
      if (wasKey != this.selectedKey) DocumentSelectionChanged?.Invoke(this, CurrentSelection);
      if (hadFocus && revived != null) FocusRow(revived);
    }

    private void FocusRow(MongoTreeRow row) {
      Nodes.ScrollIntoView(row);
      // Forces the container for the row to exist before it is looked up; otherwise
      // ContainerFromItem could return null and focus would be lost.
      Nodes.UpdateLayout();
      (Nodes.ItemContainerGenerator.ContainerFromItem(row) as ListBoxItem)?.Focus();
    }

    // While a search is present, only what answers it is shown.
    private void Add(MongoTreeNode node, List<MongoTreeRow> list) {
      string key = NodeKey(node);
      // The root key is always in the filter, so a search still lists the matching documents
      // beneath it.
      if (this.filter != null && !this.filter.Contains(key)) return;
      // Under a search every shown container is open, so each match is reachable without
      // expanding.
      bool open = node.IsContainer && (this.filter != null || IsOpen(key));
      list.Add(new MongoTreeRow(node, open, this.palette));
      if (open) AddChildren(node, list);
    }

    private void AddChildren(MongoTreeNode node, List<MongoTreeRow> list) {
      string key = NodeKey(node);
      int total = node.ChildCount(this.projection);
      // Root children and searched trees are never paged. A container with 600 children and no
      // stored count lists 256 and adds an overflow row for the other 344.
      int shown = this.filter == null && node.Kind != MongoTreeKind.Root ? Math.Min(total, this.shownChildren.TryGetValue(key, out int p) ? p : 256) : total;
      foreach (MongoTreeNode child in MongoTree.SortedChildren(this.projection, node, 0, shown)) Add(child, list);
      if (shown < total) list.Add(new MongoTreeRow(node, shown, total - shown, this.palette));
    }

    private void Toggle(MongoTreeRow row) {
      if (row.MoreStart >= 0) {
        // Example: an overflow row with MoreStart 256 stores 512, so the next Rebuild lists up to
        // 512 children.
        this.shownChildren[NodeKey(row.Node)] = row.MoreStart + 256;
        Rebuild();
        return;
      }
      // Expanders do nothing while searching, since the filter forces every shown container open.
      if (!row.Node.IsContainer || this.filter != null) return;
      string key = NodeKey(row.Node);
      // Collapsing a container that hides the selection moves the selection to that container, so
      // it is not lost.
      if (IsOpen(key) && this.selectedKey != null && AncestorKeys(this.selectedKey).Contains(key)) this.selectedKey = key;
      if (!this.toggled.Remove(key)) this.toggled.Add(key);
      Rebuild();
    }

    private void ToggleAll() {
      // The header's current state is inverted to get the new mode; clearing toggled makes every
      // container follow it.
      this.allExpanded = !this.header.IsExpanded;
      this.toggled.Clear();
      this.header.SetExpanded(this.allExpanded);
      Rebuild();
    }

    private void ExpanderMouseDown(object sender, MouseButtonEventArgs e) {
      MongoTreeRow row = (sender as FrameworkElement)?.DataContext as MongoTreeRow;
      if (row == null) return;
      // Marked handled so the press does not also change the list selection.
      e.Handled = true;
      Toggle(row);
    }

    private void NodesKeyDown(object sender, KeyEventArgs e) {
      MongoTreeRow row = Nodes.SelectedItem as MongoTreeRow;
      if (row == null) return;
      // Overflow rows get no key, so Left and Right do nothing on them.
      string key = row.MoreStart < 0 ? NodeKey(row.Node) : null;
      if ((e.Key == Key.Right && key != null && row.Node.IsContainer && !IsOpen(key)) ||
          (e.Key == Key.Left && key != null && row.Node.IsContainer && IsOpen(key)) ||
          (e.Key == Key.Return && row.MoreStart >= 0)) {
        e.Handled = true;
        Toggle(row);
      }
    }

    internal DocumentSelectionEventArgs CurrentSelection {
      get {
        MongoTreeRow row = Nodes.SelectedItem as MongoTreeRow;
        // Overflow rows and an empty selection report DocumentSelectionEventArgs.None.
        return row == null || row.MoreStart >= 0 ? DocumentSelectionEventArgs.None : Selection(row.Node);
      }
    }

    // An overflow row answers a click by showing more of its container's children.
    private void NodeSelected(object sender, SelectionChangedEventArgs e) {
      // Changes caused by Rebuild are ignored here; Rebuild reports its own change.
      if (this.rebuilding) return;
      MongoTreeRow row = Nodes.SelectedItem as MongoTreeRow;
      if (row?.MoreStart >= 0) {
        Toggle(row);
        return;
      }
      this.selectedKey = row == null ? null : NodeKey(row.Node);
      DocumentSelectionChanged?.Invoke(this, Selection(row?.Node));
    }

    private DocumentSelectionEventArgs Selection(MongoTreeNode node) {
      if (node == null || this.projection == null || node.Row < 0) return DocumentSelectionEventArgs.None;
      // Finds the nearest Object node above a nested field, stopping at document level. A field
      // directly under the document column, or one with no Object ancestor, reports the document
      // with a null owner.
      MongoTreeNode owner = node.Column < 0 || node.Path.Length == 0 ? null : node.Parent;
      while (owner != null && owner.Column >= 0 && owner.Kind != MongoTreeKind.Object) owner = owner.Parent;
      return owner == null || owner.Column < 0 ? new DocumentSelectionEventArgs(this.projection.Rows[node.Row].Row, null) : new DocumentSelectionEventArgs(this.projection.Rows[node.Row].Row, owner);
    }

    private void NodesRightButtonDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }

    private void NodesContextMenuOpening(object sender, ContextMenuEventArgs e) {
      e.Handled = true;
      DependencyObject source = e.OriginalSource as DependencyObject;
      ListBoxItem item = source != null ? ViewUtils.VisualUpwardSearch<ListBoxItem>(source) : null;
      MongoTreeRow row = item?.DataContext as MongoTreeRow;
      if (row == null || row.MoreStart >= 0 || this.projection == null) return;
      MongoDocumentProjection current = this.projection;
      MenuItem delete = new MenuItem { Header = Localizer.Localized("Delete") };
      delete.Click += (s, a) => {
        // The item is checked when clicked, not when built, so a menu left open across a
        // projection change, or opened on a non-document node, deletes nothing.
        if (!ReferenceEquals(current, this.projection) || row.Node.Kind != MongoTreeKind.Document) return;
        DeleteDocumentRequested?.Invoke(this, new RowInterfaceEventArgs(current.Rows[row.Node.Row].Row));
      };
      // The menu is built anew for each opening and placed at the mouse point.
      ContextMenu menu = new ContextMenu { PlacementTarget = item, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
      menu.Items.Add(delete);
      menu.IsOpen = true;
    }

    private async void RunSearch() {
      // Any earlier search is cancelled, so only the latest query can apply its result.
      if (this.search != null) this.search.Cancel();
      string text = this.header.Query;
      MongoDocumentProjection current = this.projection;
      // An empty query or no projection ends the search and shows the whole tree again.
      if (current == null || text.Length == 0) {
        // Clearing stops masking the tree, so the selection's ancestors are opened to keep it shown.
        if (this.filter != null && this.selectedKey != null) foreach (string key in AncestorKeys(this.selectedKey)) if (!IsOpen(key)) this.toggled.Add(key);
        this.filter = null;
        SearchStatus.Visibility = Visibility.Collapsed;
        if (current != null) Rebuild();
        return;
      }
      CancellationTokenSource mine = new CancellationTokenSource();
      this.search = mine;
      try {
        bool truncated = false;
        // The search runs on a worker thread; truncated reports that the result list was capped.
        List<MongoTreeMatch> matches = await Task.Run(() => MongoTreeSearch.Run(current, text, mine.Token, out truncated), mine.Token);
        // Results are thrown away if a newer search started or the projection changed during the
        // wait.
        if (mine.IsCancellationRequested || !ReferenceEquals(current, this.projection)) return;
        // Keys are built in the NodeKey format, adding the document, the column and every path
        // prefix, so each match comes with all its ancestors.
        HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal) { "root" };
        foreach (MongoTreeMatch found in matches) {
          keys.Add("d" + found.Row.ToString(CultureInfo.InvariantCulture));
          StringBuilder key = new StringBuilder("f").Append(found.Row).Append('\x1F').Append(found.Column);
          keys.Add(key.ToString());
          foreach (MongoTreeSegment segment in found.Path) { key.Append('\x1F').Append(segment.IsIndex ? "#" + segment.Index.ToString(CultureInfo.InvariantCulture) : "k" + segment.Key); keys.Add(key.ToString()); }
        }
        this.filter = keys;
        // The capped-results notice formats the number of matches returned; otherwise the status
        // line is hidden.
        SearchStatus.Text = truncated ? string.Format(CultureInfo.CurrentCulture, Localizer.Localized("Mongo_tree_first_results"), matches.Count) : "";
        SearchStatus.Visibility = truncated ? Visibility.Visible : Visibility.Collapsed;
        Rebuild();
      } catch (OperationCanceledException) { }
    }
  }
}
