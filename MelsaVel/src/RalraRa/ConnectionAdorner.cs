using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalraRa
{
    /// <summary>
    /// Marks a selected Connection on the canvas's adorner layer: its path drawn with a wider
    /// selection stroke and a handle at each end. It follows the connection's geometry as it is
    /// re-routed, and lets clicks through to the canvas.
    /// </summary>
    public class ConnectionAdorner : Adorner
    {
        readonly Connection connection;
        readonly Pen selectionPen;
        readonly Brush handleBrush;

        public ConnectionAdorner(FlowCanvas canvas, Connection connection) : base(canvas)
        {
            this.connection = connection;
            Brush brush = canvas.TryFindResource("MetricsConnectorColorBrush") as Brush ?? SystemColors.HighlightBrush;
            selectionPen = new Pen(brush, 3) { LineJoin = PenLineJoin.Round };
            handleBrush = brush;
            IsHitTestVisible = false;
            connection.PropertyChanged += Connection_PropertyChanged;
        }

        void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PathGeometry" || e.PropertyName == "AnchorPositionSource" || e.PropertyName == "AnchorPositionSink")
                InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var geometry = connection.PathGeometry;
            if (geometry == null || geometry.IsEmpty())
                return;
            dc.DrawGeometry(null, selectionPen, geometry);
            dc.DrawEllipse(handleBrush, null, connection.AnchorPositionSource, 4, 4);
            dc.DrawEllipse(handleBrush, null, connection.AnchorPositionSink, 4, 4);
        }
    }
}
