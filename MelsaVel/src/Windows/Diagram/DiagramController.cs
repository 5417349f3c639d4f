/*
 * Loads the tables and views of one schema from DatabaseSv, builds card and relation models from
 * their columns and foreign keys, arranges them and draws them on a DiagramFlowCanvas inside a
 * ScrollViewer, with overlays for progress and messages. After that first load, the diagram
 * follows the service's pending and committed changes. Events queue change objects and schedule
 * dispatcher callbacks, and version counters make superseded async work exit. Flags hold back work
 * while the tab is inactive, a load runs or the workspace catalog reloads. Edits go through an
 * object editor popover and a foreign key popover, which stage changes on the shared SQLItem
 * objects. A resizable assistant pane sits beside the diagram, and the class serves the
 * assistant's chat tools.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Board;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Diagram {
    /// <summary>
    /// A UserControl that is also the IChatToolHost of its own assistant. Handlers that can be
    /// raised off the UI thread re-post themselves through the Dispatcher, so the fields below are
    /// only touched on the UI thread.
    /// </summary>
    public sealed class DiagramController : UserControl, IChatToolHost {
        /// <summary>
        /// Horizontal gap added between the columns that PositionNewUnrelatedObject builds for new
        /// cards that have no relations.
        /// </summary>
        private const double IncrementalColumnGap = 60;
        /// <summary>
        /// Vertical gap between stacked new cards. It is also the smallest X and Y a snapped card
        /// may take, and the default left edge when the board is empty.
        /// </summary>
        private const double IncrementalRowGap = 30;
        /// <summary>
        /// Space left to the right of the rightmost related card when a new card must be placed and
        /// there are no unrelated cards to line it up with.
        /// </summary>
        private const double IncrementalOrphanGap = 60;
        /// <summary>
        /// Owning workspace window. It decides whether this diagram is the selected tab and
        /// receives the TaskProgress mirror. It also owns dialogs when no window can be found, and
        /// supplies the size fallback for layout.
        /// </summary>
        private readonly WorkspaceWindow _workspace;
        private readonly DiagramLayoutService _layout = new DiagramLayoutService();
        /// <summary>
        /// Undo history for card moves only. Board.MovementCompleted feeds it, and LoadAsync clears
        /// it. Database edits use DatabaseSv's own undo stack.
        /// </summary>
        private readonly DiagramHistoryService _history = new DiagramHistoryService();
        private readonly Grid _root = new Grid();
        /// <summary>
        /// Full-board overlay shown while IsLoading is true. It takes hit tests, so the board gets
        /// no input during a load.
        /// </summary>
        private readonly Grid _loadingOverlay = new Grid();
        private readonly TextBlock _loadingStatus = new TextBlock();
        private readonly ProgressBar _loadingProgress = new ProgressBar();
        /// <summary>
        /// Small non-blocking banner at the top that shows sync progress while the diagram is not
        /// loading.
        /// </summary>
        private readonly Border _syncProgressOverlay = new Border();
        private readonly TextBlock _syncProgressStatus = new TextBlock();
        private readonly ProgressBar _syncProgress = new ProgressBar();
        /// <summary>
        /// Centered message panel used when there is nothing to draw, for example when the schema
        /// has no tables.
        /// </summary>
        private readonly Border _boardMessageOverlay = new Border();
        private readonly TextBlock _boardMessageText = new TextBlock();
        private readonly ScrollViewer _scrollViewer = new ScrollViewer();
        private readonly NotificationController _notification = new NotificationController();
        /// <summary>
        /// Change objects received from DatabaseService events. RunScheduledDatabaseSync drains
        /// them. A finalize refresh, a successful workspace reload or a full metadata refresh
        /// clears them, because each of those re-reads the data anyway.
        /// </summary>
        private readonly List<IChangeObject> _pendingDatabaseChanges = new List<IChangeObject>();
        private DiagramObjectEditorPopover _editorPopover;
        private DiagramForeignKeyCreatePopover _foreignKeyCreatePopover;
        /// <summary>
        /// Cancels the running LoadAsync. Each load replaces it, and IsStale checks its token after
        /// every await.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// Cancels the delayed appearance of the sync banner started by StartDelayedSyncProgress.
        /// </summary>
        private CancellationTokenSource _syncProgressCts;
        /// <summary>
        /// Incremented by every LoadAsync. A load whose captured number no longer matches is stale
        /// and drops its results.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Incremented by every finalize refresh. An older refresh that resumes after an await sees
        /// a different number and returns without applying anything.
        /// </summary>
        private int _dataRefreshVersion;
        /// <summary>
        /// Incremented whenever a scheduled sync callback is queued.
        /// RefreshDataAfterDatabaseFinalize increments it again to make the queued callback exit
        /// when a finalize refresh takes over.
        /// </summary>
        private int _scheduledSyncVersion;
        /// <summary>
        /// Finalize scope that could not be applied yet because the diagram was inactive, loading
        /// or syncing. Later calls merge their items into it, and RunDeferredActivationSync
        /// consumes it.
        /// </summary>
        private DatabaseChangeFinalizeScope _pendingFinalizeScope;
        /// <summary>
        /// Reason of the most recent stored finalize. A merged scope is refreshed with this last
        /// reason only.
        /// </summary>
        private DatabaseFinalizeReason _pendingFinalizeReason;
        /// <summary>
        /// Set when the diagram may be out of step with DatabaseSv. HasDeferredSyncWork only counts
        /// it once ItemModelVersion has also moved past _lastSeenItemModelVersion.
        /// </summary>
        private bool _needsDatabaseSync;
        /// <summary>
        /// ItemModelVersion the diagram last caught up with. It starts at -1, so until a load or
        /// sync records a real version, Activate sees a difference.
        /// </summary>
        private long _lastSeenItemModelVersion = -1;
        /// <summary>
        /// True while a scheduled sync or a finalize refresh owns the board lock.
        /// FinishDatabaseSync clears it and releases the lock unless a load holds it.
        /// </summary>
        private bool _isSyncing;
        /// <summary>
        /// True while a RunScheduledDatabaseSync callback is queued, so further change events do
        /// not queue another.
        /// </summary>
        private bool _syncScheduled;
        /// <summary>
        /// Coalesces RunDeferredActivationSync callbacks: at most one is queued at a time.
        /// </summary>
        private bool _activationSyncScheduled;
        /// <summary>
        /// Whether the sync banner or the workspace reload banner is currently shown by sync code.
        /// It decides whether finishing a sync hides the progress.
        /// </summary>
        private bool _syncProgressVisible;
        /// <summary>
        /// True between the start and completion notices of a workspace catalog reload. It counts
        /// toward IsBusy and keeps the board locked.
        /// </summary>
        private bool _workspaceCatalogReloadInFlight;
        /// <summary>
        /// Set after a successful workspace reload. The next activation or sync then runs a full
        /// LoadAsync instead of an incremental update.
        /// </summary>
        private bool _needsFullMetadataRefreshAfterWorkspaceReload;
        /// <summary>
        /// Nesting count of SuppressPendingDatabaseChangeSync scopes. While it is above zero,
        /// DatabasePendingChangeAdded ignores events caused by the diagram's own edits.
        /// </summary>
        private int _suppressPendingChangeEvents;
        /// <summary>
        /// Card models currently on the board. Board items and relations refer to these by Id.
        /// </summary>
        private List<DiagramObjectModel> _objects = new List<DiagramObjectModel>();
        /// <summary>
        /// One entry per foreign key column pair whose both ends are on the board. Rebuilt from the
        /// items' ForeignKeys after relationship changes.
        /// </summary>
        private List<DiagramRelationModel> _relations = new List<DiagramRelationModel>();
        // AI assistant pane.
        private const double AssistantDefaultWidth = 300.0;
        private const double AssistantMinWidth = 260.0;
        private const string AssistantHistoryScope = "Diagram";
        /// <summary>
        /// The splitter and pane columns start at zero width. UpdateAssistantPane widens them only
        /// when the pane is shown.
        /// </summary>
        private readonly ColumnDefinition _assistantSplitterColumn = new ColumnDefinition { Width = new GridLength(0) };
        private readonly ColumnDefinition _assistantPane = new ColumnDefinition { Width = new GridLength(0) };
        private readonly GridSplitter _assistantSplitter = new GridSplitter();
        private readonly Grid _assistantContainer = new Grid();
        /// <summary>
        /// Last pane width the user dragged to, if it was at least AssistantMinWidth. Reapplied
        /// when the pane is shown again and saved to settings.
        /// </summary>
        private double _cachedAssistantWidth = AssistantDefaultWidth;
        private AssistantController _assistant;
        /// <summary>
        /// Pane visibility as chosen by the user, loaded from settings in BuildAssistantLayout.
        /// UpdateAssistantPane still hides the pane when the assistant tab is disabled in settings.
        /// </summary>
        private bool _isAssistantShown;

        public DiagramFlowCanvas Board { get; } = new DiagramFlowCanvas();
        public DatabaseService DatabaseSv { get; }
        /// <summary>
        /// Schema names shown to the user. SyncSchemas keeps it equal to DatabaseSv.Schemas and
        /// only replaces its contents when the sequence differs.
        /// </summary>
        public ObservableCollection<string> Schemas { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Names offered to the search box: each card's display name, plus its qualified name when
        /// the two differ.
        /// </summary>
        public ObservableCollection<string> SearchItems { get; } = new ObservableCollection<string>();
        public string SelectedSchema { get; private set; } = "";
        public string LoadStatus { get; private set; } = "";
        public DiagramArrangeMode ArrangeMode { get; private set; }
        public bool IsLoading { get; private set; }
        /// <summary>
        /// True during a load, a sync or a workspace catalog reload. Most public commands return
        /// early while it is set, so no edit runs against a model that is being replaced.
        /// </summary>
        public bool IsBusy {
            get { return IsLoading || _isSyncing || _workspaceCatalogReloadInFlight; }
        }
        public double LoadProgress { get; private set; }
        /// <summary>
        /// Undo and redo act on DatabaseSv's stack and are offered only while the diagram is idle.
        /// </summary>
        public bool CanUndo { get { return !IsBusy && DatabaseSv.IsUndoPossible; } }
        public bool CanRedo { get { return !IsBusy && DatabaseSv.IsRedoPossible; } }
        public event EventHandler StateChanged;
        /// <summary>
        /// Raised after LoadAsync has rendered a freshly loaded schema.
        /// </summary>
        public event EventHandler SharedCatalogReloadCompleted;

        /// <summary>
        /// Allowed ON UPDATE and ON DELETE actions, in their canonical spelling.
        /// CleanReferentialAction maps user input onto these entries case-insensitively.
        /// </summary>
        internal static readonly List<string> ForeignKeyReferentialActions = new List<string> {
            "NO ACTION",
            "RESTRICT",
            "CASCADE",
            "SET NULL",
            "SET DEFAULT"
        };

        /// <summary>
        /// Builds the visual tree first, then wires board and service events. The named handler
        /// methods are the ones Close detaches again; the lambdas stay attached to this
        /// controller's own board.
        /// </summary>
        public DiagramController(DatabaseService databaseSv, WorkspaceWindow workspace) {
            DatabaseSv = databaseSv;
            _workspace = workspace;
            BuildView();
            // A finished drag or move is recorded for undo. Open popovers are then re-anchored,
            // because the card they sit beside has moved.
            Board.MovementCompleted += (sender, action) => {
                _history.Push(action);
                PositionEditorPopover();
                PositionForeignKeyCreatePopover();
                NotifyStateChanged();
            };
            // Clicking a card closes the foreign key popover and opens the editor for that card.
            // ShowEditorPopover commits any edits on the previously edited card first.
            Board.ItemClicked += (sender, item) => {
                HideForeignKeyCreatePopover();
                ShowEditorPopover(item);
            };
            // If the editor's pending edits fail to commit, the click does nothing, so the editor
            // and the foreign key popover stay open with the user's input.
            Board.BackgroundClicked += (sender, args) => {
                if (!TryCommitAndHideEditorPopover()) return;
                HideForeignKeyCreatePopover();
            };
            Board.BackgroundContextMenuRequested += (sender, args) => ShowBackgroundContextMenu();
            Board.ItemContextMenuRequested += (sender, request) => ShowObjectContextMenu(request);
            Board.RelationPairDetached += BoardRelationPairDetached;
            Board.ForeignKeyCreateRequested += BoardForeignKeyCreateRequested;
            DatabaseSv.PendingChangeAdded += DatabasePendingChangeAdded;
            DatabaseSv.Refresh += DatabaseRefresh;
            DatabaseSv.EnableDisableUndoRedoFeature += DatabaseUndoRedoStateChanged;
        }

        /// <summary>
        /// Picks the service's current schema, or else its first schema, or else an empty string,
        /// and starts loading. LoadAsync reports its own errors, so its task is not awaited here.
        /// </summary>
        public void Setup() {
            SelectedSchema = string.IsNullOrWhiteSpace(DatabaseSv.SchemaName)
                ? DatabaseSv.Schemas.FirstOrDefault() ?? ""
                : DatabaseSv.SchemaName;
            LoadAsync(SelectedSchema);
        }

        /// <summary>
        /// Sets IsClosed before anything else, because CallChatToolAsync reads it. Then stops a
        /// streaming assistant reply, cancels a running load, closes both popovers and saves the
        /// pane width and visibility. Finally it unsubscribes from the board and service events.
        /// </summary>
        public void Close() {
            IsClosed = true;
            if (_assistant?.IsReplying == true) _assistant.StopStreaming();
            CancelCurrentLoad();
            HideEditorPopover();
            HideForeignKeyCreatePopover();
            SaveAssistantPaneState();
            Board.RelationPairDetached -= BoardRelationPairDetached;
            Board.ForeignKeyCreateRequested -= BoardForeignKeyCreateRequested;
            DatabaseSv.PendingChangeAdded -= DatabasePendingChangeAdded;
            DatabaseSv.Refresh -= DatabaseRefresh;
            DatabaseSv.EnableDisableUndoRedoFeature -= DatabaseUndoRedoStateChanged;
        }

        /// <summary>
        /// While a load runs, the load's own completion handles deferred work. During a workspace
        /// reload, only the lock and the reload banner are restored. When a full refresh is owed,
        /// it is scheduled. Otherwise dirty cards are redrawn from the workspace state, and a
        /// deferred sync is scheduled only if a finalize scope, a sync flag, a new ItemModelVersion
        /// or queued changes remain.
        /// </summary>
        public void Activate() {
            if (IsLoading) return;
            if (_workspaceCatalogReloadInFlight) {
                Board.IsLocked = true;
                if (!_syncProgressVisible) {
                    _syncProgressVisible = true;
                    ShowProgress("Reload_workspace_dots".Localized(), 0.18);
                }

                NotifyStateChanged();
                return;
            }

            if (_needsFullMetadataRefreshAfterWorkspaceReload) {
                ScheduleDeferredActivationSync(true);

                return;
            }

            RefreshDirtyObjectVisualsFromWorkspace();
            if (_pendingFinalizeScope == null && !_needsDatabaseSync &&
                _lastSeenItemModelVersion == DatabaseSv.ItemModelVersion &&
                _pendingDatabaseChanges.Count == 0) return;
            ScheduleDeferredActivationSync(true);
        }

        /// <summary>
        /// Builds the tab title from the localized "Diagram" text and the database name. The schema
        /// is added only when the driver has schemas and one is selected, so database "shop" with
        /// schema "main" gives "… - shop/main".
        /// </summary>
        public string GetCurrentTitle() {
            const string title = AssistantHistoryScope;
            if (DatabaseSv.database?.HasSchema != true)
                return Localizer.Localized(title) + " - " + DatabaseSv.DatabaseName;
            if (!string.IsNullOrWhiteSpace(SelectedSchema))
                return Localizer.Localized(title) + " - " + DatabaseSv.DatabaseName + "/" + SelectedSchema;
            return Localizer.Localized(title) + " - " + DatabaseSv.DatabaseName;
        }

        /// <summary>
        /// Ignored while busy, for a blank name, or when the name equals the current schema exactly
        /// (ordinal comparison). Otherwise the board is reloaded for the new schema.
        /// </summary>
        public void ChangeSchema(string schema) {
            if (IsBusy || string.IsNullOrWhiteSpace(schema)) return;
            if (string.Equals(SelectedSchema, schema, StringComparison.Ordinal)) return;
            SelectedSchema = schema;
            LoadAsync(schema);
        }

        public void Refresh() {
            if (IsBusy) return;
            LoadAsync(SelectedSchema);
        }

        /// <summary>
        /// May be called from any thread. It locks the board at once. The reload banner appears
        /// immediately only if this diagram is the selected tab and not loading; otherwise Activate
        /// shows it when the tab is selected.
        /// </summary>
        public void NotifyWorkspaceCatalogReloadStarted() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(NotifyWorkspaceCatalogReloadStarted));

                return;
            }

            _workspaceCatalogReloadInFlight = true;
            Board.IsLocked = true;
            if (!IsLoading && IsActiveDiagram()) {
                _syncProgressVisible = true;
                ShowProgress("Reload_workspace_dots".Localized(), 0.18);
            }

            NotifyStateChanged();
        }

        /// <summary>
        /// The lock is released only if no load or sync still holds it. On success, queued changes
        /// and the sync flag are dropped, because a full LoadAsync is now owed; it runs at once if
        /// the tab is active, otherwise on the next Activate. On failure, no full refresh is
        /// requested.
        /// </summary>
        public void NotifyWorkspaceCatalogReloadCompleted(bool success) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => NotifyWorkspaceCatalogReloadCompleted(success)));

                return;
            }

            _workspaceCatalogReloadInFlight = false;
            if (!IsLoading && !_isSyncing) {
                Board.IsLocked = false;
                if (_syncProgressVisible) HideProgress();
                _syncProgressVisible = false;
            }

            if (success) {
                _pendingDatabaseChanges.Clear();
                _needsDatabaseSync = false;
                _needsFullMetadataRefreshAfterWorkspaceReload = true;
                if (IsActiveDiagram()) ScheduleDeferredActivationSync(true);
            } else {
                _needsFullMetadataRefreshAfterWorkspaceReload = false;
            }

            NotifyStateChanged();
        }

        /// <summary>
        /// Returns false, leaving the editor open, when its pending edits fail to commit. The
        /// caller can then stop the finalize. On true, both popovers are closed.
        /// </summary>
        public bool PrepareForDatabaseFinalize() {
            if (_editorPopover?.CommitCurrentEdits() == false) return false;
            HideEditorPopover();
            HideForeignKeyCreatePopover();

            return true;
        }

        /// <summary>
        /// Throws away uncommitted editor input and closes both popovers before the service
        /// discards its pending changes.
        /// </summary>
        public void PrepareForDatabaseDiscard() {
            _editorPopover?.CancelCurrentEdits();
            HideEditorPopover();
            HideForeignKeyCreatePopover();
        }

        /// <summary>
        /// An empty scope only records the current ItemModelVersion. If the tab is inactive, a load
        /// runs, or a finalize refresh is already in progress (syncing with no scheduled callback),
        /// the scope is stored for later. A sync that is merely queued is superseded: bumping
        /// _scheduledSyncVersion makes its callback exit, and the flags are reset so the refresh
        /// below can take the lock.
        /// </summary>
        public void RefreshDataAfterDatabaseFinalize(DatabaseChangeFinalizeScope scope, DatabaseFinalizeReason reason) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => RefreshDataAfterDatabaseFinalize(scope, reason)));

                return;
            }

            if (scope.IsEmpty) {
                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
                NotifyStateChanged();

                return;
            }

            if (!IsActiveDiagram()) {
                StorePendingFinalizeRefresh(scope, reason);

                return;
            }

            if (IsLoading) {
                StorePendingFinalizeRefresh(scope, reason);

                return;
            }

            if (_isSyncing && !_syncScheduled) {
                StorePendingFinalizeRefresh(scope, reason);

                return;
            }

            if (_syncScheduled) {
                _scheduledSyncVersion++;
                _syncScheduled = false;
                _isSyncing = false;
            }

            RefreshDataAfterDatabaseFinalizeAsync(scope, reason);
        }

        /// <summary>
        /// Creates a pending table named after the current table count: with 7 tables the new one
        /// is "untitled_table_8". Its schema comes from CurrentItemNamespace. The card is then
        /// added, selected, scrolled into view and opened in the editor.
        /// </summary>
        public void AddTable() {
            if (IsBusy) return;
            if (DatabaseSv.database?.CanCreateTable != true) {
                _notification.RaiseNotification(Localizer.Localized(AssistantHistoryScope), Localizer.Localized("This_feature_is_not_available_for_this_driver"),
                    NotificationState.Warning);

                return;
            }

            var schema = CurrentItemNamespace();
            var item = new SQLItem("", schema, $"untitled_table_{DatabaseSv.Tables.Count + 1}", "table",
                DatabaseSv.database) { WillInsert = true };
            item.CreateTableStructure();
            // The diagram applies this addition itself, so the service's pending-change event is
            // suppressed to avoid queuing a sync for the same change.
            using (SuppressPendingDatabaseChangeSync()) {
                DatabaseSv.AddTable(item);
                DatabaseSv.AddUndoStack(item, ActionType.Add);
            }

            var model = new DiagramObjectModel(item) { Width = DiagramObjectView.CardWidth };
            foreach (var column in ColumnsFor(item)) model.Columns.Add(column);
            model.Height = DiagramObjectView.EstimatedHeight(model.ColumnCount);
            // The card must be placed before it joins _objects, because PositionNewUnrelatedObject
            // measures the other cards to find a free slot.
            PositionNewUnrelatedObject(model);
            _objects.Add(model);
            ApplyThemeColors(new List<DiagramObjectModel> { model });
            Board.AddDiagramItem(new DiagramCanvasItem(model));
            Board.UpdateLayout();
            Board.UpdateExtent();
            UpdateSearchItems();
            HideBoardMessage();
            var diagramItem = Board.FindItem(model.Id);
            if (diagramItem != null) {
                Board.SelectOnly(diagramItem);
                ScrollItemIntoFocus(diagramItem);
                ShowEditorPopover(diagramItem);
            }

            // Records the version the diagram has caught up with, so Activate does not resync the
            // table just added.
            _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
            _needsDatabaseSync = false;
            NotifyStateChanged();
        }

        // Detaches the foreign key column pair of a relation: marks it for deletion on the table
        // that owns the foreign key, or, when the pair was never committed, pulls it out of the
        // foreign key. Removing the last column pair removes the whole relation. The diagram
        // rebuilds relations from ForeignKeys afterwards.
        private void BoardRelationPairDetached(object sender, DiagramRelationPairEventArgs e) {
            if (IsBusy) return;
            if (RefusesForeignKeyPairRemoval(e.Relation)) {
                // The change is refused: leave the committed constraint untouched and only drop the line.
                _relations.RemoveAll(relation => ReferenceEquals(relation, e.Relation));
                Board.SetRelations(_relations);

                return;
            }

            // Nothing was staged, for example because the foreign key or the column pair could not
            // be found, so the diagram is left as it is.
            if (!StageRemoveForeignKeyPair(e.Relation)) return;
            FinalizeDiagramRelationshipPendingChange();
        }

        /// <summary>
        /// Dragging between two column handles asks for a new foreign key. The popover opens only
        /// while the diagram is idle.
        /// </summary>
        private void BoardForeignKeyCreateRequested(object sender,
            DiagramForeignKeyCreateRequestEventArgs e) {
            if (IsBusy) return;

            ShowForeignKeyCreatePopover(e);
        }

        /// <summary>
        /// Both items are resolved to DatabaseSv's instances first, so checks run against the live
        /// ForeignKeys lists rather than a stale copy held by a card.
        /// </summary>
        internal bool ValidateDiagramForeignKeyCreate(DiagramForeignKeyCreateRequestEventArgs request,
            string sourceColumn, string targetColumn, string onUpdate, string onDelete, out string error) {
            return ValidateDiagramForeignKeyCreate(ResolveCanonicalItem(request.SourceItem.Model.Item),
                ResolveCanonicalItem(request.TargetItem.Model.Item), sourceColumn, targetColumn,
                onUpdate, onDelete, out error);
        }

        internal bool ValidateDiagramForeignKeyCreate(SQLItem sourceItem, SQLItem targetItem,
            string sourceColumn, string targetColumn, string onUpdate, string onDelete, out string error) {
            return TryPrepareDiagramForeignKeyCreate(sourceItem, targetItem, sourceColumn, targetColumn,
                onUpdate, onDelete, out _, out error);
        }

        /// <summary>
        /// Same as the validation overload, but stages the foreign key when the checks pass. The
        /// popover calls this when the user confirms.
        /// </summary>
        internal bool TryCommitDiagramForeignKeyCreate(DiagramForeignKeyCreateRequestEventArgs request,
            string sourceColumn, string targetColumn, string onUpdate, string onDelete, out string error) {
            return TryCommitDiagramForeignKeyCreate(ResolveCanonicalItem(request.SourceItem.Model.Item),
                ResolveCanonicalItem(request.TargetItem.Model.Item), sourceColumn, targetColumn,
                onUpdate, onDelete, out error);
        }

        /// <summary>
        /// Returns false with an error text when validation fails. When the driver refuses changes
        /// to the source table's foreign keys, the popover closes, the refusal dialog is shown, and
        /// true is returned with an empty error, so the request counts as handled rather than
        /// failed.
        /// </summary>
        internal bool TryCommitDiagramForeignKeyCreate(SQLItem sourceItem, SQLItem targetItem,
            string sourceColumn, string targetColumn, string onUpdate, string onDelete, out string error) {
            if (!TryPrepareDiagramForeignKeyCreate(sourceItem, targetItem, sourceColumn, targetColumn,
                onUpdate, onDelete, out var plan, out error) || plan == null) {
                return false;
            }

            if (ForeignKeyWindow.RefusesForeignKeyChange(DatabaseSv, plan.SourceItem)) {
                HideForeignKeyCreatePopover();
                ForeignKeyWindow.ShowForeignKeyChangeRefused(Window.GetWindow(this) ?? _workspace);

                return true;
            }

            // Creates the ForeignKeys list on the source item if it has none yet.
            var sourceForeignKeys = plan.SourceItem.ForeignKeys ??
                (plan.SourceItem.ForeignKeys = new List<SQLForeignKey>());
            // Stages a new one-column key with an empty constraint name and WillInsert set. The
            // target's schema, key table name and column are passed first, then the source's, then
            // the two actions. Later passes read it back as a pending insert.
            sourceForeignKeys.Add(new SQLForeignKey("",
                plan.TargetItem.Schema ?? "",
                DiagramToolService.KeyTableName(DatabaseSv, plan.SourceItem, plan.TargetItem),
                new List<string> { plan.TargetColumn },
                plan.SourceItem.Schema ?? "",
                DiagramToolService.KeyTableName(DatabaseSv, plan.SourceItem, plan.SourceItem),
                new List<string> { plan.SourceColumn },
                plan.OnUpdate,
                plan.OnDelete) {
                WillInsert = true
            });

            // Tells the service the item model changed, rebuilds relations so the new line
            // appears, and marks the diagram as caught up with that change.
            FinalizeDiagramRelationshipPendingChange();

            return true;
        }

        /// <summary>
        /// Called when the user dismisses the foreign key popover without creating anything.
        /// </summary>
        internal void CancelDiagramForeignKeyCreate() {
            HideForeignKeyCreatePopover();
        }

        /// <summary>
        /// Runs the checks in a fixed order and reports the first failure: missing item, same
        /// table, an item that is not a table or view, or one marked for deletion, blank columns,
        /// unknown columns, an unknown referential action, and an existing identical pair. Only
        /// when all pass does it return a plan with the trimmed names and canonical actions.
        /// </summary>
        private bool TryPrepareDiagramForeignKeyCreate(SQLItem sourceItem, SQLItem targetItem,
            string sourceColumn, string targetColumn, string onUpdate, string onDelete,
            out DiagramForeignKeyCreatePlan plan, out string error) {
            plan = null;
            error = "";

            sourceItem = ResolveCanonicalItem(sourceItem);
            targetItem = ResolveCanonicalItem(targetItem);
            if (sourceItem == null || targetItem == null) {
                error = "Invalid foreign key table.";
                return false;
            }

            if (SameItem(sourceItem, targetItem)) {
                error = "Select a different referenced table.";
                return false;
            }

            if (!IsTableOrView(sourceItem) || !IsTableOrView(targetItem) ||
                sourceItem.WillDelete || targetItem.WillDelete) {
                error = "Invalid foreign key table.";
                return false;
            }

            var cleanSourceColumn = CleanForeignKeyColumn(sourceColumn);
            var cleanTargetColumn = CleanForeignKeyColumn(targetColumn);
            if (string.IsNullOrWhiteSpace(cleanSourceColumn) ||
                string.IsNullOrWhiteSpace(cleanTargetColumn)) {
                error = "Select both foreign key columns.";
                return false;
            }

            if (!ColumnExists(sourceItem, cleanSourceColumn)) {
                error = "Source column was not found.";
                return false;
            }

            if (!ColumnExists(targetItem, cleanTargetColumn)) {
                error = "Referenced column was not found.";
                return false;
            }

            var cleanOnUpdate = CleanReferentialAction(onUpdate);
            var cleanOnDelete = CleanReferentialAction(onDelete);
            if (cleanOnUpdate == null || cleanOnDelete == null) {
                error = "Invalid referential action.";
                return false;
            }

            if (HasForeignKeyPair(sourceItem, targetItem, cleanSourceColumn, cleanTargetColumn)) {
                error = "This foreign key already exists.";
                return false;
            }

            plan = new DiagramForeignKeyCreatePlan(sourceItem, targetItem, cleanSourceColumn,
                cleanTargetColumn, cleanOnUpdate, cleanOnDelete);

            return true;
        }

        /// <summary>
        /// Two items are the same when they are one instance, or when schema (ordinal, null read as
        /// empty), type (ignoring case) and name (ordinal) all match.
        /// </summary>
        private static bool SameItem(SQLItem lhs, SQLItem rhs) {
            if (!ReferenceEquals(lhs, rhs)) {
                if (SameSchema(lhs, rhs) && SameType(lhs, rhs)) {
                    return string.Equals(lhs.Name ?? "", rhs.Name ?? "", StringComparison.Ordinal);
                }

                return false;
            }

            return true;
        }

        private static string CleanForeignKeyColumn(string column) {
            return (column ?? "").Trim();
        }

        /// <summary>
        /// Blank input means "NO ACTION". Other text is trimmed, upper-cased and looked up in
        /// ForeignKeyReferentialActions. For example " set null " gives "SET NULL", while an action
        /// not in the list gives null, which the caller reports as invalid.
        /// </summary>
        private static string CleanReferentialAction(string action) {
            var cleanAction = string.IsNullOrWhiteSpace(action)
                ? "NO ACTION"
                : action.Trim().ToUpperInvariant();

            return ForeignKeyReferentialActions.Any(value =>
                string.Equals(value, cleanAction, StringComparison.OrdinalIgnoreCase))
                ? ForeignKeyReferentialActions.First(value =>
                    string.Equals(value, cleanAction, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        /// <summary>
        /// Checks the item's columns as ColumnsFor builds them, so pending inserted columns count
        /// and columns marked for deletion do not.
        /// </summary>
        private static bool ColumnExists(SQLItem item, string columnName) {
            return ColumnExists(ColumnsFor(item), columnName);
        }

        private static bool ColumnExists(DiagramObjectModel model, string columnName) {
            return ColumnExists(model.Columns, columnName);
        }

        /// <summary>
        /// Columns whose name is a visible placeholder never match. Others match on the current or
        /// original name, by DiagramIdentity.Same or by a case-insensitive comparison, so a renamed
        /// column is still found under its old name.
        /// </summary>
        private static bool ColumnExists(IEnumerable<DiagramColumnModel> columns, string columnName) {
            return columns.Any(column =>
                !column.NameIsPlaceholder &&
                (DiagramIdentity.Same(column.OriginalName, columnName) ||
                 DiagramIdentity.Same(column.Name, columnName) ||
                 string.Equals(column.OriginalName, columnName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Only keys marked for deletion are skipped. Each key is read in its edited form if it has
        /// one, and its child and parent columns are compared position by position up to the
        /// shorter list. A pair that exists at any position counts as a duplicate.
        /// </summary>
        private static bool HasForeignKeyPair(SQLItem sourceItem, SQLItem targetItem,
            string sourceColumn, string targetColumn) {
            foreach (var foreignKey in sourceItem.ForeignKeys ?? new List<SQLForeignKey>()) {
                if (foreignKey.WillDelete) continue;
                var edited = foreignKey.EditedForeignKey ?? foreignKey;
                if (!ForeignKeyTargetsItem(edited, targetItem)) continue;

                var count = Math.Min(edited.ChildColumns.Count, edited.ParentColumns.Count);
                for (var index = 0; index < count; index++) {
                    if ((DiagramIdentity.Same(edited.ChildColumns[index], sourceColumn) ||
                         string.Equals(edited.ChildColumns[index], sourceColumn, StringComparison.OrdinalIgnoreCase)) &&
                        (DiagramIdentity.Same(edited.ParentColumns[index], targetColumn) ||
                         string.Equals(edited.ParentColumns[index], targetColumn, StringComparison.OrdinalIgnoreCase))) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The parent table name must match ignoring case. The schemas must match exactly, unless
        /// either side is blank. For example, a key pointing at ("", "orders") matches a target
        /// "Orders" in schema "main".
        /// </summary>
        private static bool ForeignKeyTargetsItem(SQLForeignKey foreignKey, SQLItem targetItem) {
            var parent = foreignKey.ParentInfo();
            if (!string.Equals(parent.Item2 ?? "", targetItem.Name ?? "",
                StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            if (SameSchema(parent.Item1, targetItem.Schema)) return true;

            return string.IsNullOrWhiteSpace(parent.Item1) || string.IsNullOrWhiteSpace(targetItem.Schema);
        }

        /// <summary>
        /// Only a committed foreign key, one that is neither a pending insert nor marked for
        /// deletion, is checked against the driver. Keys staged in this session can always be
        /// changed here.
        /// </summary>
        private bool RefusesForeignKeyPairRemoval(DiagramRelationModel relation) {
            if (relation.ForeignKey == null) return false;
            var sourceItem = ResolveCanonicalItem(relation.Source.Item);
            var foreignKey = FindForeignKeyForRelation(sourceItem, relation.ForeignKey);

            return foreignKey != null && !foreignKey.WillDelete && !foreignKey.WillInsert &&
                ForeignKeyWindow.RefusesForeignKeyChange(DatabaseSv, sourceItem);
        }

        /// <summary>
        /// Returns false when the relation has no foreign key, the key cannot be found or is
        /// already marked for deletion, or the pair index does not resolve. Otherwise the change is
        /// staged on the canonical source item and true is returned.
        /// </summary>
        private bool StageRemoveForeignKeyPair(DiagramRelationModel relation) {
            if (relation.ForeignKey == null) return false;
            var sourceItem = ResolveCanonicalItem(relation.Source.Item);
            var foreignKey = FindForeignKeyForRelation(sourceItem, relation.ForeignKey);
            if (foreignKey == null || foreignKey.WillDelete) return false;

            var edited = foreignKey.EditedForeignKey ?? foreignKey;
            var count = Math.Min(edited.ChildColumns.Count, edited.ParentColumns.Count);
            if (count == 0) return false;

            var pairIndex = ResolveForeignKeyPairIndex(edited, relation);
            if (pairIndex < 0 || pairIndex >= count) return false;

            // With a single column pair left, removing it removes the whole key.
            if (count <= 1) {
                // Last column pair: a not-yet-committed foreign key is dropped; an existing one
                // is marked for deletion.
                if (foreignKey.WillInsert) {
                    sourceItem.ForeignKeys.Remove(foreignKey);
                } else {
                    foreignKey.WillDelete = true;
                    foreignKey.EditedForeignKey = null;
                }

                return true;
            }

            // A pending key has no committed state to compare against, so its column lists are
            // edited in place.
            if (foreignKey.WillInsert) {
                RemoveForeignKeyPairAt(foreignKey, pairIndex);

                return true;
            }

            // A committed key is edited on a copy of its current form. If the copy then equals the
            // stored key, for example after undoing an earlier added pair, the edit is dropped
            // instead of being kept as a change.
            var updated = new SQLForeignKey(edited);
            RemoveForeignKeyPairAt(updated, pairIndex);
            foreignKey.EditedForeignKey = foreignKey.Equals(updated) ? null : updated;

            return true;
        }

        /// <summary>
        /// Rebinds every card to the service's current items before rebuilding relations, so the
        /// new ForeignKeys lists are read. It then records ItemModelVersion, so this self-made
        /// change is not synced again.
        /// </summary>
        private void FinalizeDiagramRelationshipPendingChange() {
            DatabaseSv.NotifyItemModelChanged();
            RebindModelsToCanonical(_objects);
            RebuildRelationsAndRefreshVisuals();
            _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
            _needsDatabaseSync = false;
            NotifyStateChanged();
        }

        /// <summary>
        /// Returns null when neither the instance nor the constraint name and child table match.
        /// Both callers treat null as nothing to change.
        /// </summary>
        private static SQLForeignKey FindForeignKeyForRelation(SQLItem sourceItem,
            SQLForeignKey relationForeignKey) {
            // Match by reference first, then by constraint name and child table.
            return sourceItem.ForeignKeys.FirstOrDefault(foreignKey =>
                       ReferenceEquals(foreignKey, relationForeignKey)) ??
                sourceItem.ForeignKeys.FirstOrDefault(foreignKey =>
                    string.Equals(foreignKey.ConstraintName, relationForeignKey.ConstraintName,
                        StringComparison.Ordinal) &&
                    string.Equals(foreignKey.ChildName, relationForeignKey.ChildName,
                        StringComparison.Ordinal) &&
                    string.Equals(foreignKey.ChildSchema ?? "", relationForeignKey.ChildSchema ?? "",
                        StringComparison.Ordinal));
        }

        /// <summary>
        /// The index stored on the relation is used only if the columns at that index still match
        /// the relation's ends. Otherwise the pairs are scanned for the first match, and -1 means
        /// none.
        /// </summary>
        private static int ResolveForeignKeyPairIndex(SQLForeignKey foreignKey,
            DiagramRelationModel relation) {
            var count = Math.Min(foreignKey.ChildColumns.Count, foreignKey.ParentColumns.Count);
            if (relation.ForeignKeyColumnIndex >= 0 && relation.ForeignKeyColumnIndex < count &&
                DiagramIdentity.Same(foreignKey.ChildColumns[relation.ForeignKeyColumnIndex],
                    relation.SourceColumn) &&
                DiagramIdentity.Same(foreignKey.ParentColumns[relation.ForeignKeyColumnIndex],
                    relation.TargetColumn)) {
                return relation.ForeignKeyColumnIndex;
            }

            for (var index = 0; index < count; index++) {
                if (DiagramIdentity.Same(foreignKey.ChildColumns[index], relation.SourceColumn) &&
                    DiagramIdentity.Same(foreignKey.ParentColumns[index], relation.TargetColumn)) {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// The index must be valid in both column lists, which the callers make sure of by checking
        /// it against the shorter list.
        /// </summary>
        private static void RemoveForeignKeyPairAt(SQLForeignKey foreignKey, int pairIndex) {
            foreignKey.ChildColumns.RemoveAt(pairIndex);
            foreignKey.ParentColumns.RemoveAt(pairIndex);
        }

        private static string RelationshipStateSignature(SQLItem item) {
            return string.Join("\u001E", item.ForeignKeys.Select(ForeignKeyStateSignature));
        }

        private static string ForeignKeyStateSignature(SQLForeignKey foreignKey) {
            var edited = foreignKey.EditedForeignKey ?? foreignKey;
            var parent = edited.ParentInfo();

            return string.Join("\u001F", foreignKey.ConstraintName, foreignKey.WillInsert,
                foreignKey.WillDelete, foreignKey.EditedForeignKey != null, edited.ChildSchema,
                edited.ChildName, parent.Item1, parent.Item2,
                string.Join(",", edited.ChildColumns), string.Join(",", edited.ParentColumns),
                edited.OnUpdate, edited.OnDelete);
        }

        /// <summary>
        /// A pending new item is removed without asking. A committed table or view, when a driver
        /// is loaded, opens a modal dialog whose callback stages the delete with the chosen foreign
        /// key options. Any other item is staged at once without options.
        /// </summary>
        public void RequestDeleteObject(DiagramObjectModel model) {
            if (IsBusy) return;
            RebindModelToCanonical(model);
            var item = model.Item;
            if (item.WillInsert) {
                StageDeleteObject(model, false, false);

                return;
            }

            if (DatabaseSv.database != null && IsTableOrView(item)) {
                var validationWindow = new DeleteItemValidationWindow(
                    DatabaseSv.database.CanIgnoreForeignKeyOnDelete,
                    DatabaseSv.database.CanCascadeOnDelete,
                    (ignoreForeignKeyCheck, cascade) => StageDeleteObject(model, ignoreForeignKeyCheck, cascade)) {
                    Owner = Window.GetWindow(this) ?? _workspace
                };
                validationWindow.ShowDialog();

                return;
            }

            StageDeleteObject(model, false, false);
        }

        /// <summary>
        /// The chosen mode is stored even when the board is empty, so the next load uses it. With
        /// cards present, the current layout is replaced, snapped to the grid, recoloured and
        /// redrawn.
        /// </summary>
        public void ArrangeBy(DiagramArrangeMode mode) {
            if (IsBusy) return;
            ArrangeMode = mode;
            if (_objects.Count == 0) return;
            ShowProgress("Diagram_Arranging_objects_dots".Localized(), 0.90);
            RebindModelsToCanonical(_objects);
            _layout.Arrange(_objects, _relations, ArrangeMode, GetLayoutViewportWidth(), GetLayoutViewportHeight());
            SnapModelsToGrid(_objects);
            ApplyThemeColors(_objects);
            RenderDiagram(_objects, _relations);
            NotifyStateChanged();
            HideProgress();
        }

        /// <summary>
        /// Undoes one step on DatabaseSv's stack. The diagram catches up through the service's
        /// change events rather than here.
        /// </summary>
        public void Undo() {
            if (IsBusy) return;
            DatabaseSv.Undo(1);
            NotifyStateChanged();
        }

        public void Redo() {
            if (IsBusy) return;
            DatabaseSv.Redo(1);
            NotifyStateChanged();
        }

        /// <summary>
        /// After each zoom the board extent is recomputed, so the scrollable area matches the new
        /// scale.
        /// </summary>
        public void ZoomIn() {
            if (IsBusy) return;
            Board.ZoomIn();
            ScrollToKeepContentPadded();
        }

        public void ZoomOut() {
            if (IsBusy) return;
            Board.ZoomOut();
            ScrollToKeepContentPadded();
        }

        public void ZoomDefault() {
            if (IsBusy) return;
            Board.ZoomDefault();
            ScrollToKeepContentPadded();
        }

        /// <summary>
        /// Searches in three passes and takes the first card in board order: exact display or
        /// qualified name, then the same ignoring case, then a substring ignoring case. For
        /// example, "ord" only matches "orders" in the third pass. Unknown names do nothing.
        /// </summary>
        public void FocusItem(string query) {
            if (string.IsNullOrWhiteSpace(query) || IsBusy) return;
            RebindModelsToCanonical(_objects);
            var clean = query.Trim();
            var model = _objects.FirstOrDefault(o => string.Equals(o.DisplayName, clean, StringComparison.Ordinal) ||
                                                     string.Equals(o.QualifiedName, clean, StringComparison.Ordinal)) ??
                        _objects.FirstOrDefault(o => string.Equals(o.DisplayName, clean, StringComparison.OrdinalIgnoreCase) ||
                                                     string.Equals(o.QualifiedName, clean, StringComparison.OrdinalIgnoreCase)) ??
                        _objects.FirstOrDefault(o => o.DisplayName.IndexOf(clean, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                     o.QualifiedName.IndexOf(clean, StringComparison.OrdinalIgnoreCase) >= 0);
            if (model == null) return;
            var item = Board.FindItem(model.Id);
            if (item == null) return;
            Board.SelectOnly(item);
            ScrollItemIntoFocus(item);
        }

        /// <summary>
        /// Forwards keyboard shortcuts to the editor popover. Returns false when the popover does
        /// not handle them, so the caller can apply its own handling.
        /// </summary>
        public bool HandleInsertRowShortcut() {
            return _editorPopover?.HandleInsertRowShortcut() ?? false;
        }

        public bool HandleDuplicateRowShortcut() {
            return _editorPopover?.HandleDuplicateRowShortcut() ?? false;
        }

        /// <summary>
        /// Re-attaches the themed brushes, lets both popovers reload their theme, and redraws the
        /// cards, because card colours are computed values rather than resource references.
        /// </summary>
        public void ReloadTheme() {
            _root.SetResourceReference(Panel.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            Board.SetResourceReference(Panel.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            _scrollViewer.SetResourceReference(Control.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            _loadingOverlay.SetResourceReference(Panel.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            _loadingStatus.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _syncProgressOverlay.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
            _syncProgressOverlay.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            _syncProgressStatus.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _boardMessageOverlay.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
            _boardMessageOverlay.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            _boardMessageText.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _editorPopover?.ReloadTheme();
            _foreignKeyCreatePopover?.ReloadTheme();
            if (_objects.Count == 0) return;
            ApplyThemeColors(_objects);
            RenderDiagram(_objects, _relations);
        }

        /// <summary>
        /// Every await is followed by IsStale, so a load cancelled or overtaken by a newer one
        /// returns without touching the board. Progress runs from 0.02 for schemas and 0.08 for the
        /// item list, through 0.10 to 0.82 for metadata, to 0.84, 0.92 and 0.98 for relations,
        /// layout and rendering.
        /// </summary>
        private async Task LoadAsync(string schema) {
            CancelCurrentLoad();
            var cancellationSource = new CancellationTokenSource();
            _loadCts = cancellationSource;
            var token = cancellationSource.Token;
            var version = ++_loadVersion;

            try {
                // A full load supersedes any workspace reload state, so those flags are cleared
                // here.
                _workspaceCatalogReloadInFlight = false;
                _needsFullMetadataRefreshAfterWorkspaceReload = false;
                IsLoading = true;
                Board.IsLocked = true;
                _history.Clear();
                HideEditorPopover();
                Board.ClearDiagram();
                SearchItems.Clear();
                HideBoardMessage();
                ShowProgress("Diagram_Loading_schemas_dots".Localized(), 0.02);
                NotifyStateChanged();

                // Jobs on DatabaseSv.Queue check the token first, so a cancelled load does no
                // database work. Schemas are fetched only when the service has none yet.
                await DatabaseSv.Queue.Enqueue(() => {
                    if (token.IsCancellationRequested) return;
                    if (DatabaseSv.Schemas.Count == 0) DatabaseSv.ReloadData();
                });
                if (IsStale(version, token)) return;

                SyncSchemas();
                // A schema missing from the list falls back to SelectedSchema. A blank schema
                // falls back to the first schema or the service's schema, and that choice becomes
                // SelectedSchema.
                if (DatabaseSv.database?.HasSchema == true &&
                    !string.IsNullOrWhiteSpace(schema) &&
                    !Schemas.Any(candidate => string.Equals(candidate, schema, StringComparison.Ordinal))) {
                    schema = SelectedSchema;
                }

                if (string.IsNullOrWhiteSpace(schema)) {
                    schema = Schemas.FirstOrDefault() ?? DatabaseSv.SchemaName;
                    SelectedSchema = schema;
                }

                NotifyStateChanged();

                ShowProgress("Diagram_Loading_tables_and_views_dots".Localized(), 0.08);
                await DatabaseSv.Queue.Enqueue(() => {
                    if (token.IsCancellationRequested) return;
                    DatabaseSv.LoadItems(DatabaseSv.DatabaseName, schema, DatabaseSv.connection.IsLazyLoadData());
                });
                if (IsStale(version, token)) return;

                var items = DatabaseSv.Tables
                    .Where(item => IsDiagramItem(item, schema, DatabaseSv.database?.HasSchema ?? false))
                    .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var errors = new List<string>();
                var unloadedItems = items;
                // Drivers that can batch metadata are asked for 50 items per job. The items a
                // batch could not load come back and are loaded one by one below. For other
                // drivers every item goes through the per-item loop.
                if (DatabaseSv.database is ItemMetaDataBatchInterface) {
                    unloadedItems = new List<SQLItem>();
                    for (var start = 0; start < items.Count; start += 50) {
                        var chunk = items.GetRange(start, Math.Min(50, items.Count - start));
                        var loaded = start + chunk.Count;
                        // For 120 items the chunks hold 50, 50 and 20, and after the first chunk
                        // progress is 0.10 + 0.72 × 50 / 120 = 0.40.
                        ShowProgress(string.Format("Diagram_Loading_metadata_format".Localized(), loaded,
                            items.Count), 0.10 + 0.72 * loaded / Math.Max(items.Count, 1));
                        var unloaded = chunk;
                        await DatabaseSv.Queue.Enqueue(() => {
                            if (token.IsCancellationRequested) return;
                            unloaded = DatabaseSv.LoadTablesMetaData(chunk, ApplyStructure);
                        });
                        if (IsStale(version, token)) return;
                        unloadedItems.AddRange(unloaded);
                    }
                }

                for (var index = 0; index < unloadedItems.Count; index++) {
                    var item = unloadedItems[index];
                    // Counts items done by the batch step. With 120 items and 5 left over, the
                    // first leftover reports 116 of 120 and progress 0.10 + 0.72 × 116 / 120 ≈
                    // 0.80.
                    var progress = 0.10 + 0.72 * (items.Count - unloadedItems.Count + index + 1) / Math.Max(items.Count, 1);
                    ShowProgress(string.Format("Diagram_Loading_metadata_format".Localized(), items.Count - unloadedItems.Count + index + 1,
                        items.Count), progress);
                    await DatabaseSv.Queue.Enqueue(() => {
                        if (token.IsCancellationRequested) return;
                        // A failure on one item is recorded as "name: message" and the load goes
                        // on. BuildDiagramModel later marks that card with the error.
                        try {
                            DatabaseSv.LoadTableMetaData(item);
                            item.MetaLoaded = true;
                            var result = DatabaseSv.FetchStructure(item);
                            if (result != null) ApplyStructure(item, result);
                        } catch (Exception exception) {
                            errors.Add(item.Name + ": " + exception.Message);
                        }
                    });
                    if (IsStale(version, token)) return;
                }

                ShowProgress("Diagram_Building_relationships_dots".Localized(), 0.84);
                // Relations can only be built after every item's metadata is loaded, because they
                // come from each item's ForeignKeys.
                var loadResult = BuildDiagramModel(items, errors);
                if (IsStale(version, token)) return;
                ShowProgress("Diagram_Arranging_objects_dots".Localized(), 0.92);
                _layout.Arrange(loadResult.Objects, loadResult.Relations, ArrangeMode,
                    GetLayoutViewportWidth(), GetLayoutViewportHeight());
                SnapModelsToGrid(loadResult.Objects);
                ApplyThemeColors(loadResult.Objects);
                if (IsStale(version, token)) return;

                ShowProgress("Diagram_Rendering_diagram_dots".Localized(), 0.98);
                // The new models replace the old ones only here, so a load that becomes stale
                // earlier leaves the previous lists in place.
                _objects = loadResult.Objects;
                _relations = loadResult.Relations;
                RenderDiagram(_objects, _relations);
                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
                SharedCatalogReloadCompleted?.Invoke(this, EventArgs.Empty);
                if (loadResult.Errors.Count > 0) {
                    _notification.RaiseNotification(Localizer.Localized("Diagram_metadata"),
                        string.Format("Diagram_metadata_failed_format".Localized(), loadResult.Errors.Count),
                        NotificationState.Warning);
                }
            } catch (Exception exception) {
                // A cancelled load fails quietly. Any other exception is shown as an error
                // notification.
                if (!token.IsCancellationRequested) {
                    _notification.RaiseNotification(Localizer.Localized(AssistantHistoryScope), exception.Message,
                        NotificationState.Error);
                }
            } finally {
                // Only the current load releases the lock and hides progress. A stale load leaves
                // them to the newer load. Work deferred during the load is scheduled once the
                // diagram is idle and visible.
                if (!IsStale(version, token)) {
                    IsLoading = false;
                    Board.IsLocked = false;
                    HideProgress();
                    NotifyStateChanged();
                    if (HasDeferredSyncWork() && IsActiveDiagram()) {
                        ScheduleDeferredActivationSync(false);
                    }
                }
            }
        }

        /// <summary>
        /// If a sync is already running, only the sync flag is set, and the next deferred sync
        /// catches up. Otherwise the plan decides how much is reloaded. Each await is followed by a
        /// version check, so an overtaken refresh does not apply anything.
        /// </summary>
        private async Task RefreshDataAfterDatabaseFinalizeAsync(DatabaseChangeFinalizeScope scope, DatabaseFinalizeReason reason) {
            if (_isSyncing) {
                _needsDatabaseSync = true;

                return;
            }

            var version = ++_dataRefreshVersion;
            var plan = BuildFinalizeRefreshPlan(scope, reason);
            var diagramVisible = IsActiveDiagram() && plan.ShouldShowProgress;
            var deferredApply = false;
            try {
                _isSyncing = true;
                Board.IsLocked = plan.BlocksBoard;
                // Queued change objects are dropped because this refresh re-reads the affected
                // items itself.
                _pendingDatabaseChanges.Clear();
                if (diagramVisible) StartDelayedSyncProgress(plan);
                NotifyStateChanged();

                var schema = SelectedSchema;
                if (plan.RefreshItemList) {
                    // Catalog-level changes reload the item list for the selected schema, then
                    // resynchronise the schema list.
                    await DatabaseSv.Queue.Enqueue(() => {
                        if (DatabaseSv.Schemas.Count == 0) DatabaseSv.ReloadData();
                        DatabaseSv.LoadItems(DatabaseSv.DatabaseName, schema, DatabaseSv.connection.IsLazyLoadData());
                    });
                    if (version != _dataRefreshVersion) return;
                    SyncSchemas();
                } else if (reason == DatabaseFinalizeReason.Save &&
                           (plan.FetchMetadata || plan.FetchStructure || plan.RebuildRelations)) {
                    // A save that needs fresh metadata first awaits an empty job on
                    // DatabaseSv.Queue, so the reloads below start only after the queue has
                    // reached that point.
                    await DatabaseSv.Queue.Enqueue(() => { });
                    if (version != _dataRefreshVersion) return;
                }

                var currentItems = CurrentDiagramItems();
                var affectedItems = ResolveAffectedCurrentItems(scope, currentItems);
                if (plan.BroadRefresh) affectedItems = currentItems;
                var errors = new List<string>();
                if (plan.FetchMetadata || plan.FetchStructure) {
                    for (var index = 0; index < affectedItems.Count; index++) {
                        var item = affectedItems[index];
                        // Progress runs from 0.25 to 0.80 across the affected items. For example,
                        // the second of four items reports 0.25 + 0.55 × 2 / 4 = 0.525. The value
                        // is shown only if the delayed banner has appeared.
                        UpdateDelayedSyncProgress(0.25 + 0.55 * (index + 1) / Math.Max(affectedItems.Count, 1));
                        await DatabaseSv.Queue.Enqueue(() => ReloadMetadataForDiagramItem(item, errors,
                            plan.FetchMetadata, plan.FetchStructure));
                        if (version != _dataRefreshVersion) return;
                    }
                }

                // If the user switched tabs during the reload, the scope is stored and applied on
                // return. The sync flags are kept, because the board has not caught up.
                if (!IsActiveDiagram()) {
                    deferredApply = true;
                    StorePendingFinalizeRefresh(scope, reason);

                    return;
                }

                ApplyDataRefresh(scope, currentItems, plan.BroadRefresh, plan.RebuildRelations);
                if (errors.Count > 0) {
                    _notification.RaiseNotification(Localizer.Localized("Diagram_metadata"),
                        string.Format("Diagram_metadata_failed_format".Localized(), errors.Count),
                        NotificationState.Warning);
                }
            } catch (Exception exception) {
                _notification.RaiseNotification(Localizer.Localized(AssistantHistoryScope), exception.Message, NotificationState.Error);
            } finally {
                // Only the current refresh marks the diagram as caught up and releases the sync
                // lock. A deferred apply keeps the sync flag set.
                if (version == _dataRefreshVersion) {
                    if (!deferredApply) {
                        _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                        _needsDatabaseSync = false;
                    }
                    FinishDatabaseSync();
                }
            }
        }

        /// <summary>
        /// An empty scope needs no refresh and only records the current version. Otherwise the
        /// scope is stored, or its items are added to the stored one, and the latest reason
        /// replaces the earlier one.
        /// </summary>
        private void StorePendingFinalizeRefresh(DatabaseChangeFinalizeScope scope, DatabaseFinalizeReason reason) {
            if (scope.IsEmpty) {
                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
                NotifyStateChanged();

                return;
            }

            if (_pendingFinalizeScope == null) {
                _pendingFinalizeScope = scope;
            } else {
                foreach (var item in scope.Items) _pendingFinalizeScope.Items.Add(item);
            }

            _pendingFinalizeReason = reason;
            _needsDatabaseSync = true;
            NotifyStateChanged();
        }

        /// <summary>
        /// Stacks the layers in one grid: the scroll viewer with the board, then overlays ordered
        /// by ZIndex (sync banner 25, loading overlay 30, editor 40, foreign key popover 45). The
        /// board message and the notifications have no ZIndex and draw above the board by child
        /// order. Finally the whole grid is wrapped in the assistant layout.
        /// </summary>
        private void BuildView() {
            _root.SetResourceReference(Panel.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            _scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scrollViewer.SetResourceReference(Control.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(_scrollViewer, true);
            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(_scrollViewer, true);
            _scrollViewer.Content = Board;
            // The board needs its viewport for scrolling and extent updates. Scrolling moves the
            // cards relative to the root, so both popovers are re-anchored on every scroll change.
            Board.AttachViewport(_scrollViewer);
            _scrollViewer.ScrollChanged += (sender, args) => {
                PositionEditorPopover();
                PositionForeignKeyCreatePopover();
            };
            _root.Children.Add(_scrollViewer);

            _loadingOverlay.SetResourceReference(Panel.BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            _loadingOverlay.Visibility = Visibility.Collapsed;
            // The loading overlay takes hit tests so the board gets no input while it is shown.
            // The sync banner and the board message do not take hit tests and let clicks through.
            _loadingOverlay.IsHitTestVisible = true;
            var panel = new Border {
                Width = 360,
                Padding = new Thickness(20),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
            panel.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            _loadingStatus.FontSize = 13;
            _loadingStatus.FontWeight = FontWeights.SemiBold;
            _loadingStatus.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _loadingStatus.Margin = new Thickness(0, 0, 0, 12);
            _loadingProgress.Minimum = 0;
            _loadingProgress.Maximum = 1;
            _loadingProgress.Height = 6;
            stack.Children.Add(_loadingStatus);
            stack.Children.Add(_loadingProgress);
            panel.Child = stack;
            _loadingOverlay.Children.Add(panel);
            Panel.SetZIndex(_loadingOverlay, 30);
            _root.Children.Add(_loadingOverlay);

            _syncProgressOverlay.Width = 360;
            _syncProgressOverlay.Padding = new Thickness(14, 10, 14, 10);
            _syncProgressOverlay.BorderThickness = new Thickness(1);
            _syncProgressOverlay.CornerRadius = new CornerRadius(8);
            _syncProgressOverlay.HorizontalAlignment = HorizontalAlignment.Center;
            _syncProgressOverlay.VerticalAlignment = VerticalAlignment.Top;
            _syncProgressOverlay.Margin = new Thickness(0, 16, 0, 0);
            _syncProgressOverlay.Visibility = Visibility.Collapsed;
            _syncProgressOverlay.IsHitTestVisible = false;
            _syncProgressOverlay.Opacity = 0.94;
            _syncProgressOverlay.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
            _syncProgressOverlay.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            var syncStack = new StackPanel { Orientation = Orientation.Vertical };
            _syncProgressStatus.FontSize = 12;
            _syncProgressStatus.FontWeight = FontWeights.SemiBold;
            _syncProgressStatus.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _syncProgressStatus.Margin = new Thickness(0, 0, 0, 8);
            _syncProgress.Minimum = 0;
            _syncProgress.Maximum = 1;
            _syncProgress.Height = 4;
            syncStack.Children.Add(_syncProgressStatus);
            syncStack.Children.Add(_syncProgress);
            _syncProgressOverlay.Child = syncStack;
            Panel.SetZIndex(_syncProgressOverlay, 25);
            _root.Children.Add(_syncProgressOverlay);

            _boardMessageOverlay.Width = 360;
            _boardMessageOverlay.Padding = new Thickness(18);
            _boardMessageOverlay.BorderThickness = new Thickness(1);
            _boardMessageOverlay.CornerRadius = new CornerRadius(8);
            _boardMessageOverlay.HorizontalAlignment = HorizontalAlignment.Center;
            _boardMessageOverlay.VerticalAlignment = VerticalAlignment.Center;
            _boardMessageOverlay.Visibility = Visibility.Collapsed;
            _boardMessageOverlay.IsHitTestVisible = false;
            _boardMessageOverlay.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
            _boardMessageOverlay.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            _boardMessageText.FontSize = 13;
            _boardMessageText.TextAlignment = TextAlignment.Center;
            _boardMessageText.TextWrapping = TextWrapping.Wrap;
            _boardMessageText.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _boardMessageOverlay.Child = _boardMessageText;
            _root.Children.Add(_boardMessageOverlay);

            _notification.HorizontalAlignment = HorizontalAlignment.Right;
            _notification.VerticalAlignment = VerticalAlignment.Bottom;
            _notification.Margin = new Thickness(0, 0, 20, 20);
            _root.Children.Add(_notification);

            _editorPopover = new DiagramObjectEditorPopover(this, DatabaseSv);
            Panel.SetZIndex(_editorPopover, 40);
            _root.Children.Add(_editorPopover);

            _foreignKeyCreatePopover = new DiagramForeignKeyCreatePopover(this);
            Panel.SetZIndex(_foreignKeyCreatePopover, 45);
            _root.Children.Add(_foreignKeyCreatePopover);

            Content = BuildAssistantLayout();
        }

        /// <summary>
        /// Offers "Add table" only when the driver can create tables, and "Rearrange" only when the
        /// board has cards. Rearranging reuses the current ArrangeMode.
        /// </summary>
        private void ShowBackgroundContextMenu() {
            if (IsBusy) return;
            var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
            var addTable = new MenuItem { Header = "Diagram_Add_table".Localized(), IsEnabled = DatabaseSv.database?.CanCreateTable == true };
            addTable.Click += (sender, args) => AddTable();
            var rearrange = new MenuItem { Header = "Diagram_Rearrange".Localized(), IsEnabled = _objects.Count > 0 };
            rearrange.Click += (sender, args) => ArrangeBy(ArrangeMode);
            menu.Items.Add(addTable);
            menu.Items.Add(rearrange);
            menu.IsOpen = true;
        }

        /// <summary>
        /// The menu depends on where the card was clicked. Copy items come first, separated from
        /// the delete item, whose text says view or table depending on the item type.
        /// </summary>
        private void ShowObjectContextMenu(DiagramObjectContextMenuRequest request) {
            if (IsBusy) return;
            var canvasItem = request.Item;
            var item = canvasItem.Model.Item;
            var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
            if (AddObjectCopyMenuItems(menu, canvasItem, request.Context)) {
                menu.Items.Add(new Separator());
            }

            var delete = new MenuItem {
                Header = IsView(item) ? "Diagram_Delete_view".Localized() : "Diagram_Delete_table".Localized()
            };
            delete.Click += (sender, args) => RequestDeleteObject(canvasItem.Model);
            menu.Items.Add(delete);
            menu.IsOpen = true;
        }

        /// <summary>
        /// A title click offers the table name, a column click offers the column name and type, and
        /// any other part offers nothing. Returns whether items were added, so the caller knows to
        /// add a separator.
        /// </summary>
        private static bool AddObjectCopyMenuItems(ContextMenu menu, DiagramCanvasItem canvasItem, DiagramObjectContext context) {
            switch (context.Kind) {
                case DiagramObjectContextKind.Title:
                    var copyTableName = new MenuItem { Header = "Diagram_Copy_table_name".Localized() };
                    copyTableName.Click += (sender, args) => SystemService.TrySaveToClipboard(canvasItem.Model.DisplayName);
                    menu.Items.Add(copyTableName);
                    return true;

                case DiagramObjectContextKind.Column when context.Column != null:
                    var column = context.Column;
                    var copyColumnName = new MenuItem { Header = "Diagram_Copy_column_name".Localized() };
                    copyColumnName.Click += (sender, args) => SystemService.TrySaveToClipboard(column.Name);
                    menu.Items.Add(copyColumnName);
                    var copyColumnType = new MenuItem { Header = "Diagram_Copy_column_type".Localized() };
                    copyColumnType.Click += (sender, args) => SystemService.TrySaveToClipboard(column.DataType);
                    menu.Items.Add(copyColumnType);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaces the schema list only when it differs under DiagramIdentity.Comparer. The
        /// selection is kept if it still exists (exact match), else moved to the service's schema,
        /// else to the first schema. With no schemas, the selection is left as it is.
        /// </summary>
        private void SyncSchemas() {
            var schemas = DatabaseSv.Schemas.ToList();
            var selectedSchema = SelectedSchema;
            if (!Schemas.SequenceEqual(schemas, DiagramIdentity.Comparer)) {
                Schemas.Clear();
                foreach (var schema in schemas) Schemas.Add(schema);
            }

            if (!string.IsNullOrWhiteSpace(selectedSchema)) {
                var selected = Schemas.FirstOrDefault(schema => string.Equals(schema, selectedSchema, StringComparison.Ordinal));
                if (selected != null) {
                    SelectedSchema = selected;
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(DatabaseSv.SchemaName)) {
                var current = Schemas.FirstOrDefault(schema => string.Equals(schema, DatabaseSv.SchemaName, StringComparison.Ordinal));
                if (current != null) {
                    SelectedSchema = current;
                    return;
                }
            }

            if (Schemas.Count > 0) SelectedSchema = Schemas[0];
        }

        /// <summary>
        /// A model whose Id is already taken is dropped with a "duplicate diagram identity" error.
        /// Errors starting with "name:" mark the card of that item. Relations are appended only
        /// after all cards exist, so any card can be a relation target.
        /// </summary>
        private DiagramLoadResult BuildDiagramModel(List<SQLItem> items, List<string> errors) {
            var result = new DiagramLoadResult { Errors = errors };
            var lookup = new Dictionary<string, DiagramObjectModel>(DiagramIdentity.Comparer);
            foreach (var item in items) {
                var model = new DiagramObjectModel(item);
                foreach (var column in ColumnsFor(item)) model.Columns.Add(column);
                if (lookup.ContainsKey(model.Id)) {
                    errors.Add(item.Name + ": duplicate diagram identity");
                    continue;
                }

                model.Width = DiagramObjectView.CardWidth;
                model.Height = DiagramObjectView.EstimatedHeight(model.ColumnCount);
                if (errors.Any(e => e.StartsWith(item.Name + ":", StringComparison.Ordinal))) {
                    model.HasMetadataError = true;
                    model.MetadataError = errors.First(e => e.StartsWith(item.Name + ":", StringComparison.Ordinal));
                }

                result.Objects.Add(model);
                lookup[model.Id] = model;
            }

            foreach (var source in result.Objects) AppendRelationsForSource(result.Relations, lookup, source);

            return result;
        }

        /// <summary>
        /// Redraws everything. The board's layout is updated before the relations are set, so the
        /// lines are drawn between cards that already have their sizes. With no models a warning is
        /// shown; with models but no board items an error is shown.
        /// </summary>
        private void RenderDiagram(List<DiagramObjectModel> objects, List<DiagramRelationModel> relations) {
            HideEditorPopover();
            RebindModelsToCanonical(objects);
            ApplyThemeColors(objects);
            Board.ClearDiagram();
            foreach (var model in objects) Board.AddDiagramItem(new DiagramCanvasItem(model));
            Board.UpdateLayout();
            Board.SetRelations(relations);
            Board.UpdateExtent();
            UpdateSearchItems();
            if (objects.Count == 0) {
                ShowBoardMessage(Localizer.Localized("Diagram_no_objects_loaded"));
                _notification.RaiseNotification(Localizer.Localized(AssistantHistoryScope), Localizer.Localized("Diagram_no_objects_loaded"), NotificationState.Warning);
            } else if (Board.DiagramItems.Count == 0) {
                ShowBoardMessage(Localizer.Localized("Diagram_objects_not_rendered"));
                _notification.RaiseNotification(Localizer.Localized(AssistantHistoryScope), Localizer.Localized("Diagram_objects_not_rendered"), NotificationState.Error);
            } else {
                HideBoardMessage();
            }
        }

        /// <summary>
        /// New cards without relations are stacked in columns starting at the left edge of the
        /// existing unrelated cards. Each card goes to the column whose bottom is highest. When
        /// only related cards exist, the stack starts 60 units right of the rightmost one.
        /// </summary>
        private void PositionNewUnrelatedObject(DiagramObjectModel model) {
            var relatedIds = new HashSet<string>(DiagramIdentity.Comparer);
            foreach (var relation in _relations) {
                relatedIds.Add(relation.SourceId);
                relatedIds.Add(relation.TargetId);
            }

            var unrelated = _objects.Where(item => !relatedIds.Contains(item.Id)).ToList();
            var related = _objects.Where(item => relatedIds.Contains(item.Id)).ToList();
            var startX = IncrementalRowGap;
            if (unrelated.Count > 0) {
                startX = unrelated.Min(item => item.X);
            } else if (related.Count > 0) {
                startX = related.Max(item => item.X + ObjectWidth(item)) + IncrementalOrphanGap;
            }

            var modelWidth = ObjectWidth(model);
            // Columns are as wide as the widest unrelated card or the new card, plus 60. With
            // 240-wide cards that gives 300, so cards at X = 30 and X = 330 with start 30 fall
            // into columns 0 and 1.
            var columnWidth = Math.Max(modelWidth, unrelated.Select(ObjectWidth).DefaultIfEmpty(DiagramObjectView.CardWidth).Max()) + IncrementalColumnGap;
            var columnCount = Math.Max(1, unrelated.Select(item => ColumnIndex(item, startX, columnWidth)).DefaultIfEmpty(0).Max() + 1);
            var columnY = Enumerable.Repeat(IncrementalRowGap, columnCount).ToArray();
            foreach (var item in unrelated) {
                var column = Math.Max(0, Math.Min(columnCount - 1, ColumnIndex(item, startX, columnWidth)));
                // Each column's free Y is the lowest bottom of its cards plus 30. A card at Y = 30
                // that is 200 high gives 260, and a 100 high card in the next column gives 160.
                // The new card then goes to column 1, at X = 330 and Y = 160, before snapping.
                columnY[column] = Math.Max(columnY[column], item.Y + ObjectHeight(item) + IncrementalRowGap);
            }

            var targetColumn = 0;
            for (var index = 1; index < columnY.Length; index++) {
                if (columnY[index] < columnY[targetColumn]) targetColumn = index;
            }

            model.X = startX + targetColumn * columnWidth;
            model.Y = columnY[targetColumn];
            SnapModelToGrid(model);
        }

        private void SnapModelsToGrid(IEnumerable<DiagramObjectModel> models) {
            foreach (var model in models) SnapModelToGrid(model);
        }

        /// <summary>
        /// Snaps to the board's grid but never above or left of 30 units, so cards keep a margin
        /// from the board's edge.
        /// </summary>
        private void SnapModelToGrid(DiagramObjectModel model) {
            model.X = Math.Max(IncrementalRowGap, Board.SnapDiagramHorizontal(model.X));
            model.Y = Math.Max(IncrementalRowGap, Board.SnapDiagramVertical(model.Y));
        }

        /// <summary>
        /// The delete is staged without queuing a sync for this diagram's own change. A pending
        /// item the service removed outright leaves the board with its relations. A committed item
        /// marked for deletion is redrawn in its pending-delete state. Neither outcome means
        /// nothing changed on the board.
        /// </summary>
        private void StageDeleteObject(DiagramObjectModel model, bool ignoreForeignKey, bool cascade) {
            RebindModelToCanonical(model);
            var item = model.Item;
            DeleteSqlItemsResult result;
            using (SuppressPendingDatabaseChangeSync()) {
                result = DatabaseSv.StageDeleteItemsForDiagram(new List<SQLItem> { item }, ignoreForeignKey,
                    cascade);
            }
            if (!result.HasChanges) return;
            if (result.RemovedPendingItems.Contains(item)) {
                _objects.Remove(model);
                _relations.RemoveAll(relation => DiagramIdentity.Same(relation.SourceId, model.Id) ||
                                                DiagramIdentity.Same(relation.TargetId, model.Id));
                Board.RemoveDiagramItem(model);
                HideEditorPopover();
                UpdateSearchItems();
                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
                NotifyStateChanged();

                return;
            }

            if (result.MarkedDeleteItems.Contains(item)) {
                RefreshObjectFromItem(model);
                HideEditorPopover();
                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// Type is compared ignoring case against "table", "view" and "materializedview". Other
        /// object types get neither the delete dialog nor foreign key editing.
        /// </summary>
        private static bool IsTableOrView(SQLItem item) {
            var type = item.Type.ToLowerInvariant();
            return type == "table" || type == "view" || type == "materializedview";
        }

        private static bool IsView(SQLItem item) {
            var type = item.Type.ToLowerInvariant();
            return type == "view" || type == "materializedview";
        }

        /// <summary>
        /// Rounds the distance from the start in column widths. A card at X = 420 with start 30 and
        /// width 300 gives 390 / 300 = 1.3, so column 1.
        /// </summary>
        private static int ColumnIndex(DiagramObjectModel item, double startX, double columnWidth) {
            if (columnWidth <= 0) return 0;

            return (int)Math.Round((item.X - startX) / columnWidth);
        }

        private static double ObjectWidth(DiagramObjectModel item) {
            return DiagramObjectView.NormalizeWidth(item.Width);
        }

        private static double ObjectHeight(DiagramObjectModel item) {
            return DiagramObjectView.NormalizeHeight(item.Height, item.ColumnCount);
        }

        /// <summary>
        /// Colour priority: a user colour index (a negative index means the theme default), then a
        /// custom background, then the relation group palette by ComponentIndex, then the theme
        /// default. The foreground is derived from the chosen background, except for the theme
        /// default pair.
        /// </summary>
        private void ApplyThemeColors(List<DiagramObjectModel> objects) {
            var dark = DiagramColorHelper.IsDarkTheme(this);
            var themeDefaultBackground = DiagramColorHelper.ThemeDefaultBackground(this);
            var themeDefaultForeground = DiagramColorHelper.ThemeDefaultForeground(this);
            foreach (var model in objects) {
                if (model.CustomColorIndex is { } colorIndex) {
                    if (colorIndex < 0) {
                        model.Background = themeDefaultBackground;
                        model.Foreground = themeDefaultForeground;
                    }
                    else {
                        model.Background = DiagramColorHelper.ComponentBrush(colorIndex, dark);
                        model.Foreground = DiagramColorHelper.ForegroundFor(model.Background);
                    }
                }
                else if (model.CustomBackground != null) {
                    model.Background = model.CustomBackground;
                    model.Foreground = DiagramColorHelper.ForegroundFor(model.Background);
                }
                else if (model.ComponentIndex >= 0) {
                    model.Background = DiagramColorHelper.ComponentBrush(model.ComponentIndex, dark);
                    model.Foreground = DiagramColorHelper.ForegroundFor(model.Background);
                }
                else {
                    model.Background = themeDefaultBackground;
                    model.Foreground = themeDefaultForeground;
                }
            }
        }

        /// <summary>
        /// Uses the item's structure rows in logical order followed by its pending inserted
        /// columns, leaving out rows marked for deletion. Index numbers the result from 0.
        /// OriginalName prefers the raw column_name or name value, so it keeps the name from before
        /// an edit.
        /// </summary>
        private static List<DiagramColumnModel> ColumnsFor(SQLItem item) {
            var columns = new List<DiagramColumnModel>();
            var rows = item.GetStructureRowsInLogicalOrder().Where(row => !row.WillDelete)
                .Concat(item.WillInsertColumns.Where(row => !row.WillDelete)).ToList();
            for (var index = 0; index < rows.Count; index++) {
                var row = rows[index];
                var column = new SQLItemColumn(item, row, item.LastPrimary);
                columns.Add(new DiagramColumnModel {
                    Name = DisplayText(FirstNotEmpty(column.ColumnNameDisplay, column.Name),
                        column.ColumnNameIsPlaceholder),
                    OriginalName = row.Raw("column_name") ?? row.Raw("name") ?? column.Name,
                    DataType = DisplayText(FirstNotEmpty(column.ColumnTypeDisplay, column.ColumnType),
                        column.ColumnTypeIsPlaceholder),
                    Index = index,
                    NameIsPlaceholder = IsVisiblePlaceholder(column.ColumnNameDisplay,
                        column.ColumnNameIsPlaceholder),
                    DataTypeIsPlaceholder = IsVisiblePlaceholder(column.ColumnTypeDisplay,
                        column.ColumnTypeIsPlaceholder)
                });
            }

            return columns;
        }

        /// <summary>
        /// Placeholder text "EMPTY" or "NULL", in any case, is shown as blank. Other placeholder
        /// text, and any real text, is kept as it is.
        /// </summary>
        private static string DisplayText(string text, bool isPlaceholder) {
            if (!isPlaceholder) return text;
            if (string.Equals(text, "EMPTY", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "NULL", StringComparison.OrdinalIgnoreCase)) {
                return "";
            }

            return text;
        }

        /// <summary>
        /// A placeholder counts as visible only when its text survives DisplayText.
        /// </summary>
        private static bool IsVisiblePlaceholder(string text, bool isPlaceholder) {
            return isPlaceholder && !string.IsNullOrWhiteSpace(DisplayText(text, true));
        }

        /// <summary>
        /// Ignores models that are not on the board. After refreshing one card, the diagram counts
        /// as caught up, unless change objects are still queued.
        /// </summary>
        public void RefreshObjectFromItem(DiagramObjectModel model) {
            if (!_objects.Contains(model)) return;
            RefreshObjectFromItemCore(model);
            UpdateSearchItems();
            NotifyStateChanged();
            PositionEditorPopover();
            PositionForeignKeyCreatePopover();
            _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
            _needsDatabaseSync = _pendingDatabaseChanges.Count > 0;
        }

        /// <summary>
        /// Service refresh events are always queued, with no filtering, so the next sync covers
        /// them.
        /// </summary>
        private void DatabaseRefresh(IChangeObject changeObject) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => DatabaseRefresh(changeObject)));

                return;
            }

            QueueDatabaseChange(changeObject);
        }

        private void DatabasePendingChangeAdded(IChangeObject changeObject) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => DatabasePendingChangeAdded(changeObject)));

                return;
            }

            // Changes the diagram makes itself arrive while suppressed and are already shown.
            if (_suppressPendingChangeEvents > 0) return;

            // While this diagram is active, changes to the object open in the editor are not
            // queued.
            if (IsActiveDiagram() && IsChangeForActiveEditor(changeObject)) return;

            QueueDatabaseChange(changeObject);
        }

        /// <summary>
        /// When the diagram is active, a sync is scheduled at once. Otherwise the change waits in
        /// the queue until Activate.
        /// </summary>
        private void QueueDatabaseChange(IChangeObject changeObject) {
            _pendingDatabaseChanges.Add(changeObject);
            _needsDatabaseSync = true;
            if (IsActiveDiagram()) {
                ScheduleDatabaseSync(false);

                return;
            }

            NotifyStateChanged();
        }

        private void DatabaseUndoRedoStateChanged(object sender, EventArgs e) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => DatabaseUndoRedoStateChanged(sender, e)));
                return;
            }

            // Undo and redo change items behind the diagram's back. An inactive diagram is flagged
            // so it resyncs when shown.
            if (!IsActiveDiagram()) {
                _needsDatabaseSync = true;
            }

            NotifyStateChanged();
        }

        /// <summary>
        /// A full refresh, if owed, replaces an incremental sync. During a load, only the flag is
        /// set. Otherwise the board is locked, the banner is shown if asked, and one
        /// RunScheduledDatabaseSync is queued at Background priority. Further calls before it runs
        /// only add to the queued changes.
        /// </summary>
        private void ScheduleDatabaseSync(bool showProgress) {
            if (_needsFullMetadataRefreshAfterWorkspaceReload) {
                ScheduleDeferredActivationSync(showProgress);

                return;
            }

            if (IsLoading) {
                _needsDatabaseSync = true;

                return;
            }

            if (!_isSyncing) {
                _isSyncing = true;
                Board.IsLocked = true;
                NotifyStateChanged();
            }

            if (showProgress && !_syncProgressVisible) {
                _syncProgressVisible = true;
                ShowProgress("Diagram_Syncing_with_workspace_dots".Localized(), 0.18);
                NotifyStateChanged();
            }

            if (_syncScheduled) return;
            _syncScheduled = true;
            var version = ++_scheduledSyncVersion;
            Dispatcher.BeginInvoke(new Action(() => RunScheduledDatabaseSync(version)), DispatcherPriority.Background);
        }

        /// <summary>
        /// ContextIdle priority lets the tab switch finish rendering first. A second request while
        /// one is queued is dropped, and the queued callback re-reads the current state when it
        /// runs.
        /// </summary>
        private void ScheduleDeferredActivationSync(bool showProgress) {
            if (_activationSyncScheduled) return;
            _activationSyncScheduled = true;
            Dispatcher.BeginInvoke(new Action(() => RunDeferredActivationSync(showProgress)),
                DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Checks in order: not the selected tab (do nothing), workspace reload in flight (lock and
        /// banner only), loading (flag only), full refresh owed, stored finalize scope, and
        /// otherwise an ordinary sync.
        /// </summary>
        private void RunDeferredActivationSync(bool showProgress) {
            _activationSyncScheduled = false;
            if (!IsActiveDiagram()) return;

            if (_workspaceCatalogReloadInFlight) {
                Board.IsLocked = true;
                if (showProgress && !_syncProgressVisible) {
                    _syncProgressVisible = true;
                    ShowProgress("Reload_workspace_dots".Localized(), 0.18);
                }

                NotifyStateChanged();

                return;
            }

            if (IsLoading) {
                _needsDatabaseSync = true;

                return;
            }

            if (_needsFullMetadataRefreshAfterWorkspaceReload) {
                StartFullMetadataRefreshAfterWorkspaceReload();
                return;
            }

            if (_pendingFinalizeScope != null) {
                var scope = _pendingFinalizeScope;
                var reason = _pendingFinalizeReason;
                _pendingFinalizeScope = null;
                // The stored scope is cleared before the refresh starts, so a refresh that stores
                // it again is not lost.
                RefreshDataAfterDatabaseFinalizeAsync(scope, reason);
                return;
            }

            ScheduleDatabaseSync(showProgress);
        }

        /// <summary>
        /// A callback superseded by a newer schedule or by a finalize refresh exits. An inactive or
        /// loading diagram keeps the flag and releases the lock.
        /// </summary>
        private void RunScheduledDatabaseSync(int version) {
            if (version != _scheduledSyncVersion) return;
            _syncScheduled = false;
            if (!IsActiveDiagram()) {
                _needsDatabaseSync = true;
                FinishDatabaseSync();

                return;
            }

            if (IsLoading) {
                _needsDatabaseSync = true;
                FinishDatabaseSync();

                return;
            }

            if (_needsFullMetadataRefreshAfterWorkspaceReload) {
                StartFullMetadataRefreshAfterWorkspaceReload();
                return;
            }

            try {
                // The queue is copied and cleared first, so changes arriving during the apply are
                // queued for the next sync.
                var changes = _pendingDatabaseChanges.ToList();
                _pendingDatabaseChanges.Clear();
                // With nothing queued, or with a change of an unsupported kind, the whole board is
                // reconciled with the service. Changes applied before the unsupported one are then
                // covered by the full sync.
                if (changes.Count == 0 || !ApplyPendingDatabaseChanges(changes)) {
                    SyncFromDatabaseService();

                    return;
                }

                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
                NotifyStateChanged();
            } finally {
                FinishDatabaseSync();
            }
        }

        /// <summary>
        /// An inactive diagram keeps the request for its next activation. Otherwise all sync state
        /// is reset and the lock released before LoadAsync, which locks again, rebuilds everything
        /// and clears the full refresh flag itself.
        /// </summary>
        private void StartFullMetadataRefreshAfterWorkspaceReload() {
            if (!IsActiveDiagram()) {
                _needsFullMetadataRefreshAfterWorkspaceReload = true;

                return;
            }

            if (IsLoading) return;

            _needsFullMetadataRefreshAfterWorkspaceReload = false;
            _needsDatabaseSync = false;
            _pendingDatabaseChanges.Clear();
            _syncScheduled = false;
            _isSyncing = false;
            _syncProgressVisible = false;
            Board.IsLocked = false;
            HideProgress();
            LoadAsync(SelectedSchema);
        }

        /// <summary>
        /// Does nothing unless a sync holds the lock. The lock stays on while a load runs. Work
        /// that arrived during the sync is scheduled as a deferred activation sync.
        /// </summary>
        private void FinishDatabaseSync() {
            if (!_isSyncing) return;
            CancelDelayedSyncProgress();
            _isSyncing = false;
            if (!IsLoading) {
                Board.IsLocked = false;
                if (_syncProgressVisible) HideProgress();
            }

            _syncProgressVisible = false;
            NotifyStateChanged();
            if (HasDeferredSyncWork() && IsActiveDiagram()) {
                ScheduleDeferredActivationSync(false);
            }
        }

        /// <summary>
        /// The sync flag alone is not enough: ItemModelVersion must also have moved since the
        /// diagram last caught up, so a flag left over with no new changes does not cause another
        /// pass.
        /// </summary>
        private bool HasDeferredSyncWork() {
            return _needsFullMetadataRefreshAfterWorkspaceReload ||
                   _pendingFinalizeScope != null ||
                   _pendingDatabaseChanges.Count > 0 ||
                   (_needsDatabaseSync && _lastSeenItemModelVersion != DatabaseSv.ItemModelVersion);
        }

        /// <summary>
        /// Short refreshes stay silent. The banner appears only after 450 ms, or at once for a
        /// broad refresh, and only if the sync is still running and the tab still active.
        /// FinishDatabaseSync cancels the wait, which ends with a TaskCanceledException that is
        /// caught here.
        /// </summary>
        private async void StartDelayedSyncProgress(DiagramFinalizeRefreshPlan plan) {
            CancelDelayedSyncProgress();
            if (!plan.ShouldShowProgress || !IsActiveDiagram()) return;

            _syncProgressCts = new CancellationTokenSource();
            var token = _syncProgressCts.Token;
            var delayMilliseconds = plan.ShowProgressImmediately ? 0 : 450;
            try {
                if (delayMilliseconds > 0) {
                    await Task.Delay(delayMilliseconds, token);
                }
            }
            catch (TaskCanceledException) {
                return;
            }

            if (token.IsCancellationRequested || !_isSyncing || !IsActiveDiagram()) return;
            _syncProgressVisible = true;
            ShowProgress("Diagram_Syncing_with_workspace_dots".Localized(), 0.18);
            NotifyStateChanged();
        }

        /// <summary>
        /// Progress updates are dropped until the delayed banner is visible.
        /// </summary>
        private void UpdateDelayedSyncProgress(double progress) {
            if (!_syncProgressVisible) return;
            ShowProgress("Diagram_Syncing_with_workspace_dots".Localized(), progress);
        }

        private void CancelDelayedSyncProgress() {
            if (_syncProgressCts == null) return;
            _syncProgressCts.Cancel();
            _syncProgressCts.Dispose();
            _syncProgressCts = null;
        }

        /// <summary>
        /// Dispose the returned object to end the scope. Scopes may nest, and the count never goes
        /// below zero.
        /// </summary>
        internal IDisposable SuppressPendingDatabaseChangeSync() {
            _suppressPendingChangeEvents++;

            return new PendingChangeSuppression(this);
        }

        /// <summary>
        /// The diagram counts as active only while the workspace's selected tab is a DiagramTabItem
        /// holding this exact controller.
        /// </summary>
        private bool IsActiveDiagram() {
            return _workspace.WorkspaceTab.SelectedItem is DiagramTabItem tabItem &&
                   ReferenceEquals(tabItem.Diagram, this);
        }

        private bool IsChangeForActiveEditor(IChangeObject changeObject) {
            var model = _editorPopover?.ActiveItem?.Model;
            if (model == null) return false;

            return ChangeTouchesModel(changeObject, model);
        }

        /// <summary>
        /// Item, multi-item, row, multi-row and structure position changes are matched against the
        /// model. Any other kind never counts as touching it.
        /// </summary>
        private static bool ChangeTouchesModel(IChangeObject changeObject, DiagramObjectModel model) {
            return changeObject switch {
                ItemChangeObject itemChange => ModelMatchesItem(model, itemChange.Item),
                MultiItemsChangeObject multiItemsChange => multiItemsChange.Objects.Any(itemChange =>
                    ModelMatchesItem(model, itemChange.Item)),
                RowChangeObject rowChange => ModelMatchesItem(model, rowChange.Item),
                MultiRowsChangeObject multiRowsChange => multiRowsChange.Objects.Any(rowChange =>
                    ModelMatchesItem(model, rowChange.Item)),
                StructurePositionChangeObject structurePositionChange => ModelMatchesItem(model,
                    structurePositionChange.Item),
                _ => false
            };
        }

        /// <summary>
        /// An empty scope only needs a redraw. More snapshots than max(10, card count / 3) trigger
        /// a broad refresh: 45 cards give a limit of 15, 20 cards give 10. A discard never fetches;
        /// only catalog or relationship changes rebuild relations. A save fetches for catalog,
        /// relationship or structure changes, in that order of precedence.
        /// </summary>
        private DiagramFinalizeRefreshPlan BuildFinalizeRefreshPlan(DatabaseChangeFinalizeScope scope, DatabaseFinalizeReason reason) {
            if (scope.Items.Count == 0) return DiagramFinalizeRefreshPlan.VisualOnly();
            var broadRefreshLimit = Math.Max(10, Math.Max(1, _objects.Count / 3));
            if (scope.Items.Count > broadRefreshLimit) return DiagramFinalizeRefreshPlan.Broad();

            var hasCatalogChanges = scope.Items.Any(item => item.WasInsert || item.WasDelete || item.WasRename);
            var hasRelationChanges = scope.Items.Any(item => item.HasRelationshipChanges ||
                                                            StructureTouchesRenderedRelations(item));
            var hasStructureChanges = scope.Items.Any(item => item.HasStructureChanges);
            var hasIndexChanges = scope.Items.Any(item => item.HasIndexChanges);
            if (reason == DatabaseFinalizeReason.Discard) {
                if (hasCatalogChanges) return DiagramFinalizeRefreshPlan.Catalog(false);
                if (!hasRelationChanges) return DiagramFinalizeRefreshPlan.VisualOnly();

                return DiagramFinalizeRefreshPlan.Relationship(false);
            }

            if (hasCatalogChanges) return DiagramFinalizeRefreshPlan.Catalog(true);
            if (hasRelationChanges) return DiagramFinalizeRefreshPlan.Relationship(true);
            if (hasStructureChanges) return DiagramFinalizeRefreshPlan.Structure();
            return DiagramFinalizeRefreshPlan.VisualOnly();
        }

        /// <summary>
        /// A structure change counts as a relationship change when one of its changed columns is an
        /// end of a drawn relation. When the card cannot be found, a column delete or rename counts
        /// anyway.
        /// </summary>
        private bool StructureTouchesRenderedRelations(DatabaseItemChangeSnapshot snapshot) {
            if (!snapshot.HasStructureChanges) return false;
            var model = FindModelForSnapshot(snapshot);
            if (model == null) return snapshot.HasColumnDelete || snapshot.HasColumnNameChange;
            var changedColumns = new HashSet<string>(snapshot.ChangedColumns, DiagramIdentity.Comparer);
            if (changedColumns.Count == 0) return false;

            return _relations.Any(relation =>
                (DiagramIdentity.Same(relation.SourceId, model.Id) &&
                 changedColumns.Contains(relation.SourceColumn)) ||
                (DiagramIdentity.Same(relation.TargetId, model.Id) &&
                 changedColumns.Contains(relation.TargetColumn)));
        }

        /// <summary>
        /// Snapshots that resolve to the same item add it only once, so it is reloaded once.
        /// </summary>
        private List<SQLItem> ResolveAffectedCurrentItems(DatabaseChangeFinalizeScope scope, List<SQLItem> currentItems) {
            var items = new List<SQLItem>();
            foreach (var snapshot in scope.Items) {
                var item = FindCurrentItemForSnapshot(snapshot, currentItems);
                if (item != null && !items.Any(existing => existing == item)) items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Runs as a job on DatabaseSv.Queue. If a fetch succeeds with no rows for an item that had
        /// columns, the previous rows are kept so the card is not emptied. Exceptions are recorded
        /// as "name: message" instead of being thrown.
        /// </summary>
        private void ReloadMetadataForDiagramItem(SQLItem item, List<string> errors,
            bool fetchMetadata, bool fetchStructure) {
            try {
                if (fetchMetadata) {
                    DatabaseSv.LoadTableMetaData(item);
                    item.MetaLoaded = true;
                }

                if (fetchStructure) {
                    var previousColumnCount = item.CachedStructure.Count;
                    item.CachedStructureResult = null;
                    var result = DatabaseSv.FetchStructure(item);
                    if (result != null && result.Status == ErrorHandle.StatusCode.OK) {
                        if (result.Rows.Count == 0 && previousColumnCount > 0) return;
                        DatabaseHelper.FormatStructureResult(DatabaseSv, item, result);
                        item.CachedStructureResult = result;
                        item.CachedStructure = result.Rows;
                        item.IsColumnLoaded = true;
                        if (item.ColumnsLoaded) item.RebuildColumns();
                    }
                }
            } catch (Exception exception) {
                errors.Add(item.Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// A broad refresh reconciles every card against the item list. A narrow one applies each
        /// snapshot. Relations are rebuilt or only re-routed as the plan says, and the editor
        /// reloads its content when its object was part of the scope.
        /// </summary>
        private void ApplyDataRefresh(DatabaseChangeFinalizeScope scope, List<SQLItem> currentItems, bool broadRefresh, bool rebuildRelations) {
            if (broadRefresh) {
                RemoveMissingModels(currentItems);
                AddMissingModels(currentItems);
                foreach (var model in _objects) {
                    var item = FindCanonicalForModel(model, currentItems);
                    if (item != null) model.RebindItem(item);
                    RefreshObjectFromItemCore(model);
                }
            } else {
                foreach (var snapshot in scope.Items) ApplySnapshotRefresh(snapshot, currentItems);
            }

            if (rebuildRelations) {
                RebuildRelationsAndRefreshVisuals();
            } else {
                RefreshObjectVisualsAndExtent();
            }

            UpdateSearchItems();
            if (_objects.Count == 0) {
                ShowBoardMessage(Localizer.Localized("Diagram_no_objects_loaded"));
            } else {
                HideBoardMessage();
            }

            if (broadRefresh || IsActivePopoverAffected(scope)) _editorPopover?.ReloadCurrentContent();
            PositionEditorPopover();
            PositionForeignKeyCreatePopover();
            NotifyStateChanged();
        }

        /// <summary>
        /// Recolours and redraws the cards and re-routes the existing lines without rebuilding the
        /// relation list.
        /// </summary>
        private void RefreshObjectVisualsAndExtent() {
            ApplyThemeColors(_objects);
            foreach (var model in _objects) {
                var item = Board.FindItem(model.Id);
                item?.RefreshFromModel();
            }

            Board.UpdateLayout();
            Board.UpdateAllRelations();
            Board.UpdateExtent();
        }

        /// <summary>
        /// An item that no longer exists removes its card, a new item gets a card, and an existing
        /// card is rebound to the current instance and redrawn.
        /// </summary>
        private void ApplySnapshotRefresh(DatabaseItemChangeSnapshot snapshot, List<SQLItem> currentItems) {
            var item = FindCurrentItemForSnapshot(snapshot, currentItems);
            var model = FindModelForSnapshot(snapshot);
            if (item == null) {
                if (model != null) RemoveObjectModel(model);
                return;
            }

            if (model == null) {
                AddObjectForItem(item);
                return;
            }

            model.RebindItem(item);
            RefreshObjectFromItemCore(model);
        }

        private void RemoveMissingModels(List<SQLItem> currentItems) {
            // The list is copied before removing, because RemoveObjectModel changes _objects.
            foreach (var model in _objects.Where(model => FindCanonicalForModel(model, currentItems) == null)
                         .ToList()) {
                RemoveObjectModel(model);
            }
        }

        private void AddMissingModels(List<SQLItem> currentItems) {
            foreach (var item in currentItems) {
                if (_objects.Any(model => ModelMatchesItem(model, item))) continue;
                AddObjectForItem(item);
            }
        }

        /// <summary>
        /// Relations come first, then group membership computed from them, then colours based on
        /// that membership. The cards are redrawn before the board lays out and draws the new
        /// lines.
        /// </summary>
        private void RebuildRelationsAndRefreshVisuals() {
            _relations = BuildRelationsForObjects(_objects);
            RefreshComponentMembership();
            ApplyThemeColors(_objects);
            foreach (var model in _objects) {
                var item = Board.FindItem(model.Id);
                item?.RefreshFromModel();
            }

            Board.UpdateLayout();
            Board.SetRelations(_relations);
            Board.UpdateExtent();
        }

        /// <summary>
        /// Splits related cards into connected groups by a depth-first walk over undirected
        /// relation edges. Cards without relations keep index -1 and therefore the theme colour.
        /// Groups are numbered largest first, and equal sizes by their smallest display name, so
        /// groups of 3 and 2 cards get 0 and 1.
        /// </summary>
        private void RefreshComponentMembership() {
            foreach (var model in _objects) model.ComponentIndex = -1;
            var modelsById = _objects.ToDictionary(model => model.Id, DiagramIdentity.Comparer);
            var adjacency = _objects.ToDictionary(model => model.Id,
                _ => new HashSet<string>(DiagramIdentity.Comparer), DiagramIdentity.Comparer);
            foreach (var relation in _relations) {
                // Relations whose end is not on the board are left out of the graph.
                if (!modelsById.ContainsKey(relation.SourceId) || !modelsById.ContainsKey(relation.TargetId)) {
                    continue;
                }

                adjacency[relation.SourceId].Add(relation.TargetId);
                adjacency[relation.TargetId].Add(relation.SourceId);
            }

            var components = new List<List<DiagramObjectModel>>();
            var visited = new HashSet<string>(DiagramIdentity.Comparer);
            foreach (var model in _objects.OrderBy(model => model.DisplayName,
                         StringComparer.OrdinalIgnoreCase)) {
                if (visited.Contains(model.Id) || adjacency[model.Id].Count == 0) continue;
                var component = new List<DiagramObjectModel>();
                var stack = new Stack<string>();
                stack.Push(model.Id);
                visited.Add(model.Id);
                while (stack.Count > 0) {
                    var id = stack.Pop();
                    component.Add(modelsById[id]);
                    foreach (var nextId in adjacency[id]) {
                        if (visited.Add(nextId)) stack.Push(nextId);
                    }
                }

                components.Add(component);
            }

            var orderedComponents = components
                .OrderByDescending(component => component.Count)
                .ThenBy(component => component.Min(model => model.DisplayName),
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
            for (var index = 0; index < orderedComponents.Count; index++) {
                foreach (var model in orderedComponents[index]) model.ComponentIndex = index;
            }
        }

        /// <summary>
        /// True when any snapshot in the scope refers to the object open in the editor.
        /// </summary>
        private bool IsActivePopoverAffected(DatabaseChangeFinalizeScope scope) {
            var model = _editorPopover?.ActiveItem?.Model;
            if (model == null) return false;
            return scope.Items.Any(snapshot => ModelMatchesSnapshot(model, snapshot));
        }

        /// <summary>
        /// Applies each change in order and returns false at the first unsupported kind, leaving
        /// the remaining changes to the caller's full sync. Relations are rebuilt only when a card
        /// was added or removed. Refreshing an existing card keeps the current relation list.
        /// </summary>
        private bool ApplyPendingDatabaseChanges(List<IChangeObject> changes) {
            var currentItems = CurrentDiagramItems();
            var needsRelationRebuild = false;
            foreach (var change in changes) {
                if (!ApplyDatabaseChange(change, currentItems, ref needsRelationRebuild)) return false;
            }

            ApplyThemeColors(_objects);
            if (needsRelationRebuild) {
                _relations = BuildRelationsForObjects(_objects);
                Board.SetRelations(_relations);
            }

            Board.UpdateExtent();
            UpdateSearchItems();
            if (_objects.Count == 0) {
                ShowBoardMessage(Localizer.Localized("Diagram_no_objects_loaded"));
            } else {
                HideBoardMessage();
            }

            _editorPopover?.ReloadCurrentContent();
            PositionEditorPopover();
            PositionForeignKeyCreatePopover();

            return true;
        }

        /// <summary>
        /// Item, multi-item and structure position changes refresh the whole item. Row changes are
        /// filtered by row type in ApplyRowSnapshot. Returns false only for unknown change kinds.
        /// </summary>
        private bool ApplyDatabaseChange(IChangeObject change, List<SQLItem> currentItems, ref bool rebuildRelations) {
            switch (change) {
                case ItemChangeObject itemChange:
                    ApplyItemSnapshot(itemChange.Item, currentItems, ref rebuildRelations);
                    return true;
                case MultiItemsChangeObject multiItemsChange:
                    foreach (var itemChange in multiItemsChange.Objects) {
                        ApplyItemSnapshot(itemChange.Item, currentItems, ref rebuildRelations);
                    }

                    return true;
                case RowChangeObject rowChange:
                    ApplyRowSnapshot(rowChange, currentItems, ref rebuildRelations);
                    return true;
                case MultiRowsChangeObject multiRowsChange:
                    foreach (var rowChange in multiRowsChange.Objects) {
                        ApplyRowSnapshot(rowChange, currentItems, ref rebuildRelations);
                    }

                    return true;
                case StructurePositionChangeObject structurePositionChange:
                    ApplyItemSnapshot(structurePositionChange.Item, currentItems, ref rebuildRelations);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves the changed item to its current instance. If it no longer exists, its card is
        /// removed; if no card exists yet, one is added (both ask for a relation rebuild);
        /// otherwise the card is rebound and redrawn.
        /// </summary>
        private void ApplyItemSnapshot(SQLItem item, List<SQLItem> currentItems, ref bool rebuildRelations) {
            var canonical = FindCanonicalForItem(item, currentItems);
            var model = FindModelForItem(item);
            if (canonical == null) {
                if (model != null) {
                    RemoveObjectModel(model);
                    rebuildRelations = true;
                }

                return;
            }

            if (model == null) {
                AddObjectForItem(canonical);
                rebuildRelations = true;
                return;
            }

            model.RebindItem(canonical);
            RefreshObjectFromItemCore(model);
        }

        /// <summary>
        /// Only structure and index row changes can change a card. Other row changes, such as data
        /// rows, are skipped.
        /// </summary>
        private void ApplyRowSnapshot(RowChangeObject change, List<SQLItem> currentItems, ref bool rebuildRelations) {
            if (change.RowType != RowType.Structure && change.RowType != RowType.Index) return;
            var canonical = FindCanonicalForItem(change.Item, currentItems);
            var model = FindModelForItem(change.Item);
            if (canonical == null) {
                if (model != null) {
                    RemoveObjectModel(model);
                    rebuildRelations = true;
                }

                return;
            }

            if (model == null) {
                AddObjectForItem(canonical);
                rebuildRelations = true;
                return;
            }

            model.RebindItem(canonical);
            RefreshObjectFromItemCore(model);
        }

        /// <summary>
        /// Builds and places a card like AddTable does, but without selecting it or opening the
        /// editor. All cards are recoloured because group colours may shift.
        /// </summary>
        private DiagramObjectModel AddObjectForItem(SQLItem item) {
            var model = new DiagramObjectModel(item) { Width = DiagramObjectView.CardWidth };
            foreach (var column in ColumnsFor(item)) model.Columns.Add(column);
            model.Height = DiagramObjectView.EstimatedHeight(model.ColumnCount);
            PositionNewUnrelatedObject(model);
            _objects.Add(model);
            Board.AddDiagramItem(new DiagramCanvasItem(model));
            ApplyThemeColors(_objects);
            var diagramItem = Board.FindItem(model.Id);
            diagramItem?.RefreshFromModel();

            return model;
        }

        /// <summary>
        /// Removes the card with every relation touching it, and closes the editor if it was
        /// editing this card.
        /// </summary>
        private void RemoveObjectModel(DiagramObjectModel model) {
            _objects.Remove(model);
            _relations.RemoveAll(relation => DiagramIdentity.Same(relation.SourceId, model.Id) ||
                                            DiagramIdentity.Same(relation.TargetId, model.Id));
            Board.RemoveDiagramItem(model);
            if (ReferenceEquals(_editorPopover?.ActiveItem?.Model, model)) HideEditorPopover();
        }

        /// <summary>
        /// Rebuilds the card's columns from its item and redraws the card. When the board has no
        /// visual for it, only the extent is recomputed.
        /// </summary>
        private void RefreshObjectFromItemCore(DiagramObjectModel model) {
            RefreshModelFromItem(model);
            ApplyThemeColors(_objects);
            var diagramItem = Board.FindItem(model.Id);
            if (diagramItem != null) {
                diagramItem.RefreshFromModel();
                return;
            }

            Board.UpdateExtent();
        }

        /// <summary>
        /// Full reconciliation without reloading from the database: cards whose items are gone are
        /// removed, new items get cards, and every card is rebound and re-read. Relations are then
        /// rebuilt from scratch. The diagram is marked as caught up afterwards.
        /// </summary>
        private void SyncFromDatabaseService() {
            if (IsLoading) {
                _needsDatabaseSync = true;
                return;
            }

            var currentItems = CurrentDiagramItems();
            foreach (var model in _objects.Where(model => FindCanonicalForModel(model, currentItems) == null).ToList()) {
                _objects.Remove(model);
                _relations.RemoveAll(relation => DiagramIdentity.Same(relation.SourceId, model.Id) ||
                                                DiagramIdentity.Same(relation.TargetId, model.Id));
                Board.RemoveDiagramItem(model);
                if (ReferenceEquals(_editorPopover?.ActiveItem?.Model, model)) HideEditorPopover();
            }

            foreach (var item in currentItems) {
                if (_objects.Any(model => ModelMatchesItem(model, item))) continue;
                var model = new DiagramObjectModel(item) { Width = DiagramObjectView.CardWidth };
                foreach (var column in ColumnsFor(item)) model.Columns.Add(column);
                model.Height = DiagramObjectView.EstimatedHeight(model.ColumnCount);
                PositionNewUnrelatedObject(model);
                _objects.Add(model);
                Board.AddDiagramItem(new DiagramCanvasItem(model));
            }

            foreach (var model in _objects) {
                var canonical = FindCanonicalForModel(model, currentItems);
                if (canonical != null) model.RebindItem(canonical);
                // Rebinding already happened just above, so RefreshModelFromItem is told not to
                // resolve the instance again.
                RefreshModelFromItem(model, false);
            }

            ApplyThemeColors(_objects);
            foreach (var model in _objects) {
                var item = Board.FindItem(model.Id);
                item?.RefreshFromModel();
            }

            _relations = BuildRelationsForObjects(_objects);
            Board.SetRelations(_relations);
            Board.UpdateLayout();
            Board.UpdateExtent();
            UpdateSearchItems();
            if (_objects.Count == 0) {
                ShowBoardMessage(Localizer.Localized("Diagram_no_objects_loaded"));
            } else {
                HideBoardMessage();
            }

            _editorPopover?.ReloadCurrentContent();
            _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
            _needsDatabaseSync = false;
            NotifyStateChanged();
        }

        /// <summary>
        /// Run on activation to show edits made in other tabs. It removes cards whose items are
        /// gone and refreshes only items with pending changes. Relations are rebuilt only when a
        /// change can affect them. Returns whether anything changed.
        /// </summary>
        private bool RefreshDirtyObjectVisualsFromWorkspace() {
            if (IsLoading) return false;

            var currentItems = CurrentDiagramItems();
            var updatedModels = new List<DiagramObjectModel>();
            var changed = false;
            var relationsChanged = false;

            foreach (var model in _objects.Where(model => FindCanonicalForModel(model, currentItems) == null).ToList()) {
                RemoveObjectModel(model);
                changed = true;
                relationsChanged = true;
            }

            foreach (var item in currentItems.Where(IsDirtyDiagramItem)) {
                var model = FindModelForItem(item);
                if (model == null) {
                    model = AddObjectForItem(item);
                    updatedModels.Add(model);
                    changed = true;
                    relationsChanged = true;
                    continue;
                }

                model.RebindItem(item);
                RefreshModelFromItem(model, false);
                updatedModels.Add(model);
                changed = true;
                if (DirtyItemMayAffectRelations(item, model)) relationsChanged = true;
            }

            if (!changed) return false;

            if (relationsChanged) {
                _relations = BuildRelationsForObjects(_objects);
                RefreshComponentMembership();
                ApplyThemeColors(_objects);
                foreach (var model in _objects) {
                    var item = Board.FindItem(model.Id);
                    item?.RefreshFromModel();
                }

                Board.SetRelations(_relations);
            } else {
                ApplyThemeColors(updatedModels);
                foreach (var model in updatedModels.Distinct()) {
                    var item = Board.FindItem(model.Id);
                    item?.RefreshFromModel();
                }
            }

            Board.UpdateLayout();
            Board.UpdateAllRelations();
            Board.UpdateExtent();
            UpdateSearchItems();
            if (_objects.Count == 0) {
                ShowBoardMessage(Localizer.Localized("Diagram_no_objects_loaded"));
            } else {
                HideBoardMessage();
            }

            _editorPopover?.ReloadCurrentContent();
            PositionEditorPopover();
            PositionForeignKeyCreatePopover();
            // With a finalize scope still stored, the diagram does not count as caught up, so that
            // refresh still runs.
            if (_pendingFinalizeScope == null) {
                _pendingDatabaseChanges.Clear();
                _lastSeenItemModelVersion = DatabaseSv.ItemModelVersion;
                _needsDatabaseSync = false;
            }

            NotifyStateChanged();
            return true;
        }

        /// <summary>
        /// An item is dirty when it is pending insert or delete, has a different edited name, has
        /// pending column or index inserts or updates, or has any pending foreign key insert,
        /// delete or edit.
        /// </summary>
        private static bool IsDirtyDiagramItem(SQLItem item) {
            if (item.WillInsert || item.WillDelete) return true;
            if (item.EditedName != null && item.EditedName != item.Name) return true;
            if (item.WillInsertColumns.Count > 0 ||
                item.WillUpdateColumns.Count > 0 ||
                item.WillInsertIndices.Count > 0 ||
                item.WillUpdateIndices.Count > 0) {
                return true;
            }

            return item.ForeignKeys?.Any(key => key.WillInsert || key.WillDelete || key.EditedForeignKey != null) == true;
        }

        /// <summary>
        /// Item-level and foreign key changes always count. Column edits count only when a changed
        /// column name, old or new, is an end of a drawn relation on this card.
        /// </summary>
        private bool DirtyItemMayAffectRelations(SQLItem item, DiagramObjectModel model) {
            if (item.WillInsert || item.WillDelete) return true;
            if (item.ForeignKeys?.Any(key => key.WillInsert || key.WillDelete || key.EditedForeignKey != null) == true) {
                return true;
            }

            var changedColumns = DirtyStructureColumnNames(item);
            if (changedColumns.Count == 0) return false;

            return _relations.Any(relation =>
                (DiagramIdentity.Same(relation.SourceId, model.Id) &&
                 changedColumns.Contains(relation.SourceColumn)) ||
                (DiagramIdentity.Same(relation.TargetId, model.Id) &&
                 changedColumns.Contains(relation.TargetColumn)));
        }

        /// <summary>
        /// Collects both the current and the previous value of column_name and name for each
        /// pending inserted or updated column, so renames match relations drawn under either name.
        /// </summary>
        private static HashSet<string> DirtyStructureColumnNames(SQLItem item) {
            var names = new HashSet<string>(DiagramIdentity.Comparer);
            foreach (var row in item.WillInsertColumns.Concat(item.WillUpdateColumns)) {
                AddDirtyColumnName(names, row.Raw("column_name"));
                AddDirtyColumnName(names, row.Raw("name"));
                AddDirtyColumnName(names, row.LastRaw("column_name"));
                AddDirtyColumnName(names, row.LastRaw("name"));
            }

            return names;
        }

        private static void AddDirtyColumnName(HashSet<string> names, string name) {
            var clean = name?.Trim();
            if (!string.IsNullOrWhiteSpace(clean)) names.Add(clean);
        }

        /// <summary>
        /// Drivers with schemas use the selected schema. Others fall back to the service's schema
        /// name, then the database name, then the selected schema.
        /// </summary>
        private string CurrentItemNamespace() {
            if (DatabaseSv.database?.HasSchema == true) return SelectedSchema;
            if (!string.IsNullOrWhiteSpace(DatabaseSv.SchemaName)) return DatabaseSv.SchemaName;
            if (!string.IsNullOrWhiteSpace(DatabaseSv.DatabaseName)) return DatabaseSv.DatabaseName;
            return SelectedSchema;
        }

        /// <summary>
        /// Uses the same filter and name order as LoadAsync, so cards and items can be compared in
        /// the same way.
        /// </summary>
        private List<SQLItem> CurrentDiagramItems() {
            return DatabaseSv.Tables
                .Where(item => IsDiagramItem(item, SelectedSchema, DatabaseSv.database?.HasSchema ?? false))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private DiagramObjectModel FindModelForItem(SQLItem item) {
            return _objects.FirstOrDefault(model => ModelMatchesItem(model, item));
        }

        private DiagramObjectModel FindModelForSnapshot(DatabaseItemChangeSnapshot snapshot) {
            return _objects.FirstOrDefault(model => ModelMatchesSnapshot(model, snapshot));
        }

        /// <summary>
        /// Matches in order: same instance, then object id (blank and "0" count as none) with
        /// schema and type, then the name before the change, then the current name.
        /// </summary>
        private SQLItem FindCurrentItemForSnapshot(DatabaseItemChangeSnapshot snapshot, List<SQLItem> items) {
            var item = items.FirstOrDefault(table => ReferenceEquals(table, snapshot.Item));
            if (item != null) return item;
            if (!string.IsNullOrWhiteSpace(snapshot.Oid) && snapshot.Oid != "0") {
                item = items.FirstOrDefault(table =>
                    string.Equals(table.Oid, snapshot.Oid, StringComparison.OrdinalIgnoreCase) &&
                    SameSchema(table.Schema, snapshot.Schema) &&
                    SameType(table.GetTypeString(), snapshot.Type));
                if (item != null) return item;
            }

            item = items.FirstOrDefault(table => SameSchema(table.Schema, snapshot.Schema) &&
                                                SameType(table.GetTypeString(), snapshot.Type) &&
                                                string.Equals(table.Name, snapshot.LastName, StringComparison.Ordinal));
            if (item != null) return item;

            return items.FirstOrDefault(table => SameSchema(table.Schema, snapshot.Schema) &&
                                                SameType(table.GetTypeString(), snapshot.Type) &&
                                                string.Equals(table.Name, snapshot.Name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Like FindCurrentItemForSnapshot, but for an item: instance, object id, SQLItem.Compare,
        /// then schema, type and exact name.
        /// </summary>
        private SQLItem FindCanonicalForItem(SQLItem item, List<SQLItem> items) {
            var direct = items.FirstOrDefault(table => ReferenceEquals(table, item));
            if (direct != null) return direct;
            var byOid = items.FirstOrDefault(table => !string.IsNullOrWhiteSpace(item.Oid) && item.Oid != "0" &&
                                                      string.Equals(table.Oid, item.Oid,
                                                          StringComparison.OrdinalIgnoreCase) &&
                                                      SameSchema(table, item) && SameType(table, item));
            if (byOid != null) return byOid;
            var byIdentity = items.FirstOrDefault(table => table.Compare(item));
            if (byIdentity != null) return byIdentity;
            return items.FirstOrDefault(table => SameSchema(table, item) && SameType(table, item) &&
                                                 string.Equals(table.Name, item.Name, StringComparison.Ordinal));
        }

        private SQLItem FindCanonicalForModel(DiagramObjectModel model, List<SQLItem> items) {
            return items.FirstOrDefault(item => ModelMatchesItem(model, item));
        }

        /// <summary>
        /// Accepts the same instance, then a real object id with matching schema and type, then
        /// SQLItem.Compare, then schema, type and exact name.
        /// </summary>
        private static bool ModelMatchesItem(DiagramObjectModel model, SQLItem item) {
            if (ReferenceEquals(model.Item, item)) return true;
            if (!string.IsNullOrWhiteSpace(model.Item.Oid) && model.Item.Oid != "0" &&
                string.Equals(model.Item.Oid, item.Oid, StringComparison.OrdinalIgnoreCase) &&
                SameSchema(model.Item, item) && SameType(model.Item, item)) {
                return true;
            }

            if (item.Compare(model.Item)) return true;
            return SameSchema(model.Item, item) && SameType(model.Item, item) &&
                   string.Equals(model.Item.Name, item.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// The name fallback compares both the item's name and the model's name with both the
        /// snapshot's current and previous name, so a renamed object still finds its card.
        /// </summary>
        private static bool ModelMatchesSnapshot(DiagramObjectModel model, DatabaseItemChangeSnapshot snapshot) {
            if (ReferenceEquals(model.Item, snapshot.Item)) return true;
            if (!string.IsNullOrWhiteSpace(snapshot.Oid) && snapshot.Oid != "0" &&
                string.Equals(model.Item.Oid, snapshot.Oid, StringComparison.OrdinalIgnoreCase) &&
                SameSchema(model.Item.Schema, snapshot.Schema) &&
                SameType(model.Item.GetTypeString(), snapshot.Type)) {
                return true;
            }

            return SameSchema(model.Item.Schema, snapshot.Schema) &&
                   SameType(model.Item.GetTypeString(), snapshot.Type) &&
                   (string.Equals(model.Item.Name, snapshot.Name, StringComparison.Ordinal) ||
                    string.Equals(model.Item.Name, snapshot.LastName, StringComparison.Ordinal) ||
                    string.Equals(model.Name, snapshot.Name, StringComparison.Ordinal) ||
                    string.Equals(model.Name, snapshot.LastName, StringComparison.Ordinal));
        }

        /// <summary>
        /// When the fresh column list is empty but the card has columns and the item has no
        /// structure loaded at all, the old columns are kept, so a card is not emptied just because
        /// its structure has not been fetched.
        /// </summary>
        private void RefreshModelFromItem(DiagramObjectModel model, bool rebind = true) {
            if (rebind) RebindModelToCanonical(model);
            var columns = ColumnsFor(model.Item);
            if (columns.Count == 0 && model.Columns.Count > 0 && ShouldPreserveExistingColumns(model.Item)) {
                model.RefreshDisplayProperties();
                return;
            }

            model.Columns.Clear();
            foreach (var column in columns) model.Columns.Add(column);
            model.RefreshDisplayProperties();
        }

        private static bool ShouldPreserveExistingColumns(SQLItem item) {
            return !item.WillInsert &&
                   item.CachedStructure.Count == 0 &&
                   item.CachedStructureResult == null &&
                   item.WillInsertColumns.Count == 0;
        }

        /// <summary>
        /// Cards are indexed by Id, with the last one winning on a duplicate Id. Every card's
        /// foreign keys are then turned into lines.
        /// </summary>
        private static List<DiagramRelationModel> BuildRelationsForObjects(List<DiagramObjectModel> objects) {
            var relations = new List<DiagramRelationModel>();
            var lookup = new Dictionary<string, DiagramObjectModel>(DiagramIdentity.Comparer);
            foreach (var model in objects) lookup[model.Id] = model;
            foreach (var source in objects) AppendRelationsForSource(relations, lookup, source);

            return relations;
        }

        /// <summary>
        /// Keys marked for deletion are skipped, and each key is read in its edited form. A key
        /// whose parent is not on the board, or that has no columns, draws nothing. Otherwise there
        /// is one relation per column pair, up to the shorter list, and each keeps its index for
        /// detaching later.
        /// </summary>
        private static void AppendRelationsForSource(List<DiagramRelationModel> relations,
            Dictionary<string, DiagramObjectModel> lookup, DiagramObjectModel source) {
            foreach (var foreignKey in source.Item.ForeignKeys ?? new List<SQLForeignKey>()) {
                if (foreignKey.WillDelete) continue;
                var edited = foreignKey.EditedForeignKey ?? foreignKey;
                var parent = edited.ParentInfo();
                var target = FindTarget(lookup, parent.Item1, parent.Item2, source.Schema);
                if (target == null || edited.ChildColumns.Count == 0 || edited.ParentColumns.Count == 0) continue;
                var count = Math.Min(edited.ChildColumns.Count, edited.ParentColumns.Count);
                for (var index = 0; index < count; index++) {
                    relations.Add(new DiagramRelationModel {
                        Source = source,
                        Target = target,
                        SourceColumn = edited.ChildColumns[index],
                        TargetColumn = edited.ParentColumns[index],
                        ForeignKey = foreignKey,
                        ForeignKeyColumnIndex = index
                    });
                }
            }
        }

        /// <summary>
        /// Looks up the parent by schema and name, then by the source card's schema, then by name
        /// or display name, first exactly and then ignoring case. For example, a key pointing at
        /// ("", "customers") from a card in "main" is found as main.customers.
        /// </summary>
        private static DiagramObjectModel FindTarget(Dictionary<string, DiagramObjectModel> lookup, string schema,
            string name, string fallbackSchema) {
            var key = DiagramObjectModel.MakeId(schema, name);
            if (lookup.TryGetValue(key, out var target)) return target;
            key = DiagramObjectModel.MakeId(fallbackSchema, name);
            if (lookup.TryGetValue(key, out target)) return target;

            return lookup.Values.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.Ordinal) ||
                                                     string.Equals(o.DisplayName, name, StringComparison.Ordinal)) ??
                   lookup.Values.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase) ||
                                                     string.Equals(o.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Callback for batch metadata loading. It formats and caches the structure rows, and marks
        /// columns as loaded only when the fetch succeeded.
        /// </summary>
        private void ApplyStructure(SQLItem item, QueryResultInterface result) {
            DatabaseHelper.FormatStructureResult(DatabaseSv, item, result);
            item.CachedStructureResult = result;
            item.CachedStructure = result.Rows;
            item.IsColumnLoaded = result.Status == ErrorHandle.StatusCode.OK;
        }

        /// <summary>
        /// The schema filter applies only when the driver has schemas and a schema is chosen. The
        /// type must contain "table" or "view" (so "materializedview" counts) or be blank.
        /// </summary>
        private static bool IsDiagramItem(SQLItem item, string schema, bool hasSchema) {
            if (hasSchema && !string.IsNullOrWhiteSpace(schema) && !string.Equals(item.Schema, schema, StringComparison.Ordinal)) return false;
            var type = (item.Type ?? "").ToLowerInvariant();
            return type.Contains("table") || type.Contains("view") || string.IsNullOrWhiteSpace(type);
        }

        private static string FirstNotEmpty(string lhs, string rhs) {
            if (!string.IsNullOrWhiteSpace(lhs)) return lhs;
            return rhs ?? "";
        }

        /// <summary>
        /// Sorted by display name ignoring case. The qualified name is added only when it differs
        /// from the display name by more than letter case.
        /// </summary>
        private void UpdateSearchItems() {
            SearchItems.Clear();
            foreach (var model in _objects.OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)) {
                SearchItems.Add(model.DisplayName);
                if (!string.Equals(model.DisplayName, model.QualifiedName, StringComparison.OrdinalIgnoreCase)) {
                    SearchItems.Add(model.QualifiedName);
                }
            }
        }

        /// <summary>
        /// Opening the editor on a different card first commits the current card's edits. If that
        /// commit fails, the editor stays on the current card. The card is re-read from its item
        /// before the editor opens.
        /// </summary>
        private void ShowEditorPopover(DiagramCanvasItem item) {
            if (IsBusy || _editorPopover == null) return;
            if (_editorPopover.IsOpen && !ReferenceEquals(_editorPopover.ActiveItem, item) &&
                !TryCommitAndHideEditorPopover()) {
                return;
            }

            HideForeignKeyCreatePopover();
            RebindModelToCanonical(item.Model);
            RefreshObjectFromItemCore(item.Model);
            _editorPopover.Open(item.Model, item);
            PositionEditorPopover();
        }

        /// <summary>
        /// Pending editor edits are committed before the foreign key popover opens. If that commit
        /// fails, the popover does not open.
        /// </summary>
        private void ShowForeignKeyCreatePopover(DiagramForeignKeyCreateRequestEventArgs request) {
            if (IsBusy || _foreignKeyCreatePopover == null) return;
            if (!TryCommitAndHideEditorPopover()) return;

            RebindModelToCanonical(request.SourceItem.Model);
            RebindModelToCanonical(request.TargetItem.Model);
            _foreignKeyCreatePopover.Open(request);
            PositionForeignKeyCreatePopover();
        }

        /// <summary>
        /// Finds DatabaseSv's own instance by reference, object id, SQLItem.Compare, then schema,
        /// type and exact name. When nothing matches, the given item is returned, so the result is
        /// never null for a non-null input.
        /// </summary>
        internal SQLItem ResolveCanonicalItem(SQLItem item) {
            var direct = DatabaseSv.Tables.FirstOrDefault(table => ReferenceEquals(table, item));
            if (direct != null) return direct;
            var byOid = DatabaseSv.Tables.FirstOrDefault(table => !string.IsNullOrWhiteSpace(item.Oid) && item.Oid != "0" &&
                                                                  string.Equals(table.Oid, item.Oid, StringComparison.OrdinalIgnoreCase) &&
                                                                  SameSchema(table, item) && SameType(table, item));
            if (byOid != null) return byOid;
            var byIdentity = DatabaseSv.Tables.FirstOrDefault(table => table.Compare(item));
            if (byIdentity != null) return byIdentity;

            return DatabaseSv.Tables.FirstOrDefault(table => SameSchema(table, item) && SameType(table, item) &&
                                                              string.Equals(table.Name, item.Name, StringComparison.Ordinal)) ?? item;
        }

        /// <summary>
        /// Cards can hold an instance that a reload has replaced. Rebinding points the card at the
        /// instance the service edits now.
        /// </summary>
        internal void RebindModelToCanonical(DiagramObjectModel model) {
            var canonical = ResolveCanonicalItem(model.Item);
            model.RebindItem(canonical);
        }

        private void RebindModelsToCanonical(List<DiagramObjectModel> models) {
            foreach (var model in models) RebindModelToCanonical(model);
        }

        /// <summary>
        /// A null schema equals an empty one, and names compare exactly.
        /// </summary>
        private static bool SameSchema(SQLItem lhs, SQLItem rhs) {
            return string.Equals(lhs.Schema ?? "", rhs.Schema ?? "", StringComparison.Ordinal);
        }

        private static bool SameSchema(string lhs, string rhs) {
            return string.Equals(lhs ?? "", rhs ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Type strings compare ignoring case.
        /// </summary>
        private static bool SameType(SQLItem lhs, SQLItem rhs) {
            return string.Equals(lhs.GetTypeString(), rhs.GetTypeString(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameType(string lhs, string rhs) {
            return string.Equals(lhs ?? "", rhs ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private void HideEditorPopover() {
            _editorPopover?.Close();
        }

        /// <summary>
        /// Returns true when there is no editor or its edits committed. It returns false only when
        /// a commit fails, and then the editor stays open.
        /// </summary>
        private bool TryCommitAndHideEditorPopover() {
            if (_editorPopover?.CommitCurrentEdits() == false) return false;
            HideEditorPopover();
            return true;
        }

        /// <summary>
        /// Also removes the foreign key preview line drawn on the board.
        /// </summary>
        private void HideForeignKeyCreatePopover() {
            _foreignKeyCreatePopover?.Close();
            Board.HideForeignKeyPreview();
        }

        /// <summary>
        /// Places the editor beside the card in root coordinates, converted by zoom and scroll
        /// offset. It prefers the card's right side and uses the left side when the right side does
        /// not fit, then keeps 8 units from the edges. With zoom 1, no scroll, a card at X = 100
        /// that is 240 wide and a 320-wide editor, right is 356. That fits in a 900-wide root; in a
        /// 600-wide root the left side (−236) is used and clamped to 8.
        /// </summary>
        private void PositionEditorPopover() {
            if (_editorPopover?.IsOpen != true || _editorPopover.ActiveItem == null) return;
            var item = _editorPopover.ActiveItem;
            var zoom = Math.Max(Board.Zoom, 0.01);
            var rootWidth = _root.ActualWidth > 0 ? _root.ActualWidth : ActualWidth;
            var rootHeight = _root.ActualHeight > 0 ? _root.ActualHeight : ActualHeight;
            var right = (item.Model.X + item.Width + 16) * zoom - _scrollViewer.HorizontalOffset;
            var left = item.Model.X * zoom - _scrollViewer.HorizontalOffset - _editorPopover.Width - 16;
            var top = item.Model.Y * zoom - _scrollViewer.VerticalOffset;
            var desiredLeft = right + _editorPopover.Width + 12 <= rootWidth ? right : left;
            desiredLeft = Math.Max(8, Math.Min(desiredLeft, Math.Max(8, rootWidth - _editorPopover.Width - 8)));
            top = Math.Max(8, Math.Min(top, Math.Max(8, rootHeight - _editorPopover.Height - 8)));
            _editorPopover.Margin = new Thickness(desiredLeft, top, 0, 0);
        }

        /// <summary>
        /// Prefers the side of the card the connection handle is on, and switches sides when that
        /// side leaves the root. The popover is centred vertically on the card and kept 8 units
        /// from the edges.
        /// </summary>
        private void PositionForeignKeyCreatePopover() {
            if (_foreignKeyCreatePopover?.IsOpen != true || _foreignKeyCreatePopover.AnchorItem == null) return;
            var item = _foreignKeyCreatePopover.AnchorItem;
            var zoom = Math.Max(Board.Zoom, 0.01);
            var rootWidth = _root.ActualWidth > 0 ? _root.ActualWidth : ActualWidth;
            var rootHeight = _root.ActualHeight > 0 ? _root.ActualHeight : ActualHeight;
            var popoverWidth = _foreignKeyCreatePopover.Width;
            var popoverHeight = _foreignKeyCreatePopover.Height;
            var right = (item.Model.X + item.Width + 16) * zoom - _scrollViewer.HorizontalOffset;
            var left = item.Model.X * zoom - _scrollViewer.HorizontalOffset - popoverWidth - 16;
            var preferredLeft = _foreignKeyCreatePopover.AnchorSide == DiagramConnectionSide.Left
                ? left
                : right;
            var alternateLeft = _foreignKeyCreatePopover.AnchorSide == DiagramConnectionSide.Left
                ? right
                : left;
            var desiredLeft = preferredLeft >= 8 && preferredLeft + popoverWidth + 8 <= rootWidth
                ? preferredLeft
                : alternateLeft;
            var centeredTop = (item.Model.Y + item.Height / 2) * zoom - _scrollViewer.VerticalOffset - popoverHeight / 2;

            desiredLeft = Math.Max(8, Math.Min(desiredLeft, Math.Max(8, rootWidth - popoverWidth - 8)));
            centeredTop = Math.Max(8, Math.Min(centeredTop, Math.Max(8, rootHeight - popoverHeight - 8)));
            _foreignKeyCreatePopover.Margin = new Thickness(desiredLeft, centeredTop, 0, 0);
        }

        /// <summary>
        /// Scrolls so the card's centre is in the middle of the viewport where possible. Offsets
        /// are never negative, so cards near the origin stay at the top left.
        /// </summary>
        private void ScrollItemIntoFocus(DiagramCanvasItem item) {
            var zoom = Math.Max(Board.Zoom, 0.01);
            var targetX = (item.Model.X + item.Width / 2) * zoom;
            var targetY = (item.Model.Y + item.Height / 2) * zoom;
            var horizontalOffset = Math.Max(0, targetX - _scrollViewer.ViewportWidth / 2);
            var verticalOffset = Math.Max(0, targetY - _scrollViewer.ViewportHeight / 2);
            _scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            _scrollViewer.ScrollToVerticalOffset(verticalOffset);
        }

        private void ScrollToKeepContentPadded() {
            Board.UpdateExtent();
        }

        /// <summary>
        /// Returns the visible width in unzoomed board units, using the scroll viewer, then the
        /// control, then the workspace window, and 1400 when none has been measured yet.
        /// </summary>
        private double GetLayoutViewportWidth() {
            var zoom = Math.Max(Board.Zoom, 0.01);
            if (_scrollViewer.ViewportWidth > 0) return _scrollViewer.ViewportWidth / zoom;
            if (ActualWidth > 0) return ActualWidth / zoom;
            if (_workspace.ActualWidth > 0) return _workspace.ActualWidth / zoom;
            return 1400;
        }

        /// <summary>
        /// Same fallback chain for height, with 850 when nothing has been measured.
        /// </summary>
        private double GetLayoutViewportHeight() {
            var zoom = Math.Max(Board.Zoom, 0.01);
            if (_scrollViewer.ViewportHeight > 0) return _scrollViewer.ViewportHeight / zoom;
            if (ActualHeight > 0) return ActualHeight / zoom;
            if (_workspace.ActualHeight > 0) return _workspace.ActualHeight / zoom;
            return 850;
        }

        /// <summary>
        /// A load is stale once it is cancelled or a newer load has started.
        /// </summary>
        private bool IsStale(int version, CancellationToken token) {
            return token.IsCancellationRequested || version != _loadVersion;
        }

        private void CancelCurrentLoad() {
            if (_loadCts == null) return;
            _loadCts.Cancel();
            _loadCts.Dispose();
            _loadCts = null;
        }

        /// <summary>
        /// Clamps progress to 0 through 1. The full overlay is used while loading and the top
        /// banner otherwise, and the value is also mirrored to the workspace's TaskProgress.
        /// </summary>
        private void ShowProgress(string status, double progress) {
            LoadStatus = status;
            LoadProgress = Math.Max(0, Math.Min(1, progress));
            if (IsLoading) {
                _loadingStatus.Text = status;
                _loadingProgress.Value = LoadProgress;
                _loadingOverlay.Visibility = Visibility.Visible;
                _syncProgressOverlay.Visibility = Visibility.Collapsed;
            } else {
                _syncProgressStatus.Text = status;
                _syncProgress.Value = LoadProgress;
                _syncProgressOverlay.Visibility = Visibility.Visible;
            }

            _workspace.TaskProgress = LoadProgress;
            _workspace.OnPropertyChanged("TaskProgress");
        }

        /// <summary>
        /// Hides both progress overlays and resets the workspace's TaskProgress to zero.
        /// </summary>
        private void HideProgress() {
            _loadingOverlay.Visibility = Visibility.Collapsed;
            _syncProgressOverlay.Visibility = Visibility.Collapsed;
            _workspace.TaskProgress = 0;
            _workspace.OnPropertyChanged("TaskProgress");
        }

        private void ShowBoardMessage(string message) {
            _boardMessageText.Text = message;
            _boardMessageOverlay.Visibility = Visibility.Visible;
        }

        private void HideBoardMessage() {
            _boardMessageOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Raised after almost every state change, so toolbars can re-read IsBusy, CanUndo,
        /// LoadStatus and the other properties.
        /// </summary>
        private void NotifyStateChanged() {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set by Close and read by CallChatToolAsync.
        /// </summary>
        internal bool IsClosed { get; private set; }

        /// <summary>
        /// Three columns: the diagram at star width, a splitter and the assistant pane. A saved
        /// width below the minimum falls back to 300.
        /// </summary>
        private Grid BuildAssistantLayout() {
            var root = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    _assistantSplitterColumn,
                    _assistantPane
                }
            };
            Grid.SetColumn(_root, 0);
            root.Children.Add(_root);

            _assistantSplitter.Margin = new Thickness(-5, 0, -5, 0);
            _assistantSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            _assistantSplitter.BorderBrush = Brushes.Transparent;
            _assistantSplitter.BorderThickness = new Thickness(5, 0, 5, 0);
            _assistantSplitter.SetResourceReference(Control.BackgroundProperty, "AppSeparatorBrush");
            _assistantSplitter.Visibility = Visibility.Collapsed;
            _assistantSplitter.DragCompleted += AssistantResized;
            Grid.SetColumn(_assistantSplitter, 1);
            root.Children.Add(_assistantSplitter);

            _assistantContainer.Visibility = Visibility.Collapsed;
            Grid.SetColumn(_assistantContainer, 2);
            root.Children.Add(_assistantContainer);

            _cachedAssistantWidth = AppDelegate.AppSetting.DiagramAssistantWidth >= AssistantMinWidth
                ? AppDelegate.AppSetting.DiagramAssistantWidth
                : AssistantDefaultWidth;
            _isAssistantShown = AppDelegate.AppSetting.IsDiagramShowAssistant;
            UpdateAssistantPane();

            return root;
        }

        /// <summary>
        /// Shows the pane only if the user has it on and the assistant tab is not disabled. The
        /// assistant is created on first show. Because the diagram area changes width, the extent
        /// and popovers are updated once layout has run.
        /// </summary>
        public void UpdateAssistantPane() {
            if (_isAssistantShown && !AppDelegate.AppSetting.IsDisableAssistantTab) {
                EnsureAssistant();
                _assistantSplitterColumn.Width = new GridLength(1);
                _assistantPane.MinWidth = AssistantMinWidth;
                _assistantPane.Width = new GridLength(_cachedAssistantWidth);
                _assistantSplitter.Visibility = Visibility.Visible;
                _assistantContainer.Visibility = Visibility.Visible;
            }
            else {
                _assistantPane.MinWidth = 0;
                _assistantPane.Width = new GridLength(0);
                _assistantSplitterColumn.Width = new GridLength(0);
                _assistantSplitter.Visibility = Visibility.Collapsed;
                _assistantContainer.Visibility = Visibility.Collapsed;
            }

            Dispatcher.BeginInvoke(new Action(CanvasResized), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The current width is remembered before hiding. After showing, focus moves to the
        /// assistant's input once the pane is in the visual tree.
        /// </summary>
        public void ToggleAssistantPane() {
            if (AppDelegate.AppSetting.IsDisableAssistantTab) return;
            if (_isAssistantShown) RememberAssistantWidth();
            _isAssistantShown = !_isAssistantShown;
            AppDelegate.AppSetting.IsDiagramShowAssistant = _isAssistantShown;
            UpdateAssistantPane();
            if (_isAssistantShown) {
                Dispatcher.BeginInvoke(new Action(() => _assistant?.InputTb.Focus()));
            }
        }

        /// <summary>The assistant of the pane, null until the pane is first shown; Preferences' vendor changes reach it.</summary>
        public AssistantController Assistant => _assistant;

        /// <summary>
        /// Created once, scoped to the diagram's chat history, with this controller as its tool
        /// host.
        /// </summary>
        private void EnsureAssistant() {
            if (_assistant != null) return;
            _assistant = new AssistantController(DatabaseSv, AssistantHistoryScope) { ToolHost = this };
            _assistantContainer.Children.Add(_assistant);
        }

        private void CanvasResized() {
            Board.UpdateExtent();
            PositionEditorPopover();
            PositionForeignKeyCreatePopover();
        }

        /// <summary>
        /// Only widths of at least 260 replace the cached width. The cached width is always saved,
        /// rounded to a whole number.
        /// </summary>
        private void RememberAssistantWidth() {
            var width = _assistantPane.ActualWidth;
            if (width >= AssistantMinWidth) _cachedAssistantWidth = width;
            AppDelegate.AppSetting.DiagramAssistantWidth = (int) Math.Round(_cachedAssistantWidth);
        }

        private void AssistantResized(object sender, DragCompletedEventArgs e) {
            RememberAssistantWidth();
            CanvasResized();
        }

        /// <summary>
        /// Saves visibility and width on close, reading the live width only while the pane is
        /// actually shown.
        /// </summary>
        private void SaveAssistantPaneState() {
            if (_isAssistantShown && !AppDelegate.AppSetting.IsDisableAssistantTab) RememberAssistantWidth();
            AppDelegate.AppSetting.IsDiagramShowAssistant = _isAssistantShown;
            AppDelegate.AppSetting.DiagramAssistantWidth = (int) Math.Round(_cachedAssistantWidth);
        }

        /// <summary>
        /// Schema or namespace the assistant should work in, as chosen by CurrentItemNamespace.
        /// </summary>
        internal string AssistantSchemaName {
            get { return CurrentItemNamespace() ?? ""; }
        }

        /// <summary>
        /// Current diagram items without those marked for deletion.
        /// </summary>
        internal List<SQLItem> AssistantTables {
            get { return CurrentDiagramItems().Where(item => !item.WillDelete).ToList(); }
        }

        /// <summary>
        /// Returns an item only when exactly one card is selected.
        /// </summary>
        internal SQLItem SelectedDiagramTable {
            get {
                var selected = _objects.Where(model => model.IsSelected).ToList();
                return selected.Count == 1 ? selected[0].Item : null;
            }
        }

        /// <summary>
        /// After the assistant edits items, the whole board is reconciled with the service. The
        /// first created item, if it has a card, is then selected and scrolled into view.
        /// </summary>
        internal void AssistantDidApply(List<SQLItem> changed, List<SQLItem> created) {
            DatabaseSv.NotifyItemModelChanged();
            SyncFromDatabaseService();
            var createdItem = created.FirstOrDefault();
            if (createdItem != null) {
                var model = FindModelForItem(createdItem);
                var board = model != null ? Board.FindItem(model.Id) : null;
                if (board != null) {
                    Board.SelectOnly(board);
                    ScrollItemIntoFocus(board);
                }
            }
        }

        /// <summary>
        /// Undoes one SuppressPendingDatabaseChangeSync step. The controller reference is cleared
        /// on first Dispose, so disposing twice decrements only once.
        /// </summary>
        private sealed class PendingChangeSuppression : IDisposable {
            private DiagramController _controller;

            public PendingChangeSuppression(DiagramController controller) {
                _controller = controller;
            }

            public void Dispose() {
                if (_controller == null) return;
                _controller._suppressPendingChangeEvents =
                    Math.Max(0, _controller._suppressPendingChangeEvents - 1);
                _controller = null;
            }
        }

        /// <summary>
        /// Says how much a finalize refresh must redo. VisualOnly only redraws. Structure refetches
        /// columns. Relationship and Catalog rebuild relations and fetch only after a commit. Broad
        /// reloads everything, blocks the board and shows progress at once.
        /// </summary>
        private sealed class DiagramFinalizeRefreshPlan {
            public bool RefreshItemList { get; private set; }
            public bool FetchMetadata { get; private set; }
            public bool FetchStructure { get; private set; }
            public bool BroadRefresh { get; private set; }
            public bool RebuildRelations { get; private set; }
            public bool BlocksBoard { get; private set; }
            public bool ShouldShowProgress { get; private set; }
            public bool ShowProgressImmediately { get; private set; }

            public static DiagramFinalizeRefreshPlan VisualOnly(bool rebuildRelations = false) {
                return new DiagramFinalizeRefreshPlan {
                    RebuildRelations = rebuildRelations
                };
            }

            public static DiagramFinalizeRefreshPlan Structure() {
                return new DiagramFinalizeRefreshPlan {
                    FetchStructure = true
                };
            }

            public static DiagramFinalizeRefreshPlan Relationship(bool fetchAfterCommit) {
                return new DiagramFinalizeRefreshPlan {
                    FetchMetadata = fetchAfterCommit,
                    FetchStructure = fetchAfterCommit,
                    RebuildRelations = true,
                    ShouldShowProgress = fetchAfterCommit
                };
            }

            public static DiagramFinalizeRefreshPlan Catalog(bool fetchAfterCommit) {
                return new DiagramFinalizeRefreshPlan {
                    RefreshItemList = fetchAfterCommit,
                    FetchMetadata = fetchAfterCommit,
                    FetchStructure = fetchAfterCommit,
                    RebuildRelations = true,
                    BlocksBoard = fetchAfterCommit,
                    ShouldShowProgress = fetchAfterCommit
                };
            }

            public static DiagramFinalizeRefreshPlan Broad() {
                return new DiagramFinalizeRefreshPlan {
                    RefreshItemList = true,
                    FetchMetadata = true,
                    FetchStructure = true,
                    BroadRefresh = true,
                    RebuildRelations = true,
                    BlocksBoard = true,
                    ShouldShowProgress = true,
                    ShowProgressImmediately = true
                };
            }
        }

        /// <summary>
        /// Holds the resolved items and the cleaned column and action values produced by
        /// TryPrepareDiagramForeignKeyCreate, for the commit to use.
        /// </summary>
        private sealed class DiagramForeignKeyCreatePlan {
            public DiagramForeignKeyCreatePlan(SQLItem sourceItem, SQLItem targetItem,
                string sourceColumn, string targetColumn, string onUpdate, string onDelete) {
                SourceItem = sourceItem;
                TargetItem = targetItem;
                SourceColumn = sourceColumn;
                TargetColumn = targetColumn;
                OnUpdate = onUpdate;
                OnDelete = onDelete;
            }

            public SQLItem SourceItem { get; }
            public SQLItem TargetItem { get; }
            public string SourceColumn { get; }
            public string TargetColumn { get; }
            public string OnUpdate { get; }
            public string OnDelete { get; }
        }

        // Chat tools
        private static readonly IReadOnlyList<ChatHostTool> DiagramChatTools =
            DiagramToolService.ChatTools.Concat(ChatTableTools.ChatTools).ToList();

        /// <summary>
        /// Diagram tools followed by the shared table tools, built once for all instances.
        /// </summary>
        public IReadOnlyList<ChatHostTool> ChatTools => DiagramChatTools;

        /// <summary>
        /// Instructions are built from this controller's current state when requested.
        /// </summary>
        public string ChatInstructions() => DiagramToolService.Instructions(this);

        /// <summary>
        /// Shared table tools run against DatabaseSv without returning to the UI thread, unless the
        /// diagram is closed. All other names go to DiagramToolService on the UI thread through
        /// Dispatcher.InvokeAsync, because they touch the board and models.
        /// </summary>
        public async Task<ChatToolOutcome> CallChatToolAsync(string name, string argumentsJson, bool approved) {
            var arguments = DiagramToolService.ParseArguments(argumentsJson);
            if (!IsClosed && ChatTableTools.Names.Contains(name)) {
                var sharedResponse = await ChatTableTools.RunAsync(name, arguments, DatabaseSv).ConfigureAwait(false);

                return ChatToolOutcome.Completed(sharedResponse.Json());
            }

            var response = await Dispatcher.InvokeAsync(() => DiagramToolService.Run(name, arguments, this)).Task.ConfigureAwait(false);

            return ChatToolOutcome.Completed(response.Json());
        }
    }
}
