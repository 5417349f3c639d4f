/*
 * Pairs an SQL item with the name and group label a combo box shows, and exposes visibility and
 * enabled state for binding.
 */
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace;
public class ComboBoxSQLItem
{
	public ComboBoxSQLItem(string name, string groupName, Drivers.SQL.Base.SQLItem item)
	{
		this.Name = name;
		this.GroupName = groupName;
        this.Item = item;
	}

	public string Name { get; set; }
	public string GroupName { get; set; }

	public Drivers.SQL.Base.SQLItem Item;

	public Visibility IsGroupVisible  { get {
		if (GroupName.Equals("")) return Visibility.Collapsed;
		return Visibility.Visible;
	}}

	public bool IsEnabled { get
	{
		// Only the entry whose name equals the localized Select_table text is disabled; every
		// other name stays selectable.
		if (Name.Equals(Localizer.Localized("Select_table"))) return false;
		return true;
	} }
}
