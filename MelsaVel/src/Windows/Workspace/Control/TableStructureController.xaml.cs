using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// The structure page of a table tab: the table's name and primary key, a column filter, the
/// structure grid (added by the tab into StructureContent) and the footer's page switches.
/// </summary>
public partial class TableStructureController : UserControl
{
    public event EventHandler DeleteSelectedRows;
    public event EventHandler SearchKeywordEvent;

    public TableStructureController()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows or hides the switch to the third page (indexes, or checks on ClickHouse).
    /// </summary>
    public void SetIndexTabVisible(bool visible)
    {
        ShowIndexButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DeleteRows(object sender, ExecutedRoutedEventArgs e)
    {
        DeleteSelectedRows?.Invoke(sender, e);
    }

    private void SearchForStructure(object sender, TextChangedEventArgs e)
    {
        SearchKeywordEvent?.Invoke(SearchField.Text != null ? SearchField.Text : "", e);
    }
}
