using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// The index page of a table tab: the table's name and primary key, an index filter, the index
/// grid (added by the tab into IndexContent) and the footer's page switches.
/// </summary>
public partial class TableIndexController : UserControl
{
    public event EventHandler DeleteSelectedRows;
    public event EventHandler SearchKeywordEvent;

    public TableIndexController()
    {
        InitializeComponent();
    }

    private void DeleteRows(object sender, ExecutedRoutedEventArgs e)
    {
        DeleteSelectedRows?.Invoke(sender, e);
    }

    private void SearchForIndex(object sender, TextChangedEventArgs e)
    {
        SearchKeywordEvent?.Invoke(SearchField.Text != null ? SearchField.Text : "", e);
    }
}
