/*
 * Provides the content of an input-field canvas item: a text box plus a popup editor for its
 * label, variable name and submit mode. Edits in the popup are written straight into the
 * MetricsObjectSetting and MetricsObject passed in, which the owning view then reads when saving.
 * Depending on SubmitType, the field submits on a plain Enter key or on losing focus, and both
 * paths call SendEvent on the parent MetricsInputFieldObjectView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Metrics.Extension;

namespace MelsaVel.Source.Windows.Metrics.InputField
{
    /// <summary>
    /// MetricsInputFieldController.xaml 的交互逻辑
    /// </summary>
    public partial class MetricsInputFieldController : UserControl, RalraRa.IFlowCanvasContent
    {
        public delegate void MetricsInputSubmitedEventHandler();

        readonly Service.DatabaseService DatabaseSv;

        /// <summary>
        /// The owning view passes in its own setting instance, so the SubmitType and EventType
        /// changes made here are what the view saves and acts on.
        /// </summary>
        MetricsObjectSetting Setting;
        readonly MetricsObject MObject;

        public MetricsInputFieldController(Service.DatabaseService databaseSv, MetricsObjectSetting setting, MetricsObject mObject)
        {
            DatabaseSv = databaseSv;
            this.Setting = setting;
            this.MObject = mObject;
            // InitializeComponent creates the named controls, so it must run before SetupData and
            // the handler hookups touch them.
            this.InitializeComponent();
            SetupData();
            InputValue.KeyDown += InputKeyDown;
            InputValue.LostFocus += InputEndEditing;
        }

        private void SetupData()
        {
            LabelTb.TextChanged += LabelChanged;
            NameTb.TextChanged += NameChanged;
        }


        public void ShowEditing()
        {
            // Opening before load is skipped, which is why the owning view calls this from the
            // Loaded event. The placement callback is set before IsOpen so the first opening
            // already uses it.
            if (!IsLoaded)
            {
                return;
            }
            EditPopup.CustomPopupPlacementCallback = PopupPlacement;
            EditPopup.IsOpen = true;
        }

        public void CloseEditing()
        {
            EditPopup.IsOpen = false;
        }

        void NameChanged(object sender, TextChangedEventArgs e) 
        {
            DescriptionTb.Text = string.Format(Localizer.Localized("Value_will_be_submitted_with_variable_name_0"), NameTb.Text);
        }

        void LabelChanged(object sender, TextChangedEventArgs e)
        {
            InputLabel.Text = LabelTb.Text;
            // The label is written into the model on every keystroke, not only when OK is pressed.
            MObject.Label = LabelTb.Text;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            CloseEditing();
        }

        void DeleteClicked(object sender, RoutedEventArgs e)
        {
            CloseEditing();
            // Both the enclosing FlowCanvasItem and the FlowCanvas are found by walking up the
            // visual tree; the item is removed only when both are found.
            RalraRa.FlowCanvasItem? parent = ViewUtils.VisualUpwardSearch<RalraRa.FlowCanvasItem>(this);
            if (parent != null)
            {
                RalraRa.FlowCanvas? canvas = ViewUtils.VisualUpwardSearch<RalraRa.FlowCanvas>(this);
                if (canvas != null)
                {
                    canvas.RemoveItem(parent);
                }
            }
        }

        void SubmitEventChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox? cbb = sender as ComboBox;
            if (cbb == null)
            {
                return;
            }
            if (cbb.SelectedItem is ComboBoxItem item)
            {
                // Item tags hold the numeric submit codes as strings, and a tag that is not
                // numeric is ignored. Code 2 (Event) sets EventType to Event and every other code
                // sets None, the same rule SetObjectData applies on load.
                if (item.DataContext is string h && int.TryParse(h, out int value))
                {
                    Setting.SubmitType = value.ToMetricsSubmitType();
                    if (Setting.SubmitType == MetricsSubmitType.Event)
                    {
                        Setting.EventType = MetricsEventType.Event;
                    }
                    else
                    {
                        Setting.EventType = MetricsEventType.None;
                    }
                }
            }

        }


        /// <summary>
        /// Places the popup 10 units to the right of the control, or to its left when it would run
        /// past the working area width. For example, at screen X 1500 with width 300 and popup
        /// width 200, 2010 exceeds 1920, so the offset is -(210)/scale. The offsets are divided by
        /// the screen scale factor; without a window, the unscaled right-side offset is used.
        /// </summary>
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {


            Window? window = Window.GetWindow(this);

            if (window != null)
            {
                Rect rect = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                double scale = ScreenUtils.ScreenScaling().Item1;
                Point pos = Container.PointToScreen(new Point());
                if (pos.X + ActualWidth + EditPopup.Width + 10 > rect.Width)
                {
                    return new CustomPopupPlacement[] { new CustomPopupPlacement(new Point(-(EditPopup.Width + 10) / scale, 0), PopupPrimaryAxis.Horizontal) };
                }
                else
                {
                    return new CustomPopupPlacement[] { new CustomPopupPlacement(new Point((ActualWidth + 10) / scale, 0), PopupPrimaryAxis.Horizontal) };
                }
            }

            return new CustomPopupPlacement[] { new CustomPopupPlacement(new Point(ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal) };
        }

        void InputKeyDown(object sender, KeyEventArgs e)
        {
            if (sender != InputValue)
            {
                return;
            }
            if (Setting.SubmitType == MetricsSubmitType.Enter)
            {
                if (e.Key == Key.Return || e.Key == Key.Return)
                {
                    // Enter with any modifier held does not submit, and nothing is sent unless the
                    // logical parent is the owning view.
                    if (Keyboard.Modifiers == ModifierKeys.None)
                    {
                        if (Parent is not MetricsInputFieldObjectView obj)
                        {
                            return;
                        }
                        obj.SendEvent();
                    }
                }
            }
        }

        void InputEndEditing(object sender, RoutedEventArgs e)
        {
            if (sender != InputValue)
            {
                return;
            }
            // Losing focus submits only in EndEditing mode; in Enter and Event modes it does
            // nothing.
            if (Setting.SubmitType == MetricsSubmitType.EndEditing)
            {
                if (Parent is not MetricsInputFieldObjectView obj)
                {
                    return;
                }
                obj.SendEvent();
            }
        }

        void DataScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Marking the event handled keeps scrolling inside the data area from bubbling up to
            // ancestor controls.
            e.Handled = true;
        }

    }
}
