/*
 * Builds a WPF cell template in code for each grid column, using FrameworkElementFactory objects.
 * GetCellTemplate sets up a three-column Grid whose outer columns start at zero width, with a
 * TextBlock in the middle column. It picks the text alignment and the column width from the
 * column's kind, then passes the same factories to one or more Custom*Template helpers, chosen by
 * the grid's row Type and the column name. Each helper widens a side column to 16 and appends an
 * icon, a button, or a ComboBox with an arrow button. Because the helpers change shared factories,
 * a later SetValue overwrites an earlier one. The button handlers find the row through the
 * control's BindingGroup owner and call the grid's own methods; the ComboBox handlers do the same
 * and then clear SelectedItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace {
  public partial class TableContent : DataGrid, PluginDelegate {
    #region DataGrid Cell Custom Template

    /// <summary>
    /// Returns a template for one column and, as a side effect, writes the computed width into
    /// dataColumn.Width.
    /// </summary>
    private DataTemplate GetCellTemplate(TBTextColumn dataColumn, ColumnInterface column) {
      var columnIndex = column.Index.ToString();
      // Rough width guess of 7 px per header character plus 10 of padding. For example, header
      // "price" gives 5*7+10 = 45, and header "id" gives 24, which the kind checks below then
      // raise to a minimum.
      var width = dataColumn.Header.ToString().Length * 7 + 10;
      var template = new DataTemplate();
      var gridFactory = new FrameworkElementFactory(typeof(Grid));
      var gridColumn1 = new FrameworkElementFactory(typeof(ColumnDefinition));
      var gridColumn2 = new FrameworkElementFactory(typeof(ColumnDefinition));
      var gridColumn3 = new FrameworkElementFactory(typeof(ColumnDefinition));
      gridFactory.SetValue(BackgroundProperty, Brushes.Transparent);
      // Columns 0 and 2 take no space unless a helper gives one of them a fixed width, so a plain
      // cell shows only the stretched text column.
      gridColumn1.SetValue(ColumnDefinition.WidthProperty, new GridLength(0));
      gridColumn2.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
      gridColumn3.SetValue(ColumnDefinition.WidthProperty, new GridLength(0));
      gridFactory.AppendChild(gridColumn1);
      gridFactory.AppendChild(gridColumn2);
      gridFactory.AppendChild(gridColumn3);
      var tBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
      tBlockFactory.SetValue(Grid.ColumnProperty, 1);
      tBlockFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 3, 2));
      // The binding path is the column's index as text, so each row item must expose its values
      // under index-named paths such as "0" or "3".
      tBlockFactory.SetValue(TextBlock.TextProperty, new Binding(columnIndex) { Mode = BindingMode.TwoWay });
      tBlockFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
      // SetValue calls on tBlockFactory further down still take effect after AppendChild, because
      // the factory tree is only sealed once the template is first used.
      gridFactory.AppendChild(tBlockFactory);
      // Numbers and money are right-aligned with a minimum width of 40, booleans are centered with
      // a minimum of 50, and any other kind gets a minimum of 60. With header "id", a numeric
      // column becomes 40 and a text column becomes 60.
      if (column.IsNumeric() || column.IsMoney()) {
        tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
        if (width < 40) {
          width = 40;
        }

      } else if (column.IsBool()) {
        tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        if (width < 50) {
          width = 50;
        }

      } else {
        if (width < 60) {
          width = 60;
        }
      }

      // In the overview grid, these size and row-count columns are right-aligned by name, whatever
      // their data kind.
      if (Type == RowType.Overview) {
        var rightAlignments = new List<string>() { "estimated_row", "total_size", "data_size", "index_size" };
        if (rightAlignments.Contains(column.Name)) {
          tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
        }
      }

      // The overview's "name" column gets an icon in grid column 0 that shows the object's kind.
      if (Type == RowType.Overview && column.Name == "name") {
        CustomItemOverviewNamecolumnTemplate(gridFactory, gridColumn1, tBlockFactory, column);
      }

      // A column gets the foreign-key button in two cases: it carries foreign keys of its own, or
      // it is the "foreign_key" column of the structure view while a Table is set. This condition
      // must stay in step with the branches inside CustomForeignKeyCellTemplate.
      if ((column.ForeignKeys != null && column.ForeignKeys.Count > 0) || (Type == RowType.Column && column.Name == "foreign_key" && Table != null)) {
        CustomForeignKeyCellTemplate(gridFactory, gridColumn3, tBlockFactory, column);
      }

      // More than one helper can run for the same column. Each one appends its own controls and
      // rewrites the width of column 2 and the text margin, so the last helper to run decides the
      // final values.
      if (column.Name == "data_type" && Type == RowType.Column) {
        CustomDataTypeCellTemplate(gridFactory, gridColumn3, tBlockFactory, columnIndex, column);
      }

      if (column.DefinedType != null) {
        // A column with a defined type is centered, which overrides the alignment set by the kind
        // checks above.
        tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        CustomDefinedTypeCellTemplate(gridFactory, gridColumn3, tBlockFactory, columnIndex, column);
      }

      if (column.Name == "event" && Type == RowType.Trigger) {
        CustomTriggerEventCellTemplate(gridFactory, gridColumn3, tBlockFactory, columnIndex, column);
        // These fixed widths replace the header-based estimate and its minimums.
        width = 350;
      }

      if (column.Name == "timing" && Type == RowType.Trigger) {
        CustomTriggerTimingCellTemplate(gridFactory, gridColumn3, tBlockFactory, columnIndex, column);
        width = 200;
      }

      if (column.Name == "column_default" && Type == RowType.Column) {
        CustomColumnDefaultCellTemplate(gridFactory, gridColumn3, tBlockFactory, columnIndex, column);
        width = 200;
      }

      dataColumn.Width = width;

      // The Grid factory becomes the root, so every control appended by the helpers is a direct
      // child of that Grid.
      template.VisualTree = gridFactory;
      return template;
    }

    /// <summary>
    /// Uses column 0 for an icon. The icon's Source is driven by style DataTriggers bound to the
    /// "{index}_kind" path: for column index 0, the trigger checks the path "0_kind" against
    /// "table", "view" and "materialized view".
    /// </summary>
    private void CustomItemOverviewNamecolumnTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, ColumnInterface column) {
      gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
      // The text margin loses its right and bottom padding so the text sits close to the icon.
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
      var columnIndex = column.Index.ToString();
      var imgFactory = new FrameworkElementFactory(typeof(Image));
      imgFactory.SetValue(Grid.ColumnProperty, 0);
      imgFactory.SetValue(MarginProperty, new Thickness(2, 0, 2, 0));
      imgFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
      imgFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
      imgFactory.SetValue(BackgroundProperty, Brushes.Transparent);
      imgFactory.SetValue(BorderThicknessProperty, new Thickness(0));
      imgFactory.SetValue(HeightProperty, 22.0);
      var style = new Style(typeof(Image));
      // The default Source is null, so a row whose kind matches none of the triggers shows no
      // icon.
      style.Setters.Add(new Setter(Image.SourceProperty, null));
      var tableTrigger = new DataTrigger {
        Binding = new Binding($"{columnIndex}_kind"),
        Value = "table"
      };

      tableTrigger.Setters.Add(new Setter(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/suggestion_table@2x.png"))));
      style.Triggers.Add(tableTrigger);
      var viewTrigger = new DataTrigger {
        Binding = new Binding($"{columnIndex}_kind"),
        Value = "view"
      };

      viewTrigger.Setters.Add(new Setter(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/suggestion_view@2x.png"))));
      style.Triggers.Add(viewTrigger);
      var materializedViewTrigger = new DataTrigger {
        Binding = new Binding($"{columnIndex}_kind"),
        Value = "materialized view"
      };

      materializedViewTrigger.Setters.Add(new Setter(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/suggestion_materializedview@2x.png"))));
      style.Triggers.Add(materializedViewTrigger);
      imgFactory.SetValue(StyleProperty, style);
      gridFactory.AppendChild(imgFactory);
    }

    /// <summary>
    /// Puts an arrow button in the side column. What a click does depends on which of the two cases
    /// from GetCellTemplate applies.
    /// </summary>
    private void CustomForeignKeyCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, ColumnInterface column) {
      gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
      var btnFactory = CreateButtonFactory("RightArrowIcon", buttonWidth: 45, margin: new Thickness(6, -2, 0, 0));
      // This check runs when the template is built. If the grid is not yet inside a window,
      // GetWindow returns null and the button stays enabled.
      if (Window.GetWindow(this) is QuickLookWindow) {
        btnFactory.SetValue(IsEnabledProperty, false);
      }
      // The structure-view case is tested first, so a "foreign_key" column there opens the row
      // context menu even if it also has foreign keys of its own.
      if (Type == RowType.Column && column.Name == "foreign_key" && Table != null) {
        void ButtonEventHandler(object o, RoutedEventArgs e) {
          if (o is Button button) {
            if (button.BindingGroup is { } bindingGroup) {
              if (bindingGroup.Owner is DataGridRow row) {
                // The row is found through the button's BindingGroup owner, and it is the only
                // context passed on to the menu.
                OpenForeignKeyContextMenu(row);
              }
            }
          }
        }
        btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(ButtonEventHandler));
      } else if (column.ForeignKeys != null && column.ForeignKeys.Count > 0) {
        void ButtonEventHandler(object o, RoutedEventArgs e) {
          if (o is Button button) {
            if (button.BindingGroup is { } bindingGroup) {
              if (bindingGroup.Owner is DataGridRow row) {
                // The enclosing cell is needed to anchor the menu. If it cannot be found, the
                // click does nothing, even when there is only one key.
                var currentCell = GetDataGridCell(button);
                if (currentCell != null) {
                  // With several keys, the click toggles a menu to choose between them. With
                  // exactly one key, the click raises OpenForeignKeyEvent directly with that key
                  // and the underlying row.
                  if (column.ForeignKeys.Count > 1) {
                    var contextMenu = GetForeignKeyContextMenu(button, column, currentCell);
                    contextMenu.IsOpen = !contextMenu.IsOpen;
                  } else {
                    var foreignKey = column.ForeignKeys[0];
                    // This runs only when the row item is a DataRowView over a CustomDataRow. Any
                    // other data context makes the click do nothing.
                    if (row.DataContext is System.Data.DataRowView rowView) {
                      if (rowView.Row is CustomDataRow customDataRow) {
                        var currentRow = customDataRow.Row;
                        OpenForeignKeyEvent?.Invoke(foreignKey, currentRow);
                      }
                    }
                  }
                }
              }
            }
          }
        }
        btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(ButtonEventHandler));
      }
      gridFactory.AppendChild(btnFactory);
    }

    /// <summary>
    /// Adds a data type picker: a ComboBox filled with the database's types plus a "Manual
    /// input..." entry, and an arrow button that opens it.
    /// </summary>
    private void CustomDataTypeCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, string key, ColumnInterface column) {
      // A null result from DataTypes() becomes an empty list, so the dropdown then holds only the
      // separator and "Manual input...".
      var list = DatabaseSv.database.DataTypes() ?? new List<string>();
      // Sort works on the list instance that was returned, in place, using the default string
      // comparer.
      list.Sort();

      var items = new List<object>();
      items.AddRange(list);
      items.Add(new Separator());
      items.Add("Manual input...");
      var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBox));
      // The ComboBox starts at column 2 and spans two columns, so it overlaps the 16 px button
      // column rather than the text.
      comboBoxFactory.SetValue(Grid.ColumnProperty, 2);
      comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
      comboBoxFactory.SetValue(ItemsSourceProperty, items);
      comboBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
      comboBoxFactory.SetValue(MarginProperty, new Thickness(0, 22, 0, 0));
      comboBoxFactory.SetValue(TextBlock.TextProperty, new Binding { Path = new PropertyPath(key), Mode = BindingMode.TwoWay });
      comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
      comboBoxFactory.SetValue(BackgroundProperty, Brushes.Transparent);
      comboBoxFactory.SetValue(BorderThicknessProperty, new Thickness(0));
      comboBoxFactory.SetValue(BorderBrushProperty, Brushes.Transparent);
      void SelectionChangedEventHandler(object o, SelectionChangedEventArgs e) {
        if (o is ComboBox comboBox) {
          if (comboBox.BindingGroup.Owner is DataGridRow row) {
            // The Separator is not a string, so choosing it is ignored. Every string item, "Manual
            // input..." included, goes to ChangeDataTypeByCombobox.
            if (comboBox.SelectedItem is string item) {
              ChangeDataTypeByCombobox(row, column, item);
              // Clearing the selection fires SelectionChanged again with a null item, which the
              // string check filters out. It also lets the same entry be picked again later.
              comboBox.SelectedItem = null;
            }
          }
        }
      }
      comboBoxFactory.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SelectionChangedEventHandler));
      gridFactory.AppendChild(comboBoxFactory);

      gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
      var btnFactory = CreateButtonFactory("ComboBoxRightArrowIcon", buttonWidth: 45, margin: new Thickness(6, -2, 0, 0));
      // The click opens the first ComboBox among the Grid's children. This works only while the
      // button sits directly in the template's root Grid.
      void ButtonEventHandler(object o, RoutedEventArgs e) {
        if (o is Button btn) {
          if (btn.Parent is Grid grid) {
            foreach (var obj in grid.Children) {
              if (obj is ComboBox comboBox) {
                comboBox.IsDropDownOpen = true;
                return;
              }
            }
          }
        }
      }
      btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(ButtonEventHandler));
      gridFactory.AppendChild(btnFactory);
    }

    /// <summary>
    /// Adds a picker for the column default value with a fixed list of choices. Picking a choice
    /// also passes the enclosing cell to ChangeColumnDefaultByCombobox.
    /// </summary>
    private void CustomColumnDefaultCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, string key, ColumnInterface column) {
      // The Separators are not strings, so the handler ignores them. Only the five text entries
      // can reach the change method.
      var items = new List<object>() { "EMPTY", "NULL", "DEFAULT", new Separator(), "NOW()", new Separator(), "Advanced..." };
      var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBox));
      comboBoxFactory.SetValue(Grid.ColumnProperty, 2);
      comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
      comboBoxFactory.SetValue(ItemsSourceProperty, items);
      comboBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
      comboBoxFactory.SetValue(MarginProperty, new Thickness(0, 22, 0, 0));
      comboBoxFactory.SetValue(TextBlock.TextProperty, new Binding { Path = new PropertyPath(key), Mode = BindingMode.TwoWay });
      comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
      comboBoxFactory.SetValue(BackgroundProperty, Brushes.Transparent);
      comboBoxFactory.SetValue(BorderThicknessProperty, new Thickness(0));
      comboBoxFactory.SetValue(BorderBrushProperty, Brushes.Transparent);
      void SelectionChangedEventHandler(object o, SelectionChangedEventArgs e) {
        if (o is ComboBox comboBox) {
          // The handler looks up the visual tree for the DataGridCell. If no cell is found, the
          // selection is dropped and SelectedItem is not cleared.
          var currentCell = ViewUtils.VisualUpwardSearch<DataGridCell>(comboBox);
          if (currentCell != null) {
            if (comboBox.BindingGroup.Owner is DataGridRow row) {
              if (comboBox.SelectedItem is string item) {
                ChangeColumnDefaultByCombobox(row, currentCell, column, item);
                comboBox.SelectedItem = null;
              }
            }
          }
        }
      }
      comboBoxFactory.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SelectionChangedEventHandler));
      gridFactory.AppendChild(comboBoxFactory);

      gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
      var btnFactory = CreateButtonFactory("ComboBoxRightArrowIcon", buttonWidth: 45, margin: new Thickness(6, -2, 0, 0));
      void ButtonEventHandler(object o, RoutedEventArgs e) {
        if (o is Button btn) {
          if (btn.Parent is Grid grid) {
            foreach (var obj in grid.Children) {
              if (obj is ComboBox comboBox) {
                comboBox.IsDropDownOpen = true;
                return;
              }
            }
          }
        }
      }
      btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(ButtonEventHandler));
      gridFactory.AppendChild(btnFactory);
    }

    /// <summary>
    /// Adds a picker for a column with a defined type. It lists the type's Define values, then NULL
    /// and DEFAULT, and passes the chosen one to ChangeUserDefinedTypeByCombobox.
    /// </summary>
    private void CustomDefinedTypeCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, string key, ColumnInterface column) {
      // When Define is null, the list falls back to empty, so only NULL and DEFAULT can be chosen.
      var define = column.DefinedType?.Define ?? new List<string>();
      var items = new List<object>();
      items.AddRange(define);
      items.Add(new Separator());
      items.Add("NULL");
      items.Add("DEFAULT");
      var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBox));
      // Unlike the data type and default pickers, this ComboBox starts at column 1 and spans the
      // text and button columns.
      comboBoxFactory.SetValue(Grid.ColumnProperty, 1);
      comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
      comboBoxFactory.SetValue(ItemsSourceProperty, items);
      comboBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
      comboBoxFactory.SetValue(MarginProperty, new Thickness(0, 22, 0, 0));
      comboBoxFactory.SetValue(TextBlock.TextProperty, new Binding { Path = new PropertyPath(key), Mode = BindingMode.TwoWay });
      comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
      comboBoxFactory.SetValue(BackgroundProperty, Brushes.Transparent);
      comboBoxFactory.SetValue(BorderThicknessProperty, new Thickness(0));
      comboBoxFactory.SetValue(BorderBrushProperty, Brushes.Transparent);
      void SelectionChangedEventHandler(object o, SelectionChangedEventArgs e) {
        if (o is ComboBox comboBox) {
          if (comboBox.BindingGroup.Owner is DataGridRow row) {
            if (comboBox.SelectedItem is string item) {
              ChangeUserDefinedTypeByCombobox(row, column, item);
              comboBox.SelectedItem = null;
            }
          }
        }
      }
      comboBoxFactory.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SelectionChangedEventHandler));
      gridFactory.AppendChild(comboBoxFactory);

      gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
      // A top margin of -4 here, where the other pickers use -2.
      var btnFactory = CreateButtonFactory("ComboBoxRightArrowIcon", buttonWidth: 45,
        margin: new Thickness(6, -4, 0, 0));
      void ButtonEventHandler(object o, RoutedEventArgs e) {
        if (o is Button btn) {
          if (btn.Parent is Grid grid) {
            foreach (var obj in grid.Children) {
              if (obj is ComboBox comboBox) {
                comboBox.IsDropDownOpen = true;
                return;
              }
            }
          }
        }
      }
      btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(ButtonEventHandler));
      gridFactory.AppendChild(btnFactory);
    }

    /// <summary>
    /// Adds a trigger event picker offering INSERT, UPDATE and DELETE, plus an arrow button that
    /// opens the dropdown.
    /// </summary>
    private void CustomTriggerEventCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, string key, ColumnInterface column) {
      var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBox));
      comboBoxFactory.SetValue(Grid.ColumnProperty, 1);
      comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
      comboBoxFactory.SetValue(ItemsSourceProperty, new List<string> { "INSERT", "UPDATE", "DELETE" });
      comboBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
      comboBoxFactory.SetValue(MarginProperty, new Thickness(0, 22, 0, 0));
      comboBoxFactory.SetValue(TextBlock.TextProperty, new Binding { Path = new PropertyPath(key), Mode = BindingMode.TwoWay });
      comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
      comboBoxFactory.SetValue(BackgroundProperty, Brushes.Transparent);
      comboBoxFactory.SetValue(BorderThicknessProperty, new Thickness(0));
      comboBoxFactory.SetValue(BorderBrushProperty, Brushes.Transparent);
      void SelectionChangedEventHandler(object o, SelectionChangedEventArgs e) {
        if (o is ComboBox comboBox) {
          if (comboBox.BindingGroup.Owner is DataGridRow row) {
            if (comboBox.SelectedItem is string item) {
              // The chosen event goes through ChangeDataTypeByCombobox, the same method the data
              // type picker calls, with this column and row.
              ChangeDataTypeByCombobox(row, column, item);
              comboBox.SelectedItem = null;
            }
          }
        }
      }
      comboBoxFactory.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SelectionChangedEventHandler));
      gridFactory.AppendChild(comboBoxFactory);

      gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
      tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
      var btnFactory = CreateButtonFactory("ComboBoxRightArrowIcon", buttonWidth: 45, margin: new Thickness(6, -2, 0, 0));
      // Like the other pickers, the click opens the first ComboBox found in the cell's Grid, so it
      // needs the button to be a direct child of that Grid.
      void ButtonEventHandler(object o, RoutedEventArgs e) {
        if (o is Button btn) {
          if (btn.Parent is Grid grid) {
            foreach (var obj in grid.Children) {
              if (obj is ComboBox comboBox) {
                comboBox.IsDropDownOpen = true;
                return;
              }
            }
          }
        }
      }
      btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(ButtonEventHandler));
      gridFactory.AppendChild(btnFactory);
    }

    #endregion

  }
}
