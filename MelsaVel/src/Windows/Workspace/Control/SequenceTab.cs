/*
 * Shows one sequence item in a tab with two pages: an editable form in Data and the read-only
 * creation statement in Structure. LoadData fills the form from the item's edited values, falling
 * back to the stored ones. It detaches the change handlers while filling, so filling does not
 * count as editing. Each handler compares its box with the stored value, then records an edit or
 * clears it with null, and raises DataChanged. A button on each page calls ChangeTab to move
 * between them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
	public class SequenceTab : ItemTab
	{
		public readonly SequenceViewController Controller = new SequenceViewController();
		public readonly SequenceSqlController SqlController;

		public event EventHandler DataChanged;

		public SequenceTab(SQLItem item, DatabaseService database) : base(item, database)
		{
			SetResourceReference(StyleProperty, typeof(TabItem));
			SqlController = new SequenceSqlController(database);
			Data.Content = Controller;
			Structure.Content = SqlController;

			Controller.ShowDDLButton.Click += ChangeTab;
			SqlController.ShowSequenceButton.Click += ChangeTab;
			LoadData();
		}

		internal override int NormalizeTabIndex(int index)
		{
			// Any index past the first maps to 1, so only pages 0 and 1 are reachable; for example
			// 3 becomes 1 and -1 becomes 0.
			return index > 0 ? 1 : 0;
		}

		public void SetItem(SQLItem item)
		{
			Item = item;
			SetHeader(item);
			// LoadData does nothing when Item is null, so the boxes keep the previous item's
			// values in that case.
			LoadData();
		}

		private void LoadData()
		{
			if (Item == null)
			{
				return;
			}

			// Handlers are removed first so the assignments below neither record edits nor raise
			// DataChanged; removing one that is not attached, as on the first load, has no effect.
			Controller.NameTb.TextChanged -= NameChanged;
			Controller.CurrentTb.TextChanged -= CurrentChanged;
			Controller.MinTb.TextChanged -= MinChanged;
			Controller.MaxTb.TextChanged -= MaxChanged;
			Controller.StartTb.TextChanged -= StartChanged;
			Controller.IncrementTb.TextChanged -= IncrementChanged;
			Controller.CommentTb.TextChanged -= CommentChanged;

			Controller.NameTb.Text = Item.EditedName ?? Item.Name;
			Controller.CurrentTb.Text = Item.EditedCurrent?.ToString() ?? Item.Current.ToString();
			Controller.MinTb.Text = Item.EditedMin?.ToString() ?? Item.Min.ToString();
			// Max is formatted with the invariant culture to match the comparison and parse in
			// MaxChanged; the other numbers use the current culture.
			Controller.MaxTb.Text = (Item.EditedMax ?? Item.Max).ToString(CultureInfo.InvariantCulture);
			Controller.StartTb.Text = Item.EditedStart?.ToString() ?? Item.Start.ToString();
			Controller.IncrementTb.Text = Item.EditedIncrement?.ToString() ?? Item.Increment.ToString();
			// Cache and owner have no change handler, so text typed into these boxes is never
			// recorded on the item.
			Controller.CacheTb.Text = Item.Cache.ToString();
			Controller.TableTb.Text = Item.Owner.ToString();
			Controller.CommentTb.Text = Item.EditedComment ?? Item.Comment.ToString();
			SqlController.EditorController.SetText(Item.CreationStatement);

			Controller.NameTb.TextChanged += NameChanged;
			Controller.CurrentTb.TextChanged += CurrentChanged;
			Controller.MinTb.TextChanged += MinChanged;
			Controller.MaxTb.TextChanged += MaxChanged;
			Controller.StartTb.TextChanged += StartChanged;
			Controller.IncrementTb.TextChanged += IncrementChanged;
			Controller.CommentTb.TextChanged += CommentChanged;
		}

		public void DiscardChanges()
		{
			// The item's edits are cleared before reloading, so the boxes show the stored values
			// again.
			Item.DiscardChanges();
			LoadData();
		}

		private void NameChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			// Typing the stored name back clears the edit with null rather than storing an
			// identical value.
			if (Controller.NameTb.Text != Item.Name)
			{
				Item.UpdateName(Controller.NameTb.Text);
			}
			else
			{
				Item.UpdateName(null);
			}

			// Raised after every text change, whether an edit was recorded or cleared.
			DataChanged?.Invoke(this, e);
		}

		private void CurrentChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			// Text that fails to parse also passes null, the same as restoring the stored value:
			// with "abc" or an empty box no edit is kept, though the box still shows that text.
			if (Controller.CurrentTb.Text != Item.Current.ToString() && int.TryParse(Controller.CurrentTb.Text, out int current))
			{
				Item.UpdateCurrent(current);
			}
			else
			{
				Item.UpdateCurrent(null);
			}
			DataChanged?.Invoke(this, e);
		}

		private void MinChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			if (Controller.MinTb.Text != Item.Min.ToString() && int.TryParse(Controller.MinTb.Text, out int min))
			{
				Item.UpdateMin(min);
			}
			else
			{
				Item.UpdateMin(null);
			}
			DataChanged?.Invoke(this, e);
		}

		private void MaxChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			// Parsed as a long with the invariant culture, so a value above the int range, such as
			// 3000000000, is accepted here, unlike in the int fields.
			if (Controller.MaxTb.Text != Item.Max.ToString(CultureInfo.InvariantCulture) && long.TryParse(Controller.MaxTb.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long max))
			{
				Item.UpdateMax(max);
			}
			else
			{
				Item.UpdateMax(null);
			}
			DataChanged?.Invoke(this, e);
		}

		private void StartChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			if (Controller.StartTb.Text != Item.Start.ToString() && int.TryParse(Controller.StartTb.Text, out int start))
			{
				Item.UpdateStart(start);
			}
			else
			{
				Item.UpdateStart(null);
			}
			DataChanged?.Invoke(this, e);
		}

		private void IncrementChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			if (Controller.IncrementTb.Text != Item.Increment.ToString() && int.TryParse(Controller.IncrementTb.Text, out int increment))
			{
				Item.UpdateIncrement(increment);
			}
			else
			{
				Item.UpdateIncrement(null);
			}
			DataChanged?.Invoke(this, e);
		}

		private void CommentChanged(object sender, TextChangedEventArgs e)
		{
			if (Item == null)
			{
				return;
			}

			if (Controller.CommentTb.Text != Item.Comment)
			{
				Item.UpdateComment(Controller.CommentTb.Text);
			}
			else
			{
				Item.UpdateComment(null);
			}
			DataChanged?.Invoke(this, e);
		}
	}
}
