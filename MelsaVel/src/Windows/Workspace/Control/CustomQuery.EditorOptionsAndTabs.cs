/*
 * Handles the query editor's options menu, its right-click editing menu, the execute button state,
 * file drops and the result tab strip of the custom query view. Most option handlers write one
 * flag on AppDelegate.AppSetting and call Save so the change persists. For settings the editor
 * renders, they also call a PreferencesWindow notifier so open editors pick up the change.
 * ButtonClick rebuilds the options menu from the saved settings on every click and wires each item
 * to those handlers. ApplyExecuteButtonMode derives the execute button's label, enabled state and
 * single Click handler from IsExecuting, IsContentLoading and IsEditorContentUsable. Drags of .sql
 * files are accepted on the preview route and passed to FileDrop, which loads SQL files into the
 * editor or opens database files as connections.
 */
#nullable disable
namespace MelsaVel.Source.Windows.Workspace.Control
{
    using Microsoft.Win32;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Xml.Serialization;
    using MelsaVel.Source;
    using System.Windows.Media.TextFormatting;
    using Newtonsoft.Json;
    using System.Linq.Expressions;
    using System.Windows.Media.Effects;
    using MelsaVel.Source.Service;
    using System.Windows.Threading;
    using System.IO;
    using static MelsaVel.Source.Service.DatabaseService;

    /// <summary>
    /// Interaction logic for CustomQuery.xaml
    /// </summary>
    public partial class CustomQuery : UserControl
    {
        /// <summary>
        /// For a checkable MenuItem, WPF flips IsChecked before raising Click, so item.IsChecked
        /// already holds the newly chosen state when this handler runs. The value is saved and
        /// NotifyEditConfigsChanged is raised so editors can pick it up. Senders that are not a
        /// MenuItem are ignored.
        /// </summary>
        private void EditorChangeShowInvisibleCharacters(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                AppDelegate.AppSetting.ShowInvisibleCharacters = (bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
                PreferencesWindow.NotifyEditConfigsChanged();
            }
        }

        private void EditorChangeDisableWrapLines(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // The menu label is positive (wrap lines) while the stored setting is a disable
                // flag, so the checked state is inverted: a checked item stores false.
                AppDelegate.AppSetting.DisableWrapLinesToEditorWidth = !(bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
                PreferencesWindow.NotifyEditConfigsChanged();
            }
        }

        /// <summary>
        /// This handler is bound to the item labelled as splitting results into tabs, and it clears
        /// the disable flag. Unlike the editor toggles, it raises no PreferencesWindow
        /// notification.
        /// </summary>
        private void ResultViewModeSwitchToSplitting(object sender, RoutedEventArgs e)
        {
            AppDelegate.AppSetting.DisableSplitQueryResult = false;
            AppDelegate.AppSetting.Save();
        }

        /// <summary>
        /// This is the counterpart of the handler above. It is bound to the append-all-results
        /// item, sets the flag to true and saves.
        /// </summary>
        private void ResultViewModeSwitchToAppending(object sender, RoutedEventArgs e)
        {
            AppDelegate.AppSetting.DisableSplitQueryResult = true;
            AppDelegate.AppSetting.Save();
        }

        private void ResultViewModeShowRowNumbers(object sender, RoutedEventArgs e)
        {
            // The stored value is toggled rather than read from the sender, because the
            // row-numbers item is built without IsCheckable, so its IsChecked does not change on
            // click. The row-number notification is raised after saving.
            AppDelegate.AppSetting.IsDisableRowNumbersInQueryResults = !AppDelegate.AppSetting.IsDisableRowNumbersInQueryResults;
            AppDelegate.AppSetting.Save();
            PreferencesWindow.NotifyRowNumbersChanged();
        }

        private void EditorChangeHighlightCurrentQuery(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // The setting is inverted like the wrap-lines flag: a checked highlight item
                // stores DisableHighlightCurrentQuery as false.
                AppDelegate.AppSetting.DisableHighlightCurrentQuery = !(bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
                PreferencesWindow.NotifyEditConfigsChanged();
            }

        }

        /// <summary>
        /// When the selected tab is a single QueryResultTab, its table is used directly. Otherwise
        /// FocusedQueryResultTable looks for a focused table inside a list tab, and nothing is
        /// deleted if none has keyboard focus.
        /// </summary>
        private void DeleteRows(object sender, ExecutedRoutedEventArgs e)
        {
            if (tabControl.SelectedItem is QueryResultTab tab)
            {
                var table = tab.ResultController.TableData;
                table.DeleteRows();
                return;
            }

            var focused = FocusedQueryResultTable();
            if(focused != null)
            {
                focused.DeleteRows();
            }
        }

        /// <summary>
        /// Returns the table that Delete acts on. For a selected QueryResultTab this is its table;
        /// for a QueryResultListTab it is the first tree item whose table contains keyboard focus.
        /// Null is returned for any other selected tab type, or when no listed table is focused.
        /// </summary>
        private TableContentV4 FocusedQueryResultTable()
        {
            if (tabControl.SelectedItem is QueryResultTab tab)
            {
                return tab.ResultController.TableData;
            }
            if (tabControl.SelectedItem is QueryResultListTab list)
            {
                var source = list.ResultList.ResultSource;
                foreach (var item in source)
                {
                    // Entries in the result source that are not QueryResultTreeItem are skipped.
                    if (item is QueryResultTreeItem treeItem)
                    {
                        var table = treeItem.ResultController.TableData;
                        if (table.IsKeyboardFocusWithin)
                        {
                            return table;
                        }
                    }
                    
                }
            }
            return null;
        }

        private void SQLQueryChangedAutocompleteTables(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // Inverted: a checked Tables item stores DisableAutocompleteForTable as false.
                AppDelegate.AppSetting.DisableAutocompleteForTable = !(bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        private void SQLQueryChangedAutocompleteKeywords(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // Inverted in the same way for keyword autocompletion.
                AppDelegate.AppSetting.DisableAutocompleteForKeyword = !(bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        private void EditorChangedAutocompletePrefixSchemas(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // This one is not inverted, because the setting is an enable flag: a checked item
                // stores true.
                AppDelegate.AppSetting.EnableAutoPrefixSchema = (bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        private void EditorChangedAutocompleteUppercaseKeywords(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // Inverted: a checked uppercase item stores DisableAutoUppercaseKeyword as false.
                AppDelegate.AppSetting.DisableAutoUppercaseKeyword = !(bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        private void EditorChangedDisableAllSuggestions(object sender, RoutedEventArgs e)
        {
            if(sender is MenuItem item)
            {
                // Not inverted: checking the item stores true. The Tables and Keywords items read
                // this flag only when the menu is built, so their enabled state changes the next
                // time the menu opens.
                AppDelegate.AppSetting.DisableAutoSuggestion = (bool)item.IsChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            // These are the sizes offered in the submenu. The current size is shown separately
            // above them, so it need not be one of these values.
            var fontSizes = new List<int> { 12, 13, 14, 15, 16, 18, 24, 28, 34, 48 };

            // Read once so that the Tables and Keywords items are disabled while all suggestions
            // are turned off.
            var disableSuggestion = AppDelegate.AppSetting.DisableAutoSuggestion;

            // A new menu is built on every click, so every checkmark starts from the saved
            // settings and no menu state is kept between opens.
            var contextMenu = new ContextMenu();

            var changeFontSize = Localizer.SetLocalizedHeader(new MenuItem(), "Font_size");
            {
                // A disabled, checked header shows the current size. For example, with size 14 the
                // submenu reads 14, then a separator, then the ten sizes from 12 to 48.
                var name = new MenuItem
                {
                    Header = AppDelegate.AppSetting.GetEditorFontSize().ToString(),
                    IsEnabled = false,
                    IsChecked = true
                };
                changeFontSize.Items.Add(name);
                changeFontSize.Items.Add(new Separator());

                foreach (var fontSize in fontSizes)
                {
                    var size = new MenuItem { Header = fontSize.ToString() };
                    // EditorChangeFontSize receives the clicked item, whose header text is the
                    // size string.
                    size.Click += EditorChangeFontSize;
                    changeFontSize.Items.Add(size);
                }
            }

            var showInvisibleChars = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = AppDelegate.AppSetting.ShowInvisibleCharacters,
                IsCheckable = true
            }, "Show_invisible_Characters");

            // Checked when wrapping is not disabled, matching the inversion in
            // EditorChangeDisableWrapLines.
            var disableWrapLines = new MenuItem
            {
                Header = Localizer.Localized("Wrap_lines_to_Editor_Width"),
                IsChecked = !AppDelegate.AppSetting.DisableWrapLinesToEditorWidth,
                IsCheckable = true
            };

            // Checked when highlighting is not disabled; the click handler applies the same
            // inversion when saving.
            var highlightCurrentQuery = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = !AppDelegate.AppSetting.DisableHighlightCurrentQuery,
                IsCheckable = true,
            }, "Highlight_current_query");

            var autoComplete = Localizer.SetLocalizedHeader(new MenuItem(), "Autocomplete_options");

            // Tables and Keywords show the positive sense of their disable flags and are enabled
            // only while suggestions as a whole are on.
            var tb = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = !AppDelegate.AppSetting.DisableAutocompleteForTable,
                IsEnabled = !disableSuggestion,
                IsCheckable = true,
            }, "Tables");

            var kw = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = !AppDelegate.AppSetting.DisableAutocompleteForKeyword,
                IsEnabled = !disableSuggestion,
                IsCheckable = true,
            }, "Keywords");

            //close all suggestions
            var closeAutoComp = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = disableSuggestion,
                IsCheckable = true,
            }, "Disable_all_suggestions");

            // Shows the positive sense of DisableAutoUppercaseKeyword, mirroring the inversion in
            // its handler.
            var uppercase = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = !AppDelegate.AppSetting.DisableAutoUppercaseKeyword,
                IsCheckable = true,
            }, "Auto_uppercase_keywords");

            var prefixSchema = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = AppDelegate.AppSetting.EnableAutoPrefixSchema,
                IsCheckable = true,
            }, "Automatically_prefix_schemas");
            
            
            // Query Params Options
            var queryParamsOptions = Localizer.SetLocalizedHeader(new MenuItem(), "Query_params_options");
            var enableQueryParams = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = AppDelegate.AppSetting.EnableQueryParams,
                IsCheckable = true
            }, "Enable_query_params");
            var changeQueryParams = Localizer.SetLocalizedHeader(new MenuItem(), "Change_query_params_dots");
            
            // Result View Mode
            var resultViewMode = Localizer.SetLocalizedHeader(new MenuItem(), "Result_view_mode");
            // This item carries the split-into-tabs label and is checked when
            // DisableSplitQueryResult is false; the next item is its opposite. Each handler sets
            // an absolute value, so clicking the mode that is already active just saves the same
            // value again.
            var resultAppendingMode = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = !AppDelegate.AppSetting.DisableSplitQueryResult,
                IsCheckable = true
            }, "Split_results_into_tabs");

            var resultSplittingMode = Localizer.SetLocalizedHeader(new MenuItem
            {
                IsChecked = AppDelegate.AppSetting.DisableSplitQueryResult,
                IsCheckable = true
            }, "Append_all_results_in_one_Tab");

            // Not checkable, so its checkmark only reflects the setting at build time.
            // ResultViewModeShowRowNumbers flips the stored value itself.
            var resultShowRowNumbers = new MenuItem
            {
                Header = Localizer.Localized("Show_result_Row_Numbers"),
                IsChecked = !AppDelegate.AppSetting.IsDisableRowNumbersInQueryResults
            };

            // Also not checkable; ReturnOnErrorChanged toggles the stored flag regardless of the
            // item's state.
            var resultReturnMode = new MenuItem
            {
                Header = Localizer.Localized("Return_on_Error"),
                IsChecked = AppDelegate.AppSetting.ReturnOnError
            };
        
            // 6.23.11.  Do not save the SQL query
            // 6.23.12.  Only 1st SQL query is saved
            // 6.23.13.  Save all SQL Query tabs
            var restoreRecentQueries = AppDelegate.AppSetting.RestoreRecentQueries;
            // Parent submenu for the three restore choices. RestoreRecentQueries holds 2 for no
            // saving, 0 for only the first tab and 1 for all tabs, and the child whose value
            // matches is the one shown checked.
            var autoSaveSql = new MenuItem
            {
                Header = Localizer.Localized("Auto_Save_SQL_Query_Tab")
            };
            
            //6.23.11.  Do not save the SQL query
            var doNotSaveSql = new MenuItem
            {
                Header = Localizer.Localized("Do_not_save_the_SQL_query"),
                IsChecked = restoreRecentQueries == 2,
                IsCheckable = true
            };
            // Each choice returns early when its value is already stored, so clicking the checked
            // item does not save again; otherwise it writes its value and saves.
            doNotSaveSql.Click += (o,cp) =>
            {
                if (AppDelegate.AppSetting.RestoreRecentQueries == 2)
                {
                    return;
                }
                AppDelegate.AppSetting.RestoreRecentQueries = 2;
                AppDelegate.AppSetting.Save();
            };
            //6.23.12.  Only 1st SQL query is saved
            var onlySaveFirstSql = new MenuItem
            {
                Header = Localizer.Localized("Only_Save_the_First_SQL_Query_Tab"),
                IsChecked = restoreRecentQueries == 0,
                IsCheckable = true
            };
            // Stores 0. For example, with 2 stored, clicking this item writes 0 and saves, and the
            // next menu build checks this item.
            onlySaveFirstSql.Click += (o,db) =>
            {
                if (AppDelegate.AppSetting.RestoreRecentQueries == 0)
                {
                    return;
                }
                AppDelegate.AppSetting.RestoreRecentQueries = 0;
                AppDelegate.AppSetting.Save();
            };
            //6.23.13.  Save all SQL Query tabs
            var saveAllSql = new MenuItem
            {
                Header = Localizer.Localized("Save_all_SQL_Query_Tabs"),
                IsChecked = restoreRecentQueries == 1,
                IsCheckable = true
            };
            // Stores 1. For example, with 0 stored, clicking this item replaces the value with 1
            // and saves.
            saveAllSql.Click += (o,dc) =>
            {
                if (AppDelegate.AppSetting.RestoreRecentQueries == 1)
                {
                    return;
                }
                AppDelegate.AppSetting.RestoreRecentQueries = 1;
                AppDelegate.AppSetting.Save();
            };
            // The separator sits between the no-saving option and the two saving options.
            autoSaveSql.Items.Add(doNotSaveSql);
            autoSaveSql.Items.Add(new Separator());
            autoSaveSql.Items.Add(onlySaveFirstSql);
            autoSaveSql.Items.Add(saveAllSql);
            
            

            // Handlers are attached once all items exist. Each handler either reads the clicked
            // item's new IsChecked or writes or toggles the setting directly.
            highlightCurrentQuery.Click += EditorChangeHighlightCurrentQuery;
            showInvisibleChars.Click += EditorChangeShowInvisibleCharacters;
            disableWrapLines.Click += EditorChangeDisableWrapLines;
            tb.Click += SQLQueryChangedAutocompleteTables;
            kw.Click += SQLQueryChangedAutocompleteKeywords;
            closeAutoComp.Click += EditorChangedDisableAllSuggestions;
            uppercase.Click += EditorChangedAutocompleteUppercaseKeywords;
            prefixSchema.Click += EditorChangedAutocompletePrefixSchemas;
            enableQueryParams.Click += EnableQueryParamsChanged;
            changeQueryParams.Click += ChangeQueryParams;
            // The split-labelled item switches to splitting and the append-labelled item switches
            // to appending, so the two names cross over.
            resultAppendingMode.Click += ResultViewModeSwitchToSplitting;
            resultSplittingMode.Click += ResultViewModeSwitchToAppending;
            resultShowRowNumbers.Click += ResultViewModeShowRowNumbers;
            resultReturnMode.Click += ReturnOnErrorChanged;

            autoComplete.Items.Add(tb);
            autoComplete.Items.Add(kw);
            autoComplete.Items.Add(new Separator());
            autoComplete.Items.Add(closeAutoComp);
            autoComplete.Items.Add(new Separator());
            autoComplete.Items.Add(uppercase);
            autoComplete.Items.Add(prefixSchema);

            queryParamsOptions.Items.Add(enableQueryParams);
            queryParamsOptions.Items.Add(new Separator());
            queryParamsOptions.Items.Add(changeQueryParams);
            
            resultViewMode.Items.Add(resultAppendingMode);
            resultViewMode.Items.Add(resultSplittingMode);

            // Top-level order: font size, display toggles, query saving, autocomplete and query
            // params, then result view options, separated into groups.
            contextMenu.Items.Add(changeFontSize);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(showInvisibleChars);
            contextMenu.Items.Add(disableWrapLines);
            contextMenu.Items.Add(highlightCurrentQuery);
            contextMenu.Items.Add(autoSaveSql);  // 6.23.11.  Do not save the SQL query
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(autoComplete);
            contextMenu.Items.Add(queryParamsOptions);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(resultViewMode);
            contextMenu.Items.Add(resultShowRowNumbers);
            contextMenu.Items.Add(resultReturnMode);
            contextMenu.Items.Add(new Separator());
            // The menu is shown by setting IsOpen. It is not stored or assigned as any element's
            // ContextMenu.
            contextMenu.IsOpen = true;
        }

        private void ReturnOnErrorChanged(object sender, RoutedEventArgs e)
        {
            // Toggles the stored flag and saves; the clicked item's state is not read.
            AppDelegate.AppSetting.ReturnOnError = !AppDelegate.AppSetting.ReturnOnError;
            AppDelegate.AppSetting.Save();
        }

        private void SaveSQLAs(object sender, RoutedEventArgs e)
        {
            ShowSaveAsDialog();
        }

        /// <summary>
        /// The mode comes from the clicked item's CommandParameter, and parameters that are not an
        /// int are ignored. ApplyExecuteButtonMode treats 1 as run all and any other value as run
        /// current.
        /// </summary>
        private void ChangeExecuteMode(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                var model = item.CommandParameter;
                if (model is int mode)
                {
                    AppDelegate.AppSetting.DefaultExecuteMode = mode;
                    AppDelegate.AppSetting.Save();
                    // Raised after saving so editors can reapply their execute button for the new
                    // mode.
                    PreferencesWindow.NotifyEditorExecuteButton();
                }
            }
        }

        /// <summary>
        /// Brings the execute button's label, enabled state and click handler in line with the
        /// current state. Each branch returns after setting them, so the checks below run in
        /// priority order.
        /// </summary>
        public void ApplyExecuteButtonMode()
        {
            // All three handlers are removed first, so at most one is attached after this call.
            // Removing a handler that is not attached does nothing. Without this step, repeated
            // calls would stack handlers and a single click would run several actions.
            ExecuteButton.Click -= ExecuteQuery;
            ExecuteButton.Click -= ExecuteAll;
            ExecuteButton.Click -= CancelExecutingQueries;

            if (IsExecuting)
            {
                // While executing, the button becomes an enabled Cancel only if the database can
                // kill queries. A null database counts as unable through ?? false, and the later
                // checks then decide.
                if (DatabaseSv.database?.CanKillQuery ?? false)
                {
                    ExecuteButton.SetResourceReference(ContentProperty, "Cancel");
                    ExecuteButton.IsEnabled = true;

                    ExecuteButton.Click += CancelExecutingQueries;
                    return;
                }
            }

            // Loading takes precedence over every state except the cancel case. The button is
            // disabled and left with no handler attached.
            if (IsContentLoading)
            {
                ExecuteButton.SetResourceReference(ContentProperty, "Loading_dots");
                ExecuteButton.IsEnabled = false;
                return;
            }

            // Unusable content keeps the mode's label but disables the button and attaches no
            // handler.
            if (!IsEditorContentUsable)
            {
                ExecuteButton.SetResourceReference(
                    ContentProperty,
                    AppDelegate.AppSetting.DefaultExecuteMode == 1
                        ? "Run_all"
                        : "Run_current");
                ExecuteButton.IsEnabled = false;
                return;
            }

            // Reached only when a query is executing without kill support, for example when
            // CanKillQuery is false. The label then reads executing and the button stays disabled
            // until this method runs again.
            if (IsExecuting)
            {
                ExecuteButton.SetResourceReference(ContentProperty, "Executing_dots");
                ExecuteButton.IsEnabled = false;
                return;
            }

            // Mode 1 runs all queries; any other value, including 0, runs the current one.
            if (AppDelegate.AppSetting.DefaultExecuteMode == 1)
            {
                ExecuteButton.SetResourceReference(ContentProperty, "Run_all");
                ExecuteButton.IsEnabled = true;
                ExecuteButton.Click += ExecuteAll;
            }
            else
            {
                ExecuteButton.SetResourceReference(ContentProperty, "Run_current");
                ExecuteButton.IsEnabled = true;
                ExecuteButton.Click += ExecuteQuery;
            }
        }

        private void RowsLimitChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without a database service there is no connection to store the limit on, so
            // selection changes are ignored.
            if (DatabaseSv == null)
            {
                return;
            }
            // Only ComboBoxItems whose DataContext is an int are applied. The limit is written to
            // the current connection and saved there, so it belongs to that connection rather than
            // to the app settings.
            if (RowsLimitComboBox.SelectedItem is ComboBoxItem item && item.DataContext is int limit)
            {
                DatabaseSv.connection.LimitQueryRowsReturned = limit;
                DatabaseSv.connection.Save();
                PreferencesWindow.NotifyEditorChangeLimitRowsReturn();
            }
        }

        private void ViewLoaded(object sender, RoutedEventArgs e)
        {
            // Gives keyboard focus to the query editor once the view has loaded.
            this.EditorController.QueryEditor.Focus();
        }

        /// <summary>
        /// Returns true only when the drag allows copying and carries file paths whose first entry
        /// has a .sql extension, compared ignoring case. For example, a.SQL passes, but dragging
        /// a.txt before b.sql fails because only files[0] is checked.
        /// </summary>
        private static bool IsSqlFileDrag(DragEventArgs e)
        {
            if ((e.AllowedEffects & DragDropEffects.Copy) == 0 || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return false;
            }

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            {
                return false;
            }

            return string.Equals(System.IO.Path.GetExtension(files[0]), ".sql", StringComparison.OrdinalIgnoreCase);
        }

        private void PreviewSqlFileDrag(object sender, DragEventArgs e)
        {
            if (!IsSqlFileDrag(e))
            {
                return;
            }

            // Setting Copy as the effect and handling the drag event applies only to matching
            // drags. Other drags fall through to later handlers unchanged.
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void PreviewSqlFileDrop(object sender, DragEventArgs e)
        {
            if (!IsSqlFileDrag(e))
            {
                return;
            }

            e.Effects = DragDropEffects.Copy;
            // Marking the preview event handled means handlers further along the route that do not
            // listen for handled events do not see this drop. The file is then opened here through
            // FileDrop.
            e.Handled = true;
            FileDrop(sender, e);
        }

        /// <summary>
        /// Opens the first dropped path according to the type SystemService reports. SQL files load
        /// into this editor and database files open a connection tied to this control's window;
        /// other types are ignored. Any exception is shown as an alert instead of escaping the drag
        /// event.
        /// </summary>
        private void FileDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // An empty file list leaves the editor unchanged.
                    if (files.Count() == 0)
                    {
                        return;
                    }
                    var path = files[0];
                    var validation = SystemService.ValidateOpeningFileAsync(path, true);
                    if (validation == FileType.SqlType)
                    {
                        LoadDroppedFile(path);
                        return;
                    }
                    if(validation == FileType.DatabaseType)
                    {
                        SystemService.OpenDatabaseConnection(path, Window.GetWindow(this));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Alert.Show(ex.Message, Localizer.Localized("Error"));
            }
        }


        //Create new editor context menu
        private ContextMenu CreateEditorContextMenuIfNeeded()
        {
            // A new menu is built on every call, and nothing here caches it. Every item shares the
            // fixed width below.
            var contextMenu = new ContextMenu();
            var menuItemWidth = 330d;

            //copy
            var copy = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl C",
            }, "Copy");
            //paste
            var paste = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl V"
            }, "Paste");
            //undo
            var undo = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl Z"
            }, "Undo");
            //redo
            var redo = Localizer.SetLocalizedHeader(
                new MenuItem
                {
                    Width = menuItemWidth,
                    InputGestureText = "Ctrl Shift Z/Control Y"
                },
                "Redo");
            //toggle comment
            var toggleComment = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = KeymapService.InputGestureText("sqlEditor.toggleLineComment")
            }, "Toggle_line_comment");
            //toggle block comment
            var toggleBlockComment = new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = KeymapService.InputGestureText("sqlEditor.toggleBlockComment"),
                Header = "Toggle Block Comment"
            };
            //beautify
            var beautify = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl I"
            }, "Beautify_string");
            //uglify
            var uglify = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl Shift I"
            }, "Uglify");

            //add to queries
            var addToQueries = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth
            }, "Add_to_queries_dots");

            //shift left
            var shiftLeftTab = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth
            }, "Shift_left");
            //shift right
            var shiftRightTab = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth
            }, "Shift_right");
            //split pane right
            var openSplitRightTab = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl Shift D"
            }, "Split_pane_Right");
            //split pane down
            var openSplitDownTab = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth
            }, "Split_pane_Down");
            //close pane
            var closeTab = Localizer.SetLocalizedHeader(new MenuItem
            {
                Width = menuItemWidth,
                InputGestureText = "Ctrl W"
            }, "Close_pane");

            copy.Click += Copy;
            paste.Click += PasteFromClipboard;
            toggleComment.Click += ToggleComment;
            toggleBlockComment.Click += ToggleBlockComment;
            undo.Click += UndoText;
            redo.Click += RedoText;
            beautify.Click += BeautifyQuery;
            uglify.Click += UglifyQuery;
            addToQueries.Click += AddToFavorite;
            shiftLeftTab.Click += ShiftLeft;
            shiftRightTab.Click += ShiftRight;
            // Split down forwards the original sender to AddSplittedViewEvent, while split right
            // passes this control as the sender to OnOpenSplitRight. Both use a null-conditional
            // call, so a click does nothing when there is no subscriber.
            openSplitDownTab.Click += (o, e) => AddSplittedViewEvent?.Invoke(o, e);
            closeTab.Click += CloseTab;
            openSplitRightTab.Click += (o, e) => OnOpenSplitRight?.Invoke(this, e);

            contextMenu.Items.Add(copy);
            contextMenu.Items.Add(paste);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(undo);
            contextMenu.Items.Add(redo);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(toggleComment);
            contextMenu.Items.Add(toggleBlockComment);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(beautify);
            contextMenu.Items.Add(uglify);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(addToQueries);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(shiftLeftTab);
            contextMenu.Items.Add(shiftRightTab);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(openSplitRightTab);
            contextMenu.Items.Add(openSplitDownTab);
            contextMenu.Items.Add(closeTab);
            return contextMenu;
        }

        /// <summary>
        /// Nothing happens while IsEditorInteractionBlocked is set. A non-empty selection shifts
        /// the selected lines; otherwise only the line at the caret is shifted.
        /// </summary>
        private void ShiftRight(object sender, RoutedEventArgs e)
        {
            if (IsEditorInteractionBlocked)
            {
                return;
            }
            if (this.EditorController.QueryEditor.SelectionStart >= 0 && this.EditorController.QueryEditor.SelectionLength > 0)
            {
                this.EditorController.QueryEditor.ShiftRightSelected();
            }
            else
            {
                this.EditorController.QueryEditor.ShiftRightLineAtCaretPosition();
            }
        }
        /// <summary>
        /// Mirrors ShiftRight: it applies the same blocked check and the same choice between the
        /// selection and the caret line.
        /// </summary>
        private void ShiftLeft(object sender, RoutedEventArgs e)
        {
            if (IsEditorInteractionBlocked)
            {
                return;
            }
            if (this.EditorController.QueryEditor.SelectionStart >= 0 && this.EditorController.QueryEditor.SelectionLength > 0)
            {
                this.EditorController.QueryEditor.ShiftLeftSelected();
            }
            else
            {
                this.EditorController.QueryEditor.ShiftLeftLineAtCaretPosition();
            }
        }

        /// <summary>
        /// Pasting changes the text, so it is skipped while editor interaction is blocked.
        /// </summary>
        private void PasteFromClipboard(object sender, RoutedEventArgs e)
        {
            if (IsEditorInteractionBlocked)
            {
                return;
            }
            this.EditorController.QueryEditor.Paste();
        }

        /// <summary>
        /// Unlike the editing handlers, this is not gated by IsEditorInteractionBlocked. The
        /// controller copies the selection, or the current line when nothing is selected.
        /// </summary>
        private void Copy(object sender, RoutedEventArgs e)
        {
            this.EditorController.CopySelectionOrCurrentLine();
        }

        /// <summary>
        /// Parameterless form for direct calls; the event overload below forwards to it.
        /// </summary>
        private void EditorCaretPositionChanged()
        {
            UpdateEditorStatusText();
        }

        /// <summary>
        /// While content is loading and the load status is visible, the status block shows loading
        /// progress; otherwise it shows the caret description. For example, with ContentLoadPercent
        /// set to 40, the Loading_percent_dots format is filled with 40.
        /// </summary>
        private void UpdateEditorStatusText()
        {
            if (ContentLoadStatusVisible && IsContentLoading)
            {
                if (ContentLoadPercent.HasValue)
                {
                    CaretPostionTb.Text = string.Format(
                        Localizer.Localized("Loading_percent_dots"),
                        ContentLoadPercent.Value);
                    return;
                }

                // Without a percentage, the text follows the Loading_dots resource. A later
                // assignment to Text replaces that resource reference with a local value.
                CaretPostionTb.SetResourceReference(TextBlock.TextProperty, "Loading_dots");
                return;
            }

            var description = this.EditorController.QueryEditor.TextArea.CaretDescription;
            CaretPostionTb.Text = description;
        }

        private void EditorCaretPositionChanged(object sender, EventArgs e)
        {
            EditorCaretPositionChanged();
        }

        /// <summary>
        /// Only items that are TabItem instances are returned; other item types in the tab control
        /// are skipped.
        /// </summary>
        private List<TabItem> AllTabs()
        {
            var tabs = tabControl.Items.OfType<TabItem>();
            return tabs != null ? tabs.ToList() : new List<TabItem>();
        }
        /// <summary>
        /// With fewer than two items, every tab header is collapsed and each tab is selected in
        /// turn, so the last one ends up selected; with no tabs nothing changes. With two or more
        /// items every header is shown. The separator is then refreshed from the same count.
        /// </summary>
        private void UpdateTabStyle()
        {
            var tabs = AllTabs();
            if (tabControl.Items.Count < 2)
            {
                foreach (var t in tabs)
                {
                    t.Visibility = Visibility.Collapsed;
                    tabControl.SelectedItem = t;
                }
            }
            else
            {
                foreach (var t in tabs)
                {
                    t.Visibility = Visibility.Visible;
                }
            }
            UpdateEditorResultSeparatorVisibility();
        }

        private void UpdateEditorResultSeparatorVisibility()
        {
            var hasMultipleTabs = tabControl.Items.Count >= 2;
            // Clearing first removes any earlier local value or resource reference, so the
            // background comes only from the branch below: transparent with two or more tabs,
            // otherwise the AppSeparatorBrush resource.
            Separator.ClearValue(BackgroundProperty);

            if (hasMultipleTabs)
            {
                Separator.Background = Brushes.Transparent;
            }
            else
            {
                Separator.SetResourceReference(BackgroundProperty, "AppSeparatorBrush");
            }
        }

        /// <summary>
        /// The close button lives in the TabItem template, so its TemplatedParent is the tab to
        /// close. Other senders are ignored.
        /// </summary>
        private void TabItemCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            if(sender is Button button)
            {
                if(button.TemplatedParent is TabItem tabitem)
                {
                    TabClosedHandler(tabitem);
                }
            }
        }

        /// <summary>
        /// A middle click on a tab header closes the tab, a right click opens the header's context
        /// menu, and other buttons do nothing.
        /// </summary>
        private void TabItemHeaderMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border header)
            {
                if (header.TemplatedParent is TabItem tabitem)
                {
                    if (e.ChangedButton == MouseButton.Middle)
                    {
                        TabClosedHandler(tabitem);
                        return;
                    }
                    if (e.ChangedButton == MouseButton.Right)
                    {
                        ShowHeaderContextMenu(tabitem);
                    }
                }
            }
            
        }


    }


}
