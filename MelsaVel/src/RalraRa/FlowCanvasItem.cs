/*
 * Hosts one node of a flow canvas and lets the user select it, drag it on its parent FlowCanvas,
 * snap it to the canvas grid and link it to other nodes through connector points. A mouse-down
 * records the click point and each moving item's position; mouse-moves apply the offset through
 * the canvas's snapping; mouse-up either ends the drag or turns the gesture into a selection. The
 * selection and moving flags together decide when the hosted IFlowCanvasContent shows or closes
 * its editing UI. After loading, the named source and sink connectors are collected from the
 * decorator templates, and the relationship, nearest-connector and geometry queries all read those
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalraRa.Controls;

namespace RalraRa
{
    /// <summary>
    /// The template parts named here are looked up by name once the item has loaded; a template
    /// without them still works, but the drag thumb, connectors and connection queries then have
    /// nothing to act on.
    /// </summary>
    [TemplatePart(Name = "PART_DragThumb", Type = typeof(DragThumb))]
    [TemplatePart(Name = "PART_ResizeDecorator", Type = typeof(System.Windows.Controls.Control))]
    [TemplatePart(Name = "PART_ConnectorDecorator", Type = typeof(Control))]
    [TemplatePart(Name = "PART_ConnectorDecoratorSink", Type = typeof(Control))]
    [TemplatePart(Name = "PART_ContentPresenter", Type = typeof(ContentPresenter))]
    public class FlowCanvasItem : ContentControl, ISelectable
    {
        #region ISelectable
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected",
            typeof(bool),
            typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(false));
        #endregion

        #region ISelectable

        /// <summary>
        /// Selection also drives the content's editing UI and the highlight of every attached
        /// connection. Because this logic runs only in the CLR setter, a change made through
        /// SetValue or a binding on IsSelectedProperty skips it.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return (bool)GetValue(IsSelectedProperty);
            }
            set
            {
                SetValue(IsSelectedProperty, value);
                // Editing is shown only for an item that is selected and not being dragged; any
                // other combination closes it, so a drag that starts on an unselected item does
                // not open the editor.
                if (Content is IFlowCanvasContent content)
                {
                    if (!IsMoving & value)
                    {
                        content?.ShowEditing();
                    }
                    else
                    {
                        content?.CloseEditing();
                    }
                }
                // Both lists are copied with ToList before they are joined, so the loop walks a
                // snapshot of the connectors. Each connection on a source or sink connector gets
                // the new selection state.
                foreach (var connector in SourceConnectors.ToList().Concat(SinkConnectors.ToList()))
                {
                    foreach (var connection in connector.Connections)
                    {
                        connection.IsSourceOrSinkSelected = value;
                    }
                }
            }
        }
        #endregion

        #region IsConnectorEnabled

        public static readonly DependencyProperty IsConnectorEnabledProperty = DependencyProperty.Register("IsConnectorEnabled",
            typeof(bool),
            typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(false));


        /// <summary>
        /// The stored flag is combined with the parent canvas's lock: a locked FlowCanvas always
        /// reports false here. Code that reads IsConnectorEnabledProperty directly, such as a
        /// template trigger, sees only the stored value.
        /// </summary>
        public bool IsConnectorEnabled
        {
            get
            {
                bool state = ((bool)GetValue(IsConnectorEnabledProperty));
                FlowCanvas parent = VisualTreeHelper.GetParent(this) as FlowCanvas;
                if (parent != null)
                {
                    return !parent.IsLocked && state;
                }
                return state;
            }
            set
            {
                SetValue(IsConnectorEnabledProperty, value);
            }
        }
        #endregion

        #region IsLocked
        public static readonly DependencyProperty IsLockedProperty = DependencyProperty.Register("IsLocked",
            typeof(bool),
            typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(false));

        public bool IsLocked
        {
            get
            {
                return (bool)GetValue(IsLockedProperty);
            }
            set
            {
                SetValue(IsLockedProperty, value);
            }
        }
        #endregion

        #region IsStopRefresh
        /// <summary>
        /// The property is registered as "IsStopRefresh" while its CLR wrapper is named
        /// IsBoardStopRefresh, so XAML and bindings must use the registered name.
        /// </summary>
        public static readonly DependencyProperty IsBoardStopRefreshProperty = DependencyProperty.Register("IsStopRefresh",
            typeof(bool),
            typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(false));

        public bool IsBoardStopRefresh
        {
            get
            {
                return (bool)GetValue(IsBoardStopRefreshProperty);
            }
            set
            {
                SetValue(IsBoardStopRefreshProperty, value);
            }
        }
        #endregion

        #region DragThumbTemplate
        /// <summary>
        /// Attached property set on the content's root visual; DesignerItem_Loaded copies its value
        /// onto the PART_DragThumb so each kind of content can supply its own drag handle look.
        /// </summary>
        public static readonly DependencyProperty DragThumbTemplateProperty =
            DependencyProperty.RegisterAttached("DragThumbTemplate", typeof(ControlTemplate), typeof(FlowCanvasItem));

        public static ControlTemplate GetDragThumbTemplate(UIElement element)
        {
            return (ControlTemplate)element.GetValue(DragThumbTemplateProperty);
        }

        public static void SetDragThumbTemplate(UIElement element, ControlTemplate value)
        {
            element.SetValue(DragThumbTemplateProperty, value);
        }
        #endregion

        #region ConnectorDecoratorTemplate
        /// <summary>
        /// Attached property read from the content's root visual and applied to both the source and
        /// the sink connector decorators, so one template supplies both the Source* and Sink* named
        /// connectors.
        /// </summary>
        public static readonly DependencyProperty ConnectorDecoratorTemplateProperty =
            DependencyProperty.RegisterAttached("ConnectorDecoratorTemplate", typeof(ControlTemplate), typeof(FlowCanvasItem));

        public static ControlTemplate GetConnectorDecoratorTemplate(UIElement element)
        {
            return (ControlTemplate)element.GetValue(ConnectorDecoratorTemplateProperty);
        }

        public static void SetConnectorDecoratorTemplate(UIElement element, ControlTemplate value)
        {
            element.SetValue(ConnectorDecoratorTemplateProperty, value);
        }
        #endregion

        public static readonly DependencyProperty IsDragConnectionOverProperty = DependencyProperty.Register("IsDragConnectionOver",
            typeof(bool),
            typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(false));

        public bool IsDragConnectionOver
        {
            get
            {
                return (bool)GetValue(IsDragConnectionOverProperty);
            }
            set
            {
                SetValue(IsDragConnectionOverProperty, value);
            }
        }

        public static readonly DependencyProperty IsMovingProperty = DependencyProperty.Register("IsMoving",
            typeof(bool),
            typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Resolution order: the content's own MinWidth and MinHeight when the content is a
        /// FrameworkElement (both 0 unless set), otherwise 10 by 6 canvas grid units (PixelUnit 20
        /// gives 200 by 120), otherwise 160 by 100 when the item has no FlowCanvas parent.
        /// </summary>
        public Size MinSize
        {
            get
            {
                if (Content is FrameworkElement element)
                {
                    return new Size(element.MinWidth, element.MinHeight);
                }
                FlowCanvas parent = VisualTreeHelper.GetParent(this) as FlowCanvas;
                if (parent != null)
                {
                    return new Size(parent.PixelUnit * 10, parent.PixelUnit * 6);
                }
                return new Size(160, 100);
            }
        }

        /// <summary>
        /// The content's MaxWidth and MaxHeight default to positive infinity in WPF, so without
        /// explicit limits this reports an unbounded size either way.
        /// </summary>
        public Size MaxSize
        {
            get
            {
                if (Content is FrameworkElement element)
                {
                    return new Size(element.MaxWidth, element.MaxHeight);
                }
                return new Size(double.MaxValue, double.MaxValue);
            }
        }

        public String ID = "";
        /// <summary>
        /// Canvas-relative point of the mouse-down that started a possible drag; OnMouseMove only
        /// moves items while it is set, and OnMouseUp clears it.
        /// </summary>
        Point? ClickedPosition;
        Point? currentPosition;
        /// <summary>
        /// The element that was actually clicked, kept so OnMouseUp can re-check ShouldSelectItem
        /// against it when the gesture turns out to be a click.
        /// </summary>
        DependencyObject ClickedObject;
        public Connector SelectedSourceConnector;
        /// <summary>
        /// Items whose positions OnMouseMove updates; OnPreviewMouseDown adds this item when a drag
        /// may begin.
        /// </summary>
        private readonly List<FlowCanvasItem> MovingItems = new List<FlowCanvasItem>();
        public List<Connector> SourceConnectors = new List<Connector>();
        public List<Connector> SinkConnectors = new List<Connector>();
        /// <summary>
        /// Set once any item actually moved during the current gesture; OnMouseUp uses it to tell a
        /// drag from a click and then resets it.
        /// </summary>
        bool IsMovingObject = false;
        public int MinWUnit = 6;
        public int MinHUnit = 3;
        /// <summary>
        /// Last snapped position and size in whole grid units, written by SnapToPixel.
        /// </summary>
        private int XUnit, YUnit, WUnit, HUnit;

        /// <summary>
        /// Overriding the default style key makes WPF look up the theme style keyed by this type,
        /// which is where the PART_* template parts come from.
        /// </summary>
        static FlowCanvasItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowCanvasItem),
            new FrameworkPropertyMetadata(typeof(FlowCanvasItem)));
        }

        public FlowCanvasItem()
        {
            // A ZIndex of 2 stacks the item above any canvas child with a lower ZIndex.
            Panel.SetZIndex(this, 2);

            Loaded += new RoutedEventHandler(DesignerItem_Loaded);
        }

        /// <summary>
        /// Left/top snapshot taken when a drag starts; OnMouseMove adds the mouse offset to this
        /// fixed origin instead of the live position, so small steps never add up to drift. It is
        /// null outside a drag.
        /// </summary>
        public Point? CurrentPosition
        {
            get { return currentPosition; }
            set { currentPosition = value; }
        }

        public void UpdatePositionOnMouseDown()
        {
            // Canvas.GetLeft and GetTop return NaN for an item never positioned, which is why
            // OnMouseMove treats NaN as 0.
            CurrentPosition = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
        }

        public void ReleaseCurrentPositionOnMouseUp()
        {
            CurrentPosition = null;
        }

        /// <summary>
        /// Handled as a preview (tunnelling) event, so it runs before the content's own controls
        /// see the press; setting Handled to false at the end lets those controls still receive it.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            FlowCanvas parent = VisualTreeHelper.GetParent(this) as FlowCanvas;
            if (parent != null)
            {
                // A locked canvas ignores presses entirely, leaving the item unselected and
                // unmoved.
                if (parent.IsLocked)
                {
                    return;
                }
                DependencyObject ob = e.OriginalSource as DependencyObject;
                // Pressing an unselected item on a selectable area marks it as moving first; the
                // IsMoving setter then closes the editor before the item becomes selected on
                // mouse-up.
                if (!IsSelected)
                {
                    if (ShouldSelectItem(ob))
                    {
                        IsMoving = true;
                    }

                }
                ClickedObject = ob;
                // A drag can only start from a press routed through the item's content and landing
                // on a part CanMove allows, so presses on buttons, combo boxes, scrolling grids
                // and similar controls keep their own behaviour.
                if (e.Source == Content && CanMove(ob))
                {
                    MovingItems.Add(this);
                    // Every item in the list gets a fresh position snapshot, so all of them move
                    // relative to where they stood at this press.
                    foreach (FlowCanvasItem item in MovingItems)
                    {
                        item.UpdatePositionOnMouseDown();
                    }
                    // Recorded in canvas coordinates so OnMouseMove can compare it with later
                    // positions taken against the same parent.
                    ClickedPosition = e.GetPosition(parent);

                    if (IsMouseCaptured)
                    {
                        CaptureMouse();
                    }
                }
            }
            e.Handled = false;
        }

        /// <summary>
        /// Drags the items in MovingItems by the mouse offset from ClickedPosition, snapping each
        /// new position through the canvas. It needs the left button held and a prior mouse-down
        /// that started a drag.
        /// </summary>
        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (ClickedPosition != null)
            {

                FlowCanvas parent = VisualTreeHelper.GetParent(this) as FlowCanvas;
                if (parent != null)
                {
                    if (parent.IsLocked)
                    {
                        return;
                    }
                    // Capturing on the first move keeps move events coming to this item when the
                    // pointer leaves its bounds during a fast drag.
                    if (!IsMouseCaptured)
                    {
                        CaptureMouse();
                    }

                    Point diff = e.GetPosition(parent);


                    // The offset is measured from the original press, not the previous move: a
                    // press at (100, 50) followed by a move to (130, 42) gives dX = 30 and dY =
                    // -8, which is added to each item's start position.
                    double dX = diff.X - ((Point)ClickedPosition).X;
                    double dY = diff.Y - ((Point)ClickedPosition).Y;

                    foreach (FlowCanvasItem item in MovingItems.Where(item => item != null))
                    {
                        if (item.CurrentPosition.HasValue)
                        {
                            double x = item.CurrentPosition.Value.X, y = item.CurrentPosition.Value.Y;
                            if (double.IsNaN(x))
                            {
                                x = 0;
                            }
                            if (double.IsNaN(y))
                            {
                                y = 0;
                            }
                            // Horizontal and vertical snapping are delegated to the canvas, so the
                            // grid rules live in one place.
                            double left = parent.AutoSnapHorizontal(x + dX);
                            double top = parent.AutoSnapVertical(y + dY);

                            // While a context menu is assigned to the item, the drag moves
                            // nothing, though capture and event handling still happen.
                            if (Menu == null)
                            {
                                // Only a real change of snapped position counts as movement, so
                                // jitter smaller than one snap step neither moves the item nor
                                // turns a click into a drag.
                                if (left != Canvas.GetLeft(item) || top != Canvas.GetTop(item))
                                {
                                    Canvas.SetLeft(item, left);
                                    Canvas.SetTop(item, top);
                                    item.IsMoving = true;
                                    IsMovingObject = true;
                                }
                            }
                        }
                    }
                    // The canvas is re-measured so its extent can follow items dragged past its
                    // current edges.
                    parent.InvalidateMeasure();

                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends the gesture: a drag deselects everything and lets the canvas resize to fit, while a
        /// press without movement selects the pressed items. The flags are reset at the end so the
        /// next press starts clean.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            // The click point and mouse capture are cleared before the lock check, so a canvas
            // locked during a drag still frees the mouse.
            ClickedPosition = null;

            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            FlowCanvas parent = VisualTreeHelper.GetParent(this) as FlowCanvas;
            if (parent != null)
            {
                if (parent.IsLocked)
                {
                    return;
                }
                // The query is lazy and is enumerated twice below, once to drop the position
                // snapshots and once to clear the moving flags.
                var list = MovingItems.Where(item => item != null);
                foreach (FlowCanvasItem item in list)
                {
                    item.ReleaseCurrentPositionOnMouseUp();
                }
                // After a real drag all selection is cleared and the canvas is asked to fit its
                // content; a plain click instead selects each pressed item if the clicked element
                // allows selection.
                if (IsMovingObject)
                {
                    parent.DeselectAll();
                    parent.CheckAndSizeToFitIfNeeded();
                }
                else
                {
                    if (MovingItems.Count > 0)
                    {
                        foreach (FlowCanvasItem item in MovingItems)
                        {
                            if (ClickedObject != null && ShouldSelectItem(ClickedObject))
                            {
                                parent.Select(item, true);
                            }
                        }
                    }
                }
                // Clearing IsMoving after selection matters: the IsMoving setter reopens the
                // editor only for items that are already selected, so reversing the order would
                // leave a freshly clicked item without its editor.
                foreach (FlowCanvasItem item in list)
                {
                    item.IsMoving = false;
                }

            }

            IsMovingObject = false;
            ClickedObject = null;

        }

        /// <summary>
        /// Runs once, on the first Loaded, and binds the template to the content: it applies
        /// templates the content's root visual supplies, then fills SourceConnectors and
        /// SinkConnectors from the named connectors in the decorators.
        /// </summary>
        private void DesignerItem_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first keeps a later Loaded, such as after the item is removed and
            // re-added to the visual tree, from running the setup again.
            Loaded -= new RoutedEventHandler(DesignerItem_Loaded);

            if (Template != null)
            {
                ContentPresenter contentPresenter =
                    Template.FindName("PART_ContentPresenter", this) as ContentPresenter;
                // The attached templates are read from the content presenter's first visual child,
                // the root of the displayed content, not from the item itself.
                if (contentPresenter != null && VisualTreeHelper.GetChildrenCount(contentPresenter) > 0)
                {
                    UIElement contentVisual = VisualTreeHelper.GetChild(contentPresenter, 0) as UIElement;
                    if (contentVisual != null)
                    {
                        DragThumb thumb = Template.FindName("PART_DragThumb", this) as DragThumb;
                        if (thumb != null)
                        {
                            ControlTemplate thumbTemplate = GetDragThumbTemplate(contentVisual);
                            if (thumbTemplate != null)
                                thumb.Template = thumbTemplate;
                        }

                        Control designerItemDecorator = Template.FindName("PART_ConnectorDecorator", this) as Control;
                        if (designerItemDecorator != null)
                        {
                            ControlTemplate connectorDecoratorTemplate = GetConnectorDecoratorTemplate(contentVisual);
                            if (connectorDecoratorTemplate != null)
                                designerItemDecorator.Template = connectorDecoratorTemplate;
                            // The list is cleared and refilled in the fixed order Left, Top,
                            // Right, Bottom; a connector name missing from the template is simply
                            // skipped. This order is the tie-break order of the nearest-connector
                            // searches.
                            SourceConnectors.Clear();

                            Connector sourceLeft = designerItemDecorator.Template.FindName("SourceLeft", designerItemDecorator) as Connector;
                            if (sourceLeft != null)
                            {
                                SourceConnectors.Add(sourceLeft);
                            }

                            Connector sourceTop = designerItemDecorator.Template.FindName("SourceTop", designerItemDecorator) as Connector;
                            if (sourceTop != null)
                            {
                                SourceConnectors.Add(sourceTop);
                            }

                            Connector sourceRight = designerItemDecorator.Template.FindName("SourceRight", designerItemDecorator) as Connector;
                            if (sourceRight != null)
                            {
                                SourceConnectors.Add(sourceRight);
                            }

                            Connector sourceBottom = designerItemDecorator.Template.FindName("SourceBottom", designerItemDecorator) as Connector;
                            if (sourceBottom != null)
                            {
                                SourceConnectors.Add(sourceBottom);
                            }
                        }

                        Control designerItemDecoratorSink = Template.FindName("PART_ConnectorDecoratorSink", this) as Control;
                        if (designerItemDecoratorSink != null)
                        {
                            ControlTemplate connectorDecoratorTemplate = GetConnectorDecoratorTemplate(contentVisual);
                            if (connectorDecoratorTemplate != null)
                                designerItemDecoratorSink.Template = connectorDecoratorTemplate;

                            // Sink connectors are gathered the same way from the sink decorator,
                            // in the same Left, Top, Right, Bottom order.
                            SinkConnectors.Clear();

                            Connector sinkLeft = designerItemDecoratorSink.Template.FindName("SinkLeft", designerItemDecoratorSink) as Connector;
                            if (sinkLeft != null)
                            {
                                SinkConnectors.Add(sinkLeft);
                            }

                            Connector sinkTop = designerItemDecoratorSink.Template.FindName("SinkTop", designerItemDecoratorSink) as Connector;
                            if (sinkTop != null)
                            {
                                SinkConnectors.Add(sinkTop);
                            }

                            Connector sinkRight = designerItemDecoratorSink.Template.FindName("SinkRight", designerItemDecoratorSink) as Connector;
                            if (sinkRight != null)
                            {
                                SinkConnectors.Add(sinkRight);
                            }

                            Connector sinkBottom = designerItemDecoratorSink.Template.FindName("SinkBottom", designerItemDecoratorSink) as Connector;
                            if (sinkBottom != null)
                            {
                                SinkConnectors.Add(sinkBottom);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks among the source connectors relative to the current SelectedSourceConnector. The
        /// selected one's distance to the point is the bar to beat, and another connector replaces
        /// it only when strictly closer. For example, if the selected connector is 40 away and the
        /// left one is 25 away, the left one is returned; with nothing closer, the selected one
        /// (possibly null) comes back.
        /// </summary>
        public Connector FindNearestConnectorAt(Point point)
        {
            // With no selected connector the bar starts at double.MaxValue, so the nearest source
            // connector wins, and null is returned only when the list is empty.
            double maxDist = SelectedSourceConnector != null ? Point.Subtract(point, SelectedSourceConnector.Position).Length : double.MaxValue;
            int maxDistIndex = -1;

            for (int i = 0; i < SourceConnectors.Count; i++)
            {
                Connector conn = SourceConnectors[i];
                if (conn == SelectedSourceConnector)
                {
                    continue;
                }
                double dist = Point.Subtract(point, conn.Position).Length;

                if (dist < maxDist)
                {
                    maxDist = dist;
                    maxDistIndex = i;
                }
            }

            if (maxDistIndex >= 0 && maxDistIndex < SourceConnectors.Count)
            {
                return SourceConnectors[maxDistIndex];
            }
            else
            {
                return SelectedSourceConnector;
            }
        }
        /// <summary>
        /// Decides whether a press may select the item: a press inside a TextBox, any Thumb, a
        /// visible DataGrid, a visible cartesian or pie chart, or a TokenField belongs to that
        /// control, as found by VisualUpwardSearch from the pressed element. An item with a context
        /// menu assigned is never selected this way.
        /// </summary>
        private bool ShouldSelectItem(DependencyObject o)
        {
            var tb = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<TextBox>(o);
            if (tb != null)
            {
                return false;
            }
            var thumb = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<System.Windows.Controls.Primitives.Thumb>(o);
            if (thumb != null)
            {
                return false;
            }
            var grid = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<DataGrid>(o);
            if (grid?.Visibility == Visibility.Visible)
            {
                return false;
            }

            var chart = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<LiveChartsCore.SkiaSharpView.WPF.CartesianChart>(o);
            if (chart != null)
            {
                if (chart?.Visibility == Visibility.Visible)
                {
                    return false;
                }
            }
            var pieChart = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<LiveChartsCore.SkiaSharpView.WPF.PieChart>(o);
            if (pieChart != null)
            {
                if (pieChart?.Visibility == Visibility.Visible)
                {
                    return false;
                }
            }
            var tokenField = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<MelsaVel.Source.Windows.Workspace.Control.TokenField>(o);
            if (tokenField != null)
            {
                return false;
            }
            if (Menu != null)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Decides whether a press may start a drag. A null element allows it; presses on a
        /// DataGrid showing a scroll bar, a ComboBox, a Button, a Border whose name starts with
        /// "Shdw" or "PopupContainer", or a FlowDocument inside a TokenField are left to those
        /// elements.
        /// </summary>
        private bool CanMove(DependencyObject o)
        {
            if (o == null)
            {
                return true;
            }
            var dataGrid = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<DataGrid>(o);
            if (dataGrid != null)
            {
                // A data grid blocks dragging only while one of its scroll bars is shown, so the
                // press can scroll it; a grid with no scroll bars still lets the item be dragged.
                var scrollViewer = MelsaVel.Source.Utils.ViewUtils.VisualDownwardSearch<ScrollViewer>(dataGrid);
                if (scrollViewer != null)
                {
                    if (scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible || scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    {
                        return false;
                    }
                }
            }


            var chart = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<LiveChartsCore.SkiaSharpView.WPF.CartesianChart>(o);
            if (chart != null)
            {
                if (chart.Visibility == Visibility)
                {
                    return false;
                }
            }

            var cb = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<ComboBox>(o);
            if (cb != null)
            {
                return false;
            }
            var b = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<Button>(o);
            if (b != null)
            {
                return false;
            }
            var shadow = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearchStartsWithName<Border>(o, "Shdw");
            if (shadow != null)
            {
                return false;
            }

            // A FlowDocument is not a visual, so the TokenField search starts from its logical
            // Parent instead of from the document itself.
            var flowDoc = o as FlowDocument;
            if (flowDoc != null)
            {
                var tokenField = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<MelsaVel.Source.Windows.Workspace.Control.TokenField>(flowDoc.Parent);
                if (tokenField != null)
                {
                    return false;
                }
            }


            var popupContainer = MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearchStartsWithName<Border>(o, "PopupContainer");
            if (popupContainer != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Edge midpoints in canvas coordinates: for left 100, top 50 and a 200 by 80 size, Top is
        /// (200, 50), Bottom is (200, 130), Left is (100, 90) and Right is (300, 90). An item never
        /// positioned on the canvas yields NaN coordinates.
        /// </summary>
        public (Point Top, Point Bottom, Point Left, Point Right) GetConnectorPoints()
        {
            return (new Point(Canvas.GetLeft(this) + GetElementWidth() / 2, Canvas.GetTop(this)),
                new Point(Canvas.GetLeft(this) + GetElementWidth() / 2, Canvas.GetTop(this) + GetElementHeight()),
                new Point(Canvas.GetLeft(this), Canvas.GetTop(this) + GetElementHeight() / 2),
                new Point(Canvas.GetLeft(this) + GetElementWidth(), Canvas.GetTop(this) + GetElementHeight() / 2)
                );
        }

        public Rect GetObjectFrame()
        {
            return new Rect(Canvas.GetLeft(this), Canvas.GetTop(this), GetElementWidth(), GetElementHeight());
        }

        /// <summary>
        /// Only source connectors are searched, and the first one with the requested orientation
        /// wins; with no such connector a new empty list is returned, never null.
        /// </summary>
        public List<Connection> GetConnections(ConnectorOrientation orientation)
        {
            var connector = FindConnector(orientation);
            if (connector != null)
            {
                return connector.Connections;
            }

            return new List<Connection>();
        }

        Connector FindConnector(ConnectorOrientation orientation)
        {
            foreach (var connector in SourceConnectors)
            {
                if (connector.Orientation == orientation)
                {
                    return connector;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the item owning the sink end of every outgoing connection. No duplicates are
        /// removed, so two connections to the same target list it twice, and connections without a
        /// sink are skipped.
        /// </summary>
        public List<FlowCanvasItem> GetRelationObjectsOut()
        {
            var r = new List<FlowCanvasItem>();

            foreach (var connector in SourceConnectors)
            {
                if (connector.Connections.Count > 0)
                {
                    foreach (var connect in connector.Connections)
                    {
                        if (connect.Sink != null)
                        {
                            r.Add(connect.Sink.ParentDesignerItem);
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Gathers the relationship object of every outgoing connection on the source connectors,
        /// skipping connections that have none.
        /// </summary>
        public List<CanvasRelationship> GetRelationshipsOut()
        {
            var r = new List<CanvasRelationship>();

            foreach (var connector in SourceConnectors)
            {
                if (connector.Connections.Count > 0)
                {
                    foreach (var connect in connector.Connections)
                    {
                        if (connect.Relationship != null)
                        {
                            r.Add(connect.Relationship);
                        }
                    }
                }
            }

            return r;
        }

        public Connector NearestSourceConnectorAt(Point point)
        {
            return NearestConnectorAt(point, SourceConnectors);
        }

        public Connector NearestSinkConnectorAt(Point point)
        {
            return NearestConnectorAt(point, SinkConnectors);
        }

        /// <summary>
        /// Plain nearest search by Euclidean distance to each connector's Position. Because the
        /// comparison is strict, a tie keeps the earlier connector in list order, and an empty list
        /// returns null.
        /// </summary>
        Connector NearestConnectorAt(Point point, List<Connector> connectors)
        {

            double maxDist = double.MaxValue;
            int maxDistIndex = -1;

            for (int i = 0; i < connectors.Count; i++)
            {
                Connector conn = connectors[i];
                double dist = Point.Subtract(point, conn.Position).Length;

                if (dist < maxDist)
                {
                    maxDist = dist;
                    maxDistIndex = i;
                }
            }

            if (maxDistIndex >= 0 && maxDistIndex < connectors.Count)
            {
                return connectors[maxDistIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Moves the item by the given offset and snaps both its position and its current size to
        /// the canvas grid.
        /// </summary>
        public void ShiftObject(double deltaX, double deltaY)
        {
            Point snappingOrigin = new Point(Canvas.GetLeft(this) + deltaX, Canvas.GetTop(this) + deltaY);
            SnapToPixel(snappingOrigin, new Size(GetElementWidth(), GetElementHeight()), false, false);
        }

        /// <summary>
        /// Snaps origin and size to multiples of the canvas PixelUnit, rounding each to the nearest
        /// multiple with an exact half going down. With PixelUnit 10, X 27 becomes 30 and X 25
        /// becomes 20. Values are cut to int first, and a negative coordinate keeps its negative
        /// remainder, so -7 becomes 0. Without a FlowCanvas parent nothing changes; a PixelUnit of
        /// 0 throws DivideByZeroException.
        /// </summary>
        void SnapToPixel(Point origin, Size size, bool freezeX, bool freezeY)
        {
            FlowCanvas parent = VisualTreeHelper.GetParent(this) as FlowCanvas;
            if (parent == null)
            {
                return;
            }
            int pixelUnit = parent.PixelUnit;

            var snapX = (int)origin.X;
            var snapY = (int)origin.Y;
            var snapW = (int)size.Width;
            var snapH = (int)size.Height;
            var deltaFromNearbyPixelLeft = snapX % pixelUnit;
            var deltaFromNearbyPixelTop = snapY % pixelUnit;
            var deltaFromNearbyPixelW = snapW % pixelUnit;
            var deltaFromNearbyPixelH = snapH % pixelUnit;

            snapX -= deltaFromNearbyPixelLeft;
            snapY -= deltaFromNearbyPixelTop;
            snapW -= deltaFromNearbyPixelW;
            snapH -= deltaFromNearbyPixelH;

            if (deltaFromNearbyPixelLeft > pixelUnit / 2)
            {
                snapX += pixelUnit;
            }

            if (deltaFromNearbyPixelTop > pixelUnit / 2)
            {
                snapY += pixelUnit;
            }

            // round up
            if (deltaFromNearbyPixelW > pixelUnit / 2)
            {
                snapW += pixelUnit;
            }

            // round up
            if (deltaFromNearbyPixelH > pixelUnit / 2)
            {
                snapH += pixelUnit;
            }

            // A frozen axis keeps the far edge in place and lets the size absorb the snap: for a
            // 100-wide item at left 23, snapping X to 20 gives width 103, keeping the right edge
            // at 123.
            if (freezeX)
            {
                snapW = (int)GetElementWidth() - (snapX - (int)Canvas.GetLeft(this));
            }

            if (freezeY)
            {
                snapH = (int)GetElementHeight() - (snapY - (int)Canvas.GetTop(this));
            }

            // The integer divisions are exact because every value was snapped to a multiple of
            // PixelUnit above, unless a frozen axis produced a size off the grid.
            XUnit = snapX / pixelUnit;
            YUnit = snapY / pixelUnit;
            WUnit = snapW / pixelUnit;
            HUnit = snapH / pixelUnit;

            Canvas.SetLeft(this, snapX);
            Canvas.SetTop(this, snapY);
            Width = snapW;
            Height = snapH;
        }

        public FlowCanvas GetCanvas()
        {
            return VisualTreeHelper.GetParent(this) as FlowCanvas;
        }

        public ContextMenu Menu { get; set; }

        /// <summary>
        /// Besides storing the flag, the setter keeps the content's editor in step: the editor
        /// opens when a drag ends on a selected item and closes whenever the item is moving or
        /// unselected. As with IsSelected, only the CLR setter does this.
        /// </summary>
        public bool IsMoving
        {
            get
            {
                return (bool)GetValue(IsMovingProperty);
            }
            set
            {
                SetValue(IsMovingProperty, value);
                if (Content is IFlowCanvasContent content)
                {
                    if (!value && IsSelected)
                    {
                        content?.ShowEditing();
                    }
                    else
                    {
                        content?.CloseEditing();
                    }
                }
            }
        }

        /// <summary>
        /// ActualWidth is 0 before the first layout pass, so the requested Width is used then; that
        /// can be NaN when no width was set.
        /// </summary>
        public double GetElementWidth()
        {
            if (ActualWidth > 0)
            {
                return ActualWidth;
            }
            else
            {
                return Width;
            }
        }

        /// <summary>
        /// Same fallback as GetElementWidth: ActualHeight once laid out, otherwise the requested
        /// Height, which may be NaN.
        /// </summary>
        public double GetElementHeight()
        {
            if (ActualHeight > 0)
            {
                return ActualHeight;
            }
            else
            {
                return Height;
            }
        }
    }
}
