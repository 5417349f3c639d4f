using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RalraRa
{
    /// <summary>
    /// A connection port on one side of a FlowCanvasItem (a named part of the item's connector
    /// template). It reports its centre in canvas coordinates as Position, holds the connections
    /// attached to it, and starts a ConnectorAdorner when the user drags from it.
    /// </summary>
    public class Connector : Control, INotifyPropertyChanged
    {
        // Where a drag started, in canvas coordinates; null when no drag is under way.
        public Point? dragStartPoint = null;

        public ConnectorOrientation Orientation { get; set; }

        private Point position;
        /// <summary>
        /// The connector's centre relative to the FlowCanvas, kept current on every layout pass.
        /// </summary>
        public Point Position
        {
            get { return position; }
            set
            {
                if (position != value)
                {
                    position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        private FlowCanvasItem parentDesignerItem;
        public FlowCanvasItem ParentDesignerItem
        {
            get
            {
                if (parentDesignerItem == null)
                    parentDesignerItem = DataContext as FlowCanvasItem ?? FindAncestor<FlowCanvasItem>(this);
                return parentDesignerItem;
            }
        }

        private List<Connection> connections;
        public List<Connection> Connections
        {
            get
            {
                if (connections == null)
                    connections = new List<Connection>();
                return connections;
            }
        }

        public Connector()
        {
            LayoutUpdated += Connector_LayoutUpdated;
        }

        /// <summary>
        /// The connector's centre relative to the canvas, or the last known Position when the
        /// connector is not (yet) inside a FlowCanvas.
        /// </summary>
        public Point GetPosition()
        {
            FlowCanvas canvas = GetFlowCanvas();
            if (canvas == null || !canvas.IsAncestorOf(this))
                return Position;
            return TransformToAncestor(canvas).Transform(new Point(ActualWidth / 2, ActualHeight / 2));
        }

        void Connector_LayoutUpdated(object sender, EventArgs e)
        {
            if (GetFlowCanvas() != null)
                Position = GetPosition();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            FlowCanvas canvas = GetFlowCanvas();
            if (canvas != null && !canvas.IsLocked)
            {
                // The connector the drag starts from becomes its item's selected source connector;
                // the adorner may move the selection to a nearer connector of the same item.
                dragStartPoint = e.GetPosition(canvas);
                if (ParentDesignerItem != null)
                    ParentDesignerItem.SelectedSourceConnector = this;
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // A move without the left button ends any drag.
            if (e.LeftButton != MouseButtonState.Pressed)
                dragStartPoint = null;

            if (dragStartPoint.HasValue)
            {
                FlowCanvas canvas = GetFlowCanvas();
                if (canvas != null)
                {
                    AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(canvas);
                    if (adornerLayer != null)
                    {
                        ConnectorAdorner adorner = new ConnectorAdorner(canvas, this);
                        adornerLayer.Add(adorner);
                        e.Handled = true;
                    }
                }
                // The adorner takes over the drag from here.
                dragStartPoint = null;
            }
        }

        FlowCanvas GetFlowCanvas()
        {
            return FindAncestor<FlowCanvas>(this);
        }

        static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return element as T;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
