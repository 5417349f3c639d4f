/*
 * Builds the per-column cell templates for a DataGrid subclass entirely in code, instead of in
 * XAML. GetCellTemplate is the entry point. It makes a three-column Grid (icon, text, trailing
 * control) with a TextBlock bound to the row field named by the column index. It picks alignment
 * and a minimum width from the column kind. Depending on the grid's Type and the column name, it
 * then passes the same factories to specialised builders, which widen a side column and add an
 * image, an arrow button or a combo box. Their handlers recover the owning DataGridRow through the
 * BindingGroup and hand the row, column and chosen value to editing or navigation members. As a
 * side effect, the computed width is written onto the DataGridColumn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Base;
using MelsaVel.Utils;
using Row = MelsaVel.Source.Drivers.SQL.Base.SQLRow;
using System.Data;
using MelsaVel.Resource;
using System.Windows.Media;
using System.Windows;
using MelsaVel.Source.Windows.Workspace.TablePropertiesDetail;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Data;
using MelsaVel.Source.Windows.Workspace.Consistant;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Drivers.JS.Service;
using MelsaVel.Source.Service.Agent;
using MelsaVel.Source.Windows.Home.Consistant;
using Microsoft.Win32;
using MelsaVel.Source.Service.Store;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class TableContent : System.Windows.Controls.DataGrid, PluginDelegate
    {
        /// <summary>
        /// The foreign_key button in the Column view is only built when this is non-null, both in
        /// GetCellTemplate and in CustomForeignKeyCellTemplate.
        /// </summary>
        public SQLItem? Table;
        public bool IsFixedHeaderWidth = false;
        public bool IsAppendingData = false;
        public string? Query;
        //现在是否处于编辑状态中
        private bool IsEditing = false;
        //Flag - 用于记录是否有修改
        private bool IsModified = false;
        private const string QuickSetSqlNullMenuTag = "MelsaVel.QuickSet.SqlNull";
        private const string QuickSetSqlDefaultMenuTag = "MelsaVel.QuickSet.SqlDefault";
        //查找栏 - 是否开启本地筛选, 点击查找按钮会在本地快速筛选，双击查找按钮会发送后台查找
        public bool AllowLocalFilter = false;

        /// <summary>
        /// Returns the template and also sets dataColumn.Width. The width starts as header length *
        /// 7 + 10 and is raised to a per-kind minimum. For header "id" that gives 2*7+10 = 24,
        /// raised to 40 for a numeric column. A header of "description" gives 11*7+10 = 87, which
        /// stays 87 for a text column. Some special columns then overwrite it with a fixed value.
        /// </summary>
        private DataTemplate GetCellTemplate(TBTextColumn dataColumn, ColumnInterface column)
        {
            // The column index as a string becomes the binding path, so column index 3 binds to
            // the row field named "3". Other builders append suffixes to this key, such as
            // "3_kind".
            var key = column.Index.ToString();
            // Header.ToString() is used, so the width follows the header's string form, whatever
            // object the header holds.
            var headerWidth = dataColumn.Header.ToString().Length * 7 + 10;//表头列长度
            DataTemplate dataCellTemplate = new DataTemplate();

            // 创建容器类型，类型参数中的Grid 为容器类型，用
            // ...new FrameworkEle...为创建容器实例，此时还并未指定参数类型，仅为定义容器以及容器参数
            // Setvalue是为容器类型的参数赋值。         
            FrameworkElementFactory gridFactory = new FrameworkElementFactory(typeof(Grid));
            // Column 0 holds an optional icon, column 1 the text, and column 2 an optional button
            // or combo box. The builders below only change the widths of columns 0 and 2.
            FrameworkElementFactory gridFirstColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            FrameworkElementFactory gridSecondColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            FrameworkElementFactory gridThirdColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            // A Transparent brush, unlike a null background, makes the whole cell area
            // hit-testable in WPF. Clicks on empty space therefore still reach the cell.
            gridFactory.SetValue(Grid.BackgroundProperty, Brushes.Transparent);

            // 定义首列宽为0，需要图标时由自定义模板调整
            gridFirstColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0));
            // 定义第二列宽为Star类型，一般情况下主要内容所在列
            gridSecondColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            // 定义末列宽为0，一般在主题内容列右侧有其他控件如button等
            gridThirdColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0));
            // 将列定义下放
            gridFactory.AppendChild(gridFirstColumn);
            gridFactory.AppendChild(gridSecondColumn);
            gridFactory.AppendChild(gridThirdColumn);

            // 创建在gridFactory容器下主要内容为文本类型， 
            FrameworkElementFactory tBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
            // The text goes in the star-sized middle column, so it fills whatever the side columns
            // leave.
            tBlockFactory.SetValue(Grid.ColumnProperty, 1);
            tBlockFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 3, 2));
            // Two-way binding on the row field named by the column index; the DataTemplate shares
            // this factory setting across every row.
            tBlockFactory.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding(key) { Mode = BindingMode.TwoWay });
            // Long values are cut with an ellipsis instead of widening or wrapping the cell.
            tBlockFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            gridFactory.AppendChild(tBlockFactory);
            // Numbers and money are right-aligned with a minimum width of 40. Booleans are centred
            // with a minimum of 50, and everything else gets a minimum of 60. The checks run in
            // this order, so a column reporting both numeric and bool takes the numeric branch.
            if (column.IsNumeric() || column.IsMoney())
            {
                tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                if (headerWidth < 40)
                {
                    headerWidth = 40;
                }
            }
            else if (column.IsBool())
            {
                tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                if (headerWidth < 50)
                {
                    headerWidth = 50;
                }
            }
            else
            {
                if (headerWidth < 60)
                {
                    headerWidth = 60;
                }
            }

            
           //总体视图 - 统计数值列居右对齐
        if ((Type == RowType.Overview) && new List<string>() { "estimated_row", "total_size", "data_size", "index_size" }.Contains(column.Name))
            {
                // In the Overview grid these four statistic columns are right-aligned whatever the
                // earlier branch chose. Their minimum width is still the one set by the earlier
                // branch.
                tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            }

            if (Type == RowType.Overview && column.Name == "name")
            {
                // Only the Overview grid's "name" column gets the table/view icon in column 0.
                CustomItemOverviewNamecolumnTemplate(gridFactory, gridFirstColumn, tBlockFactory, column);
            }
            // && binds tighter than ||. The test is therefore "the column has foreign keys" OR
            // "this is the Column view's foreign_key column with a Table set", which matches the
            // two handler branches in CustomForeignKeyCellTemplate.
            if (column.ForeignKeys != null && column.ForeignKeys.Count > 0 || (Type == RowType.Column && column.Name == "foreign_key" && Table != null))
            {
                CustomForeignKeyCellTemplate(gridFactory, gridThirdColumn, tBlockFactory, column);
            }
            // These checks are independent ifs, not else-ifs, so one column can receive several
            // trailing controls. Each builder appends its own children and resets the same
            // TextBlock margin and column widths.
            if (column.Name == "data_type" && Type == RowType.Column)
            {
                CustomDataTypeCellTemplate(gridFactory, gridThirdColumn, tBlockFactory, key, column);
            }
            if (column.DefinedType != null)
            {
                // Columns with a user-defined type are centred, overriding any alignment set
                // above.
                tBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                CustomDefinedTypeCellTemplate(gridFactory, gridThirdColumn, tBlockFactory, key, column);
            }
            if (column.Name == "event" && Type == RowType.Trigger)
            {
                CustomTriggerEventCellTemplate(gridFactory, gridThirdColumn, tBlockFactory, key, column);
                // The trigger event column gets a fixed width of 350, replacing the header-based
                // width and its minimum.
                headerWidth = 350;
            }
            if (column.Name == "timing" && Type == RowType.Trigger)
            {
                CustomTriggerTimingCellTemplate(gridFactory, gridThirdColumn, tBlockFactory, key, column);
                // Fixed width of 200 for the trigger timing column, regardless of header length.
                headerWidth = 200;
            }
            if (column.Name == "column_default" && Type == RowType.Column)
            {
                CustomColumnDefaultCellTemplate(gridFactory, gridThirdColumn, tBlockFactory, key, column);
                // Fixed width of 200 for the Column view's column_default column.
                headerWidth = 200;
            }
            // The width is assigned only after every branch has run, so the last override wins.
            // For example, a column_default header of 14 characters gives 14*7+10 = 108, but 200
            // is what is applied.
            dataColumn.Width = headerWidth;
            // The root Grid factory becomes the template's visual tree; WPF builds a fresh copy of
            // it for each cell.
            dataCellTemplate.VisualTree = gridFactory;
            return dataCellTemplate;
        }

        //总体视图 - 表/视图 自定义列模板
        private void CustomItemOverviewNamecolumnTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, ColumnInterface column)
        {
            // Opens the 16-pixel icon column and reduces the text's left margin so the text sits
            // next to the image.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 0, 0));

            var key = column.Index.ToString();

            FrameworkElementFactory imageFactory = new FrameworkElementFactory(typeof(Image));
            imageFactory.SetValue(Grid.ColumnProperty, 0);
            imageFactory.SetValue(Image.MarginProperty, new Thickness(2, 0, 2, 0));
            imageFactory.SetValue(Image.VerticalAlignmentProperty, VerticalAlignment.Center);
            imageFactory.SetValue(Image.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            imageFactory.SetValue(System.Windows.Controls.Control.BackgroundProperty, Brushes.Transparent);
            imageFactory.SetValue(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0));
            // A fixed height of 22 keeps icons of different sizes at one row height.
            imageFactory.SetValue(Image.HeightProperty, 22.0);
            Style style = new Style(typeof(Image));
            // The image has no source by default. Each DataTrigger compares the row field named
            // key + "_kind" (for example "0_kind") with "table", "view" or "materialized view".
            // When one matches, it swaps in the matching pack-URI image. Any other kind value
            // shows no icon.
            style.Setters.Add(new Setter(Image.SourceProperty, null));
            DataTrigger tableTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding(key + "_kind"), Value = "table" };
            tableTrigger.Setters.Add(new Setter(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/suggestion_table_light@2x.png"))) );
            style.Triggers.Add(tableTrigger);
            DataTrigger viewTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding(key + "_kind"), Value = "view" };
            viewTrigger.Setters.Add(new Setter(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/suggestion_view_light@2x.png"))));
            style.Triggers.Add(viewTrigger);
            DataTrigger materializedViewTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding(key + "_kind"), Value = "materialized view" };
            materializedViewTrigger.Setters.Add(new Setter(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/suggestion_materializedview_light@2x.png"))));
            style.Triggers.Add(materializedViewTrigger);
            // Setting Style through the factory makes the triggers re-evaluate per row as the
            // "_kind" field changes.
            imageFactory.SetValue(Image.StyleProperty, style);
            gridFactory.AppendChild(imageFactory);
        }
        //添加外键列的按钮
        private void CustomForeignKeyCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, ColumnInterface column)
        {
            // Opens the 16-pixel trailing column for the arrow button and reduces the text's left
            // margin.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 0, 0));

            FrameworkElementFactory button = CreateButtonFactory("RightArrowIcon", 45, new Thickness(6, -2, 0, 0));
            // Window.GetWindow is evaluated once, while the template is built. Buttons are
            // disabled only if the grid is already inside a QuickLookWindow at that time;
            // GetWindow returns null when it is not in any window, so the test is then false.
            if (Window.GetWindow(this) is QuickLookWindow)
            {
                button.SetValue(Button.IsEnabledProperty, false);
            }
            // The two branches line up with the condition in GetCellTemplate. The Column view's
            // foreign_key column opens a context menu for the whole row. Any other column with
            // foreign keys navigates from the clicked cell.
            if (Type == RowType.Column && column.Name == "foreign_key" && Table != null)
            {
                button.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate (object o, RoutedEventArgs e)
                {
                    if (o is Button btn)
                    {
                        // Without a binding group, or if its owner is not a DataGridRow, the click
                        // does nothing.
                        var bindingGroup = btn.BindingGroup; //通过绑定组找到行 - 有点复杂
                        if (bindingGroup != null)
                        {
                            if (bindingGroup.Owner is DataGridRow gridRow)
                            {
                                // OpenForeignKeyContextMenu receives only the row; which column
                                // was clicked does not matter here.
                                OpenForeignKeyContextMenu(gridRow);
                            }
                        }
                    }
                });
            }
            else if (column.ForeignKeys != null && column.ForeignKeys.Count > 0)
            {
                button.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate (object o, RoutedEventArgs e)
                {
                    if (o is Button btn)
                    {
                        var bindingGroup = btn.BindingGroup; //通过绑定组找到行 - 有点复杂
                        if (bindingGroup != null)
                        {
                            if (bindingGroup.Owner is DataGridRow gridRow)
                            {
                                // The cell is looked up from the button. If it cannot be found,
                                // neither the menu nor the event path runs.
                                if (GetDataGridCell(btn) is DataGridCell gridCell)
                                {
                                    // With two or more foreign keys, a context menu built by
                                    // GetForeignKeyContextMenu is toggled open or closed on each
                                    // click. With exactly one key, navigation starts immediately
                                    // using that key.
                                    if (column.ForeignKeys.Count > 1)
                                    {
                                        ContextMenu contextMenu = GetForeignKeyContextMenu(btn, column, gridCell);
                                        contextMenu.IsOpen = !contextMenu.IsOpen;
                                    }
                                    else
                                    {
                                        SQLForeignKey fk = column.ForeignKeys[0];
                                        // The row is unwrapped from DataRowView to CustomDataRow
                                        // to its Row. If any step has a different type, the click
                                        // silently does nothing.
                                        if (gridRow.DataContext is DataRowView row)
                                        {
                                            if (row.Row is CustomDataRow customDataRow)
                                            {
                                                if (customDataRow.Row  is RowInterface rowInterface)
                                                {
                                                    // The null-conditional invoke means a click with no
                                                    // subscribers is a no-op; the handler receives the
                                                    // key and the source row.
                                                    OpenForeignKeyEvent?.Invoke(fk, rowInterface);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
            }
            
            // The button is appended after the TextBlock, and Grid.Column from CreateButtonFactory
            // decides its position rather than the order of children.
            gridFactory.AppendChild(button);
        }
        //结构视图  -  类型列
        private void CustomDataTypeCellTemplate(FrameworkElementFactory gridFactory, 
            FrameworkElementFactory gridColumn,
            FrameworkElementFactory tBlockFactory,
            string key,
            ColumnInterface column)
        {
            // Type names come from DatabaseSv.database. With no database the list is empty, and
            // the menu then holds only the separator and "Manual input...". Sort works in place on
            // the list that was returned.
            List<string> source = DatabaseSv.database?.DataTypes() ?? new List<string>();
            source.Sort();
            List<object> comboOptions = new List<object>();
            comboOptions.AddRange(source);
            // The Separator is a non-string item, so selecting it is ignored by the handler's
            // string check below.
            comboOptions.Add(new Separator());
            comboOptions.Add("Manual input...");
            FrameworkElementFactory comboBoxFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
            // The combo box sits in the trailing column area rather than over the text.
            comboBoxFactory.SetValue(Grid.ColumnProperty, 2);
            comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
            comboBoxFactory.SetValue(ComboBox.ItemsSourceProperty, comboOptions);
            comboBoxFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            comboBoxFactory.SetValue(TextBlock.MarginProperty, new Thickness(0, 22, 0, 0));
            comboBoxFactory.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding(key) { Mode = BindingMode.TwoWay });
            comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            comboBoxFactory.SetValue(ComboBox.BackgroundProperty, Brushes.Transparent);
            comboBoxFactory.SetValue(ComboBox.BorderThicknessProperty, new Thickness(0));
            comboBoxFactory.SetValue(ComboBox.BorderBrushProperty, Brushes.Transparent);
            // Only string selections act. After handing the row, column and chosen type to
            // ChangeDataTypeByCombobox, the selection is cleared so the same item can be picked
            // again. Clearing raises SelectionChanged once more with a null item, which the string
            // check skips.
            comboBoxFactory.AddHandler(ComboBox.SelectionChangedEvent, (SelectionChangedEventHandler)delegate (object o, SelectionChangedEventArgs e)
            {
                if (o is System.Windows.Controls.ComboBox cb)
                {
                    if (cb.BindingGroup.Owner is DataGridRow gridRow)
                    {
                        if (cb.SelectedItem is string newDataType)
                        {
                            ChangeDataTypeByCombobox(gridRow, column, newDataType);
                            cb.SelectedItem = null;
                        }
                    }
                }
            });
            gridFactory.AppendChild(comboBoxFactory);

            // Widens the trailing column to 16 for the arrow button that opens this combo box.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 0, 0));

            // The combo box itself has no visible chrome. This button opens its drop-down.
            FrameworkElementFactory button = CreateButtonFactory("ComboBoxRightArrowIcon", 45, new Thickness(6, -2, 0, 0));
            button.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate (object o, RoutedEventArgs e)
            {
                if (o is Button btn)
                {
                    // The button and combo box were appended to the same Grid factory, so they are
                    // siblings. The first ComboBox child is the one opened.
                    if (btn.Parent is Grid grid)
                    {
                        foreach (object item in grid.Children)
                        {
                            if (item is ComboBox comboBox)
                            {
                                comboBox.IsDropDownOpen = true;
                                break;
                            } 
                        }
                    }
                }
            });
            gridFactory.AppendChild(button);
        }

        //结构视图  -  默认值列
        private void CustomColumnDefaultCellTemplate(FrameworkElementFactory gridFactory,
            FrameworkElementFactory gridColumn,
            FrameworkElementFactory tBlockFactory,
            string key,
            ColumnInterface column)
        {
            // Fixed default-value choices. The Separator entries are skipped by the handler's
            // string check, so only the five strings can be applied.
            List<object> source = new List<object> { "EMPTY","NULL","DEFAULT", new Separator(),"NOW()", new Separator() , "Advanced..."};
            //组合框FrameworkElementFactory对象
            FrameworkElementFactory comboBoxFactory = new FrameworkElementFactory(typeof(ComboBox));
            comboBoxFactory.SetValue(Grid.ColumnProperty, 2);
            comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
            comboBoxFactory.SetValue(ComboBox.ItemsSourceProperty, source);
            comboBoxFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            comboBoxFactory.SetValue(TextBlock.MarginProperty, new Thickness(0, 22, 0, 0));
            comboBoxFactory.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding(key) { Mode = BindingMode.TwoWay });
            comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            comboBoxFactory.SetValue(ComboBox.BackgroundProperty, Brushes.Transparent);
            comboBoxFactory.SetValue(ComboBox.BorderThicknessProperty, new Thickness(0));
            comboBoxFactory.SetValue(ComboBox.BorderBrushProperty, Brushes.Transparent);
            // Unlike the other combo boxes, this handler also walks up the visual tree to the
            // enclosing DataGridCell and passes it to ChangeColumnDefaultByCombobox. If no cell is
            // found, the selection is ignored.
            comboBoxFactory.AddHandler(ComboBox.SelectionChangedEvent, (SelectionChangedEventHandler)delegate (object o, SelectionChangedEventArgs e)
            {
                if (o is ComboBox comboBox)
                {
                    if (ViewUtils.VisualUpwardSearch<DataGridCell>(comboBox) is DataGridCell dataGridCell)
                    {
                        if (comboBox.BindingGroup.Owner is DataGridRow gridRow)
                        {
                            if (comboBox.SelectedItem is string newDefault)
                            {
                                ChangeColumnDefaultByCombobox(gridRow, dataGridCell, column, newDefault);
                                // Clearing the selection lets the same default be chosen twice in
                                // a row; the resulting null selection is ignored.
                                comboBox.SelectedItem = null;
                            }
                        }
                    }
                }
            });
            gridFactory.AppendChild(comboBoxFactory);

            // Opens the 16-pixel trailing column for the arrow button, as the data type builder
            // does.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 0, 0));

            // The arrow button opens this cell's combo box, found as a sibling in the same Grid.
            FrameworkElementFactory button = CreateButtonFactory("ComboBoxRightArrowIcon", 45, new Thickness(6, -2, 0, 0));
            button.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate (object o, RoutedEventArgs e)
            {
                if (o is Button btn)
                {
                    if (btn.Parent is Grid grid)
                    {
                        foreach (object item in grid.Children)
                        {
                            if (item is ComboBox comboBox)
                            {
                                comboBox.IsDropDownOpen = true;
                                break;
                            }
                        }
                    }
                }
            });
            gridFactory.AppendChild(button);
        }
        //结构视图 - 客户/用户定义类型
        private void CustomDefinedTypeCellTemplate(FrameworkElementFactory gridFactory,
            FrameworkElementFactory gridColumn,
            FrameworkElementFactory tBlockFactory,
            string key,
            ColumnInterface column)
        {
            // The options are the type's own Define values, followed by a separator and the
            // literals "NULL" and "DEFAULT". A null DefinedType or Define list leaves only those
            // last entries.
            List<string> source = column.DefinedType?.Define ?? new List<string>();
            List<object> comboOptions = new List<object>();
            comboOptions.AddRange(source);
            comboOptions.Add(new Separator());
            comboOptions.Add("NULL");
            comboOptions.Add("DEFAULT");
            //组合框FrameworkElementFactory对象
            FrameworkElementFactory comboBoxFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
            // This combo box starts at column 1 and spans the text and trailing columns, so it
            // overlays the text. The other builders start at column 2.
            comboBoxFactory.SetValue(Grid.ColumnProperty, 1);
            comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
            comboBoxFactory.SetValue(ComboBox.ItemsSourceProperty, comboOptions);
            comboBoxFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            comboBoxFactory.SetValue(TextBlock.MarginProperty, new Thickness(0, 22, 0, 0));
            comboBoxFactory.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding(key) { Mode = BindingMode.TwoWay });
            comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            comboBoxFactory.SetValue(ComboBox.BackgroundProperty, Brushes.Transparent);
            comboBoxFactory.SetValue(ComboBox.BorderThicknessProperty, new Thickness(0));
            comboBoxFactory.SetValue(ComboBox.BorderBrushProperty, Brushes.Transparent);
            // String selections go to ChangeUserDefinedTypeByCombobox with the row and column,
            // then the selection is cleared for reuse.
            comboBoxFactory.AddHandler(ComboBox.SelectionChangedEvent, (SelectionChangedEventHandler)delegate (object o, SelectionChangedEventArgs e)
            {
                if (o is ComboBox cb)
                {
                    if (cb.BindingGroup.Owner is DataGridRow gridRow)
                    {
                        if (cb.SelectedItem is string newType)
                        {
                            ChangeUserDefinedTypeByCombobox(gridRow, column, newType);
                            cb.SelectedItem = null;
                        }
                    }
                }
            });
            gridFactory.AppendChild(comboBoxFactory);

            // Opens the 16-pixel trailing column for the arrow button.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 0, 0));

            // Same arrow button as the other builders, but with a top margin of -4 instead of -2.
            FrameworkElementFactory button = CreateButtonFactory("ComboBoxRightArrowIcon", 45, new Thickness(6, -4, 0, 0));
            button.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate (object o, RoutedEventArgs e)
            {
                if (o is Button btn)
                {
                    if (btn.Parent is Grid grid)
                    {
                        foreach (object item in grid.Children)
                        {
                            if (item is ComboBox comboBox)
                            {
                                comboBox.IsDropDownOpen = true;
                                break;
                            }
                        }
                    }
                }
            });
            gridFactory.AppendChild(button);
        }
        //结构视图 - 触发器 - 事件列
        private void CustomTriggerEventCellTemplate(FrameworkElementFactory gridFactory,
            FrameworkElementFactory gridColumn,
            FrameworkElementFactory tBlockFactory,
            string key,
            ColumnInterface column)
        {
            //触发事件
            List<string> values = new List<string> { "INSERT", "UPDATE", "DELETE" };
            //组合框FrameworkElementFactory对象
            FrameworkElementFactory comboBoxFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
            // The combo box offers INSERT, UPDATE and DELETE, overlaying the text from column 1
            // across the trailing column.
            comboBoxFactory.SetValue(Grid.ColumnProperty, 1);
            comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
            comboBoxFactory.SetValue(ComboBox.ItemsSourceProperty, values);
            comboBoxFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            comboBoxFactory.SetValue(TextBlock.MarginProperty, new Thickness(0, 22, 0, 0));
            comboBoxFactory.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding(key) { Mode = BindingMode.TwoWay });
            comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            comboBoxFactory.SetValue(ComboBox.BackgroundProperty, Brushes.Transparent);
            comboBoxFactory.SetValue(ComboBox.BorderThicknessProperty, new Thickness(0));
            comboBoxFactory.SetValue(ComboBox.BorderBrushProperty, Brushes.Transparent);
            // A chosen event is handed to ChangeDataTypeByCombobox, the same member the data_type
            // column uses, along with the row and column. The selection is then cleared so the
            // same item can be chosen again.
            comboBoxFactory.AddHandler(ComboBox.SelectionChangedEvent, (SelectionChangedEventHandler)delegate (object o, SelectionChangedEventArgs e)
            {
                if (o is ComboBox cb)
                {
                    if (cb.BindingGroup.Owner is DataGridRow gridRow)
                    {
                        if (cb.SelectedItem is string newDataType)
                        {
                            ChangeDataTypeByCombobox(gridRow, column, newDataType);
                            cb.SelectedItem = null;
                        }
                    }
                }
            });
            gridFactory.AppendChild(comboBoxFactory);

            // Opens the 16-pixel trailing column for the arrow button.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(3, 0, 0, 0));

            // Same arrow button as the other builders; clicking it opens the first ComboBox in the
            // cell's Grid.
            FrameworkElementFactory button = CreateButtonFactory("ComboBoxRightArrowIcon", 45, new Thickness(6, -2, 0, 0));
            button.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate (object o, RoutedEventArgs e)
            {
                if (o is Button btn)
                {
                    if (btn.Parent is Grid grid)
                    {
                        foreach (object item in grid.Children)
                        {
                            if (item is ComboBox comboBox)
                            {
                                comboBox.IsDropDownOpen = true;
                                break;
                            }
                        }
                    }
                }
            });
            // The button is the last child added to the grid, so it is drawn above the combo box
            // where their columns overlap.
            gridFactory.AppendChild(button);
        }
    }
}
