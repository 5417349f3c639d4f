/*
 * Hosts the editable metrics button: a text box sets the button's caption and the model's label,
 * and a click asks the parent MetricsButtonObjectView to send its event unless the edit popup is
 * open. The popup opens to the right or left of the button depending on the screen's working area,
 * and its delete action removes the enclosing FlowCanvasItem from its FlowCanvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.ButtonComponent;

public partial class MetricsButtonController: UserControl, IFlowCanvasContent {
	readonly MetricsObjectSetting Setting;
	private readonly MetricsObject MObject;
	
	public MetricsButtonController(MetricsObjectSetting setting, MetricsObject mObject) {
		Setting = setting;
		MObject = mObject;
		InitializeComponent();
		LabelTb.TextChanged += LabelChanged;
		ActionBtn.Click += ActionClicked;
	}
	
	public void ShowEditing() {
		// Does nothing before the control is loaded, which is why the object view opens the editor
		// from the Loaded handler.
		if (!IsLoaded) return;
		EditPopup.CustomPopupPlacementCallback = PopupPlacement;
		EditPopup.IsOpen = true;
	}

	public void CloseEditing() {
		EditPopup.IsOpen = false;
	}
	
	void LabelChanged(object sender, TextChangedEventArgs e) {
		// Blank or whitespace-only text falls back to "Button", so neither the caption nor
		// MObject.Label is ever left empty.
		var label = string.IsNullOrWhiteSpace(LabelTb.Text) ? "Button" : LabelTb.Text;
		ActionBtn.Content = label;
		MObject.Label = label;
	}
	
	void ActionClicked(object sender, RoutedEventArgs e) {
		// IsEditing is set by the object view's popup Opened and Closed handlers, so clicks made
		// while editing are ignored.
		if (Setting.IsEditing) return;
		if (Parent is MetricsButtonObjectView button) {
			button.SendEvent();
		}
	}
	
	void OkClick(object sender, RoutedEventArgs e) {
		CloseEditing();
	}
	
	void DeleteClicked(object sender, RoutedEventArgs e) {
		CloseEditing();
		// The item is removed only when both the hosting item and a FlowCanvas are found further
		// up the visual tree.
		var item = this.VisualUpwardSearch<FlowCanvasItem>();
		if (item != null) {
			var canvas = this.VisualUpwardSearch<FlowCanvas>();
			canvas?.RemoveItem(item);
		}
	}
	
	public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset) {
		// If right of the popup is outside of the working area, place it on the left side of the target
		// Note the window can be moved, so we need to check the working area the window is on instead of the primary screen
		var window = Window.GetWindow(this);
		if (window != null) {
			var bounds = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
			var scale = ScreenUtils.ScreenScaling().Item1;
			var pos = ActionBtn.PointToScreen(new Point(0, 0));
			// For example, with pos.X 1500, width 200 and a popup width of 300, the sum is
			// 1500+200+300+10 = 2010, which is more than 1920, so the popup goes on the left.
			if (pos.X + ActualWidth + EditPopup.Width + 10 > bounds.Width) {
				return [new CustomPopupPlacement(new Point(-(EditPopup.Width + 10) / scale, 0), PopupPrimaryAxis.Horizontal)];
			}
			return [new CustomPopupPlacement(new Point((ActualWidth + 10) / scale, 0), PopupPrimaryAxis.Horizontal)];
		}
		// Without a window there is no screen to check, so the popup goes on the right with an
		// unscaled offset.
		return [new CustomPopupPlacement(new Point(ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal)];
	}

	void DataScrollChanged(object sender, ScrollChangedEventArgs e) {
		// Marking the event handled keeps scrolling inside the popup from bubbling out to outer
		// containers.
		e.Handled = true;
	}
}
