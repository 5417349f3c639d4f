/*
 * A dialog for choosing a column's default value as a string, an expression or a sequence, each on
 * its own tab. On load it picks the tab and prefills it from the row's stored raw values for the
 * column. When the window closes, it builds a value from whichever tab is selected and passes it
 * to the callback given to the constructor. It closes itself when deactivated or on Escape, but
 * stays open while it still owns windows or has registered children.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace
{
	/// <summary>
	/// Interaction logic for ColumnDefaultWindow.xaml
	/// </summary>
	public partial class ColumnDefaultWindow : Window
	{
		public delegate void ColumnDefaultCallback(IColumnDefaultValue value, ColumnDefaultType type);
		
		private event ColumnDefaultCallback Dismiss;
		
		private readonly ColumnInterface Column;
		private readonly RowInterface Row;
		private readonly SQLItem Table;
		private readonly DatabaseService DatabaseSv;
		
		public bool IsCreateSequence
		{
			get;
			set;
		} = true;
			
		public readonly List<Window> Children = new List<Window>();
		
		private Window _ParentWindow;
		
		public ColumnDefaultWindow(ColumnInterface column, RowInterface row, SQLItem table, DatabaseService databaseSv, ColumnDefaultCallback dismiss)
		{
			DatabaseSv = databaseSv;
			Dismiss += dismiss;
			Table = table;
			Column = column;
			Row = row;
			InitializeComponent();
			Loaded += (o,e) => {
				string last = row.LastRaw(column.Index);
				string raw = row.Constant(column.Index);
				// A raw value starting with nextval(' opens the sequence tab, with the 9-character
				// prefix and the last 12 characters stripped to leave the sequence name.
				if (last != null && !string.IsNullOrWhiteSpace(last) && last.StartsWith("nextval('")) {
					ColumnDefaultTab.SelectedIndex = 2;
					string value = last.DropFirst(9).DropLast(12);
					SequenceTb.Text = value;
				} else if (raw != null && raw.ToLower() != "default") {
					ColumnDefaultTab.SelectedIndex = 1;
					ExpressionTb.Text = raw;
				} else {
					// With no usable constant, the expression tab shows the last raw value, which
					// may be null.
					ColumnDefaultTab.SelectedIndex = 1;
					ExpressionTb.Text = last;
				}
				
				// Without a database or sequence support, the sequence button is hidden and no
				// default sequence name is filled in.
				if (databaseSv.database == null || !databaseSv.database.HasSequences) {
					SequenceBtnContainer.Visibility = Visibility.Collapsed;
					return;
				}
				
				// The suggested name is the lowercased column name plus "_seq", so "UserId" gives
				// "userid_seq". It is used only if the sequence box is still blank.
				var seq_name = ((row.LastRaw("column_name") ?? column.Name).ToLowerInvariant()) + "_seq";
				
				if (string.IsNullOrWhiteSpace(SequenceTb.Text)) {
					SequenceTb.Text = seq_name;
				}
			};
		}
		
		void TabButtonClicked(object sender, RoutedEventArgs e)
		{
			if (sender is Button btn) {
				// Each tab button's Tag holds the index of the tab it selects.
				if (btn.Tag is string tag && int.TryParse(tag, out int tag_index)) {
					ColumnDefaultTab.SelectedIndex = tag_index;
				}
			}
		}
		
		IColumnDefaultValue GetEditedValue()
		{
			switch (ColumnDefaultTab.SelectedIndex) {
				case 0:
					return new ColumnDefaultStringValue(StringTb.Text);
				case 1:
					return new ColumnDefaultExpressionValue(ExpressionTb.Text);
				case 2:
					// The sequence value carries IsCreateSequence, which defaults to true.
					return new ColumnDefaultSequenceValue(SequenceTb.Text, IsCreateSequence);
				default:
					return new ColumnDefaultUnknownValue();
			}
		}
		
		public Window ParentWindow
		{
			get {
				return _ParentWindow;
			}
			
			set {
				// Moves this window from the old QuickLookWindow parent's Children to the new
				// one's, without adding it twice.
				if (_ParentWindow is QuickLookWindow oldParent) {
					if (oldParent.Children.Contains(this)) {
						oldParent.Children.Remove(this);
					}
				}
				if (value is QuickLookWindow window && !window.Children.Contains(this)) {
					window.Children.Add(this);
				}
				_ParentWindow = value;
			}
		}
		
		public void CloseIfNeeded()
		{
			if (OwnedWindows.Count > 0) {
				return;
			}
			if (Children.Count == 0) {
				var parent = ParentWindow;
				// The parent link is cleared before closing, so this window is removed from a
				// QuickLookWindow parent's list first.
				ParentWindow = null;
				if (IsVisible) {
					Close();
				}
				// Closing then cascades up to an active ColumnDefaultWindow parent.
				if (parent is ColumnDefaultWindow qw && qw.IsActive) {
					qw.CloseIfNeeded();
				}
			}
		}
		
		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);
			CloseIfNeeded();
		}

		protected override void OnClosed(EventArgs e)
		{
			var value = GetEditedValue();
			Dismiss?.Invoke(value, ColumnDefaultType.String);
			base.OnClosed(e);
		}
		
		private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			if (sender==this && e.Key == Key.Escape) {
				CloseIfNeeded();
			}
		}
		
		public enum ColumnDefaultType
		{
			String,
			Expression,
			Sequence
		}
	}
}
