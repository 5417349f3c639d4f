/*
 * Shows one grid cell's value in a popup editor and writes any change back to the row when the
 * window closes. SetupOriginValue runs once the window has loaded and picks a mode from the column
 * and the value. Foreign-key columns open the referenced rows in ContentTab, geometry columns get
 * a map, and parseable JSON gets a tree viewer beside the raw text. Other values stay raw with XML
 * or plain highlighting. The raw editor and the JSON tree share dirty flags, so each side is
 * resynced only on switching views or closing. Nested popups link through ParentWindow and
 * Children, and OnClosed compares the edited value with the row's last raw value to decide whether
 * to save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;	
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Windows.Theme;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Editing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Input;
using MelsaVel.Source.JsonViewer;
using Keyboard = System.Windows.Input.Keyboard;

namespace MelsaVel.Source.Windows.Workspace;

public partial class QuickLookWindow
{
	/// <summary>
	/// Set once from the column in the constructor; it is false when the column is null.
	/// </summary>
	private readonly bool IsGeometry;

	public readonly ContentController ContentTab;

	/// <summary>
	/// The opened cell's raw bytes for binary columns.
	/// </summary>
	private readonly byte[]? Binary;
	/// <summary>
	/// OnClosed invokes this with a boolean as sender: true when the row was changed, false when
	/// nothing was saved.
	/// </summary>
	public event EventHandler? Dismiss;

	/// <summary>
	/// NeedUpdateRaw means tree edits have not yet reached the raw text. NeedReloadJsonViewer means
	/// raw text changed since the tree was loaded. JsonContentEdited means the JSON may differ from
	/// what was loaded.
	/// </summary>
	private bool NeedUpdateRaw, NeedReloadJsonViewer, IsJsonDocument, JsonContentEdited;
	/// <summary>
	/// JsonSourceRaw is the cell's original JSON text, and JsonDisplayBaseline is its indented form
	/// shown in the editor; GetRawEditedValue compares against the baseline to tell formatting-only
	/// changes from real edits.
	/// </summary>
	private string? JsonSourceRaw, JsonDisplayBaseline;

	public string RowNumbersColor => MelsaVel.Source.Utils.ColorUtils
	  .ToHexString(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowHeaderForeground), false);
	public Thickness RowNumbersPadding => new Thickness(6, 0, 6, 3);
	public double RowNumbersWidth { get; set; }
	/// <summary>
	/// The minimum gutter width fits three digits in the current data font plus 14 units of
	/// padding.
	/// </summary>
	public double RowNumbersMinWidth => 14 + ViewUtils.TextWidth(
	  "999",
	  FontUtils.GetSafeFontFamily(AppDelegate.AppSetting.GetDataFontFamily()),
	  SystemService.GetFontStyle(AppDelegate.AppSetting.GetDataFontStyle()),
	  SystemService.GetFontWeight(AppDelegate.AppSetting.GetDataFontWeight()),
	  SystemService.GetFontStretch(AppDelegate.AppSetting.GetDataFontWeight()),
	  AppDelegate.AppSetting.GetDataFontSize());

	private MapView mapView;
	private readonly ColumnInterface Column;
	private readonly RowInterface Row;
	private readonly SQLItem Table;
	private readonly RowType Type = RowType.Unknown;

	private QuickLookMode Mode;

	private readonly DatabaseService DatabaseSv;
	private Window _ParentWindow;

	public readonly List<Window> Children = new List<Window>();
	/// <summary>
	/// Keeps the parent's Children list in step with this property: the window is removed from the
	/// old parent and added once to the new one.
	/// </summary>
	public Window ParentWindow { get => _ParentWindow; set {
		if (_ParentWindow is QuickLookWindow parent && parent.Children.Contains(this)) parent.Children.Remove(this);
		if (value is QuickLookWindow newParent && !newParent.Children.Contains(this)) {
			newParent.Children.Add(this);
		}
		// Setting null only detaches this window.
		_ParentWindow = value;
	} }

	/// <summary>
	/// Only wiring happens here; the cell value is read in the Loaded handler, once the window has
	/// loaded.
	/// </summary>
	public QuickLookWindow(ColumnInterface column, RowInterface row, SQLItem table, RowType type, DatabaseService databaseSv, byte[] binary, EventHandler dismiss)
	{
		DatabaseSv = databaseSv;
		Dismiss = dismiss;
		Binary = binary;
		IsGeometry = column?.IsGeometry() ?? false;
		Table = table;
		Column = column;
		Row = row;
		Type = type;

		var contentTab = new ContentController(Guid.NewGuid().ToString().ToUpper(), databaseSv)
		{
			BorderThickness = new Thickness(0)
		};

		// Must run before any named XAML element such as ContentContainer or the editors is
		// touched.
		InitializeComponent();

		// Foreign-key popups get an opaque window and surface brush; WPF accepts
		// AllowsTransparency changes only before the window is shown.
		if (Column?.ForeignKeys?.Count > 0) {
			AllowsTransparency = false;
			SetResourceReference(BackgroundProperty, "AppWindowSurfaceBrush");
		}

		ContentContainer.Children.Add(contentTab);
		ContentTab = contentTab;

		EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
		EditorController.QueryEditor.TextChanged += EditorTextChanged;
		EditorController.QueryEditor.TextArea.TACaretPositionChanged += EditorCaretPositionChanged;
		// Called once directly so the caret label is filled before the first caret move.
		EditorCaretPositionChanged();

		JsonEditor.JsonEditorDidEdit += JsonEditorDidEdit;
		JsonEditor.JsonViewer.JsonViewerLoaded += JsonViewerLoaded;

		FKEditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");

		// Restores the saved foreign-key pane height; a stored value of zero or less keeps the
		// XAML default.
		if (AppDelegate.AppSetting.ForeignKeyPaneHeight > 0)
		{
			FKPaneRowDefinition.Height = new GridLength(AppDelegate.AppSetting.ForeignKeyPaneHeight);
		}

		if (Mode == QuickLookMode.ForeignKey)
		{
			FKEditorController.QueryEditor.Focus();
			FKEditorController.QueryEditor.Select(FKEditorController.QueryEditor.Text.Length, 0);
		}
		else if (Mode == QuickLookMode.Raw)
		{
			EditorController.QueryEditor.Focus();
		}

		Loaded += (o, e) =>
		{
			// Without a row or column the editor stays empty, and OnClosed later reports that the
			// row cannot be edited.
			if (row != null && column != null)
			{
				var originalValue = row.LastRaw(column.Index);
				// SetRawEditorText bypasses TextChanged, so loading the value does not count as an
				// edit.
				SetRawEditorText(SetupOriginValue(originalValue));
			}

			Keyboard.Focus(EditorController.QueryEditor);

			if (EditorController.QueryEditor.Document.TextLength > 0)
			{
				// Places the caret at the end of any loaded text.
				EditorController.QueryEditor.TextArea.DefaultCaret().Offset = EditorController.QueryEditor.Document.TextLength;
			}

			ResizeMode = ResizeMode.CanResize;
		};
	}

	/// <summary>
	/// Any raw text change makes the tree stale; for JSON values it also marks the content as
	/// edited, which GetRawEditedValue checks.
	/// </summary>
	private void EditorTextChanged(object sender, EventArgs e)
	{
		NeedReloadJsonViewer = true;
		if (IsJsonDocument) JsonContentEdited = true;
	}

	/// <summary>
	/// Clears mode, buttons and JSON state first, then chooses a mode. It returns the raw editor
	/// text: the indented form for JSON, otherwise the original value, or an empty string for null.
	/// </summary>
	private string SetupOriginValue(string originalValue)
	{
		SwitchMode(QuickLookMode.Raw, false);
		ResetRawActionButtons();
		ResetJsonDocumentState();
		// Foreign keys take precedence over both geometry and JSON handling.
		if (Column?.ForeignKeys != null && Column.ForeignKeys.Count > 0)
		{
			SwitchMode(QuickLookMode.ForeignKey, false);
			FKEditorController.SetText(originalValue ?? "");
			FKEditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
			LoadForeignKeys();
		}
		else if (IsGeometry)
		{
			GenerateMapView();
			// The map parses the cell's Binary bytes, not the text value.
			mapView?.ParseGeometryBinary(Binary);
			ToggleButton.Visibility = Visibility.Visible;
			ToggleButton.Content = Localizer.Localized("Map");
			// ResetRawActionButtons detaches this handler again, so repeated setup does not stack
			// Click handlers.
			ToggleButton.Click += ShowMapViewer;
			EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
		}
		else
		{
			JToken parsedJson;
			// JSON is tried before the XML check. For example, {"a":1} opens as JSON, while
			// <note/> (trimmed, starting with < and ending with >) gets XmlDoc highlighting.
			if (originalValue != null && LosslessJson.TryParseDocument(originalValue, out parsedJson) && parsedJson != null)
			{
				// The exact source text is kept so an unchanged document is saved as it was, not
				// in its reformatted display form.
				JsonSourceRaw = originalValue;
				JsonDisplayBaseline = LosslessJson.Serialize(parsedJson, Formatting.Indented);
				IsJsonDocument = true;
				EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition(TPTheme.IsDarkTheme() ? "Json-Dark" : "Json");
				SwitchMode(QuickLookMode.Json, false);
				JsonEditor.Load(parsedJson);
				ToggleButton.Visibility = Visibility.Visible;
				ToggleButton.Content = "Tree";
				ToggleButton.Click += ShowJsonViewer;
				PrettyJsonButton.Visibility = Visibility.Visible;
				MinifyJsonButton.Visibility = Visibility.Visible;
			}
			else if (originalValue != null && originalValue.Trim().StartsWith("<") && originalValue.Trim().EndsWith(">"))
			{
				EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("XmlDoc");
			}
			else
			{
				EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
			}
		}
		return JsonDisplayBaseline ?? originalValue ?? string.Empty;
	}

	public void CloseIfNeeded()
	{
		// A window that still owns other windows stays open.
		if (OwnedWindows.Count > 0) return;
		if (Children.Count == 0)
		{
			var parent = ParentWindow;
			// Detaching first removes this window from the parent's Children, so the parent's own
			// CloseIfNeeded can succeed.
			ParentWindow = null;
			if (this.IsVisible)
			{
				Close();
			}
			// The parent closes too only when it is the active window.
			if (parent is QuickLookWindow qlWindow && qlWindow.IsActive)
			{
				qlWindow.CloseIfNeeded();
			}
		}
	}

	protected override void OnDeactivated(EventArgs e)
	{
		base.OnDeactivated(e);
		JsonEditor?.CloseJsonEditor();
		CloseIfNeeded();
	}

	protected override void OnClosed(EventArgs e)
	{
		// Pane sizes are persisted before the value is processed.
		AppDelegate.AppSetting.JsonPanedWidth = JsonEditor.JsonViewerColumnDefinition.ActualWidth;
		AppDelegate.AppSetting.ForeignKeyPaneHeight = FKPaneRowDefinition.ActualHeight;
		AppDelegate.AppSetting.Save();

		JsonEditor?.CloseJsonEditor();

		// Pending tree edits are flushed into the raw text before the edited value is read.
		UpdateJsonRawIfNeeded();

		if (Row == null || Column == null)
		{
			Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
			Dismiss?.Invoke(false, e);
		}
		else
		{
			var originalValue = Row.LastRaw(Column.Index);
			var editedValue = GetEditedValue();
			// A null original with an empty edit counts as unchanged, so opening a NULL cell and
			// closing without typing writes nothing.
			if (originalValue == editedValue || (originalValue == null && string.IsNullOrEmpty(editedValue)))
			{
				Dismiss?.Invoke(false, e);
			}
			else if (Type == RowType.Overview && Column.Name == "comment")
			{
				// Overview rows edit a table comment: the table named by the row's name column is
				// updated, and Dismiss fires only when that table is found.
				string itemName = Row.Raw("name");
				if (itemName != null)
				{
					var item = DatabaseSv.Tables.Find(o => o.Name == itemName);
					if (item != null)
					{
						item.UpdateComment(editedValue);
						Row.Update(editedValue, Column.Index);
						Dismiss?.Invoke(true, e);
					}
				}
			}
			else if (Table == null)
			{
				Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
				Dismiss?.Invoke(false, e);
			}
			else
			{
				// The undo entry is added before Row.Update replaces the value; the row is then
				// registered with the table as updated.
				DatabaseSv.AddUndoStack(Table, Type, Row, Column, ActionType.Modified);
				Row.Update(editedValue, Column.Index);
				Table.AddUpdateRow(Type, Row);
				Dismiss?.Invoke(true, e);
			}
		}
		// Map and tree resources are released after the save decision and Dismiss.
		mapView?.Cleanup();
		JsonEditor?.JsonViewer?.Cleanup();
		base.OnClosed(e);
	}

	private void QuickLookWindowKeyDown(object sender, KeyEventArgs e)
	{
		// Only Escape raised with the window itself as sender triggers the close check.
		if (sender == this && e.Key == Key.Escape)
		{
			CloseIfNeeded();
		}
	}

	private void BackToRawViewer(object sender, RoutedEventArgs e)
	{
		SwitchMode(QuickLookMode.Raw, true);
	}

	/// <summary>
	/// The tab index is the enum's numeric value, so QuickLookMode order must match the ViewerTab
	/// order. With update true, the target view is first resynced from the other one; tab closing
	/// is disabled in foreign-key mode.
	/// </summary>
	private void SwitchMode(QuickLookMode mode, bool update)
	{
		ViewerTab.SelectedIndex = (int)mode;
		Mode = mode;
		ContentTab.AllowTabClose = mode != QuickLookMode.ForeignKey;
		if (update == false) return;
		switch (mode)
		{
			case QuickLookMode.Raw:
				UpdateJsonRawIfNeeded();
				break;
			case QuickLookMode.Json:
				UpdateJsonViewerIfNeeded();
				break;
		}
	}

	/// <summary>
	/// Foreign-key mode reads its own editor; every other mode reads the raw editor.
	/// </summary>
	private string GetEditedValue()
	{
		if (Mode == QuickLookMode.ForeignKey)
		{
			return FKEditorController.QueryEditor.Text ?? string.Empty;
		}
		return GetRawEditedValue();
	}

	/// <summary>
	/// Non-JSON text is returned as typed. For JSON, the original source is returned when nothing
	/// was edited, when the text equals the baseline, or when it reformats to the baseline. For
	/// example, minifying and then typing nothing saves the original text. Other valid JSON is
	/// saved indented, and unparsable text is saved as typed.
	/// </summary>
	private string GetRawEditedValue()
	{
		var currentText = EditorController.QueryEditor.Text ?? string.Empty;
		if (!IsJsonDocument || JsonDisplayBaseline == null) return currentText;
		if (!JsonContentEdited) return JsonSourceRaw ?? currentText;
		if (string.Equals(currentText, JsonDisplayBaseline, StringComparison.Ordinal))
		{
			JsonContentEdited = false;
			return JsonSourceRaw ?? currentText;
		}
		string serialized;
		if (LosslessJson.TryFormatDocument(currentText, Formatting.Indented, out serialized))
		{
			if (string.Equals(serialized, JsonDisplayBaseline, StringComparison.Ordinal))
			{
				JsonContentEdited = false;
				return JsonSourceRaw ?? currentText;
			}
			return serialized;
		}
		return currentText;
	}

	private void SetRawEditorText(string text)
	{
		// TextChanged is detached during programmatic updates so they neither mark edits nor
		// invalidate the tree.
		EditorController.QueryEditor.TextChanged -= EditorTextChanged;
		EditorController.SetText(text);
		EditorController.QueryEditor.TextChanged += EditorTextChanged;
	}

	private void ResetJsonDocumentState()
	{
		IsJsonDocument = false;
		JsonContentEdited = false;
		JsonSourceRaw = null;
		JsonDisplayBaseline = null;
		NeedUpdateRaw = false;
		NeedReloadJsonViewer = false;
	}

	private void ResetRawActionButtons()
	{
		PrettyJsonButton.Visibility = Visibility.Collapsed;
		MinifyJsonButton.Visibility = Visibility.Collapsed;
		ToggleButton.Visibility = Visibility.Collapsed;
		// Removing a handler that is not attached is a no-op, so both removals are harmless.
		ToggleButton.Click -= ShowJsonViewer;
		ToggleButton.Click -= ShowMapViewer;
		ToggleButton.SetResourceReference(ContentControl.ContentProperty, "Viewer");
	}

	private void JsonEditorDidEdit(object sender, EventArgs e)
	{
		NeedUpdateRaw = true;
		JsonContentEdited = true;
	}

	/// <summary>
	/// A string sender signals a tree load failure. The window falls back to raw mode, shows the
	/// message in the caret label and keeps the reload flag set so the next switch retries.
	/// </summary>
	private void JsonViewerLoaded(object sender, EventArgs e)
	{
		if (sender is string message)
		{
			NeedReloadJsonViewer = true;
			SwitchMode(QuickLookMode.Raw, false);
			CaretPostionTb.Text = message;
		}
	}

	private void ShowJsonViewer(object sender, RoutedEventArgs e)
	{
		SwitchMode(QuickLookMode.Json, true);
	}

	private void PrettyJson(object sender, RoutedEventArgs e)
	{
		UpdateRawJsonFormat(true);
	}

	private void MinifyJson(object sender, RoutedEventArgs e)
	{
		UpdateRawJsonFormat(false);
	}

	/// <summary>
	/// Invalid JSON leaves the text untouched. A successful reformat marks the tree stale, but
	/// because TextChanged is bypassed it does not set JsonContentEdited.
	/// </summary>
	private void UpdateRawJsonFormat(bool pretty)
	{
		string raw = EditorController.QueryEditor.Text ?? string.Empty;
		var format = pretty ? Formatting.Indented : Formatting.None;
		string output;
		if (!LosslessJson.TryFormatDocument(raw, format, out output)) return;
		SetRawEditorText(output);
		NeedReloadJsonViewer = true;
	}

	private void UpdateJsonRawIfNeeded()
	{
		if (NeedUpdateRaw == false) return;
		NeedUpdateRaw = false;

		// Only the tree's first root child is serialized back into the raw text.
		if (JsonEditor.JsonViewer.Children.Count > 0)
		{
			string serializeObject = LosslessJson.Serialize(JsonEditor.JsonViewer.Children[0], Formatting.Indented);

			SetRawEditorText(serializeObject);
		}
	}

	private void UpdateJsonViewerIfNeeded()
	{
		// The tree is reloaded from the raw text only when that text changed since the last load.
		if (NeedReloadJsonViewer == false) return;
		NeedReloadJsonViewer = false;
		var raw = EditorController.QueryEditor.Text ?? string.Empty;
		JsonEditor.Load(raw);
	}

	private void GenerateMapView()
	{
		// The map view is created once and reused on later calls.
		if (mapView != null) return;
		mapView = new MapView
		{
			DatabaseSv = DatabaseSv
		};
		MapContainer.Children.Add(mapView);
	}

	private void ShowPinsChanged(object sender, RoutedEventArgs e)
	{
		if (mapView != null)
		{
			mapView.IsPinShowed = PinCheckbox.IsChecked.GetValueOrDefault();
			mapView.Reload();
		}
	}

	private void ShowMapViewer(object sender, RoutedEventArgs e)
	{
		SwitchMode(QuickLookMode.Map, false);
	}

	private void EditorCaretPositionChanged()
	{
		CaretPostionTb.Text = EditorController.QueryEditor.TextArea.CaretDescription;
	}

	private void EditorCaretPositionChanged(object sender, EventArgs e)
	{
		EditorCaretPositionChanged();	
	}

	private void LoadForeignKeys()
	{
		// Opening referenced rows needs the table, service, column and row; otherwise the pane
		// stays empty.
		if (Table == null || DatabaseSv == null || Column == null || Row == null)
			return;

		foreach (var fk in Column.ForeignKeys)
		{
			ContentTab.OpenForeignKeyEventHandler(fk, Row);
		}

		// Tabs opened for the foreign keys are told not to focus their search box.
		foreach (var tab in ContentTab.ContentTab.Items)
		{
			if (tab is TableTab tbt && tbt.DataController != null)
			{
				tbt.DataController.SetWillFocusOnSearch(false);
			}
			if (tab is ViewTab vt && vt.DataController != null)
			{
				vt.DataController.SetWillFocusOnSearch(false);
			}
		}
		ContentTab.ApplyQuickLookForeignKeyChrome();
	}

	private void FKPaneSizeChanged(object sender, DragCompletedEventArgs e)
	{
		// The pane height is persisted after each completed drag.
		AppDelegate.AppSetting.ForeignKeyPaneHeight = FKPaneRowDefinition.ActualHeight;
		AppDelegate.AppSetting.Save();
	}

	private void QuickLookWindowLoaded(object sender, RoutedEventArgs e)
	{
		UpdateRoundedClip();
	}

	private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Caps the foreign-key pane at the window height minus 200 units, leaving room for the
		// rest of the layout.
		FKPaneRowDefinition.MaxHeight = this.Height - 200;
		UpdateRoundedClip();
	}

	private void UpdateRoundedClip()
	{
		// Skipped until the element has been laid out with a non-zero size.
		if (RootClip == null || RootClip.ActualWidth <= 0 || RootClip.ActualHeight <= 0) return;
		// The top-left radius of the shared resource is used for every corner of the clip.
		var cornerRadius = (CornerRadius)FindResource("DialogPopoverCornerRadius");
		var radius = cornerRadius.TopLeft;
		RootClip.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, RootClip.ActualWidth, RootClip.ActualHeight), radius, radius);
	}

	private void OpenInStickyQuicklook(object sender, RoutedEventArgs e)
	{
		// Closing first runs OnClosed, which saves any edit and fires Dismiss; the single sticky
		// window is then created or reused with the same data and mode.
		Window.GetWindow(this).Close();

		if (WorkspaceWindow.Quicklook == null)
		{
			var quickLook = new StickyQuicklookWindow(Column, Row, Table, Type, DatabaseSv, Binary, Dismiss, Mode);
			quickLook.Show();
			WorkspaceWindow.Quicklook = quickLook;
		}
		else
		{
			WorkspaceWindow.Quicklook.SetData(Column, Row, Table, Type, DatabaseSv, Binary, Dismiss, Mode);
		}
	}

	public void ReloadTheme()
	{
		EditorController.ReloadTheme();
	}
}
