/*
 * A DataGrid that shows rows of a table or query result and serves as the host for plugin scripts.
 * The grid's current cell is mapped back to row and column objects, including rows still waiting
 * to be inserted, which are listed after the filtered rows. Header clicks and context menu items
 * change the shared CurrentSorts list. The list is then applied either by a local reload or by the
 * SortChanged subscriber. A press on a header resize gripper briefly blocks the sort that the same
 * click would start, and a double-click there fixes the column's auto-fitted width in pixels.
 * Resolving the source table loads its metadata in a queued step, then rebuilds the columns and
 * their cell templates on the dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.JSExport;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control
{
	using Control = System.Windows.Controls.Control;

	public partial class VirtualTableContent : DataGrid, PluginDelegate
	{
		public static readonly DependencyProperty CanShowResetColumnLayoutButtonProperty =
			DependencyProperty.Register(
				"CanShowResetColumnLayoutButton",
				typeof(bool),
				typeof(VirtualTableContent),
				new PropertyMetadata(false));

		private readonly partial struct RowMaterializationContext
		{
			private readonly bool IsWillInsert;
			private readonly bool IsWillDelete;
			private readonly bool HasModifiedCells;
		}
		/// <summary>
		/// A ComponentResourceKey is matched by owner type and id, so this key finds any resource
		/// declared with DataGrid and this name.
		/// </summary>
		private static readonly ComponentResourceKey DataGridSelectAllButtonStyleKey =
			new ComponentResourceKey(typeof(DataGrid), "DataGridSelectAllButtonStyle");

		/// <summary>
		/// The style is built on the first call, stored in CachedFastCellStyle and returned for
		/// every later call whatever column is passed. Theme colors are read only once, when it is
		/// built.
		/// </summary>
		private Style GenerateCellStyleFor(ColumnInterface column)
		{
			if (CachedFastCellStyle != null)
			{
				return CachedFastCellStyle;
			}

			var rowStyle = new Style(typeof(DataGridCell));
			// The cell gets a bare template with no border or background element, and padding and
			// border thickness are set to zero.
			rowStyle.Setters.Add(new Setter(Control.TemplateProperty, CreateFastCellTemplate()));
			rowStyle.Setters.Add(
				new Setter(Control.BackgroundProperty, null));
			rowStyle.Setters.Add(
				new Setter(Control.ForegroundProperty, AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowOther)));
			rowStyle.Setters.Add(
				new Setter(Control.PaddingProperty, new Thickness(0)));
			rowStyle.Setters.Add(
				new Setter(Control.BorderThicknessProperty, new Thickness(0)));
			rowStyle.Setters.Add(
				new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
			rowStyle.Setters.Add(
				new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
			rowStyle.Setters.Add(
				new Setter(
					UIElement.SnapsToDevicePixelsProperty, true));
			rowStyle.Setters.Add(
				new Setter(
					FrameworkElement.UseLayoutRoundingProperty, true));
			rowStyle.Setters.Add(
				new Setter(
					FrameworkElement.FocusVisualStyleProperty, null));
			// Display text formatting, together with pixel snapping and layout rounding, keeps
			// glyphs and edges on whole device pixels.
			rowStyle.Setters.Add(
				new Setter(
					TextOptions.TextFormattingModeProperty, TextFormattingMode.Display));
			var trigger = new Trigger()
			{
				Property = DataGridCell.IsSelectedProperty,
				Value = true
			};
			// A DynamicResourceExtension as a setter value is looked up at runtime, so this brush
			// follows resource changes even though the style is cached.
			trigger.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DataGridRowSelectedForegroundBrush")));
			var focusTrigger = new Trigger()
			{
				Property = UIElement.IsFocusedProperty,
				Value = true
			};
			focusTrigger.Setters.Add(
				new Setter(
					Control.BorderBrushProperty, AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridSelection)));
			// The two triggers set different properties, so a cell that is both focused and
			// selected gets both setters whatever order they are added in.
			rowStyle.Triggers.Add(focusTrigger);
			rowStyle.Triggers.Add(trigger);

			CachedFastCellStyle = rowStyle;
			return CachedFastCellStyle;
		}

		/// <summary>
		/// The template is a single stretched ContentPresenter. Its content, template, selector and
		/// string format are bound to the templated cell, so the column's cell templates still
		/// render inside it.
		/// </summary>
		private static ControlTemplate CreateFastCellTemplate()
		{
			var template = new ControlTemplate(typeof(DataGridCell));
			var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
			var relative = new RelativeSource(RelativeSourceMode.TemplatedParent);

			presenter.SetValue(
				FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
			presenter.SetValue(
				FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
			presenter.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
			presenter.SetBinding(
				ContentPresenter.ContentProperty,
				new Binding("Content") { RelativeSource = relative });
			presenter.SetBinding(
				ContentPresenter.ContentTemplateProperty,
				new Binding("ContentTemplate") { RelativeSource = relative });
			presenter.SetBinding(
				ContentPresenter.ContentTemplateSelectorProperty,
				new Binding("ContentTemplateSelector") { RelativeSource = relative });
			presenter.SetBinding(
				ContentPresenter.ContentStringFormatProperty,
				new Binding("ContentStringFormat") { RelativeSource = relative });
			template.VisualTree = presenter;

			return template;
		}

		/// <summary>
		/// Only PluginMenuItem senders do anything. Each run gets a new V8 engine with this grid as
		/// "context" plus two host types. The script body runs first, then its handler. Errors are
		/// only logged, and the engine is disposed in finally whether or not the script failed.
		/// </summary>
		public void RunScript(object sender, EventArgs e)
		{
			if (sender is PluginMenuItem item)
			{
				var text = PluginService.LoadScript(item.Plugin, item.Script);
				var engine = new V8ScriptEngine();
				engine.AddHostObject("context", this);
				engine.AddHostType("Application", typeof(JSApplication));
				engine.AddHostType("SystemService", typeof(JSAppService));
				try
				{
					engine.Execute(text);
					var handler = item.Script.Handler;
					if (string.IsNullOrWhiteSpace(handler))
					{
						handler = "onRun";
					}

					// The handler name goes into the evaluated source as is, so it must name a
					// function the script defined. For example, an empty Handler evaluates
					// "onRun(context);".
					engine.Evaluate($"{handler}(context);");
				}
				catch (Exception ex)
				{
					AppDelegate.Logger($"JS run script error: {ex.Message}");
				}
				finally
				{
					engine.Dispose();
				}
			}
		}

		/// <summary>
		/// The lowercase methods below are what scripts call through "context". Both arguments go
		/// through "{0}", so a null becomes an empty string and any other object shows its ToString
		/// text.
		/// </summary>
		public void alert(object title, object content)
		{
			Alert.ShowInMain(string.Format("{0}", content), string.Format("{0}", title));
		}

		public void update()
		{
			// With no current cell, CurrentRowIndex gives -1 and that value is passed to
			// ReloadRow. The event is raised with null arguments either way.
			var row = CurrentRowIndex();
			ReloadRow(row);
			RowDataChanged?.Invoke(this, null);
		}

		public RowInterface clickedRow()
		{
			return CurrentCellRowData();
		}

		public ColumnInterface clickedColumn()
		{
			return CurrentCellColumnData();
		}

		public SQLItem currentItem()
		{
			// Only data views expose their table. Column, index and trigger views give scripts
			// null.
			return Type == RowType.Data ? Table : null;
		}

		/// <summary>
		/// Returns null when there is no realized current cell or when its column is not a
		/// TBTextColumn.
		/// </summary>
		public string clickedRowValue()
		{
			var row = CurrentCellRowData();
			if (row != null)
			{
				var column = CurrentCellColumnData();
				if (column != null)
				{
					return row.LastRaw(column.Index);
				}
			}

			return null;
		}

		public void openURL(string url)
		{
			// Failures are logged and shown in an alert instead of being thrown back into the
			// script.
			try
			{
				AppDelegate.OpenURL(url);
			}
			catch (Exception ex)
			{
				AppDelegate.Logger($"JS open URL error: {ex.Message}");
				Alert.ShowInMain(ex.ToString(), "Error");
			}
		}

		private string GetValueAt(DataGridCell gridCell)
		{
			if (gridCell != null)
			{
				var column = GetColumnDataAtGridCell(gridCell);
				if (column != null)
				{
					var row = GetRowDataAtGridCell(gridCell);
					if (row != null)
					{
						return row.LastRaw(column.Index);
					}
				}
			}

			return null;
		}

		private int GetRowIndexFromGridRow(DataGridRow gridRow)
		{
			// IndexFromContainer gives -1 for a container this grid did not generate, and
			// GetRowDataAtRowIndex turns that into null.
			return ItemContainerGenerator.IndexFromContainer(gridRow);
		}

		private ColumnInterface GetColumnDataAtGridCell(DataGridCell gridCell)
		{
			return gridCell != null
				? GetColumnDataAtGridColumn(gridCell.Column)
				: null;
		}

		private RowInterface GetRowDataAtGridCell(DataGridCell gridCell)
		{
			// The cell must not be null here. The method walks up the visual tree to the row
			// container that holds the cell.
			var gridRow = gridCell.VisualUpwardSearch<DataGridRow>();
			return gridRow != null ? GetRowDataAtGridRow(gridRow) : null;
		}

		private ColumnInterface GetColumnDataAtGridColumn(DataGridColumn gridColumn)
		{
			return gridColumn is TBTextColumn column ? column.Column : null;
		}

		private RowInterface GetRowDataAtGridRow(DataGridRow gridRow)
		{
			var index = GetRowIndexFromGridRow(gridRow);
			return GetRowDataAtRowIndex(index);
		}

		/// <summary>
		/// Item indexes cover the filtered rows first, then the pending inserts of the list that
		/// matches the row type. For example, with 10 filtered rows and 2 pending data inserts,
		/// index 11 gives WillInsertRows[1] and index 12 gives null.
		/// </summary>
		private RowInterface GetRowDataAtRowIndex(int index)
		{
			if (index >= 0)
			{
				var filteredRows = FilteredRows;
				var filteredCount = filteredRows.Count;
				var queryTable = GetQueryTable(null);
				var table = queryTable.Table;
				var type = queryTable.Type;
				// With no resolved table the result is null, even for an index inside the filtered
				// rows.
				if (table == null)
				{
					return null;
				}

				if (index < filteredCount)
				{
					return filteredRows[index];
				}

				if (type == RowType.Data && (index - filteredCount) < table.WillInsertRows.Count)
				{
					return table.WillInsertRows[index - filteredCount];
				}

				if (type == RowType.Column && (index - filteredCount) < table.WillInsertColumns.Count)
				{
					return table.WillInsertColumns[index - filteredCount];
				}
				else if (type == RowType.Index && (index - filteredCount) < table.WillInsertIndices.Count)
				{
					return table.WillInsertIndices[index - filteredCount];
				}
				else if (type == RowType.Trigger && (index - filteredCount) < table.WillInsertTriggers.Count)
				{
					return table.WillInsertTriggers[index - filteredCount];
				}
			}

			return null;
		}

		public DataGridCell CurrentGridCell(DataGrid grid)
		{
			var tableCellInfo = CurrentCell;
			// GetCellContent gives null when the row container is not realized, so a current cell
			// that is scrolled away yields null. The cell is taken as the logical parent of the
			// content.
			if (CurrentCell.IsValid && tableCellInfo.Column.GetCellContent(tableCellInfo.Item) is FrameworkElement cellContent && cellContent.Parent is DataGridCell gridCell)
			{
				return gridCell;
			}

			return null;
		}

		public RowInterface CurrentCellRowData()
		{
			var cell = CurrentGridCell(this);
			if (cell != null)
			{
				var rowData = GetRowDataAtGridCell(cell);
				if (rowData != null)
				{
					return rowData;
				}
			}

			return null;
		}

		public ColumnInterface CurrentCellColumnData()
		{
			var cell = CurrentGridCell(this);
			if (cell != null)
			{
				var columnData = GetColumnDataAtGridCell(cell);
				if (columnData != null)
				{
					return columnData;
				}
			}

			return null;
		}

		public int CurrentRowIndex()
		{
			// Returns the container index of the current cell's row, or -1 when no realized
			// current cell exists.
			var cell = CurrentGridCell(this);
			if (cell != null)
			{
				var row = cell.VisualUpwardSearch<DataGridRow>();
				if (row != null)
				{
					var index = GetRowIndexFromGridRow(row);
					return index;
				}
			}

			return -1;
		}

		public void FilterLocalRows(string keyword)
		{
			// When local filtering is off the keyword is ignored. The keyword is stored before the
			// reload so that the reload uses it.
			if (AllowLocalFilter)
			{
				Keyword = keyword;
				ReloadData();
			}
		}

		private void SortDidChange()
		{
			// With no SortChanged subscriber the sort is applied by a local reload. Otherwise the
			// subscriber receives CurrentSorts and this grid does not reload.
			if (SortChanged == null)
			{
				ReloadData();
			}
			else
			{
				SortChanged?.Invoke(CurrentSorts);
			}
		}

		private void SortHandler(object sender, DataGridSortingEventArgs e)
		{
			// This swallows the sort that comes from the same click as a resize gripper press, or
			// from a click soon after one.
			if (ShouldSuppressHeaderSortForResize(e.Column))
			{
				e.Handled = true;
				return;
			}

			if (e.Column is TBTextColumn column)
			{
				var direction = HeaderSortDirection.Unsorted;
				var sort = CurrentSorts.Find(column.Column);
				if (sort != null)
				{
					direction = sort.Direction;
				}

				// The clicked column becomes the only sort. If Next returns Unsorted,
				// AddSortColumn adds nothing and the grid ends up with no sort.
				var newSort = HeaderSortDirectionExtensions.Next(direction);
				CurrentSorts.Clear();
				AddSortColumn(new HeaderSort(column.Column, newSort));
				UpdateColumnHeaders();
				SortDidChange();
				// Marking the event handled keeps DataGrid's own sorting from running for these
				// columns.
				e.Handled = true;
			}
		}

		private void PreviewMouseLeftButtonDownForHeaderResize(
			object sender, MouseButtonEventArgs e)
		{
			// This preview handler sees gripper presses before the header click raises Sorting, so
			// the suppression is already recorded when SortHandler runs.
			if (!TryGetColumnHeaderResizeTargets(e.OriginalSource, out var columns))
			{
				return;
			}

			SuppressHeaderSortForResize(columns);

			FinalizeInitialColumnWidthSampling();

			if (e.ClickCount >= 2)
			{
				ScheduleFreezeAutoResizedColumnWidths(columns);
			}
		}

		private void SuppressHeaderSortForResize(
			List<DataGridColumn> columns)
		{
			SuppressedHeaderResizeSortColumns.Clear();
			foreach (var column in columns)
			{
				AddColumnResizeFreezeTarget(
					SuppressedHeaderResizeSortColumns, column);
			}

			// The deadline is in Stopwatch ticks. For example, with a frequency of 10,000,000 per
			// second and 250 ms, it lies 2,500,000 ticks ahead.
			SuppressHeaderSortUntilTicks = Stopwatch.GetTimestamp() +
				(long)(Stopwatch.Frequency * HeaderResizeSortSuppressMs / 1000.0);
		}

		private bool ShouldSuppressHeaderSortForResize(
			DataGridColumn column)
		{
			// A zero deadline means no suppression is active. An expired deadline is cleared here,
			// on the first check after it passes.
			if (SuppressHeaderSortUntilTicks == 0)
			{
				return false;
			}

			if (Stopwatch.GetTimestamp() > SuppressHeaderSortUntilTicks)
			{
				ClearHeaderResizeSortSuppress();
				return false;
			}

			// With columns recorded, only those columns are blocked. An empty set blocks sorting
			// on every column until the deadline.
			if (SuppressedHeaderResizeSortColumns.Count > 0 &&
				!SuppressedHeaderResizeSortColumns.Contains(column))
			{
				return false;
			}

			return true;
		}

		private void ClearHeaderResizeSortSuppress()
		{
			SuppressHeaderSortUntilTicks = 0;
			SuppressedHeaderResizeSortColumns.Clear();
		}

		private bool TryGetColumnHeaderResizeTargets(
			object source, out List<DataGridColumn> columns)
		{
			columns = new List<DataGridColumn>();

			// The walk stops at the first Thumb whose templated parent is a column header. Thumbs
			// outside a header do not stop it.
			for (var current = source as DependencyObject;
			     current != null;
			     current = GetParentForHeaderResizeCheck(current))
			{
				if (current is Thumb thumb &&
				    thumb.TemplatedParent is DataGridColumnHeader header)
				{
					// The left gripper resizes the column displayed before this one, so that
					// column is recorded along with the header's own column.
					if (thumb.Name == "PART_LeftHeaderGripper")
					{
						AddColumnResizeFreezeTarget(
							columns,
							GetPreviousDisplayColumn(header.Column));
					}

					AddColumnResizeFreezeTarget(columns, header.Column);
					// A header with no column and no previous column gives false.
					return columns.Count > 0;
				}
			}

			return false;
		}

		private static DependencyObject GetParentForHeaderResizeCheck(
			DependencyObject current)
		{
			// VisualTreeHelper.GetParent accepts only visuals, so content elements such as text
			// runs are walked through their logical Parent.
			if (current is Visual)
			{
				return VisualTreeHelper.GetParent(current);
			}

			if (current is FrameworkContentElement contentElement)
			{
				return contentElement.Parent;
			}

			if (current is FrameworkElement element)
			{
				return element.Parent;
			}

			return null;
		}

		private DataGridColumn GetPreviousDisplayColumn(
			DataGridColumn column)
		{
			// For example, DisplayIndex 3 finds the column showing at index 2. The first displayed
			// column has no previous column and gives null.
			var previousDisplayIndex = column.DisplayIndex - 1;
			if (previousDisplayIndex < 0)
			{
				return null;
			}

			return Columns.Cast<DataGridColumn>().FirstOrDefault(c =>
				c.DisplayIndex == previousDisplayIndex);
		}

		private static void AddColumnResizeFreezeTarget(
			List<DataGridColumn> columns,
			DataGridColumn column)
		{
			// Nulls and duplicates are skipped, so the left gripper of the first column adds
			// nothing extra.
			if (column != null && !columns.Contains(column))
			{
				columns.Add(column);
			}
		}

		private void ScheduleFreezeAutoResizedColumnWidths(
			List<DataGridColumn> columns)
		{
			// ContextIdle waits until the auto-fit from the double-click has been laid out. The
			// measured width is then fixed as a plain pixel width.
			Dispatcher.BeginInvoke((Action)(() =>
			{
				foreach (var column in columns)
				{
					FreezeColumnWidthToCurrentPixel(column);
				}
			}), DispatcherPriority.ContextIdle);
		}

		private static void FreezeColumnWidthToCurrentPixel(
			DataGridColumn column)
		{
			var width = CurrentColumnPixelWidth(column);
			// An unusable width leaves the column's Width as it was.
			if (width <= 0)
			{
				return;
			}

			column.Width =
				new DataGridLength(width, DataGridLengthUnitType.Pixel);
		}

		/// <summary>
		/// The width is taken from ActualWidth, then DisplayValue, then DesiredValue, each used
		/// only if positive and finite, and is then clamped to the column's limits. For example,
		/// with ActualWidth NaN, DisplayValue 120 and MinWidth 150, the result is 150.
		/// </summary>
		private static double CurrentColumnPixelWidth(
			DataGridColumn column)
		{
			var width = column.ActualWidth;
			if (!IsUsableColumnWidth(width))
			{
				width = column.Width.DisplayValue;
			}

			if (!IsUsableColumnWidth(width))
			{
				width = column.Width.DesiredValue;
			}

			if (!IsUsableColumnWidth(width))
			{
				return 0;
			}

			width = Math.Max(column.MinWidth, width);
			// An infinite MaxWidth means no upper limit, so the min step is skipped for it.
			if (!double.IsPositiveInfinity(column.MaxWidth))
			{
				width = Math.Min(column.MaxWidth, width);
			}

			return width;
		}

		private static bool IsUsableColumnWidth(double width)
		{
			return width > 0 &&
				!double.IsNaN(width) &&
				!double.IsInfinity(width);
		}

		private void ExecuteSortColumn(
			object sender, RoutedEventArgs e)
		{
			if (sender is MenuItem menu)
			{
				if (menu.CommandParameter is HeaderSort sort)
				{
					// Single-column sort from the menu replaces every existing sort.
					CurrentSorts.Clear();
					AddSortColumn(sort);
					UpdateColumnHeaders();
					SortDidChange();
				}
			}
		}

		private void ExecuteSortMultipleColumns(
			object sender, RoutedEventArgs e)
		{
			if (sender is MenuItem menu)
			{
				if (menu.CommandParameter is HeaderSort sort)
				{
					// Multi-column sort keeps the other sorts and only adds, updates or removes
					// this column.
					AddSortColumn(sort);
					UpdateColumnHeaders();
					SortDidChange();
				}
			}
		}

		/// <summary>
		/// An existing entry keeps its position, and so its priority, when its direction changes. A
		/// new column is appended as the lowest priority. Unsorted removes an existing entry and
		/// does nothing for a column that is not sorted.
		/// </summary>
		private void AddSortColumn(HeaderSort sort)
		{
			var current = CurrentSorts.Find(sort.Column);
			if (current != null)
			{
				if (sort.Direction == HeaderSortDirection.Unsorted)
				{
					CurrentSorts.Remove(current);
				}
				else
				{
					current.Direction = sort.Direction;
				}
			}
			else
			{
				if (sort.Direction != HeaderSortDirection.Unsorted)
				{
					CurrentSorts.Add(sort);
				}
			}
		}

		private void UpdateColumnHeaders()
		{
			foreach (var item in Columns)
			{
				if (item is TBTextColumn column)
				{
					var columnData = column.Column;
					if (columnData != null)
					{
						// Underscores are doubled so that a header which reads them as access-key
						// markers still shows them as written.
						column.Header =
							columnData.Name.Replace("_", "__");
						var sort = CurrentSorts.Find(columnData);
						if (sort != null)
						{
							// The 1-based sort position is passed only when several sorts exist,
							// and -1 otherwise. For example, with sorts [b, a], column a gets 2.
							var index = CurrentSorts.Count > 1
								? CurrentSorts.IndexOf(sort) + 1
								: -1;
							column.Header = sort.HeaderSortedName(index);
						}
					}
				}
			}
		}

		public void UndoRedoUI(IChangeObject changeObject)
		{
			// Only changes to this grid's table and row type reload it. The selection is restored
			// by index when that index is still in range after the reload.
			if (CanUndoRedoWith(changeObject))
			{
				var index = SelectedIndex;
				ReloadData();
				if (index > -1 && index < Items.Count)
				{
					SelectedItem = Items[index];
				}
			}
		}

		private bool CanUndoRedoWith(IChangeObject changeObject)
		{
			var queryTable = GetQueryTable(null);
			var table = queryTable.Table;
			var type = queryTable.Type;
			if (table != null)
			{
				if (changeObject is RowChangeObject)
				{
					var row = (RowChangeObject)changeObject;
					// Compare is used to match the changed item to the table, not reference
					// equality.
					if (row.Item.Compare(table) && row.RowType == type)
					{
						return true;
					}
				}

				if (changeObject is MultiRowsChangeObject)
				{
					var row = (MultiRowsChangeObject)changeObject;
					// For multi-row changes only the first object is checked, and an empty change
					// never matches.
					if (row.Objects.Count > 0)
					{
						if (row.Objects[0].Item.Compare(table))
						{
							if (row.Objects[0].RowType == type)
							{
								return true;
							}
						}
					}
				}
			}

			return false;
		}

		private void ImportFromCSV(
			object sender, RoutedEventArgs e)
		{
			// Imports need a hosting WorkspaceWindow. CSV and JSON imports also need a resolved
			// table, while SQL import does not.
			if (Window.GetWindow(this) is WorkspaceWindow window)
			{
				var queryTable = GetQueryTable(null);
				var table = queryTable.Table;
				if (table != null)
				{
					window.ImportCSV(table);
				}
			}
		}

		private void ImportFromJSON(
			object sender, RoutedEventArgs e)
		{
			if (Window.GetWindow(this) is WorkspaceWindow window)
			{
				var queryTable = GetQueryTable(null);
				var table = queryTable.Table;
				if (table != null)
				{
					window.ImportJSON(table);
				}
			}
		}

		private void ImportFromSQL(
			object sender, RoutedEventArgs e)
		{
			if (Window.GetWindow(this) is WorkspaceWindow window)
			{
				window.ImportSQL();
			}
		}

		public void CacheColumnSizesAndWidths()
		{
			// Each cache is replaced only when the option holds a dictionary of exactly the
			// expected type. Otherwise the previous cache is kept.
			var dic = BuildOptions();
			if (dic.ContainsKey("columnPosition"))
			{
				if (dic["columnPosition"] is Dictionary<string, int> arrangement)
				{
					CachedColumnPosition = arrangement;
				}
			}

			if (dic.ContainsKey("columnSize"))
			{
				if (dic["columnSize"] is Dictionary<string, DataGridLength> sizes)
				{
					CachedColumnSize = sizes;
				}
			}
		}

		/// <summary>
		/// SelectedItems follows the order of selection, so the items are re-sorted by their
		/// position in Items.
		/// </summary>
		public IList OrderedSelectedItems => SelectedItems.Cast<object>().OrderBy((o) => Items.IndexOf(o)).ToList();
		public QueryTable GetQueryTable(ColumnInterface column)
		{
			// Without a query the grid's own table and type are used. With a query, each column
			// maps to its source table, and a null column falls back to the first result column.
			if (string.IsNullOrWhiteSpace(Query))
			{
				return new QueryTable(Table, Type);
			}

			if (column != null)
			{
				return DatabaseSv.GetQueryTable(column);
			}

			var firstColumn = ResColumns.FirstOrDefault();
			return firstColumn != null
				? DatabaseSv.GetQueryTable(firstColumn)
				: new QueryTable(null, Type);
		}

		private List<SQLItem> GetAllTablesInQuery()
		{
			if (Table != null)
			{
				return new List<SQLItem>(1) { Table };
			}

			// The HashSet removes tables shared by several columns, and its enumeration order is
			// not defined.
			var list = new HashSet<SQLItem>();
			foreach (var column in ResColumns)
			{
				var queryTable = GetQueryTable(column);
				if (queryTable.Table != null)
				{
					list.Add(queryTable.Table);
				}
			}

			return list.ToList();
		}

		public void UpdateTableIfNeeded()
		{
			if (Table == null)
			{
				UpdateTable();
			}
		}

		public void UpdateTable()
		{
			var exists = new HashSet<SQLItem>();
			SQLItem result = null;
			var columns = ResColumns.ToList();
			foreach (var column in columns)
			{
				var table = GetQueryTable(column).Table;
				if (table != null)
				{
					// Metadata is loaded once for each distinct table. Table ends up as the table
					// of the last column that has one, and stays unchanged when no column
					// resolves.
					if (!exists.Contains(table))
					{
						exists.Add(table);
						LoadTableMeta(table);
					}

					result = table;
				}
			}

			if (result != null)
			{
				Table = result;
			}
		}

		private void LoadTableMeta(SQLItem item)
		{
			if (!item.MetaLoaded)
			{
				// The flag is set before queuing, so repeated calls do not queue the same load
				// again. The column rebuild is posted back to the dispatcher after the load.
				item.MetaLoaded = true;
				DatabaseSv.Queue.Enqueue(() =>
				{
					DatabaseSv.LoadTableMetaData(item);
					Dispatcher.BeginInvoke(
						new Action(ReloadForeignKeys));
				});
			}
			else
			{
				// A table that is already loaded still schedules a column rebuild.
				Dispatcher.BeginInvoke(
					new Action(ReloadForeignKeys));
			}
		}

		private void ReloadForeignKeys()
		{
			var columns = ResColumns.ToList();
			PopulateColumns(columns);
			ReloadColumnTemplatesIfNeeded();
		}

		private void ReloadColumnTemplatesIfNeeded()
		{
			// The loop runs over a copy of Columns. Virtual columns always get new render metadata
			// and templates, while other text columns are refreshed only when they have foreign
			// keys.
			foreach (var column in Columns.ToList())
			{
				if (column is TBTextColumn textColumn)
				{
					var col = textColumn.Column;

					if (textColumn is VirtualTableContentTextColumn virtualColumn)
					{
						virtualColumn.UpdateRenderMetadata(
							GetCellTextAlignment(col),
							GetCellAction(col),
							HasLeadingIcon(col));
						virtualColumn.CellTemplate =
							GetCellTemplate(virtualColumn, col, false);
						virtualColumn.CellEditingTemplate =
							GetEditingCellTemplate(col);
					}
					else if (col.ForeignKeys.Count != 0)
					{
						textColumn.CellTemplate =
							GetCellTemplate(textColumn, col, false);
						textColumn.CellEditingTemplate =
							GetEditingCellTemplate(col);
					}
				}
			}
		}
	}

}
