/*
 * Lists the triggers of an SQL item in a TableContentV4 grid and shows the selected trigger's
 * statement text in an editor. Rows come either from the item's CachedTriggers or from a trigger
 * query that runs on the database service queue. That query streams batches into AppendData, which
 * buffers them and flushes them to the grid at most about every 300 ms, then stores the final rows
 * back into CachedTriggers. Edits made in the editor are written into the selected row's
 * "statement" column, with an undo entry, when the editor loses focus. Commit calls the same write
 * before committing and closing. TriggerChanged is raised on closing and on single-row selection.
 */
using ICSharpCode.AvalonEdit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
	public partial class TriggerWindow : CommonDialog, INotifyPropertyChanged
	{
		public readonly TableContentV4 TableTrigger;

		private readonly DatabaseService DatabaseSv;

		private readonly SQLItem Item;

		/// <summary>
		/// Rows received from query callbacks that are not yet in the grid. The grid is touched
		/// only through Dispatcher.Invoke, so the buffer is copied and cleared before each handoff,
		/// and later callbacks start a fresh batch.
		/// </summary>
		private readonly List<RowInterface> BufferRows = new List<RowInterface>();

		/// <summary>
		/// The column named "statement", found in the cached rows or in the query results.
		/// QueryEditorLostFocus writes nothing while this is null.
		/// </summary>
		private ColumnInterface StatementColumn;

		/// <summary>
		/// Time of the last flush in Unix milliseconds. It is set at construction, so the first
		/// partial flush waits more than 300 ms after the window is created.
		/// </summary>
		private long lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();

		/// <summary>
		/// Cleared just before a throttled flush and set back to true inside the dispatched
		/// delegate. While it is false, partial batches stay buffered.
		/// </summary>
		private bool needRefresh = true;

		/// <summary>
		/// The single selected row whose statement is in the editor. It is null when nothing is
		/// selected or when several rows are selected.
		/// </summary>
		private RowInterface SelectedRow;

		/// <summary>
		/// Only Ready lets LoadTriggerIfNeeded start a query. The state becomes Loaded in the
		/// FinishLoadingData callback.
		/// </summary>
		internal LoadingState TriggerLoadingState;

		public TriggerWindow(SQLItem item, DatabaseService databaseSv)
		{
			DatabaseSv = databaseSv;
			Item = item;
			TableTrigger = new TableContentV4(databaseSv)
			{
				Table = Item,
				Type = RowType.Trigger
			};
			// InitializeComponent must come before TriggerContent and QueryEditor are used, since
			// the XAML assigns them.
			InitializeComponent();
			TriggerContent.Children.Add(TableTrigger);
			TableTrigger.RowChanged += new SelectedRowsEventHandler(RowChanged);
			TableTrigger.ColumnFilterHandler(new List<string>
			{
				"name",
				"event",
				"timing",
				"created"
			});
			QueryEditor.LostFocus += new RoutedEventHandler(QueryEditorLostFocus);
			// LoadTriggerIfNeeded is async void, so the constructor returns without waiting for
			// the query.
			LoadTriggerIfNeeded();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public event EventHandler TriggerChanged;

		public DataGridHeadersVisibility TableAndViewHeadersVisibility => DataGridHeadersVisibility.Column;

		/// <summary>
		/// TriggerChanged is raised before base.OnClosing, so listeners are told even if a Closing
		/// handler later cancels the close.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (this.TriggerChanged != null)
			{
				this.TriggerChanged(this, null);
			}
			base.OnClosing(e);
		}

		public async void LoadTriggerIfNeeded()
		{
			if (this.Item == null)
			{
				return;
			}
			// Cached path: the first cached row's AllColumns serve as the column set for every
			// cached row. For example, three cached triggers are all shown with the columns of
			// element 0.
			if (this.Item.CachedTriggers != null && this.Item.CachedTriggers.Count > 0)
			{
				ColumnInterface columnInterface = Item.CachedTriggers[0].AllColumns.Find((ColumnInterface o) => o.Name == "statement");
				if (columnInterface != null)
				{
					StatementColumn = columnInterface;
				}
				TableTrigger.AppendData(Item.CachedTriggers[0].AllColumns, Item.CachedTriggers);
				TableTrigger.FinishLoadingData(delegate
				{
					this.TriggerLoadingState = LoadingState.Loaded;
				});
			}
			else
			{
				// Any state other than Ready means a load has already run or is running, so only
				// the grid's selection state is refreshed and no second query starts.
				if (this.TriggerLoadingState != LoadingState.Ready)
				{
					TableTrigger.UpdateSelectedStateIfNeeded();
					return;
				}
				this.TriggerLoadingState = LoadingState.Loading;
				TableTrigger.CleanUpRows();
				await DatabaseSv.Queue.Enqueue(delegate
				{
					// For the Redis driver the table is counted before the trigger queries are
					// built.
					if (DatabaseSv.database?.Driver() == SQLDriver.Redis)
					{
						DatabaseSv.CountTable(Item);
					}
					// A missing database or a null query list becomes an empty list, and then no
					// query is executed.
					List<string> list = DatabaseSv.database?.TableTriggerQuery(Item) ?? new List<string>();
					if (list.Count > 0)
					{
						// Several trigger statements are joined with newlines into one command,
						// and their compact rows are streamed to AppendData.
						QueryParams queryParams = new QueryParams(string.Join("\n", list), QueryType.Data, "", null, QuerySyntax.Command)
						{
							UseCompactRows = true
						};
						DatabaseSv.ExecuteQuery(queryParams, AppendData);
					}
				});
			}
		}

		private void AppendData(bool finished, QueryResultInterface res)
		{
			if (res != null)
			{
				BufferRows.AddRange(res.Rows);
				ColumnInterface columnInterface = res.Columns.Find((ColumnInterface o) => o.Name == "statement");
				if (columnInterface != null)
				{
					StatementColumn = columnInterface;
				}
			}
			// While the item has pending trigger updates, every incoming row is also registered
			// through AddUpdateRow.
			if (this.Item.WillUpdateTriggers.Count > 0)
			{
				foreach (RowInterface row in res?.Rows ?? new List<RowInterface>())
				{
					this.Item.AddUpdateRow(RowType.Trigger, row);
				}
			}
			if (finished)
			{
				// A finished result with Status 1 shows its message in an error alert, and the
				// buffered rows are still flushed.
				if (res != null && res.Status == 1)
				{
					Alert.ShowInMain(res.Message, "Error", new AlertOption
					{
						DatabaseSv = DatabaseSv
					});
				}
				List<RowInterface> rows = new List<RowInterface>();
				rows.AddRange(BufferRows);
				BufferRows.Clear();
				this.TableTrigger.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Action)delegate
				{
					// The selection is captured before a reload may clear the grid, and it is
					// restored only if still in range. For example, index 4 is dropped when only 3
					// rows come back.
					int selectedIndex = this.TableTrigger.SelectedIndex;
					if (this.TriggerLoadingState == LoadingState.Reloading)
					{
						this.TableTrigger.CleanUpRows();
					}
					if (res != null)
					{
						this.TableTrigger.AppendData(res.Columns, rows);
					}
					this.TableTrigger.FinishLoadingData(delegate
					{
						this.TriggerLoadingState = LoadingState.Loaded;
						// Caching the loaded rows makes the next LoadTriggerIfNeeded call take the
						// cached path instead of querying.
						this.Item.CachedTriggers = this.TableTrigger.ResRows;
						if (selectedIndex > -1 && selectedIndex < this.TableTrigger.ResRows.Count)
						{
							this.TableTrigger.SelectedIndex = selectedIndex;
						}
					});
				});
			}
			else if (this.TriggerLoadingState != LoadingState.Reloading)
			{
				// Partial flush throttle: with batches arriving every 100 ms, roughly every fourth
				// batch triggers a flush. The rows in between stay buffered until that flush or
				// the final one.
				if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTimeRefresh > 300 && needRefresh)
				{
					lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
					needRefresh = false;
					List<RowInterface> rows = new List<RowInterface>();
					rows.AddRange(BufferRows);
					BufferRows.Clear();
					if (res != null)
					{
						this.TableTrigger.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Action)delegate
						{
							this.TableTrigger.AppendData(res.Columns, rows);
							needRefresh = true;
						});
					}
				}
			}
			else if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTimeRefresh > 300 && needRefresh)
			{
				// While reloading, partial rows are never flushed; only the timer and flag are
				// cycled. The grid is cleared and filled once, in the finished branch.
				lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
				needRefresh = false;
				this.TableTrigger.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Action)delegate
				{
					needRefresh = true;
				});
			}
		}

		/// <summary>
		/// A multi-row selection clears the editor and returns without raising TriggerChanged. A
		/// single row shows its raw "statement" value, or "" if that is null, and then raises
		/// TriggerChanged.
		/// </summary>
		private void RowChanged(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
		{
			if (rows == null || rows.Count == 0)
			{
				return;
			}
			SelectedRow = null;
			if (rows.Count > 1)
			{
				QueryEditor.Clear();
				return;
			}
			if (rows.Count > 0)
			{
				SelectedRow = rows[0];
				string text = SelectedRow.LastRaw("statement") ?? "";
				QueryEditor.Text = text;
			}
			if (TriggerChanged != null)
			{
				TriggerChanged(this, null);
			}
		}

		private void CloseClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public override void DialogDragWindow(object sender, MouseButtonEventArgs e)
		{
		}

		private void AddNewTrigger(object sender, RoutedEventArgs e)
		{
			TableTrigger.AddEmptyRow();
		}

		/// <summary>
		/// Shortcuts are handled only when the window itself is the sender. Shift+Ctrl+Z is tested
		/// before Ctrl+Z so that redo takes precedence. Undo and redo reload the grid but leave the
		/// event unhandled.
		/// </summary>
		public override void DialogKeydown(object sender, KeyEventArgs e)
		{
			base.DialogKeydown(sender, e);
			if (sender != this)
			{
				return;
			}
			// When this check is true the key is consumed and no shortcut below runs.
			if (Source.Utils.KeyboardExtension.IsTextInputRewrite(e))
			{
				e.Handled = true;
				return;
			}
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				Close();
				return;
			}
			if (Source.Utils.KeyboardExtension.IsShiftControlOn(e, Key.Z))
			{
				DatabaseSv.Redo(1);
				TableTrigger.ReloadData();
				return;
			}
			if (Source.Utils.KeyboardExtension.IsControlOn(e, Key.Z))
			{
				DatabaseSv.Undo(1);
				TableTrigger.ReloadData();
				return;
			}
			if (Source.Utils.KeyboardExtension.IsControlOn(e, Key.I))
			{
				TableTrigger.AddEmptyRow();
				e.Handled = true;
				return;
			}
			if (Source.Utils.KeyboardExtension.IsControlOn(e, Key.D))
			{
				TableTrigger.DuplicateRows();
				e.Handled = true;
				return;
			}
			// Delete or Backspace, alone or with only Control held, deletes the selected rows.
			if ((e.Key == Key.Delete || e.Key == Key.Back) && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control))
			{
				TableTrigger.DeleteRows();
				e.Handled = true;
			}
		}

		private void QueryEditorLostFocus()
		{
			if (SelectedRow != null && StatementColumn != null)
			{
				// A row that is about to be inserted and lacks the statement column gets that
				// column added, but only for non-empty text, and it is not passed to AddUpdateRow.
				if (SelectedRow.WillInsert && SelectedRow.AllColumns.Find((ColumnInterface o) => o.Index == StatementColumn.Index) == null)
				{
					if (!string.IsNullOrEmpty(QueryEditor.Text))
					{
						DatabaseSv.AddUndoStack(Item, RowType.Trigger, SelectedRow, StatementColumn, ActionType.Modified);
						SelectedRow.Add(StatementColumn.Name, StatementColumn.Index, 25, DataType.PG_text);
						SelectedRow.Update(QueryEditor.Text, StatementColumn.Index);
					}
				}
				else if (SelectedRow.LastRaw(StatementColumn.Index) != QueryEditor.Text)
				{
					DatabaseSv.AddUndoStack(Item, RowType.Trigger, SelectedRow, StatementColumn, ActionType.Modified);
					SelectedRow.Update(QueryEditor.Text, StatementColumn.Index);
					Item.AddUpdateRow(RowType.Trigger, SelectedRow);
				}
			}
		}

		private void QueryEditorLostFocus(object sender, RoutedEventArgs e)
		{
			QueryEditorLostFocus();
		}

		/// <summary>
		/// CancelEdit ends any grid edit before the base discard runs. The editor is then emptied
		/// and the grid reloaded.
		/// </summary>
		public override void Discard()
		{
			TableTrigger.CancelEdit();
			base.Discard();
			QueryEditor.Text = "";
			TableTrigger.ReloadData();
		}

		/// <summary>
		/// If CommitEdit fails, nothing else happens and the window stays open. Otherwise the
		/// editor text is written into the row before base.Commit, so a pending statement edit is
		/// included.
		/// </summary>
		public override void Commit()
		{
			if (!TableTrigger.CommitEdit())
			{
				return;
			}
			QueryEditorLostFocus();
			base.Commit();
			Close();
		}
	}
}
