/*
 * A user control that forwards a delete command and search-box edits to its subscribers as two
 * events, so it holds no table logic itself.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace.Control;

public partial class TableCheckController : UserControl
{
    public event EventHandler DeleteSelectedRows;
    public event EventHandler SearchKeywordEvent;

	public TableCheckController() {
        InitializeComponent();
    }


    private void DeleteRows(object sender, ExecutedRoutedEventArgs e) {
        DeleteSelectedRows?.Invoke(sender, e);
    }

    private void SearchForCheck(object sender, TextChangedEventArgs e) {
        // Subscribers receive the search text as the sender argument rather than the control, with
        // null text replaced by an empty string.
        SearchKeywordEvent?.Invoke(SearchField.Text != null ? SearchField.Text : "", e);
    }
}
