/*
 * View model for one row of a color list or of a sample data grid, pairing a ColorKeys entry with
 * display values. Colors and fonts are read from AppDelegate.AppSetting on every get and never
 * cached, so after a color setting changes, ColorChanged must be called for bindings to refresh.
 * On sample rows, RowIndex chooses which backgrounds the cells show.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace;

public class ColorRow : INotifyPropertyChanged
{
	public string Id { get; } = "";

	public string Name { get; }

	public string Comment { get; } = "";

	public string Approved { get; } = "";

	public string CreatedAt { get; } = "";

	public ColorKeys Key { get; }

	public event PropertyChangedEventHandler PropertyChanged;

	public void OnPropertyChanged(string name)
	{
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	/// <summary>
	/// Notifies every property derived from the theme color, since bindings re-read these getters
	/// only when notified.
	/// </summary>
	public void ColorChanged()
	{
		OnPropertyChanged("Color");
		OnPropertyChanged("HexText");
		OnPropertyChanged("IsCustomized");
		OnPropertyChanged("GridIdCellColor");
		OnPropertyChanged("GridCellColor");
		OnPropertyChanged("FocusedBorder");
	}

	public SolidColorBrush Color => AppDelegate.AppSetting.GetThemeColorFor(Key);

	public bool IsCustomized => ThemeCatalog.IsColorCustomized(TPTheme.GetThemeName(TPTheme.Current), AppDelegate.AppSetting, Key);

	/// <summary>
	/// Drops the leading '#' and upper-cases the rest, so "#ff00aa" becomes "FF00AA".
	/// </summary>
	public string HexText => ColorUtils.ToHexString(Color, false).TrimStart('#').ToUpperInvariant();

	public int RowIndex { get; }

	public SolidColorBrush GridIdCellColor
	{
		get
		{
			// Row 1 colors its id cell only when Id is "2". Rows 2 and 3 use the same brush as
			// their other cells, and any other index gets null.
			if (RowIndex == 1 && Id == "2")
			{
				return AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentModifiedBackground);
			}
			if (RowIndex == 2)
			{
				return AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentDeletedRowBackground);
			}
			return RowIndex switch
			{
				3 => AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentInsertedBackground), 
				_ => null, 
			};
		}
	}

	public SolidColorBrush GridCellColor
	{
		get
		{
			return RowIndex switch
			{
				2 => AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentDeletedRowBackground), 
				3 => AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentInsertedBackground), 
				_ => null, 
			};
		}
	}

	public SolidColorBrush FocusedBorder => AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridCellSelectionBorder);

	/// <summary>
	/// True from row 1 upward, while IsModifed starts at row 2, so row 1 marks only its id.
	/// </summary>
	public bool IsIdModifed => RowIndex > 0;

	public bool IsModifed => RowIndex > 1;

	public string FontFamily => AppDelegate.AppSetting.GetDataFontFamily();

	public string FontWeight => AppDelegate.AppSetting.GetDataFontWeight();

	public string FontStyle => AppDelegate.AppSetting.GetDataFontStyle();

	public float FontSize => AppDelegate.AppSetting.GetDataFontSize();

	/// <summary>
	/// Named row: Id, Comment, Approved and CreatedAt stay empty and RowIndex stays 0, so no grid
	/// background applies.
	/// </summary>
	public ColorRow(string name, ColorKeys key)
	{
		Name = name;
		Key = key;
	}

	public ColorRow(string id, string comment, string approved, string createdAt, int rowIndex, ColorKeys key)
	{
		Id = id;
		Comment = comment;
		Approved = approved;
		CreatedAt = createdAt;
		RowIndex = rowIndex;
		Key = key;
		Name = "";
	}
}
