/*
 * Lets the user fill in values for the SQL variables passed in, and keeps those values in the app
 * settings between uses. LoadData merges the passed list with the settings cache into one grid row
 * per distinct name: editable rows for the passed variables, prefilled from the cache, then
 * read-only rows for cached names the passed list lacks. Key handlers drive editing from the
 * keyboard. Ctrl+Enter runs ApplyVariables, which commits the open edit and writes editable rows
 * back to the cache. It then copies each value onto every passed variable of that name and sets
 * the result GetVariableValues returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class VariablesWindow : Window
    {
        /// <summary>
        /// True between the grid's BeginningEdit and CellEditEnding events; the key handler reads
        /// it to choose between committing and starting an edit, and to let Up, Down and Tab keep
        /// editing on another row.
        /// </summary>
        private bool IsEditing = false;
        /// <summary>
        /// The list given by the caller; ApplyVariables writes the entered values into these same
        /// objects, so the caller reads the answers from its own list after GetVariableValues
        /// returns.
        /// </summary>
        public List<SQLVariable> Variables { get; }
        /// <summary>
        /// Stays false unless ApplyVariables runs, so closing by Escape or the close handler
        /// reports that nothing was applied.
        /// </summary>
        private bool Result = false;

        public VariablesWindow(List<SQLVariable> variables)
        {
            this.InitializeComponent();
            this.Variables = variables;
            
            // SetResourceReference binds the row colours to resource keys, so they follow later
            // changes to those resources.
            TableData.SetResourceReference(DataGrid.RowBackgroundProperty, "DataGridRowBackgroundColorBrush");
            TableData.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "DataGridAlternatingRowBackgroundColorBrush");

            TableData.HeadersVisibility = DataGridHeadersVisibility.Column;
            TableData.ColumnWidth = 150;
            // Rows are fixed to what LoadData builds; the user can't add or remove them in the
            // grid.
            TableData.CanUserAddRows = false;
            TableData.CanUserDeleteRows = false;
            TableData.AutoGenerateColumns = false;
            TableData.EnableRowVirtualization = true;
            TableData.EnableColumnVirtualization = true;
            // Enable alternating row colors
            TableData.AlternationCount = 2;
            
            // PreviewKeyDown sees keys before the grid's own handling, so the Handled flags set
            // there suppress the grid's default Enter, Tab and arrow behaviour; the two edit
            // events keep IsEditing in step with the grid.
            this.TableData.PreviewKeyDown += new KeyEventHandler(this.TableDataPreviewKeyDown);
            this.TableData.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(this.TableDataCellBeginEdit);
            this.TableData.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.TableDataCellEditEnd);

            // Rows are built before the window is shown, so WindowLoaded has a first row to start
            // editing.
            LoadData();

            this.Loaded += this.WindowLoaded;
        }

        /// <summary>
        /// Blocks on the modal dialog and returns true only when the user applied the values; on
        /// true the new values are already in Variables.
        /// </summary>
        public bool GetVariableValues()
        {
            this.ShowDialog();
            return this.Result;
        }

        /// <summary>
        /// Builds the grid source in two passes, with cachedVNames as the set of names already
        /// given a row, so each name appears once. Example: passed [a, b, a] and cache [a=1, c=2]
        /// give rows a (value 1, Count 2), b (empty, Count 1), then c (value 2, Count 0,
        /// read-only).
        /// </summary>
        private void LoadData()
        {
            List<SQLVariable> cachedVariables = LoadCachedVariables();
            List<string> cachedVNames = new List<string>();

            List<VariableRow> rows = new List<VariableRow>();
            foreach (MelsaVel.Source.Models.SQLVariable variable in this.Variables)
            {
                if (!cachedVNames.Contains(variable.Name))
                {
                    // A name missing from the cache starts with an empty value; ValuePlaceholder
                    // starts with the same value.
                    string cachedValue = cachedVariables.Find(o => o.Name == variable.Name)?.Value ?? string.Empty;
                    // Count is how many times the name occurs in the passed list, so repeated uses
                    // of one variable share one row.
                    VariableRow row = new VariableRow()
                    {
                        Name = variable.Name,
                        Value = cachedValue,
                        Count = this.Variables.FindAll(o => o.Name == variable.Name).Count,
                        ValuePlaceholder = cachedValue
                    };

                    rows.Add(row);
                    cachedVNames.Add(variable.Name);
                }
            }

            // Second pass adds cached names the passed list lacks; they are read-only, so they are
            // neither saved back nor applied, and their Count is 0 since the name is absent from
            // Variables.
            foreach (MelsaVel.Source.Models.SQLVariable variable in cachedVariables)
            {
                if (!cachedVNames.Contains(variable.Name))
                {
                    VariableRow row = new VariableRow()
                    {
                        Name = variable.Name,
                        Value = variable.Value,
                        Count = this.Variables.FindAll(o => o.Name == variable.Name).Count,
                        ValuePlaceholder = variable.Value,
                        IsReadOnly = true
                    };

                    rows.Add(row);
                    cachedVNames.Add(variable.Name);
                }
            }

            TableData.ItemsSource = rows;
        }

        /// <summary>
        /// Reads each non-null settings entry as a dictionary with name and value keys, skipping
        /// entries whose name is empty; the other two SQLVariable arguments are passed as 0.
        /// </summary>
        private List<SQLVariable> LoadCachedVariables()
        {
            List<SQLVariable> variables = new List<SQLVariable>();
            foreach (var row in AppDelegate.AppSetting.Variables)
            {
                if (row != null)
                {
                    var dict = row as Dictionary<string, string>;
                    string name = dict["name"]?.ToString() ?? string.Empty;
                    string value = dict["value"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(name))
                    {
                        SQLVariable variable = new SQLVariable(name, value, 0, 0);
                        variables.Add(variable);
                    }
                }
            }

            return variables;
        }

        /// <summary>
        /// Upserts each editable row into the settings list: the first entry with the same name
        /// gets the new value, otherwise a new name/value entry is appended. Read-only rows are
        /// skipped since they come from that list already. Settings are saved once, after all rows.
        /// </summary>
        private void SaveCachedVariables()
        {
            if (TableData.ItemsSource is List<VariableRow> rows)
            {
                foreach (VariableRow row in rows)
                {
                    if (!row.IsReadOnly)
                    {
                        bool isAdded = false;

                        foreach (var r in AppDelegate.AppSetting.Variables)
                        {
                            if (r != null)
                            {
                                var dict = r as Dictionary<string, string>;
                                string name = dict["name"]?.ToString() ?? "";

                                if (name == row.Name)
                                {
                                    dict["value"] = row.Value;
                                    isAdded = true;
                                    break;
                                }
                            }
                        }
                        
                        if (!isAdded)
                        {
                            AppDelegate.AppSetting.Variables.Add(new Dictionary<string, string>() { { "name", row.Name }, { "value", row.Value }});
                        }
                    }
                }

                AppDelegate.AppSetting.Save();
            }
        }

        /// <summary>
        /// Moves the grid's current cell and selection to the given row and column indexes, then
        /// opens an editor there. CancelEdit first drops any open edit so BeginEdit isn't applied
        /// to the old cell; row must be within Items.
        /// </summary>
        private void BeginEditingAt(int row, int column)
        {
            TableData.Focus();
            TableData.CancelEdit();

            TableData.CurrentCell = new DataGridCellInfo(TableData.Items[row], TableData.Columns[column]);
            TableData.SelectedItem = TableData.Items[row];
            TableData.BeginEdit();
        }

        /// <summary>
        /// Refuses edits on read-only rows, so cached-only values can't be changed here; IsEditing
        /// is set only when the edit goes ahead.
        /// </summary>
        private void TableDataCellBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Row.DataContext is VariableRow row && row.IsReadOnly)
            {
                e.Cancel = true;
                return;
            }

            IsEditing = true;
        }

        private void TableDataCellEditEnd(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Reads the text from the TextBox under the cell's editing element and writes it to
            // the bound row only when it differs.
            TextBox textBox = e.EditingElement.VisualDownwardSearch<TextBox>();
            if (textBox != null)
            {
                if ((e.Row.DataContext as VariableRow) is { } row && row.Value != textBox.Text)
                {
                    row.Value = textBox.Text;
                }
            }

            IsEditing = false;
        }

        private void TableDataPreviewKeyDown(object sender, KeyEventArgs keyArgs)
        {
            // Enter with Ctrl applies everything; plain Enter toggles between opening and
            // committing the current cell's edit, marked handled so the grid doesn't also move to
            // the next row.
            if (keyArgs.Key == Key.Return || keyArgs.Key == Key.Return)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    ApplyVariables(sender, keyArgs);
                }
                else if (sender is DataGrid dataGrid)
                {
                    // In cell selection modes, focus is also moved one cell down before the edit
                    // toggle.
                    if (dataGrid.SelectionUnit == DataGridSelectionUnit.Cell || dataGrid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
                    {
                        if (Keyboard.FocusedElement is UIElement element)
                        {
                            element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                        }
                    }

                    if (IsEditing)
                    {
                        dataGrid.CommitEdit();
                    }
                    else
                    {
                        dataGrid.BeginEdit();
                    }

                    keyArgs.Handled = true;
                }
            }
            else if (keyArgs.Key == Key.Escape)
            {
                // Escape closes without applying, so Result stays false.
                this.Close();
            }
            else if (keyArgs.Key == Key.Down && IsEditing)
            {
                // While editing, Down moves the editor to column 1 of the next row; at the last
                // row nothing moves, but the key is still handled.
                if (TableData.SelectedIndex < TableData.Items.Count - 1)
                {
                    BeginEditingAt(TableData.SelectedIndex + 1, 1);
                }

                keyArgs.Handled = true;
            }
            else if (keyArgs.Key == Key.Up && IsEditing)
            {
                if (TableData.SelectedIndex > 0)
                {
                    BeginEditingAt(TableData.SelectedIndex - 1, 1);
                }

                keyArgs.Handled = true;
            }
            else if (keyArgs.Key == Key.Tab)
            {
                // Tab from column 1 moves a row down, or up with Shift; from any other column it
                // stays on the same row and goes to column 1. Example: on row 2 in column 1, Tab
                // goes to row 3 and Shift+Tab to row 1; on row 0, Shift+Tab gives -1, which fails
                // the range check, so nothing moves.
                int row = TableData.SelectedIndex;
                if (TableData.CurrentCell.Column.DisplayIndex == 1)
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        row = TableData.SelectedIndex - 1;
                    }
                    else
                    {
                        row = TableData.SelectedIndex + 1;
                    }
                }

                if (row >= 0 && row < TableData.Items.Count)
                {
                    // An edit in progress continues on the target cell; otherwise only focus and
                    // selection move.
                    if (IsEditing)
                    {
                        BeginEditingAt(row, 1);
                    }
                    else
                    {
                        TableData.Focus();
                        TableData.CurrentCell = new DataGridCellInfo(TableData.Items[row], TableData.Columns[1]);
                        TableData.SelectedItem = TableData.Items[row];
                    }
                }

                keyArgs.Handled = true;
            }
            else if (keyArgs.Key == Key.Delete || keyArgs.Key == Key.Back)
            {
                // Ctrl+Delete or Ctrl+Backspace clears the cache; without Ctrl these keys fall
                // through to the grid.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Cleanup(sender, keyArgs);
                }
            }
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Empties every cached variable in settings and saves, then drops the read-only rows,
        /// which existed only because of the cache. Editable rows keep their current values in the
        /// grid and are written back to the cache if ApplyVariables runs later.
        /// </summary>
        private void Cleanup(object sender, RoutedEventArgs e)
        {
            AppDelegate.AppSetting.Variables.Clear();
            AppDelegate.AppSetting.Save();
            
            if (TableData.ItemsSource is List<VariableRow> rows)
            {
                TableData.ItemsSource = rows.FindAll(o => !o.IsReadOnly);
            }
        }

        /// <summary>
        /// Order matters: CommitEdit must run first, so that CellEditEnding copies any text still
        /// in an open editor into its row before the rows are saved and applied.
        /// </summary>
        private void ApplyVariables(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            TableData.CommitEdit();

            SaveCachedVariables();

            if (TableData.ItemsSource is List<VariableRow> rows)
            {
                foreach (VariableRow row in rows)
                {
                    if (!row.IsReadOnly)
                    {
                        // Every passed variable with the row's name gets the value, so repeated
                        // uses of one name all receive it.
                        foreach (SQLVariable variable in this.Variables)
                        {
                            if (variable.Name == row.Name)
                            {
                                variable.Value = row.Value;
                            }
                        }
                    }
                }
            }

            Result = true;
            Close();
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held down, so the window is dragged only on
            // a left-button press.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Opens the editor in column 1 of the first row as soon as the window appears, so the user
        /// can type at once.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            BeginEditingAt(0, 1);
        }
    }
}
