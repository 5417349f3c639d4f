/*
 * Shows a floating WPF editor over a diagram canvas for one table-like diagram object: its name,
 * its color, and its structure and index rows in two TableContentV4 grids. Open binds the model
 * and canvas item, disables the editor and starts LoadContentAsync, which runs fetches through the
 * database service queue and fills the grids. The counter _loadVersion is bumped by Open and
 * Close, so a late load or a deferred presentation callback can see that it is stale and stop.
 * Renames and row changes notify the database service and then call RefreshDiagramObject so the
 * canvas redraws from the item; the button and shortcut handlers also wrap their change in the
 * controller's SuppressPendingDatabaseChangeSync scope. Only one grid at a time is mounted in
 * _gridHost, and BindCurrentItem re-resolves the canonical item and points both grids at it before
 * most operations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// Starts collapsed; callers show it with Open and hide it with Close, and IsOpen is read
    /// straight from Visibility.
    /// </summary>
    public sealed class DiagramObjectEditorPopover : Border
    {
        private readonly DiagramController _controller;
        private readonly DatabaseService _databaseSv;
        /// <summary>
        /// Both grids are built on the same database service and both forward RowDataChanged to
        /// TableContentRowDataChanged; only the one matching _isShowingIndex sits in _gridHost.
        /// </summary>
        private readonly TableContentV4 _tableStructure;
        private readonly TableContentV4 _tableIndex;
        private readonly TextBox _nameField = new TextBox();
        private readonly StackPanel _colorPanel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TextBlock _statusText = new TextBlock();
        private readonly Border _segmentContainer = new Border();
        private readonly Border _structureSegment = new Border();
        private readonly TextBlock _structureSegmentText = new TextBlock();
        private readonly Border _indexSegment = new Border();
        private readonly TextBlock _indexSegmentText = new TextBlock();
        private readonly Border _gridFrame = new Border();
        private readonly Grid _gridHost = new Grid();
        private readonly Button _addRowButton = new Button();
        private readonly Button _deleteRowButton = new Button();
        private readonly Button _deleteTableButton = new Button();
        private readonly Button _okButton = new Button();
        /// <summary>
        /// Null while closed; Close clears it, and most handlers return early when it is null.
        /// </summary>
        private DiagramObjectModel? _model;
        private DiagramCanvasItem? _canvasItem;
        /// <summary>
        /// Incremented by Open and Close. Loads and deferred callbacks capture it and compare it
        /// later, so any mismatch marks their work as stale.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Selects the active grid for add, duplicate and delete, and which segment is highlighted.
        /// Only ShowIndexGrid sets it to true.
        /// </summary>
        private bool _isShowingIndex;

        public DiagramObjectEditorPopover(DiagramController controller, DatabaseService databaseSv)
        {
            _controller = controller;
            _databaseSv = databaseSv;
            // The two grids are separate instances, so each keeps its own rows, selection and edit
            // state.
            _tableStructure = new TableContentV4(databaseSv);
            _tableIndex = new TableContentV4(databaseSv);
            Width = 650;
            Height = 470;
            Padding = new Thickness(0);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(10);
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 22,
                ShadowDepth = 5,
                Opacity = 0.28,
                Color = System.Windows.Media.Colors.Black
            };
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");

            _tableStructure.Type = RowType.Structure;
            // Only the structure grid gets local filtering.
            _tableStructure.AllowLocalFilter = true;
            _tableStructure.HeadersVisibility = DataGridHeadersVisibility.Column;
            _tableStructure.RowDataChanged += TableContentRowDataChanged;

            _tableIndex.Type = RowType.Index;
            _tableIndex.HeadersVisibility = DataGridHeadersVisibility.Column;
            _tableIndex.RowDataChanged += TableContentRowDataChanged;

            _nameField.Height = 24;
            _nameField.VerticalContentAlignment = VerticalAlignment.Center;
            _nameField.FontSize = 14;
            // A rename is applied on focus loss or on Return, and both paths go through
            // NameFieldLostFocus.
            _nameField.LostFocus += NameFieldLostFocus;
            _nameField.KeyDown += NameFieldKeyDown;
            _nameField.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            _nameField.SetResourceReference(Control.BorderBrushProperty, "ControlBorderColorBrush");

            var panel = BuildContentLayout();
            Child = panel;
        }

        public bool IsOpen => Visibility == Visibility.Visible;
        public DiagramCanvasItem? ActiveItem => _canvasItem;

        /// <summary>
        /// Returns true at once when closed. Otherwise it applies any typed name first and then
        /// commits the structure grid and the index grid in that order; &amp;&amp; short-circuits,
        /// so if the structure commit fails, the index grid is not committed and the result is
        /// false.
        /// </summary>
        public bool CommitCurrentEdits()
        {
            if (!IsOpen)
            {
                return true;
            }

            // Calls the focus-loss handler directly so that a typed but unconfirmed name is
            // applied before the grids commit.
            NameFieldLostFocus(_nameField, new RoutedEventArgs());
            return CommitTableEdits(_tableStructure) && CommitTableEdits(_tableIndex);
        }

        /// <summary>
        /// Returns false when the popover is closed, the active grid lacks keyboard focus, no model
        /// is bound, or the index tab is active on a database without index support. Otherwise it
        /// adds an empty row to the active grid and returns true, so the caller can tell whether
        /// the key was consumed.
        /// </summary>
        public bool HandleInsertRowShortcut()
        {
            if (!IsOpen || !ActiveTableContent().IsKeyboardFocusWithin || BindCurrentItem() == null)
            {
                return false;
            }

            // The row change and the notification run inside the suppression scope;
            // RefreshDiagramObject is called only after the scope is disposed.
            using (_controller.SuppressPendingDatabaseChangeSync())
            {
                if (_isShowingIndex)
                {
                    if (_databaseSv.database?.HasIndex != true)
                    {
                        return false;
                    }

                    _tableIndex.AddEmptyRow();
                }
                else
                {
                    _tableStructure.AddEmptyRow();
                }

                _databaseSv.NotifyItemModelChanged();
            }

            RefreshDiagramObject();
            return true;
        }

        /// <summary>
        /// Wraps TableContentV4.CommitEdit so both grids are committed the same way in
        /// CommitCurrentEdits.
        /// </summary>
        private static bool CommitTableEdits(TableContentV4 grid)
        {
            return grid.CommitEdit();
        }

        /// <summary>
        /// Cancels both grids whether or not the popover is open.
        /// </summary>
        public void CancelCurrentEdits()
        {
            _tableStructure.CancelEdit();
            _tableIndex.CancelEdit();
        }

        /// <summary>
        /// Same guards and flow as HandleInsertRowShortcut, but duplicates rows in the active grid
        /// instead of adding an empty one.
        /// </summary>
        public bool HandleDuplicateRowShortcut()
        {
            if (!IsOpen || !ActiveTableContent().IsKeyboardFocusWithin || BindCurrentItem() == null)
            {
                return false;
            }

            using (_controller.SuppressPendingDatabaseChangeSync())
            {
                if (_isShowingIndex)
                {
                    if (_databaseSv.database?.HasIndex != true)
                    {
                        return false;
                    }

                    _tableIndex.DuplicateRows();
                }
                else
                {
                    _tableStructure.DuplicateRows();
                }

                _databaseSv.NotifyItemModelChanged();
            }

            RefreshDiagramObject();
            return true;
        }

        /// <summary>
        /// Bumping the version first makes any load still running for an earlier Open stale. Every
        /// call lands on the structure tab with the editor disabled and the loading text shown;
        /// LoadContentAsync re-enables both once it finishes for this version.
        /// </summary>
        public void Open(DiagramObjectModel model, DiagramCanvasItem canvasItem)
        {
            int version = ++_loadVersion;
            _model = model;
            _canvasItem = canvasItem;
            Visibility = Visibility.Visible;
            SQLItem? item = BindCurrentItem();
            // LastName is shown as the editable name, and a missing item gives an empty field.
            _nameField.Text = item?.LastName ?? "";
            UpdateStructurePanes();
            // Swatches are rebuilt here because their selection ring is computed from _model when
            // they are created.
            BuildColorSwatches();
            ShowStructureGrid();
            SetEditorEnabled(false);
            _statusText.Text = Localizer.Localized("Loading_dots");
            _statusText.Visibility = Visibility.Visible;
            // Not awaited. Errors inside are caught by LoadContentAsync itself, which shows them
            // in an alert.
            _ = LoadContentAsync(model, version);
            // Focus and select-all are queued on the dispatcher so they run after Open returns,
            // not while the popover is still being shown.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                _nameField.Focus();
                _nameField.SelectAll();
            }));
        }

        /// <summary>
        /// Does nothing unless the popover is open with a model and canvas item. Reopening bumps
        /// the version, so a load already in flight is dropped and a fresh one starts.
        /// </summary>
        public void ReloadCurrentContent()
        {
            if (_model == null || _canvasItem == null || Visibility != Visibility.Visible)
            {
                return;
            }

            Open(_model, _canvasItem);
        }

        /// <summary>
        /// Bumps the version before hiding, so in-flight loads and queued presentation callbacks
        /// find themselves stale. Close itself neither commits nor cancels grid edits.
        /// </summary>
        public void Close()
        {
            _loadVersion++;
            Visibility = Visibility.Collapsed;
            DetachMountedTableContent();
            _model = null;
            _canvasItem = null;
        }

        /// <summary>
        /// Resource references are set again and the swatches and segments are rebuilt, because
        /// those two use brushes resolved when they were built, not live resource references.
        /// </summary>
        public void ReloadTheme()
        {
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            _nameField.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            _nameField.SetResourceReference(Control.BorderBrushProperty, "ControlBorderColorBrush");
            _gridFrame.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
            _gridFrame.SetResourceReference(BackgroundProperty, "WindowBackgroundSecondaryBrush");
            _segmentContainer.SetResourceReference(BackgroundProperty, "WindowBackgroundSecondaryBrush");
            BuildColorSwatches();
            UpdateSegmentVisuals();
        }

        /// <summary>
        /// Five rows: name (32), color (36), segment control (30), the grid frame taking the
        /// remaining height, and the footer (48).
        /// </summary>
        private Grid BuildContentLayout()
        {
            var grid = new Grid
            {
                Margin = new Thickness(22, 18, 22, 16)
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

            var nameRow = BuildNameRow();
            Grid.SetRow(nameRow, 0);
            grid.Children.Add(nameRow);

            var colorRow = BuildColorRow();
            Grid.SetRow(colorRow, 1);
            grid.Children.Add(colorRow);

            var segmentControl = BuildSegmentControl();
            Grid.SetRow(segmentControl, 2);
            // Raises the segment control above its siblings with a lower ZIndex, such as the grid
            // frame below it.
            Panel.SetZIndex(segmentControl, 3);
            grid.Children.Add(segmentControl);

            _gridFrame.CornerRadius = new CornerRadius(5);
            _gridFrame.BorderThickness = new Thickness(1);
            _gridFrame.Margin = new Thickness(0, 6, 0, 0);
            _gridFrame.Padding = new Thickness(0);
            _gridFrame.SetResourceReference(BackgroundProperty, "WindowBackgroundSecondaryBrush");
            _gridFrame.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
            // _gridHost is the single slot where MountTableContent places the active grid.
            _gridFrame.Child = _gridHost;

            Grid.SetRow(_gridFrame, 3);
            grid.Children.Add(_gridFrame);
            Grid footer = BuildFooter();
            Grid.SetRow(footer, 4);
            grid.Children.Add(footer);
            return grid;
        }

        private Grid BuildNameRow()
        {
            var row = BuildFormRow();
            row.Children.Add(BuildFormLabel(Localizer.Localized("Name")));
            Grid.SetColumn(_nameField, 1);
            row.Children.Add(_nameField);
            return row;
        }

        /// <summary>
        /// The swatch panel and the status text share column 1; the status text is right-aligned,
        /// so "Loading..." appears at the far end of the same row.
        /// </summary>
        private Grid BuildColorRow()
        {
            var row = BuildFormRow();
            row.Children.Add(BuildFormLabel(Localizer.Localized("Color")));
            _colorPanel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_colorPanel, 1);
            row.Children.Add(_colorPanel);

            _statusText.FontSize = 12;
            _statusText.Visibility = Visibility.Collapsed;
            _statusText.VerticalAlignment = VerticalAlignment.Center;
            _statusText.HorizontalAlignment = HorizontalAlignment.Right;
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            Grid.SetColumn(_statusText, 1);
            row.Children.Add(_statusText);

            return row;
        }

        /// <summary>
        /// Auto width for the label and star width for the field, shared by the name and color
        /// rows.
        /// </summary>
        private static Grid BuildFormRow()
        {
            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
        }

        /// <summary>
        /// The fixed width of 52 keeps the name and color fields aligned in their column.
        /// </summary>
        private TextBlock BuildFormLabel(string text)
        {
            var label = new TextBlock
            {
                Text = text,
                Width = 52,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            return label;
        }

        /// <summary>
        /// Each segment sets Handled after switching grids, so ancestors do not also react to the
        /// click.
        /// </summary>
        private UIElement BuildSegmentControl()
        {
            _segmentContainer.HorizontalAlignment = HorizontalAlignment.Center;
            _segmentContainer.VerticalAlignment = VerticalAlignment.Center;
            _segmentContainer.CornerRadius = new CornerRadius(7);
            _segmentContainer.Padding = new Thickness(1);
            _segmentContainer.SetResourceReference(BackgroundProperty, "WindowBackgroundSecondaryBrush");

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            ConfigureSegment(_structureSegment, _structureSegmentText, Localizer.Localized("Structure"));
            ConfigureSegment(_indexSegment, _indexSegmentText, Localizer.Localized("Index"));
            _structureSegment.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                ShowStructureGrid();
                args.Handled = true;
            };
            _indexSegment.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                ShowIndexGrid();
                args.Handled = true;
            };
            panel.Children.Add(_structureSegment);
            panel.Children.Add(_indexSegment);
            _segmentContainer.Child = panel;
            UpdateSegmentVisuals();
            return _segmentContainer;
        }

        /// <summary>
        /// Gives both segments the same fixed 82x28 size; ApplySegmentVisual sets their colors
        /// separately.
        /// </summary>
        private static void ConfigureSegment(Border segment, TextBlock textBlock, string text)
        {
            segment.Width = 82;
            segment.Height = 28;
            segment.CornerRadius = new CornerRadius(6);
            segment.Cursor = System.Windows.Input.Cursors.Hand;
            textBlock.Text = text;
            textBlock.FontSize = 14;
            textBlock.FontWeight = FontWeights.SemiBold;
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            segment.Child = textBlock;
        }

        /// <summary>
        /// Three columns: add and remove buttons on the left, a star spacer, and the delete-table
        /// and OK buttons on the right.
        /// </summary>
        private Grid BuildFooter()
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 10, 0, 0)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            ConfigureIconButton(_addRowButton, "PlusIcon");
            ConfigureIconButton(_deleteRowButton, "MinusIcon");
            _deleteRowButton.Margin = new Thickness(8, 0, 0, 0);
            _addRowButton.Click += AddRowButtonClick;
            _deleteRowButton.Click += DeleteRowButtonClick;
            left.Children.Add(_addRowButton);
            left.Children.Add(_deleteRowButton);
            grid.Children.Add(left);

            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Underscores in the localized text are replaced with spaces before it is shown.
            ConfigureFooterButton(_deleteTableButton, Localizer.Localized("Delete_table").Replace("_", " "));
            _deleteTableButton.Click += DeleteTableButtonClick;
            ConfigureFooterButton(_okButton, Localizer.Localized("OK"));
            _okButton.Margin = new Thickness(10, 0, 0, 0);
            // OK only calls Close; edits made in the grids are not committed by this button.
            _okButton.Click += (_, _) => Close();
            right.Children.Add(_deleteTableButton);
            right.Children.Add(_okButton);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            return grid;
        }

        /// <summary>
        /// The icon is bound by resource reference, so it follows theme changes without rebuilding
        /// the button.
        /// </summary>
        private static void ConfigureIconButton(Button button, string iconResourceKey)
        {
            button.Width = 34;
            button.Height = 30;
            var image = new Image
            {
                Width = 11,
                Height = 11,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            image.SetResourceReference(Image.SourceProperty, iconResourceKey);
            button.Content = image;
            button.Padding = new Thickness(0);
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.SetResourceReference(FrameworkElement.StyleProperty, "FooterBarIconButtonStyle");
        }

        /// <summary>
        /// The text is never wrapped or trimmed, and MinWidth 90 lets a longer localized label
        /// widen the button.
        /// </summary>
        private static void ConfigureFooterButton(Button button, string text)
        {
            button.MinWidth = 90;
            button.Height = 30;
            button.Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None,
                TextAlignment = TextAlignment.Center
            };
            button.FontSize = 13;
            button.Padding = new Thickness(16, 0, 16, 0);
            button.SetResourceReference(FrameworkElement.StyleProperty, "FooterBarButtonStyle");
        }

        /// <summary>
        /// Runs the load for one Open call, identified by model and version. It checks IsStale
        /// after every await and returns without touching the grids if a newer Open or a Close has
        /// happened. For a pending insert it only shows the planned columns. For an existing item
        /// it loads metadata once, then structure (cached on the item after the first fetch), then
        /// indexes when the database supports them.
        /// </summary>
        private async Task LoadContentAsync(DiagramObjectModel model, int version)
        {
            try
            {
                // Resolves the canonical item before reading model.Item, then clears both grids so
                // rows from a previous object never show under the new one.
                _controller.RebindModelToCanonical(model);
                SQLItem item = model.Item;
                _tableStructure.Table = item;
                _tableIndex.Table = item;
                _tableStructure.CleanUpData();
                _tableIndex.CleanUpData();

                if (!item.WillInsert)
                {
                    // Metadata is skipped on Redis and when already loaded. MetaLoaded is set
                    // before enqueueing, so a second Open that arrives meanwhile does not queue
                    // the same load again.
                    if (_databaseSv.database?.Driver() != SQLDriver.Redis && !item.MetaLoaded)
                    {
                        item.MetaLoaded = true;
                        await _databaseSv.Queue.Enqueue(() =>
                        {
                            _databaseSv.LoadTableMetaData(item);
                        });
                    }
                }

                // The early return still runs the finally block, which checks staleness again and
                // so leaves the controls alone.
                if (IsStale(model, version)) return;
                if (item.WillInsert)
                {
                    // A pending insert shows the columns of its first pending insert entry with no
                    // rows; if there is none, the column list is empty. The index grid stays empty
                    // for inserts.
                    List<ColumnInterface> insertColumns = item.WillInsertColumns.FirstOrDefault()?.AllColumns ?? new List<ColumnInterface>();
                    _tableStructure.AppendData(insertColumns, new List<RowInterface>());
                    _tableStructure.FinishLoadingData(null);
                }
                else
                {
                    QueryResultInterface? structureRes = null;
                    await _databaseSv.Queue.Enqueue(() =>
                    {
                        // The cached result is reused on later opens. The first fetch stores the
                        // result and its rows, and IsColumnLoaded is true only when Status is 0.
                        if (item.CachedStructureResult != null)
                        {
                            structureRes = item.CachedStructureResult;
                        }
                        else
                        {
                            structureRes = _databaseSv.FetchStructure(item);
                            item.CachedStructureResult = structureRes;
                            item.CachedStructure = structureRes.Rows;
                            item.IsColumnLoaded = structureRes.Status == 0;
                        }
                    });

                    if (IsStale(model, version)) return;
                    if (structureRes != null)
                    {
                        DatabaseHelper.FormatStructureResult(_databaseSv, item, structureRes);
                        // When column updates are pending, each fetched row is passed to
                        // AddUpdateRow as a structure row.
                        if (item.WillUpdateColumns.Count > 0)
                        {
                            foreach (var row in structureRes.Rows)
                            {
                                item.AddUpdateRow(RowType.Structure, row);
                            }
                        }
                        if (item.WillInsert)
                        {
                            structureRes.Rows.Clear();
                        }

                        // Null result columns are treated as an empty list before DatabaseHelper
                        // picks the columns to show.
                        var columns = DatabaseHelper.GetStructureColumns(structureRes.Columns ?? new List<ColumnInterface>(), item);
                        _tableStructure.LoadData(structureRes, columns);
                    }
                }

                // Runs for both the insert and the existing-item path, after the structure grid
                // has its data.
                if (item.ColumnsLoaded)
                {
                    item.RebuildColumns();
                }

                if (_databaseSv.database?.HasIndex == true && !item.WillInsert)
                {
                    QueryResultInterface? indexRes = null;
                    await _databaseSv.Queue.Enqueue(() =>
                    {
                        // Index data is not cached; it is fetched again on each load.
                        indexRes = _databaseSv.FetchIndex(item);
                    });

                    if (IsStale(model, version)) return;
                    if (indexRes != null)
                    {
                        // Rows are merged by index name before display, so a multi-column index
                        // shows as one row; see PreprocessIndexRows.
                        indexRes.Rows = PreprocessIndexRows(indexRes.Rows);
                        if (item.WillUpdateIndices.Count > 0)
                        {
                            foreach (var row in indexRes.Rows)
                            {
                                item.AddUpdateRow(RowType.Index, row);
                            }
                        }
                        // Drops index_definition and index_length from the displayed columns.
                        var columns = GetIndexColumns(indexRes.Columns);
                        _tableIndex.LoadData(indexRes, columns);
                    }
                }

                // Redraws the canvas object from the freshly loaded item.
                RefreshDiagramObject();
            }
            catch (System.Exception ex)
            {
                // A failed fetch is shown in an alert; the finally block still re-enables the
                // editor if this load is current, so the user can keep working.
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
            }
            finally
            {
                // Only the current load may re-enable the editor; a stale one leaves the controls
                // to the newer Open, which disabled them itself.
                if (!IsStale(model, version))
                {
                    SetEditorEnabled(true);
                    _statusText.Visibility = Visibility.Collapsed;
                    UpdateStructurePanes();
                }
            }
        }

        /// <summary>
        /// Stale means a newer Open or a Close has bumped the version, a different model is bound,
        /// or the popover is hidden.
        /// </summary>
        private bool IsStale(DiagramObjectModel model, int version)
        {
            return version != _loadVersion || !ReferenceEquals(_model, model) || Visibility != Visibility.Visible;
        }

        /// <summary>
        /// The delete-table button is not toggled here. Enabling also queues the mounted grid's
        /// presentation to resume.
        /// </summary>
        private void SetEditorEnabled(bool enabled)
        {
            _nameField.IsEnabled = enabled;
            _colorPanel.IsEnabled = enabled;
            _segmentContainer.IsEnabled = enabled;
            _gridHost.IsEnabled = enabled;
            _addRowButton.IsEnabled = enabled;
            _deleteRowButton.IsEnabled = enabled;
            _okButton.IsEnabled = enabled;
            if (enabled && MountedTableContent() is TableContentV4 tableContent)
            {
                QueueTableContentPresentation(tableContent);
            }
        }

        /// <summary>
        /// Returns without changes when no model is bound or the text equals LastName, so repeated
        /// focus loss or Return is a no-op. A null Text is compared as an empty string.
        /// </summary>
        private void NameFieldLostFocus(object sender, RoutedEventArgs e)
        {
            SQLItem? item = BindCurrentItem();
            if (item == null)
            {
                return;
            }

            string name = _nameField.Text ?? "";
            if (name == item.LastName)
            {
                return;
            }

            using (_controller.SuppressPendingDatabaseChangeSync())
            {
                // LastName and the undo count are captured before UpdateName, so
                // RenamePendingKeysByHand receives the state from before the rename.
                string previousLastName = item.LastName;
                int undoCountBeforeRename = _databaseSv.UndoStackCount;
                // The undo entry stores EditedName, or Name when EditedName is null, as the name
                // to restore.
                string oldName = item.EditedName ?? item.Name;
                item.UpdateName(name);
                _databaseSv.AddUndoStack(new ItemChangeObject(item, ActionType.Rename, -1, oldName));
                DiagramToolService.RenamePendingKeysByHand(_databaseSv, item, previousLastName, undoCountBeforeRename);
                _databaseSv.NotifyItemModelChanged();
            }
            RefreshDiagramObject();
        }

        /// <summary>
        /// Return applies the name and marks the key handled; focus stays in the field.
        /// </summary>
        private void NameFieldKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                NameFieldLostFocus(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same steps as HandleInsertRowShortcut without the focus check, and no result is
        /// returned.
        /// </summary>
        private void AddRowButtonClick(object sender, RoutedEventArgs e)
        {
            if (BindCurrentItem() == null)
            {
                return;
            }

            using (_controller.SuppressPendingDatabaseChangeSync())
            {
                if (_isShowingIndex)
                {
                    if (_databaseSv.database?.HasIndex != true)
                    {
                        return;
                    }

                    _tableIndex.AddEmptyRow();
                }
                else
                {
                    _tableStructure.AddEmptyRow();
                }

                _databaseSv.NotifyItemModelChanged();
            }

            RefreshDiagramObject();
        }

        /// <summary>
        /// Calls DeleteRows on whichever grid is active. Unlike adding, this path does not check
        /// HasIndex.
        /// </summary>
        private void DeleteRowButtonClick(object sender, RoutedEventArgs e)
        {
            if (BindCurrentItem() == null)
            {
                return;
            }

            using (_controller.SuppressPendingDatabaseChangeSync())
            {
                if (_isShowingIndex)
                {
                    _tableIndex.DeleteRows();
                }
                else
                {
                    _tableStructure.DeleteRows();
                }

                _databaseSv.NotifyItemModelChanged();
            }

            RefreshDiagramObject();
        }

        /// <summary>
        /// Hands deletion to the controller; this handler does not close the popover itself.
        /// </summary>
        private void DeleteTableButtonClick(object sender, RoutedEventArgs e)
        {
            if (_model == null)
            {
                return;
            }

            _controller.RequestDeleteObject(_model);
        }

        /// <summary>
        /// Shared by both grids. It notifies and refreshes outside any suppression scope.
        /// </summary>
        private void TableContentRowDataChanged(object sender, System.EventArgs e)
        {
            _databaseSv.NotifyItemModelChanged();
            RefreshDiagramObject();
        }

        /// <summary>
        /// Rebinds first so the controller redraws from the canonical item.
        /// </summary>
        private void RefreshDiagramObject()
        {
            if (_model == null)
            {
                return;
            }

            BindCurrentItem();
            _controller.RefreshObjectFromItem(_model);
        }

        /// <summary>
        /// The index segment is shown only for an existing item on a database with index support.
        /// If it is hidden while active, the view falls back to the structure grid.
        /// </summary>
        private void UpdateStructurePanes()
        {
            SQLItem? item = BindCurrentItem();
            bool showIndex = item is { WillInsert: false } && _databaseSv.database?.HasIndex == true;
            _indexSegment.Visibility = showIndex ? Visibility.Visible : Visibility.Collapsed;
            if (!showIndex && _isShowingIndex)
            {
                ShowStructureGrid();
            }
            UpdateSegmentVisuals();
        }

        /// <summary>
        /// Returns null while closed. The controller may swap _model.Item for its canonical
        /// instance, so both grids are pointed at the current item on every call.
        /// </summary>
        private SQLItem? BindCurrentItem()
        {
            if (_model == null)
            {
                return null;
            }

            _controller.RebindModelToCanonical(_model);
            SQLItem item = _model.Item;
            _tableStructure.Table = item;
            _tableIndex.Table = item;
            return item;
        }

        /// <summary>
        /// Index -1 is the theme-default swatch; the palette loop stops one short of the palette
        /// count. For example, 9 palette brushes give the default plus swatches 0 to 7.
        /// </summary>
        private void BuildColorSwatches()
        {
            _colorPanel.Children.Clear();
            AddColorSwatch(DiagramColorHelper.ThemeDefaultBackground(this), -1);
            int paletteCount = DiagramColorHelper.PaletteBrushes(this).Count - 1;
            for (int i = 0; i < paletteCount; i++)
            {
                AddColorSwatch(DiagramColorHelper.ComponentBrush(i, DiagramColorHelper.IsDarkTheme(this)), i);
            }
        }

        /// <summary>
        /// A swatch is ringed when CustomColorIndex equals its index. With no custom index, a
        /// palette swatch is ringed when ComponentIndex matches, and the default swatch when
        /// ComponentIndex is negative. For example, CustomColorIndex null and ComponentIndex 3
        /// rings swatch 3; with no model every comparison is false and nothing is ringed.
        /// </summary>
        private void AddColorSwatch(Brush brush, int colorIndex)
        {
            var grid = new Grid
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            bool selected = _model?.CustomColorIndex == colorIndex ||
                (_model?.CustomColorIndex == null && colorIndex >= 0 && _model?.ComponentIndex == colorIndex) ||
                (_model?.CustomColorIndex == null && colorIndex < 0 && _model?.ComponentIndex < 0);
            var selectionRing = new System.Windows.Shapes.Ellipse
            {
                StrokeThickness = selected ? 2 : 1,
                Stroke = selected
                    ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 225, 225, 225))
                    : new SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 130, 130, 130)),
                Fill = System.Windows.Media.Brushes.Transparent
            };
            grid.Children.Add(selectionRing);

            var swatch = new System.Windows.Shapes.Ellipse
            {
                Width = 16,
                Height = 16,
                Fill = brush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(swatch);

            // The default swatch is drawn as an empty circle crossed by a diagonal slash.
            if (colorIndex < 0)
            {
                swatch.Fill = System.Windows.Media.Brushes.Transparent;
                var slash = new System.Windows.Shapes.Line
                {
                    X1 = 6,
                    Y1 = 16,
                    X2 = 16,
                    Y2 = 6,
                    StrokeThickness = 1,
                    Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 140, 140, 140))
                };
                grid.Children.Add(slash);
            }

            // Choosing the default stores -1, not null, and clears any custom background. The
            // whole row is rebuilt so the ring moves to the clicked swatch.
            grid.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                if (_model == null)
                {
                    return;
                }

                _model.CustomColorIndex = colorIndex;
                _model.CustomBackground = null;
                _controller.RefreshObjectFromItem(_model);
                BuildColorSwatches();
                args.Handled = true;
            };
            _colorPanel.Children.Add(grid);
        }

        /// <summary>
        /// Always allowed, and the fallback that UpdateStructurePanes uses.
        /// </summary>
        private void ShowStructureGrid()
        {
            _isShowingIndex = false;
            MountTableContent(_tableStructure, _tableIndex);
            UpdateSegmentVisuals();
        }

        /// <summary>
        /// Refuses when the database has no index support or the item is a pending insert, so the
        /// index grid is shown only for existing items.
        /// </summary>
        private void ShowIndexGrid()
        {
            SQLItem? item = BindCurrentItem();
            if (_databaseSv.database?.HasIndex != true || item?.WillInsert == true)
            {
                return;
            }

            _isShowingIndex = true;
            MountTableContent(_tableIndex, _tableStructure);
            UpdateSegmentVisuals();
        }

        /// <summary>
        /// If the active grid is already mounted, only its presentation is re-queued. Otherwise the
        /// old grid is hidden and its native presentation suspended before the host is cleared and
        /// the active grid added.
        /// </summary>
        private void MountTableContent(TableContentV4 active, TableContentV4 inactive)
        {
            TableContentV4? mounted = MountedTableContent();
            if (!ReferenceEquals(mounted, active))
            {
                if (mounted != null)
                {
                    mounted.Visibility = Visibility.Collapsed;
                    mounted.SuspendNativePresentation();
                }

                _gridHost.Children.Clear();
                inactive.Visibility = Visibility.Collapsed;
                active.Visibility = Visibility.Visible;
                _gridHost.Children.Add(active);
            }

            QueueTableContentPresentation(active);
        }

        /// <summary>
        /// Leaves both grids collapsed and unmounted, with the mounted one's presentation
        /// suspended.
        /// </summary>
        private void DetachMountedTableContent()
        {
            TableContentV4? mounted = MountedTableContent();
            if (mounted != null)
            {
                mounted.Visibility = Visibility.Collapsed;
                mounted.SuspendNativePresentation();
            }

            _gridHost.Children.Clear();
            _tableStructure.Visibility = Visibility.Collapsed;
            _tableIndex.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null when the host is empty or holds anything other than exactly one
        /// TableContentV4.
        /// </summary>
        private TableContentV4? MountedTableContent()
        {
            return _gridHost.Children.Count == 1 ? _gridHost.Children[0] as TableContentV4 : null;
        }

        /// <summary>
        /// The resume runs later at Render priority. It is skipped if the version changed, the
        /// popover was hidden, or another grid was mounted in the meantime, so a hidden grid is
        /// never resumed.
        /// </summary>
        private void QueueTableContentPresentation(TableContentV4 tableContent)
        {
            int version = _loadVersion;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(delegate
            {
                if (version != _loadVersion || Visibility != Visibility.Visible || !ReferenceEquals(MountedTableContent(), tableContent))
                {
                    return;
                }

                tableContent.ResumeNativePresentation();
            }));
        }

        /// <summary>
        /// Picks the grid targeted by the keyboard shortcuts, based on _isShowingIndex.
        /// </summary>
        private TableContentV4 ActiveTableContent()
        {
            return _isShowingIndex ? _tableIndex : _tableStructure;
        }

        /// <summary>
        /// Exactly one segment is highlighted, following _isShowingIndex.
        /// </summary>
        private void UpdateSegmentVisuals()
        {
            ApplySegmentVisual(_structureSegment, _structureSegmentText, !_isShowingIndex);
            ApplySegmentVisual(_indexSegment, _indexSegmentText, _isShowingIndex);
        }

        /// <summary>
        /// The selected segment gets a fixed blue fill and white text. The other gets a theme brush
        /// looked up at call time, which is why ReloadTheme calls this again.
        /// </summary>
        private static void ApplySegmentVisual(Border segment, TextBlock textBlock, bool selected)
        {
            segment.Background = selected
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 122, 255))
                : System.Windows.Media.Brushes.Transparent;
            textBlock.Foreground = selected
                ? System.Windows.Media.Brushes.White
                : ColorUtils.GetResource("GridRowOtherColorBrush");
        }

        /// <summary>
        /// Applies MySQL index prefixes first, then keeps the first row of each index_name and
        /// appends later column names to it, separated by commas, in their original order. For
        /// example, rows (idx_a, c1), (idx_a, c2), (pk, id) become idx_a "c1,c2" and pk "id". The
        /// kept row objects are modified in place.
        /// </summary>
        private List<RowInterface> PreprocessIndexRows(List<RowInterface> rows)
        {
            DatabaseHelper.ApplyMySQLIndexPrefixes(_databaseSv.database, rows);
            var res = new List<RowInterface>();
            foreach (var row in rows)
            {
                bool combined = false;
                foreach (var newRow in res)
                {
                    if (newRow.Raw("index_name") == row.Raw("index_name"))
                    {
                        combined = true;
                        newRow.Set(newRow.Raw("column_name") + "," + row.Raw("column_name"), "column_name");
                        break;
                    }
                }

                if (!combined)
                {
                    res.Add(row);
                }
            }
            return res;
        }

        /// <summary>
        /// Keeps every column except index_definition and index_length, in their original order.
        /// </summary>
        private static List<ColumnInterface> GetIndexColumns(List<ColumnInterface> cols)
        {
            var res = new List<ColumnInterface>();
            foreach (var c in cols)
            {
                if (c.Name != "index_definition" && c.Name != "index_length")
                {
                    res.Add(c);
                }
            }
            return res;
        }
    }
}
