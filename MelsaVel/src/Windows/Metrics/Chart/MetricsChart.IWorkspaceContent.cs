/*
 * Holds the shared state and data contracts of the metrics chart control, and maps the chart style
 * enum to the chart's own style option. The other half of this partial class reads the setting and
 * the result rows and columns to build series and axes. It then publishes the series and axes
 * through the bindable properties below, raising PropertyChanged so bindings pick up replaced
 * lists. The flags coordinate the edit popups, the minimum-Y text box and the crosshair gestures
 * across separate event handlers.
 */
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.SKCharts;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CustomPopupPlacement = System.Windows.Controls.Primitives.CustomPopupPlacement;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using PopupPrimaryAxis = System.Windows.Controls.Primitives.PopupPrimaryAxis;
using Slider = System.Windows.Controls.Slider;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Controls.TextBox;
using RectangleGeometry = LiveChartsCore.SkiaSharpView.Drawing.Geometries.RectangleGeometry;
using ChartStyle = LiveChartsCore.SkiaSharpView.WPF.CartesianChart.ChartStyleOption;

namespace MelsaVel.Source.Windows.Metrics.Chart
{
    public partial class MetricsChartController: UserControl, IFlowCanvasContent, INotifyPropertyChanged
    {
        private readonly MetricsObjectSetting Setting;
        private readonly MetricsObject MObject;
        private TPChartStyle ChartStyle;
        /// <summary>
        /// Query result data that BuildLabels and the column-source builders read. The list
        /// references never change, only their contents.
        /// </summary>
        public readonly List<RowInterface> ResRows = new List<RowInterface>();
        public readonly List<ColumnInterface> ResColumns = new List<ColumnInterface>();
        /// <summary>
        /// Set by PickColor while the color dialog is open. CloseEditing and CloseSubPopups check
        /// it so the popups stay open meanwhile.
        /// </summary>
        public bool IsColorPicking = false;
        public event EventHandler ColorSelectionChanged;
        /// <summary>
        /// Raised while the minimum-Y text is set from code, so MinYAxisValueTextChanged does not
        /// treat that text as user input.
        /// </summary>
        private bool IsUpdatingMinYAxisValue = false;
        private bool IsCrosshairTracking = false;
        /// <summary>
        /// Armed when a click lands on the point the crosshair already marks. Mouse-up then clears
        /// the crosshair, unless a drag disarmed it first.
        /// </summary>
        private bool ShouldHideCrosshairOnSameClicked = false;
        public event PropertyChangedEventHandler PropertyChanged;
        public event UpdateMessageEventHandler UpdateMessage;
        DatabaseService DatabaseSv;
        public delegate void UpdateMessageEventHandler(string message, bool ignoreEditing);

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Series feeds the cartesian Chart and PieSeries feeds PieChart. LoadSeries clears and
        /// refills both on every load.
        /// </summary>
        public List<ISeries> Series { get; } = new List<ISeries>();
        public ObservableCollection<ISeries> PieSeries { get; } = new ObservableCollection<ISeries>();
        public List<Axis> XAxes { get; set; } = new List<Axis>();
        public List<Axis> YAxes { get; set; } = new List<Axis>();
        /// <summary>
        /// Y columns and X column of the last load. LoadChartIfNeeded compares against them to skip
        /// redundant rebuilds.
        /// </summary>
        public List<string> ChartYColumns { get; set; } = new List<string>();
        public string ChartXColumn { get; set; } = "";
    }

    internal static class MetricsChartStyleConverter
    {
        public static ChartStyle ToChartStyle(TPChartStyle style)
        {
            // Line and Bar map one to one, and every other value, Pie included, maps to Pie.
            return style == TPChartStyle.Line ? ChartStyle.Line : style == TPChartStyle.Bar ? ChartStyle.Bar : ChartStyle.Pie;
        }
    }
}
