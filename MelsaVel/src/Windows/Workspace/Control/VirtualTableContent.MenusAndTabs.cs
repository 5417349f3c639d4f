/*
 * Builds the right-click menus for the result grid's cells and column headers, runs
 * find-and-replace over the loaded rows, and writes single-cell edits back into row objects. Each
 * menu item carries its target (the cell, the column, or a HeaderSort) in CommandParameter, and
 * its Click handler reads that back when the item is chosen. Replace walks rows through
 * ReplaceTextAt, which hands each changed value to UpdateRow. UpdateRow pushes an undo entry,
 * updates the row and registers it with its table. The other public events here are thin relays
 * that re-raise events from nested content under this control's own events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Model;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
namespace MelsaVel.Source.Windows.Workspace.Control
{
	public partial class VirtualTableContent : DataGrid, PluginDelegate
	{
		/// <summary>
		/// Fills a cell context menu for the cell under the mouse. It does nothing when the click
		/// did not land on a cell, so the menu stays as it was. Otherwise it builds the items,
		/// attaches their handlers, nests the "Copy as" and "Set value" submenus, and adds
		/// everything in display order, with plugin items at the end.
		/// </summary>
		private void AddResultMenuItems(ContextMenu Menu, MouseButtonEventArgs e)
		{
			// The click can land on any element inside the cell template, so the cell is found by
			// walking out from the original source.
			DataGridCell dgc = GetDataGridCelFromCellElement(e.OriginalSource);
			if (dgc == null)
			{
				return;
			}
			var menuItem1 = new MenuItem
			{
				Header = Localizer.Localized("Copy"),
				InputGestureText = "Ctrl C",
				IsEnabled = dgc != null
			};
			var menuItem2 = new MenuItem
			{
				Header = Localizer.Localized("Copy_cell_value"),
				IsEnabled = dgc != null
			};
			var menuItem3 = new MenuItem
			{
				Header = Localizer.Localized("Copy_all_column_values"),
				IsEnabled = dgc != null
			};
			var menuItemPlainText = new MenuItem
			{
				Header = Localizer.Localized("Plain_text"),
				IsEnabled = dgc != null
			};
			var menuItemMarkdownTable = new MenuItem
			{
				Header = Localizer.Localized("Markdown_table"),
				IsEnabled = dgc != null
			};
			var menuItemTSV = new MenuItem
			{
				Header = Localizer.Localized("TSV"),
				IsEnabled = dgc != null
			};
			var menuItemTSVWithHeader = new MenuItem
			{
				Header = Localizer.Localized("TSV_with_header"),
				IsEnabled = dgc != null
			};
			var menuItemCSV = new MenuItem
			{
				Header = Localizer.Localized("CSV"),
				IsEnabled = dgc != null
			};
			var menuItemCSVWithHeader = new MenuItem
			{
				Header = Localizer.Localized("CSV_with_header"),
				IsEnabled = dgc != null
			};
			var menuItemJSON = new MenuItem
			{
				Header = Localizer.Localized("JSON"),
				IsEnabled = dgc != null
			};
			var menuItemSQL = new MenuItem
			{
				Header = Localizer.Localized("Insert_statement"),
				IsEnabled = dgc != null
			};
			var countAsItem1 = new MenuItem
			{
				Header = Localizer.Localized("Copy_as"),
				IsEnabled = dgc != null
			};
			var menuItem4 = new MenuItem
			{
				Header = Localizer.Localized("Quick_look_editor"),
				InputGestureText = "Ctrl Enter",
				IsEnabled = dgc != null
			};
			var menuItem5 = new MenuItem
			{
				Header = Localizer.Localized("Paste"),
				InputGestureText = "Ctrl V",
				IsEnabled = dgc != null
			};
			var menuItem6 = new MenuItem
			{
				Header = Localizer.Localized("Duplicate"),
				InputGestureText = "Ctrl D",
				IsEnabled = dgc != null
			};
			var menuItem7 = new MenuItem
			{
				Header = Localizer.Localized("Export_result_dots"),
				IsEnabled = dgc != null
			};
			var menuItem8 = new MenuItem
			{
				Header = Localizer.Localized("Delete_rows"),
				InputGestureText = "Delete",
				IsEnabled = dgc != null
			};
			var menuItem10 = new MenuItem
			{
				Header = Localizer.Localized("Set_value"),
				IsEnabled = dgc != null
			};
			var menuItemSetValueNull = new MenuItem
			{
				Header = Localizer.Localized("NULL"),
				IsEnabled = dgc != null,
				CommandParameter = dgc
			};
			var menuItemSetValueEmpty = new MenuItem
			{
				Header = Localizer.Localized("EMPTY"),
				IsEnabled = dgc != null,
				CommandParameter = dgc
			};
			var menuItemSetValueDefault = new MenuItem
			{
				Header = Localizer.Localized("DEFAULT"),
				IsEnabled = dgc != null,
				CommandParameter = dgc
			};
			// Starts disabled and is enabled further down only when the column holds date/time
			// values.
			var menuItemSetValueNow = new MenuItem
			{
				Header = Localizer.Localized("NOW()"),
				IsEnabled = false,
				CommandParameter = dgc
			};

			// The plain Copy item and the TSV entry share the CopyAsTSV handler, so Ctrl C and
			// "Copy as TSV" produce the same text.
			menuItem8.Click += DeleteRows;
			menuItemTSV.Click += CopyAsTSV;
			menuItemTSVWithHeader.Click += CopyAsTSVWithHeader;
			menuItemCSV.Click += CopyAsCSV;
			menuItem1.Click += CopyAsTSV;
			menuItem5.Click += PasteRows;
			menuItem2.Click += CopyCellValue;
			menuItem3.Click += CopyColumnValues;
			menuItem4.Click += ViewQuickLook;
			menuItem6.Click += DuplicateRows;
			menuItemSQL.Click += CopyAsSQL;
			menuItemJSON.Click += CopyAsJSON;
			menuItem7.Click += ExportCurrentPage;
			menuItemMarkdownTable.Click += CopyAsMarkdownTable;
			menuItemPlainText.Click += CopyAsPlainText;
			menuItemCSVWithHeader.Click += CopyAsCSVWithHeader;
			// All four Set value entries share one handler, and each carries the cell as its
			// CommandParameter.
			menuItemSetValueNull.Click += SetValue;
			menuItemSetValueEmpty.Click += SetValue;
			menuItemSetValueDefault.Click += SetValue;
			menuItemSetValueNow.Click += SetValue;

			// With a null argument the position is taken relative to the root element. Together
			// with the cell, it is passed to the quick look handler so it can place its editor
			// near the click.
			var p = e.GetPosition(null);
			menuItem4.CommandParameter = new Tuple<Point, DataGridCell>(p, dgc);
			if (dgc != null)
			{
				// Column-specific parameters can only be built when the grid column is a
				// TBTextColumn. For other column types, the Copy column values and Copy cell value
				// items keep no parameter.
				var col = dgc.Column as TBTextColumn;
				if (col != null)
				{
					var c = col.Column;
					menuItem3.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(c, dgc);
					menuItemSetValueNow.IsEnabled = c != null && c.IsMoment();
					menuItem2.CommandParameter = dgc;
				}
			}

			countAsItem1.Items.Add(menuItemPlainText);
			countAsItem1.Items.Add(new Separator());
			countAsItem1.Items.Add(menuItemJSON);
			countAsItem1.Items.Add(new Separator());
			countAsItem1.Items.Add(menuItemMarkdownTable);
			countAsItem1.Items.Add(new Separator());
			countAsItem1.Items.Add(menuItemTSV);
			countAsItem1.Items.Add(menuItemTSVWithHeader);
			countAsItem1.Items.Add(new Separator());
			countAsItem1.Items.Add(menuItemCSV);
			countAsItem1.Items.Add(menuItemCSVWithHeader);
			countAsItem1.Items.Add(new Separator());
			countAsItem1.Items.Add(menuItemSQL);

			menuItem10.Items.Add(menuItemSetValueEmpty);
			menuItem10.Items.Add(new Separator());
			menuItem10.Items.Add(menuItemSetValueNull);
			menuItem10.Items.Add(menuItemSetValueDefault);
			// The NOW() entry and its separator are added only for date/time columns, so other
			// columns never show them.
			if (dgc != null)
			{
				var col = dgc.Column as TBTextColumn;
				if (col != null)
				{
					var c = col.Column;
					if (c != null && c.IsMoment())
					{
						menuItem10.Items.Add(new Separator());
						menuItem10.Items.Add(menuItemSetValueNow);
					}
				}
			}

			Menu.Items.Add(menuItem4);
			Menu.Items.Add(new Separator());
			Menu.Items.Add(menuItem5);
			Menu.Items.Add(menuItem6);
			Menu.Items.Add(new Separator());
			Menu.Items.Add(menuItem10);
			Menu.Items.Add(new Separator());
			Menu.Items.Add(menuItem1);
			Menu.Items.Add(menuItem2);
			Menu.Items.Add(menuItem3);
			Menu.Items.Add(countAsItem1);
			Menu.Items.Add(new Separator());
			Menu.Items.Add(menuItem7);
			Menu.Items.Add(new Separator());
			Menu.Items.Add(menuItem8);

			// Plugin items registered under "data" receive this grid as their delegate, and they
			// are appended after every built-in item.
			var menuPlugins = PluginService.GetPluginMenuItems("data", this);
			if (menuPlugins.Count > 0) {
				foreach (var menuPlugin in menuPlugins)
				{
					Menu.Items.Add(menuPlugin);
				}
			}
		}

		/// <summary>
		/// Refreshes an existing cell menu before it opens. It finds items by their localized
		/// header text, enables them only when the click hit a cell, and repoints every Set value
		/// sub-item at the current cell. The cell may be null here, and then null is stored as the
		/// parameter.
		/// </summary>
		private void PreviewMetaContextMenu(MouseButtonEventArgs e, ContextMenu ctxMenu)
		{
			var item1 = FindMenuItem(ctxMenu, Localizer.Localized("Copy"));
			var item2 = FindMenuItem(ctxMenu, Localizer.Localized("Duplicate"));
			var item3 = FindMenuItem(ctxMenu, Localizer.Localized("Delete"));
			var item10 = FindMenuItem(ctxMenu, Localizer.Localized("Set_value"));
			var dgc = GetDataGridCelFromCellElement(e.OriginalSource);
			var isDgcNotNull = dgc != null;

			if (item1 != null)
			{
				item1.IsEnabled = isDgcNotNull;
			}
			if (item2 != null)
			{
				item2.IsEnabled = isDgcNotNull;
			}
			if (item3 != null)
			{
				item3.IsEnabled = isDgcNotNull;
			}
			if (item10 != null)
			{
				item10.IsEnabled = isDgcNotNull;
				foreach (var item in item10.Items)
				{
					var menuItem = item as MenuItem;
					if (menuItem != null)
					{
						menuItem.CommandParameter = dgc;
					}
				}
			}
		}

		/// <summary>
		/// Builds the column header menu. Every item's parameter comes from the header's
		/// TBTextColumn. Sort items carry a HeaderSort with the direction to apply, and Remove sort
		/// uses Unsorted. The multi-column entries use ExecuteSortMultipleColumns, while the others
		/// use ExecuteSortColumn.
		/// </summary>
		private ContextMenu CreateHeaderContextMenu(DataGridColumnHeader header)
		{
			ContextMenu headerContextMenu = new ContextMenu();
			var menuItemCopyName = Localizer.SetLocalizedHeader(new MenuItem
			{
				Header = "Copy name"
			}, "Copy_name");
			var menuItemFilterWithColumn = Localizer.SetLocalizedHeader(new MenuItem
			{
				Header = "Filter with column"
			}, "Filter_with_column");
			var menuItemHideThisColumn = Localizer.SetLocalizedHeader(new MenuItem
			{
				Header = "Hide this column"
			}, "Hide_this_column");
			var menuItemSrotAsc = new MenuItem
			{
				Header = Localizer.Localized("Menu_Sort_Ascending")
			};
			var menuItemSortDesc = new MenuItem
			{
				Header = Localizer.Localized("Menu_Sort_Descending")
			};
			var menuItemSortMultiCol = new MenuItem
			{
				Header = Localizer.Localized("Menu_Sort_multiple_Columns")
			};
			var menuItemSrotAsc2 = new MenuItem
			{
				Header = Localizer.Localized("Menu_Ascending")
			};
			var menuItemSortDesc2 = new MenuItem
			{
				Header = Localizer.Localized("Menu_Descending")
			};
			var menuItemRemoveSort = Localizer.SetLocalizedHeader(new MenuItem
			{
				Header = "Remove sort"
			}, "Remove_sort");
			var menuItemResetColumnPositions = Localizer.SetLocalizedHeader(new MenuItem
			{
				Header = "Reset column positions"
			}, "Reset_column_positions");
			var menuItemResetColumnWidths = Localizer.SetLocalizedHeader(new MenuItem
			{
				Header = "Reset column widths"
			}, "Reset_column_widths");

			menuItemCopyName.Click += CopyHeaderName;
			menuItemFilterWithColumn.Click += FilterWidthColumn;
			menuItemHideThisColumn.Click += HideColumn;
			menuItemSrotAsc.Click += ExecuteSortColumn;
			menuItemSortDesc.Click += ExecuteSortColumn;
			menuItemRemoveSort.Click += ExecuteSortColumn;
			menuItemResetColumnPositions.Click += ResetColumnPositions;
			menuItemResetColumnWidths.Click += ResetColumnWidths;
			menuItemSrotAsc2.Click += ExecuteSortMultipleColumns;
			menuItemSortDesc2.Click += ExecuteSortMultipleColumns;

			// When the header's column is not a TBTextColumn, the items are still shown but carry
			// no parameter. The handlers then find nothing to act on and return.
			var col = header.Column as TBTextColumn;
			if (col != null)
			{
				menuItemCopyName.CommandParameter = col;
				menuItemFilterWithColumn.CommandParameter = col;
				menuItemHideThisColumn.CommandParameter = col;
				menuItemSrotAsc.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Acending);
				menuItemSortDesc.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Descending);
				menuItemRemoveSort.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Unsorted);
				menuItemSrotAsc2.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Acending);
				menuItemSortDesc2.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Descending);
			}

			menuItemSortMultiCol.Items.Add(menuItemSrotAsc2);
			menuItemSortMultiCol.Items.Add(menuItemSortDesc2);

			headerContextMenu.Items.Add(menuItemCopyName);
			headerContextMenu.Items.Add(new Separator());
			// Filter and Hide are offered only when the grid is bound to a TableDataController,
			// because only that context uses the column filter and hide handlers.
			if (DataContext is TableDataController)
			{
				headerContextMenu.Items.Add(menuItemFilterWithColumn);
				headerContextMenu.Items.Add(menuItemHideThisColumn);
				headerContextMenu.Items.Add(new Separator());
			}
			headerContextMenu.Items.Add(menuItemResetColumnPositions);
			headerContextMenu.Items.Add(menuItemResetColumnWidths);
			headerContextMenu.Items.Add(new Separator());
			headerContextMenu.Items.Add(menuItemSrotAsc);
			headerContextMenu.Items.Add(menuItemSortDesc);
			headerContextMenu.Items.Add(menuItemSortMultiCol);
			headerContextMenu.Items.Add(new Separator());
			headerContextMenu.Items.Add(menuItemRemoveSort);
			return headerContextMenu;
		}

		/// <summary>
		/// A reduced header menu for the overview grid that offers only copying the column name and
		/// single-column sorting.
		/// </summary>
		private ContextMenu CreateOverviewHeaderContextMenu(DataGridColumnHeader header)
		{
			ContextMenu headerContextMenu = new ContextMenu();
			var menuItemCopyName = Localizer.SetLocalizedHeader(new MenuItem(), "Copy_name");
			var menuItemSrotAsc = new MenuItem
			{
				Header = "ASC"
			};
			var menuItemSortDesc = new MenuItem
			{
				Header = "DESC"
			};
			var menuItemRemoveSort = Localizer.SetLocalizedHeader(new MenuItem(), "Remove_sort");

			menuItemCopyName.Click += CopyHeaderName;
			menuItemSrotAsc.Click += ExecuteSortColumn;
			menuItemSortDesc.Click += ExecuteSortColumn;
			menuItemRemoveSort.Click += ExecuteSortColumn;

			var col = header.Column as TBTextColumn;
			if (col != null)
			{
				menuItemCopyName.CommandParameter = col;
				menuItemSrotAsc.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Acending);
				menuItemSortDesc.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Descending);
				menuItemRemoveSort.CommandParameter = new HeaderSort(col.Column, HeaderSortDirection.Unsorted);
			}

			headerContextMenu.Items.Add(menuItemCopyName);
			headerContextMenu.Items.Add(new Separator());
			headerContextMenu.Items.Add(menuItemSrotAsc);
			headerContextMenu.Items.Add(menuItemSortDesc);
			headerContextMenu.Items.Add(new Separator());
			headerContextMenu.Items.Add(menuItemRemoveSort);
			return headerContextMenu;
		}

		private void HideColumn(object sender, RoutedEventArgs e)
		{
			var item = sender as MenuItem;
			if (item != null)
			{
				var col = item.CommandParameter as TBTextColumn;
				if (col != null)
				{
					// Raises HideColumnHandler with the column name as the sender and null
					// arguments.
					HideColumnHandler?.Invoke(col.Column.Name, null);
				}
			}
		}

		private void FilterWidthColumn(object sender, RoutedEventArgs e)
		{
			var item = sender as MenuItem;
			if (item != null)
			{
				var col = item.CommandParameter as TBTextColumn;
				if (col != null) {
					// Passes the column name as the sender of FilterColumnHandler, with null
					// arguments.
					FilterColumnHandler?.Invoke(col.Column.Name, null);
				}
			}
		}

		private void CopyHeaderName(object sender, RoutedEventArgs e)
		{
			var item = sender as MenuItem;
			if (item != null)
			{
				var col = item.CommandParameter as TBTextColumn;
				if (col != null)
				{
					SystemService.TrySaveToClipboard(col.Column.Name);
				}
			}
		}

		private void ResetColumnPositions(object sender, RoutedEventArgs e)
		{
			ResetColumnPositions();
			e.Handled = true;
		}

		/// <summary>
		/// Resets column order but keeps widths. The current widths are captured before the columns
		/// are cleared, and the saved position map is emptied. The columns are then rebuilt from
		/// FilteredColumns and the data is reloaded.
		/// </summary>
		private void ResetColumnPositions()
		{
			CachedColumnSize = BuildCurrentColumnSizes();
			CachedColumnPosition = new Dictionary<string, int>();
			HideResetColumnLayoutButton();
			Columns.Clear();
			Source.Columns.Clear();
			LoadColumns(FilteredColumns);
			ReloadData();
		}

		private void ResetColumnWidths(object sender, RoutedEventArgs e)
		{
			ResetColumnWidths();
			e.Handled = true;
		}

		/// <summary>
		/// The mirror of ResetColumnPositions: it keeps the current positions and empties the saved
		/// widths.
		/// </summary>
		private void ResetColumnWidths()
		{
			CachedColumnPosition = BuildCurrentColumnPositions();
			CachedColumnSize = new Dictionary<string, DataGridLength>();
			// ToList copies FilteredColumns into its own list before the grid and source columns
			// are cleared, so LoadColumns gets the columns as they stood before the clear.
			var filteredColumns = FilteredColumns.ToList();
			HideResetColumnLayoutButton();
			Columns.Clear();
			Source.Columns.Clear();
			LoadColumns(filteredColumns);
			ReloadData();
		}

		#region Search

		/// <summary>
		/// In replace-all mode, each row gets at most one replacement, because ReplaceTextAt stops
		/// after the first column it changes. In single mode, the search starts at the selected row
		/// (or the first row) and wraps around the list. The error sound plays when nothing was
		/// changed.
		/// </summary>
		public void Replace(string fromWord, string toWord, string column, string op, bool matchCases, bool isReplaceAll)
		{
			if (isReplaceAll)
			{
				bool dirty = false;
				// Loops over ResRows.Count but addresses rows by index through GetRowInterfaceAt,
				// the same indexing the single-row path uses.
				for (int i = 0; i < ResRows.Count; i++)
				{
					dirty |= ReplaceTextAt(i, fromWord, toWord, column, op, matchCases);
				}
				if (!dirty)
				{
					SystemService.PlayErrorSound();
				}
			} else {
				var item = SelectedItem;
				if (SelectedItem == null && Items.Count > 0)
				{
					item = Items[0];
				}

				if (item == null)
				{
					return;
				}

				int i = Items.IndexOf(item);

				if (ReplaceTextAt(i, fromWord, toWord, column, op, matchCases))
				{
					SelectedItem = item;
					ScrollToSelectedItem();
					return;
				}

				// Visits every other row once, in a cycle. For example, with 3 items and i = 1, j
				// takes the values 2 and then 0, and the loop stops when it comes back to 1. With
				// 1 item, the first next index is 0 == i, so the loop body never runs.
				for (int j = GetNextIndexOrReturnTop(i); j != i; j = GetNextIndexOrReturnTop(j))
				{
					if (ReplaceTextAt(j, fromWord, toWord, column, op, matchCases))
					{
						SelectedItem = Items[j];
						ScrollToSelectedItem();
						return;
					}
				}

				SystemService.PlayErrorSound();
			}
		}

		/// <summary>
		/// Returns the next row index, wrapping to 0 after the last item. The loop above uses this
		/// to cycle through the rows.
		/// </summary>
		int GetNextIndexOrReturnTop(int index)
		{
			if (index + 1 < Items.Count)
			{
				return index + 1;
			}
			return 0;
		}

		/// <summary>
		/// Tries a replacement on one row and returns true only when a value actually changed. In
		/// "Any column" mode, it takes the first searchable column whose value matches and whose
		/// replaced text differs from LastRaw. Otherwise it looks up the one column with the given
		/// name. Null cell values and unknown column names yield false.
		/// </summary>
		bool ReplaceTextAt(int rowIndex, string fromWord, string toWord, string column, string op, bool matchCases)
		{
			RowInterface row = GetRowInterfaceAt(rowIndex);
			if (row != null)
			{
				// The special column name is compared in its localized form, so this must match
				// the label the search UI offers.
				if (column == Localizer.Localized("Any_column"))
				{
					foreach (var col in ResColumns)
					{
						if (CanFindWithColumn(col))
						{
							string value = row.Raw(col.Index);
							if (value != null)
							{
								if(StringUtils.Match(value, fromWord, op, matchCases))
								{
									string replaced = StringUtils.Replace(value, fromWord, toWord, op, matchCases);
									// Comparing with LastRaw rather than the current raw value
									// skips replacements that would just give back the last stored
									// value. This keeps replace-all from counting them as changes.
									if (replaced != row.LastRaw(col.Index))
									{
										UpdateRow(rowIndex, col, replaced);
										return true;
									}
								}
							}
						}
					}
				} else
				{
					ColumnInterface col = ResColumns.Find(o =>
					{
						return o.Name == column;
					});
					if (col != null)
					{
						if (CanFindWithColumn(col))
						{
							string value = row.Raw(col.Index);
							if (value != null)
							{
								if (StringUtils.Match(value, fromWord, op, matchCases))
								{
									string replaced = StringUtils.Replace(value, fromWord, toWord, op, matchCases);
									if (replaced != row.LastRaw(col.Index))
									{
										UpdateRow(rowIndex, col, replaced);
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Boolean, binary and date/time columns are left out of text search and replace.
		/// </summary>
		bool CanFindWithColumn(ColumnInterface column)
		{
			return !(column.IsBool() || column.IsBytea() || column.IsMoment());
		}

		#endregion

		#region Editing

		/// <summary>
		/// Writes one edited value into a row and registers the row as updated with its table.
		/// Invalid rows or columns show an error, and a missing table shows an error and reloads
		/// the row to discard the edit. Row and undo changes happen only after those checks pass.
		/// </summary>
		void UpdateRow(int rowIndex, ColumnInterface col, string newValue)
		{
			RowInterface row = GetRowInterfaceAt(rowIndex);
			if (row == null || col == null)
			{
				Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
				return;
			}

			// Nothing is recorded when the value equals the last stored one. An empty value is
			// also ignored while the grid is not in a modified state.
			if (newValue == row.LastRaw(col.Index) || (string.IsNullOrEmpty(newValue) && !IsModified))
			{
				return;
			}

			var type = GetQueryTable(col);

			// Without a resolved table there is nowhere to send the update. The row is reloaded so
			// the cell shows its stored value again.
			if (type.Table == null)
			{
				Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
				if (rowIndex >= 0)
				{
					ReloadRow(rowIndex);
				}
				return;
			}
			// The undo entry is pushed while the row still holds its previous value, before any
			// Update call below.
			DatabaseSv.AddUndoStack(type.Table, type.Type, row, col, ActionType.Modified);
			// String columns store the text as given, so an empty string or the word NULL stays
			// literal. For other columns, "" or "null" in any letter case becomes a real null.
			if (col.IsString())
			{
				row.Update(newValue, col.Index);
			}
			else if (newValue == "" || newValue.ToUpper() == "NULL")
			{
				row.Update(null, col.Index);
			}
			else
			{
				if (col.IsMoment())
				{
					// CURRENT_TIMESTAMP or NOW(), compared case-insensitively, is stored through
					// UpdateConstant instead of as a literal value.
					if (newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()")
					{
						row.UpdateConstant(newValue, col.Index);
					}
					else
					{
						row.Update(newValue, col.Index);
					}
				}
				else
				{
					row.Update(newValue, col.Index);
				}
			}
			type.Table.AddUpdateRow(type.Type, row);
			// A negative index skips the reload and the RowDataChanged event, but the table still
			// received the update above.
			if (rowIndex >= 0)
			{
				ReloadRow(rowIndex);
				RowDataChanged?.Invoke(this, null);
			}
		}

		#endregion

		#region Scrolls

		void ScrollToSelectedItem()
		{
			// The layout is brought up to date first so that ScrollIntoView works from the current
			// row containers after the selection changed.
			UpdateLayout();
			ScrollIntoView(SelectedItem);
		}

		#endregion
		#region Events

		public event SelectedRowsEventHandler ContentRowsChanged;
		public event EventHandler SelectedItemClosed;
		public event EventHandler ValidateActionControls;
		public event EventHandler BuildTitle;
		public event EventHandler CustomQuerySave;

		private void ContentTabBuildTitle(object sender, EventArgs e)
		{
			BuildTitle?.Invoke(sender, e);
		}

		private void ContentTabSelectedRowsChanged(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
		{
			ContentRowsChanged?.Invoke(rows, columns, type, item);
		}

		private void ContentTabSelectedItemClosed(object sender, EventArgs e)
		{
			SelectedItemClosed?.Invoke(sender, e);
		}

		private void CustomQuerySaveQuery(object sender, EventArgs e)
		{
			CustomQuerySave?.Invoke(sender, e);
		}

		private void OpenRowDetail(object sender, EventArgs e)
		{
			OpenRowDetailHandler?.Invoke(sender, e);
		}

		private void ValidateActions(object sender, EventArgs e)
		{
			ValidateActionControls?.Invoke(sender, e);
		}

		#endregion
		#region Utils

		/// <summary>
		/// Finds the DataGridCell for an element hit by the mouse. It checks the element itself
		/// first, then walks up the visual tree. Because Grid, Border and TextBlock are all
		/// DependencyObjects, the later template-parent checks run only when the upward search
		/// found nothing. It returns null when no route leads to a cell.
		/// </summary>
		DataGridCell GetDataGridCelFromCellElement(object element)
		{
			var cell = element as DataGridCell;
			if (cell != null)
			{
				return cell;
			}

			var dependencyObject = element as DependencyObject;
			if (dependencyObject != null)
			{
				var PossibleDataGridCell = ViewUtils.VisualUpwardSearch<DataGridCell>(dependencyObject);
				if (PossibleDataGridCell != null)
				{
					return PossibleDataGridCell;
				}
			}

			var grid = element as Grid;
			if (grid != null)
			{
				var contentPresenter = grid.TemplatedParent as ContentPresenter;
				if (contentPresenter != null)
				{
					var dataGridCell = contentPresenter.Parent as DataGridCell;
					if (dataGridCell != null)
					{
						return dataGridCell;
					}
				}
			}

			var border = element as Border;
			if (border != null)
			{
				var dataGridCell = border.TemplatedParent as DataGridCell;
				if (dataGridCell != null)
				{
					return dataGridCell;
				}
			}

			var textBlock = element as TextBlock;
			if (textBlock != null)
			{
				var c = GetDataGridCell(textBlock);
				if (c != null)
				{
					return c;
				}
			}

			return null;
		}

		/// <summary>
		/// Maps a cell info (row item plus column) to its cell container. It returns null when the
		/// row has no generated container, for example when the row is virtualized out of view, or
		/// when the column is not in Columns.
		/// </summary>
		private DataGridCell FindDataGridCellFromCellInfo(DataGridCellInfo cellInfo)
		{
			DataGridCell datagridCell = null;
			var row = (DataGridRow)ItemContainerGenerator.ContainerFromItem(cellInfo.Item);

			if (row != null)
			{
				// The column's position in Columns is used as the container index inside the row's
				// cells presenter.
				int indexOfColumn = Columns.IndexOf(cellInfo.Column);

				if (indexOfColumn > -1)
				{
					var presenter = ViewUtils.VisualDownwardSearch<DataGridCellsPresenter>(row);
					datagridCell = presenter?.ItemContainerGenerator.ContainerFromIndex(indexOfColumn) as DataGridCell;
				}
			}
			return datagridCell;
		}

		#endregion

		/// <summary>
		/// Clears the cached cell style, then builds a new style for each TBTextColumn, so a theme
		/// change applies to cells already shown. Columns of other types keep their current style.
		/// </summary>
		public void ReloadTheme()
		{
			CachedFastCellStyle = null;
			foreach (var column in Columns)
			{
				var txt = column as TBTextColumn;
				if (txt != null)
				{
					txt.CellStyle = GenerateCellStyleFor(txt.Column);
				}
			}
		}
	}
}
