/*
 * Drives a metrics panel that draws one query result as a line, bar or pie chart, with edit popups
 * for choosing columns and display options. The constructor wires the editor and runs the Setup
 * methods, which attach handlers that write into Setting. LoadChart turns ResRows into labels and
 * value lists, then builds the Y axis, the series and the X axis in that order and raises
 * PropertyChanged so bindings refresh. Finally ShowResult chooses between a message and a chart.
 * Most option handlers call ReloadChartIfNeeded, which rebuilds only while a chart is visible, and
 * the crosshair handlers map clicks to data points through the axis scalers.
 */
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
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
using SkiaSharp;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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

namespace MelsaVel.Source.Windows.Metrics.Chart
{
    public partial class MetricsChartController: UserControl, IFlowCanvasContent
    {
        /// <summary>
        /// The fields are assigned first because the Setup calls below read ChartStyle and Setting.
        /// </summary>
        public MetricsChartController(DatabaseService databaseSv, TPChartStyle chartStyle, MetricsObjectSetting setting, MetricsObject mObject)
        {
            DatabaseSv = databaseSv;
            ChartStyle = chartStyle;
            Setting = setting;
            MObject = mObject;

            // Named XAML elements exist only after this call, and every following line touches
            // them.
            InitializeComponent();
            // Hands the message and status text blocks to a helper from the metrics object view.
            MetricsObjectView.AttachInspectableText(MessageTbl);
            MetricsObjectView.AttachInspectableText(StatusTbl);

            // Focusing the label box, opening the event-type drop-down or focusing the query
            // editor closes the Y and X axis popups. Only one kind of editing surface is open at a
            // time.
            LabelTb.GotFocus += (o, e) => CloseSubPopups();
            EventTypeCbb.DropDownOpened += (o, e) => CloseSubPopups();

            // The completion service and the query editor share the same database service, which
            // UpdateDatabaseService later swaps in one place.
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.AutoCompletionSv.IsCompletionTopMost = true;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
            EditorController.QueryEditor.EnableHighlightCurrentQuery = !AppDelegate.AppSetting.DisableHighlightCurrentQuery;
            EditorController.QueryEditor.GotFocus += (o, e) => CloseSubPopups();

            // SetupChart comes first because it resets ChartYColumns and hides both charts. The
            // popup setups then toggle control visibility from ChartStyle as it is at
            // construction.
            SetupData();
            SetupChart();
            SetupYAxisPopup();
            SetupXAxisPopup();
            SetupColor();
            SetupMinYAxisValue();
            SetupShowValue();
            SetupChartCrosshair();

            // The window lookup waits for Loaded, because Window.GetWindow finds no window before
            // the control is in a window's tree. When the window loses activation the edit popup
            // closes, and the control starts in message mode.
            Loaded += (o, e) =>
            {
                var window = Window.GetWindow(this);
                window.Deactivated += (a, b) => CloseEditing();

                ShowMessage();
            };
            // After each cartesian redraw, ChartUpdateFinished recomputes ChartBorder from the
            // chart's draw margin.
            Chart.UpdateFinished += ChartUpdateFinished;
        }

        /// <summary>
        /// Replaces the database service used by the completion service and the query editor. The
        /// chart itself is not reloaded.
        /// </summary>
        internal void UpdateDatabaseService(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
        }

        #region Edit
        private void SetupData()
        {
            LabelTb.TextChanged += LabelChanged;
        }

        /// <summary>
        /// Does nothing before the control is loaded, because the placement callback measures
        /// against the host window and screen.
        /// </summary>
        public void ShowEditing()
        {
            if (!IsLoaded)
            {
                return;
            }
            EditPopup.CustomPopupPlacementCallback = PopupPlacement;
            EditPopup.IsOpen = true;
        }

        /// <summary>
        /// While a color is being picked, the call returns without closing anything, even when
        /// triggered by window deactivation.
        /// </summary>
        public void CloseEditing()
        {
            if (IsColorPicking)
            {
                return;
            }
            CloseSubPopups();
            EditPopup.IsOpen = false;
        }

        /// <summary>
        /// Mirrors the label into the visible caption and into the metrics object on every
        /// keystroke.
        /// </summary>
        private void LabelChanged(object sender, TextChangedEventArgs e)
        {
            InputLabel.Text = LabelTb.Text;
            MObject.Label = LabelTb.Text;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            CloseEditing();
        }

        /// <summary>
        /// Closes the editor, then removes the enclosing canvas item from the nearest canvas. When
        /// the control is not inside a FlowCanvasItem, only the editor closes.
        /// </summary>
        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            CloseEditing();

            var canvasItem = ViewUtils.VisualUpwardSearch<FlowCanvasItem>(this);
            if (canvasItem is null)
            {
                return;
            }
            var canvas = ViewUtils.VisualUpwardSearch<FlowCanvas>(this);
            canvas?.RemoveItem(canvasItem);
        }

        /// <summary>
        /// Toggles the pause flag, which only affects the status color for tick-driven refresh.
        /// </summary>
        private void PauseBtnClicked(object sender, RoutedEventArgs e)
        {
            Setting.StopRefresh = !Setting.StopRefresh;
            UpdateStatusButton();
        }
        #endregion
        #region Filters
        public ObservableCollection<object> ColumnSource { get; set; } = new();
        /// <summary>
        /// Rebuilds the Y column picker as "All columns", a separator, then one entry per column.
        /// Names are sorted when the app's filter column sort setting is 1 and otherwise keep
        /// result order. With no columns the list stays empty and the prompt text is not set.
        /// </summary>
        public void BuildColumnSource()
        {
            ColumnSource.Clear();
            var numericColumns = GetNumericColumns();
            var columnNames = numericColumns.Select(o => o.Name).ToList();
            if (columnNames.Count == 0)
            {
                return;
            }
            ColumnSource.Add("All columns");
            ColumnSource.Add(new Separator());

            if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
            {
                columnNames.Sort();
            }
            foreach (var columnName in columnNames)
            {
                ColumnSource.Add(columnName);
            }
            ColumnsComboBox.Text = Localizer.Localized("Add_a_column");
        }

        /// <summary>
        /// Works as an action menu: the selection is reset to -1 right away, so the same entry can
        /// be chosen again. "All columns" replaces the tokens with every result column, and any
        /// other name is added only if not already a token. The separator is not a string, so
        /// selecting it does nothing.
        /// </summary>
        private void ColumnsFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender == ColumnsComboBox && e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is string selectedItem)
                {
                    ColumnsComboBox.SelectedIndex = -1;
                    if (selectedItem == "All columns")
                    {
                        ColumnTokenField.ClearTokens();
                        ColumnTokenField.AddTokens(ResColumns.Select(o => o.Name).ToList());
                    }
                    else
                    {
                        if (ColumnTokenField.GetTokens().Contains(selectedItem))
                        {
                            return;
                        }
                        ColumnTokenField.AddToken(selectedItem);
                    }
                }
            }
        }
        #endregion
        #region Event Type
        /// <summary>
        /// The selected item's DataContext holds a number as text: -2 means no automatic data, -1
        /// means event-driven, and any other value is a tick refresh rate stored as is. Items whose
        /// DataContext does not parse as an integer are ignored.
        /// </summary>
        private void EventTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox cbb)
            {
                return;
            }
            if (cbb.SelectedItem is ComboBoxItem item)
            {
                if (item.DataContext is string str && int.TryParse(str, out int value))
                {
                    if (value == -2)
                    {
                        Setting.EventType = MetricsEventType.None;
                        Setting.RefreshRate = -2;
                        UpdateMessage?.Invoke(Localizer.Localized("NO_DATA"), true);
                    }
                    else if (value == -1)
                    {
                        Setting.EventType = MetricsEventType.Event;
                        Setting.RefreshRate = -1;
                        UpdateMessage?.Invoke(Localizer.Localized("Waiting_for_events_dots"), true);
                    }
                    else
                    {
                        Setting.EventType = MetricsEventType.Tick;
                        Setting.RefreshRate = value;
                        UpdateMessage?.Invoke(Localizer.Localized("NO_DATA"), true);
                    }
                    // Switching the mode also hides the chart and shows the posted message until
                    // new data is shown.
                    UpdateStatusButton();
                    ShowMessage();
                }
            }
        }
        #endregion
        #region Chart

        /// <summary>
        /// The Y popup hosts the color controls, so it stays open while a color is picked. The X
        /// popup closes regardless.
        /// </summary>
        public void CloseSubPopups()
        {
            if (!IsColorPicking)
            {
                CloseYAxisPopup();
            }
            CloseXAxisPopup();
        }

        /// <summary>
        /// A mouse-down on the edit popup's own surface closes the axis popups. Line and bar styles
        /// show grid, value and minimum-Y options, while pie shows the outside-labels and
        /// percentage options.
        /// </summary>
        private void SetupYAxisPopup()
        {
            EditPopup.MouseDown += (o, e) =>
            {
                CloseSubPopups();
            };

            ColumnTokenField.TokenFieldChanged += ColumnTokenFieldDidChange;

            switch (ChartStyle)
            {
                case TPChartStyle.Line:
                case TPChartStyle.Bar:
                    CommonChartConfig.Visibility = Visibility.Visible;
                    YGridChb.Visibility = Visibility.Visible;
                    YValueCbb.Visibility = Visibility.Visible;
                    MinYAxisValueContainer.Visibility = Visibility.Visible;
                    OuterCb.Visibility = Visibility.Collapsed;
                    PercentCb.Visibility = Visibility.Collapsed;
                    SetupShowValue();
                    break;
                case TPChartStyle.Pie:
                    CommonChartConfig.Visibility = Visibility.Collapsed;
                    YGridChb.Visibility = Visibility.Collapsed;
                    YValueCbb.Visibility = Visibility.Collapsed;
                    MinYAxisValueContainer.Visibility = Visibility.Collapsed;
                    OuterCb.Visibility = Visibility.Visible;
                    PercentCb.Visibility = Visibility.Visible;
                    // The pie checkboxes get their saved values before their handlers attach, so
                    // this initial assignment does not trigger a reload.
                    SetupShowValuesOutside(Setting.ShowValueOutsideChart);
                    SetupCalculatePercent(Setting.CalculatePercentage);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The handler detaches while it runs so token changes made during loading cannot re-enter
        /// it. Duplicate tokens are dropped while first-seen order is kept, for example [a, b, a]
        /// becomes [a, b].
        /// </summary>
        private void ColumnTokenFieldDidChange(object sender, EventArgs e)
        {
            ColumnTokenField.TokenFieldChanged -= ColumnTokenFieldDidChange;

            List<string> tokens = ColumnTokenField.GetTokens();
            List<string> columns = new List<string>();
            tokens.ForEach(o =>
            {
                if (!columns.Contains(o))
                {
                    columns.Add(o);
                }
            });

            // Skips the rebuild when the columns, their order, the X column and the style are
            // unchanged.
            LoadChartIfNeeded(ChartStyle, columns, ChartXColumn);

            ColumnTokenField.TokenFieldChanged += ColumnTokenFieldDidChange;
        }

        /// <summary>
        /// The Y popup opens only on top of an open edit popup, and any open X popup is closed
        /// first so at most one axis popup shows.
        /// </summary>
        public void ShowYAxisPopup()
        {
            if (!EditPopup.IsOpen)
            {
                CloseYAxisPopup();
                return;
            }
            if (XAxisPopup.IsOpen)
            {
                CloseXAxisPopup();
            }
            YAxisPopup.CustomPopupPlacementCallback = YAxisPopupPlacement;
            YAxisPopup.IsOpen = true;
        }

        public void CloseYAxisPopup()
        {
            if (!YAxisPopup.IsOpen)
            {
                return;
            }
            YAxisPopup.IsOpen = false;
        }

        /// <summary>
        /// Both charts start hidden until ShowResult decides there is something to draw. The X grid
        /// checkbox stores its state and redraws only when a chart is visible.
        /// </summary>
        void SetupChart()
        {
            ChartYColumns = new List<string>();
            Chart.Visibility = Visibility.Hidden;
            PieChart.Visibility = Visibility.Hidden;
            XGridChb.Checked += (o, e) =>
            {
                Setting.ShowXAxisGridLines = true;
                ReloadChartIfNeeded();
            };
            XGridChb.Unchecked += (o, e) =>
            {
                Setting.ShowXAxisGridLines = false;
                ReloadChartIfNeeded();
            };
            SetupTick();
            SetupLabelRotation();
        }

        /// <summary>
        /// Settings changed while the message is showing are only stored, and they take effect on
        /// the next LoadChart.
        /// </summary>
        public void ReloadChartIfNeeded()
        {
            if (Chart.Visibility == Visibility.Visible || PieChart.Visibility == Visibility.Visible)
            {
                LoadChart(ChartStyle, ChartYColumns, ChartXColumn);
            }
        }

        /// <summary>
        /// Rebuilds with the current style and columns even when no chart is visible.
        /// </summary>
        public void ReloadChart()
        {
            LoadChart(ChartStyle, ChartYColumns, ChartXColumn);
        }

        /// <summary>
        /// Reapplies colors to the existing series, axes and legends without rebuilding data. Each
        /// chart is redrawn only once its canvas exists.
        /// </summary>
        public void ReloadChartColors()
        {
            StatusColorGrid.Background = Setting.FirstSeriesBrush;

            ChartColorRendering.RefreshSeries(Series, SeriesColors, Setting.ShowYAxisValueOnTop);
            ChartColorRendering.RefreshSeries(PieSeries, PieColors, Setting.ShowYAxisValueOnTop);

            ChartColorRendering.RefreshAxes(XAxes);
            ChartColorRendering.RefreshAxes(YAxes);

            ChartColorRendering.RefreshLegend(Chart);
            ChartColorRendering.RefreshLegend(PieChart);

            if (Chart.Canvas != null)
            {
                Chart.CoreChart.Update();
            }

            if (PieChart.Canvas != null)
            {
                PieChart.CoreChart.Update();
            }
        }

        /// <summary>
        /// LoadChart runs only when the Y column list differs by content or order, or the X column
        /// or style changed.
        /// </summary>
        private void LoadChartIfNeeded(TPChartStyle style, List<string> yColumns, string xColumn)
        {
            if (!IsDiff(yColumns, ChartYColumns) && xColumn == ChartXColumn && ChartStyle == style)
            {
                return;
            }
            LoadChart(style, yColumns, xColumn);
        }

        /// <summary>
        /// Produces one label per row plus one value list per Y column, and a cell that does not
        /// parse as a double becomes 0. LabelCount is a percentage of rows to label: 0 blanks every
        /// middle row and 100 labels all. In between, the label count is floor(LabelCount × rows /
        /// 100), raised by one when it has the same parity as the row count. For example, 10 rows
        /// at 20% gives 2, which becomes 3, with a step of 10/3 ≈ 3.33.
        /// </summary>
        Tuple<List<string>, List<List<double>>> BuildLabels(List<string> yColumns, string xColumn)
        {
            var rows = ResRows;
            var series = new List<List<double>>();
            var labels = new List<string>();

            var total = Math.Floor(Setting.LabelCount * rows.Count / 100d);
            if (rows.Count % 2 == 0 && total % 2 == 0 || rows.Count % 2 == 1 && total % 2 == 1)
            {
                total += 1;
            }
            var steps = rows.Count / total;

            // counter starts at 2 because the first and last rows are always labeled, leaving at
            // most total − 2 labels for the middle rows.
            var remain = steps;
            var counter = 2;

            for (var index = 0; index < yColumns.Count; index++)
            {
                series.Add(new List<double>());
            }
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                for (var colIndex = 0; colIndex < yColumns.Count; colIndex++)
                {
                    var yColumn = yColumns[colIndex];
                    double.TryParse(row.Raw(yColumn), out var yValue);
                    series[colIndex].Add(yValue);
                }
                // The first and last rows always carry their X value, and a missing X column or
                // value yields an empty label.
                if (i == 0 || i == rows.Count - 1)
                {
                    labels.Add(row.Raw(xColumn ?? "") ?? "");
                    continue;
                }
                if (Setting.LabelCount == 0)
                {
                    labels.Add("");
                }
                else if (Setting.LabelCount == 100)
                {
                    labels.Add(row.Raw(xColumn ?? "") ?? "");
                }
                else
                {
                    // A middle row is labeled once its index passes the running threshold. The
                    // threshold then moves one step past that row. With 10 rows, total 3 and step
                    // 3.33, row 4 is labeled, the threshold moves to 7.33 and the label budget is
                    // spent. The labeled rows are 0, 4 and 9.
                    if (i > remain && counter < total)
                    {
                        labels.Add(row.Raw(xColumn ?? "") ?? "");
                        remain = (i + steps);
                        counter++;
                    }
                    else
                    {
                        labels.Add("");
                    }
                }
            }
            return new Tuple<List<string>, List<List<double>>>(labels, series);
        }

        /// <summary>
        /// The selection is stored before anything else so ShowResult and later reloads see it. The
        /// Y axis is built from the values before the series, and the X axis from the same labels
        /// last.
        /// </summary>
        void LoadChart(TPChartStyle style, List<string> yColumns, string xColumn)
        {
            ChartStyle = style;
            ChartYColumns = yColumns;
            ChartXColumn = xColumn;

            // Clears the cartesian chart's previous state before the style and series change.
            Chart.Cleanup();
            Chart.ChartStyle = MetricsChartStyleConverter.ToChartStyle(style);

            var (labels, series) = BuildLabels(yColumns, xColumn);

            LoadYAxes(series);
            LoadSeries(style, series, yColumns, labels);
            LoadXAxes(labels.ToArray(), xColumn);

            OnPropertyChanged("Series");
            OnPropertyChanged("YAxes");
            OnPropertyChanged("XAxes");

            ShowResult();
        }

        /// <summary>
        /// SeriesColors is replaced on each load, while PieColors is cleared and refilled in place.
        /// ReloadChartColors later recolors the current series from these lists.
        /// </summary>
        private List<ChartColorSelection> SeriesColors = new List<ChartColorSelection>();
        private readonly List<ChartColorSelection> PieColors = new List<ChartColorSelection>();
        /// <summary>
        /// Builds one cartesian series per Y column for line and bar styles. For pie, each Y column
        /// adds one slice per row. The line stroke uses a dash of 6 on and 4 off, which is 3 and 2
        /// scaled by zoom 2.
        /// </summary>
        void LoadSeries(TPChartStyle style, List<List<double>> data, List<string> yColumns, List<string> labels)
        {
            int zoom = 2;

            DashEffect dashEffect = new DashEffect(
            new float[] { 3 * zoom, 2 * zoom },
            0f);

            Series.Clear();
            PieSeries.Clear();


            // Cartesian series take consecutive colors starting from the chosen first-series
            // color. Pie slices take their own palette, so no series colors are made for pie.
            SeriesColors = style == TPChartStyle.Pie ? new List<ChartColorSelection>() : ChartColorRendering.CreateSeriesColors(Setting.FirstSeriesColor, data.Count);
            PieColors.Clear();

            for (int index = 0; index < data.Count; index++)
            {
                var values = data[index];
                var yColumn = yColumns[index];

                // When values are not shown on top, the data labels still exist but are painted
                // transparent.
                var textColor = Setting.ShowYAxisValueOnTop ? ColorUtils.GetResource("CommonTextBrush") : Brushes.Transparent;
                var color = style == TPChartStyle.Pie ? Colors.Transparent : SeriesColors[index].Brush.Color;
                var skColor = new SKColor(color.R, color.G, color.B, color.A);

                // ChartStyle was set to style by LoadChart just before, so this switch matches the
                // style parameter.
                switch (ChartStyle)
                {
                    case TPChartStyle.Line:
                        Series.Add(new LineSeries<double, RectangleGeometry>
                        {
                            Name = yColumn,
                            Values = values,
                            Fill = null,
                            Stroke = new SolidColorPaint(skColor, 0.75f) { PathEffect = dashEffect },
                            GeometryStroke = null,
                            GeometryFill = new SolidColorPaint(skColor),
                            GeometrySize = 6,
                            LineSmoothness = 0,
                            DataPadding = new LvcPoint(0.75f, 1.25f),
                            DataLabelsPaint = new SolidColorPaint(new SKColor(textColor.Color.R, textColor.Color.G, textColor.Color.B, textColor.Color.A)),
                            DataLabelsPosition = DataLabelsPosition.End,
                            DataLabelsSize = 10,
                        });
                        break;
                    case TPChartStyle.Bar:
                        Series.Add(new ColumnSeries<double, RectangleGeometry>
                        {
                            Name = yColumn,
                            Values = values,
                            Stroke = null,
                            Fill = new SolidColorPaint(skColor),
                            IgnoresBarPosition = true,
                            DataPadding = new LvcPoint(0.75f, 1.25f),
                            DataLabelsPaint = new SolidColorPaint(new SKColor(textColor.Color.R, textColor.Color.G, textColor.Color.B, textColor.Color.A)),
                            DataLabelsPosition = DataLabelsPosition.End,
                            DataLabelsSize = 10,
                            MaxBarWidth = 30,
                            MiniatureShapeSize = 10,
                        });
                        break;
                    // Each Y column appends one palette entry per value to PieColors. With two Y
                    // columns, PieColors holds both columns' slice colors in order.
                    case TPChartStyle.Pie:
                        var pieColors = ChartColorRendering.CreatePieColors(values.Count);
                        PieColors.AddRange(pieColors);

                        double total = 0;
                        foreach (var value in values)
                        {
                            total += value;
                        }

                        for (var i = 0; i < values.Count; i++)
                        {
                            var value = values[i];
                            // Middle rows often have blank labels from BuildLabels, so a slice
                            // falls back to its row index, for example "2".
                            var label = (i < labels.Count && !string.IsNullOrWhiteSpace(labels[i])) ? labels[i] : i.ToString();
                            var pieColor = pieColors[i].Brush.Color;

                            var pieSkColor = new SKColor(pieColor.R, pieColor.G, pieColor.B, pieColor.A);
                            double num = value;
                            string valueStr = num.ToString();
                            // In percentage mode each slice shows its share of the column total
                            // with two decimals. For example, values 1 and 3 become 25.00 and
                            // 75.00.
                            if (Setting.CalculatePercentage)
                            {
                                num = value * 100 / total;
                                valueStr = num.ToString($"F{2}");
                            }

                            // Each slice is its own single-value PieSeries so it can carry its own
                            // name, color and legend entry.
                            PieSeries.Add(new PieSeries<double>(false, false)
                            {
                                Values = new double[] { num },
                                Name = label, 
                                Fill = new SolidColorPaint(pieSkColor),
                                IsFillSeries = false,
                                DataLabelsPaint = new SolidColorPaint(new SKColor(textColor.Color.R, textColor.Color.G, textColor.Color.B, textColor.Color.A)),
                                DataLabelsPosition = Setting.ShowValueOutsideChart ? PolarLabelsPosition.Outer : PolarLabelsPosition.Middle, 
                                DataLabelsPadding = new LiveChartsCore.Drawing.Padding(48),
                                DataLabelsSize = 10,
                                DataLabelsFormatter = point => valueStr + Environment.NewLine + label,
                                MiniatureShapeSize = 10
                            });
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// MinLimit is the user's minimum, or automatic when null. MaxLimit and a forced step apply
        /// only when a minimum is set and the computed step is positive, so the axis starts at that
        /// minimum and steps in round units.
        /// </summary>
        void LoadYAxes(List<List<double>> data)
        {
            var labelColor = ColorUtils.GetResource("CommonTextBrush");
            var separatorColor = ColorUtils.GetResource("ControlBorderColorBrush");
            var crossHairColor = ColorUtils.GetResource("StatusColor2Brush");
            var minStep = CalculateYAxisMinStep(data);
            var maxLimit = CalculateYAxisMaxLimit(data, minStep);

            List<Axis> axies = new List<Axis>();
            axies.Add(new Axis
            {
                LabelsPaint = new SolidColorPaint(new SKColor(labelColor.Color.R, labelColor.Color.G, labelColor.Color.B, labelColor.Color.A)),
                SeparatorsPaint = new SolidColorPaint(new SKColor(separatorColor.Color.R, separatorColor.Color.G, separatorColor.Color.B, separatorColor.Color.A)),
                TextSize = 12,
                ShowSeparatorLines = Setting.ShowYAxisGridLines,
                MinLimit = Setting.MinYAxisValue,
                MaxLimit = maxLimit,
                MinStep = minStep,
                ForceStepToMin = Setting.MinYAxisValue.HasValue && minStep > 0,
                CrosshairPaint = new SolidColorPaint()
                {
                    Color = new SKColor(crossHairColor.Color.R, crossHairColor.Color.G, crossHairColor.Color.B, crossHairColor.Color.A),
                    StrokeThickness = 1f,
                    PathEffect = new DashEffect(new float[] { 4, 4 }, 0),
                },
            });
            YAxes = axies;
            OnPropertyChanged("YAxes");
        }

        /// <summary>
        /// Takes the finite values across all series, measures the range from the user minimum (or
        /// the data minimum) to the data maximum, and rounds a fifth of it. For example, data 3 to
        /// 47 with no minimum gives a range of 44, then 8.8, then a step of 10. A zero or negative
        /// range falls back to |max|, then to 1. With no finite values it returns 0.
        /// </summary>
        private double CalculateYAxisMinStep(List<List<double>> data)
        {
            var minValue = double.MaxValue;
            var maxValue = double.MinValue;
            var hasValue = false;

            foreach (var series in data)
            {
                foreach (var value in series)
                {
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        continue;
                    }

                    minValue = Math.Min(minValue, value);
                    maxValue = Math.Max(maxValue, value);
                    hasValue = true;
                }
            }

            if (!hasValue)
            {
                return 0;
            }

            var baseValue = Setting.MinYAxisValue ?? minValue;
            var range = maxValue - baseValue;
            if (range <= 0)
            {
                range = Math.Abs(maxValue);
            }
            if (range <= 0)
            {
                range = 1;
            }

            return NiceAxisStep(range / 5d);
        }

        /// <summary>
        /// Rounds the top of the axis up to a multiple of the step, and never uses less than the
        /// minimum plus one step. For example, minimum 0, step 10 and max 47 give 50. Minimum 100,
        /// step 20 and max 40 give 120.
        /// </summary>
        private double? CalculateYAxisMaxLimit(List<List<double>> data, double minStep)
        {
            if (!Setting.MinYAxisValue.HasValue)
            {
                return null;
            }

            var maxValue = double.MinValue;
            var hasValue = false;

            foreach (var series in data)
            {
                foreach (var value in series)
                {
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        continue;
                    }

                    maxValue = Math.Max(maxValue, value);
                    hasValue = true;
                }
            }

            // A step that is not positive or not finite is treated as 1, so the division and
            // rounding below stay defined.
            var step = minStep > 0 && !double.IsNaN(minStep) && !double.IsInfinity(minStep) ? minStep : 1;
            var baseValue = Setting.MinYAxisValue.Value;
            var limit = Math.Ceiling((hasValue ? Math.Max(maxValue, baseValue + step) : baseValue + step) / step) * step;
            if (limit <= baseValue)
            {
                limit = baseValue + step;
            }
            return limit;
        }

        /// <summary>
        /// Rounds a raw step up to 1, 2 or 5 times a power of ten. 8.8 becomes 10, and 0.034
        /// becomes 0.05 (magnitude 0.01, normalized 3.4). Non-positive or non-finite input returns
        /// 0.
        /// </summary>
        private static double NiceAxisStep(double rawStep)
        {
            if (rawStep <= 0 || double.IsNaN(rawStep) || double.IsInfinity(rawStep))
            {
                return 0;
            }

            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
            var normalized = rawStep / magnitude;

            if (normalized <= 1)
            {
                return magnitude;
            }
            if (normalized <= 2)
            {
                return 2 * magnitude;
            }
            if (normalized <= 5)
            {
                return 5 * magnitude;
            }
            return 10 * magnitude;
        }

        /// <summary>
        /// Does not raise PropertyChanged itself, so each caller raises "XAxes" after calling it.
        /// </summary>
        void LoadXAxes(string[] labels, string xColumn)
        {
            var labelColor = ColorUtils.GetResource("CommonTextBrush");
            var separatorColor = ColorUtils.GetResource("ControlBorderColorBrush");
            var crossHairColor = ColorUtils.GetResource("StatusColor2Brush");
            
            List<Axis> axies = new List<Axis>();
            axies.Add(new Axis
            {
                Labels = labels,
                LabelsPaint = new SolidColorPaint(new SKColor(labelColor.Color.R, labelColor.Color.G, labelColor.Color.B, labelColor.Color.A)),
                SeparatorsPaint = new SolidColorPaint(new SKColor(separatorColor.Color.R, separatorColor.Color.G, separatorColor.Color.B, separatorColor.Color.A)),
                TextSize = 12,
                ShowSeparatorLines = Setting.ShowXAxisGridLines,
                LabelsRotation = Setting.LabelRotation,
                CrosshairPaint = new SolidColorPaint()
                {
                    Color = new SKColor(crossHairColor.Color.R, crossHairColor.Color.G, crossHairColor.Color.B, crossHairColor.Color.A),
                    StrokeThickness = 1f,
                    PathEffect = new DashEffect(new float[] { 4, 4 }, 0),
                },
            });
            XAxes = axies;
        }

        /// <summary>
        /// Returns a new list holding every entry of ResColumns, or an empty list when there are
        /// none. No column type check is made here.
        /// </summary>
        public List<ColumnInterface> GetNumericColumns()
        {
            var columns = new List<ColumnInterface>();
            if (ResColumns != null && ResColumns.Count > 0)
            {
                foreach (var column in ResColumns)
                {
                    columns.Add(column);
                }
            }
            return columns;
        }

        /// <summary>
        /// Order matters: [a, b] and [b, a] count as different.
        /// </summary>
        bool IsDiff(List<string> a, List<string> b)
        {
            if (a.Count != b.Count)
            {
                return true;
            }
            for (var index = 0; index < a.Count; index++)
            {
                if (a[index] != b[index])
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
        #region chart actions
        /// <summary>
        /// Builds a fresh context menu on each click, with the current style checked.
        /// </summary>
        private void ChartSwitchStyle(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                ContextMenu menu = new ContextMenu();
                var lineMenu = new MenuItem()
                {
                    Header = Localizer.Localized("Metrics_Line_Chart"),
                    DataContext = TPChartStyle.Line,
                    IsChecked = ChartStyle == TPChartStyle.Line,
                };

                var barMenu = new MenuItem()

                {
                    Header = Localizer.Localized("Metrics_Bar_Chart"),
                    DataContext = TPChartStyle.Bar,
                    IsChecked = ChartStyle == TPChartStyle.Bar,
                };

                var pieMenu = new MenuItem()

                {
                    Header = Localizer.Localized("Metrics_Pie_Chart"),
                    DataContext = TPChartStyle.Pie,
                    IsChecked = ChartStyle == TPChartStyle.Pie,
                };

                lineMenu.Click += ChangeChartStyle;
                barMenu.Click += ChangeChartStyle;
                pieMenu.Click += ChangeChartStyle;

                menu.Items.Add(lineMenu);
                menu.Items.Add(barMenu);
                menu.Items.Add(pieMenu);
                menu.PlacementTarget = btn;
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// Goes through LoadChartIfNeeded, so choosing the current style does nothing.
        /// </summary>
        private void ChangeChartStyle(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                var context = menuItem.DataContext;
                if (context is TPChartStyle chartStyle)
                {
                    LoadChartIfNeeded(chartStyle, ChartYColumns, ChartXColumn);
                }
            }
        }

        private void ChartSelectYAxis(object sender, RoutedEventArgs e)
        {
            ShowYAxisPopup();
        }

        private void ChartSelectXAxis(object sender, RoutedEventArgs e)
        {
            ShowXAxisPopup();
        }

        /// <summary>
        /// Switches the X column while keeping the style and Y columns, and rebuilds only if the
        /// column differs.
        /// </summary>
        private void SwitchXColumn(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                var context = menuItem.DataContext;
                if (context is string colName)
                {
                    LoadChartIfNeeded(ChartStyle, ChartYColumns, colName);
                }
            }
        }

        /// <summary>
        /// Clears the Y columns in place, the X column and the minimum-Y value, and empties the
        /// series and color lists. Both charts are hidden without showing a message.
        /// </summary>
        private void ChartReset(object sender, RoutedEventArgs e)
        {
            ChartYColumns.Clear();
            ChartXColumn = "";
            Setting.MinYAxisValue = null;
            SetMinYAxisValueText(null);
            Series.Clear();
            PieSeries.Clear();
            SeriesColors.Clear();
            PieColors.Clear();
            XAxes = new List<Axis>();
            OnPropertyChanged("Series");
            OnPropertyChanged("PieSeries");

            Chart.Visibility = Visibility.Hidden;
            PieChart.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Puts the edit popup to the right of the control, or to the left when the control's
        /// screen position plus its width and the popup width would pass the working area's width.
        /// Offsets are divided by the horizontal screen scaling. Without a host window, a fixed
        /// unscaled right-hand offset is used.
        /// </summary>
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var (scaleX, _) = ScreenUtils.ScreenScaling();
                var origin = Container.PointToScreen(new Point(0, 0));
                if (origin.X + ActualWidth + EditPopup.Width + 10 > area.Width)
                {
                    return new CustomPopupPlacement[] {
                        new CustomPopupPlacement(new Point(-(EditPopup.Width + 10) / scaleX, 0), PopupPrimaryAxis.Horizontal),
                    };
                }
                else
                {
                    return new CustomPopupPlacement[] {
                        new CustomPopupPlacement(new Point((ActualWidth + 10) / scaleX, 0), PopupPrimaryAxis.Horizontal),
                    };
                }
            }
            return new CustomPopupPlacement[] {
                new CustomPopupPlacement(new Point(ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal),
            };
        }

        /// <summary>
        /// Centers the Y popup horizontally on its button, below it, or above it when it would pass
        /// the working area's bottom. The overflow test uses screen coordinates, while the offsets
        /// are relative to this control. For example, a button at x 100 and 40 wide with a 200-wide
        /// popup gives x 100 + 20 − 100 = 20 before scaling.
        /// </summary>
        public CustomPopupPlacement[] YAxisPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var (scaleX, scaleY) = ScreenUtils.ScreenScaling();
                var origin1 = YAxisBtn.PointToScreen(new Point(0, 0));
                var origin2 = YAxisBtn.TranslatePoint(new Point(0, 0), this);
                if (origin1.Y + YAxisBtn.ActualHeight + YAxisPopup.Height + 10 > area.Height)
                {
                    return new CustomPopupPlacement[] {
                        new CustomPopupPlacement(new Point((origin2.X + YAxisBtn.ActualWidth / 2 - YAxisPopup.Width / 2) / scaleX, (origin2.Y - YAxisPopup.Height - 10) / scaleY), PopupPrimaryAxis.Vertical),
                    };
                }
                else
                {
                    return new CustomPopupPlacement[] {
                        new CustomPopupPlacement(new Point((origin2.X + YAxisBtn.ActualWidth / 2 - YAxisPopup.Width / 2) / scaleX, (origin2.Y + YAxisBtn.ActualHeight + 10) / scaleY), PopupPrimaryAxis.Vertical),
                    };
                }
            }
            return new CustomPopupPlacement[] {
                    new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical),
                };
        }

        /// <summary>
        /// Same placement rule as the Y popup, applied to the X axis button and popup.
        /// </summary>
        public CustomPopupPlacement[] XAxisPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var (scaleX, scaleY) = ScreenUtils.ScreenScaling();
                var origin1 = XAxisBtn.PointToScreen(new Point(0, 0));
                var origin2 = XAxisBtn.TranslatePoint(new Point(0, 0), this);
                if (origin1.Y + XAxisBtn.ActualHeight + XAxisPopup.Height + 10 > area.Height)
                {
                    return new CustomPopupPlacement[] {
                        new CustomPopupPlacement(new Point((origin2.X + XAxisBtn.ActualWidth / 2 - XAxisPopup.Width / 2) / scaleX, (origin2.Y - XAxisPopup.Height - 10) / scaleY), PopupPrimaryAxis.Vertical),
                    };
                }
                else
                {
                    return new CustomPopupPlacement[] {
                        new CustomPopupPlacement(new Point((origin2.X + XAxisBtn.ActualWidth / 2 - XAxisPopup.Width / 2) / scaleX, (origin2.Y + XAxisBtn.ActualHeight + 10) / scaleY), PopupPrimaryAxis.Vertical),
                    };
                }
            }
            return new CustomPopupPlacement[] {
                    new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical),
                };
        }

        /// <summary>
        /// The status color shows the tick mode as paused or running, the event mode, or any other
        /// mode.
        /// </summary>
        public void UpdateStatusButton()
        {
            if (Setting.EventType == MetricsEventType.Tick)
            {
                StatusBtn.SetResourceReference(ForegroundProperty, Setting.StopRefresh ? "MetricsDisableStatusColorBrush" : "MetricsTickStatusColorBrush");
            }
            else if (Setting.EventType == MetricsEventType.Event)
            {
                StatusBtn.SetResourceReference(ForegroundProperty, "MetricsEventStatusColorBrush");
            }
            else
            {
                StatusBtn.SetResourceReference(ForegroundProperty, "MetricsNotAutoStatusColorBrush");
            }
        }

        public void ShowMessage()
        {
            Chart.Visibility = Visibility.Hidden;
            PieChart.Visibility = Visibility.Hidden;
            MessageTbl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the cartesian chart for line and bar or the pie chart for pie, and hides the
        /// message in all cases.
        /// </summary>
        public void ShowData()
        {
            switch (ChartStyle)
            {
                case TPChartStyle.Line:
                case TPChartStyle.Bar:
                    Chart.Visibility = Visibility.Visible;
                    PieChart.Visibility = Visibility.Hidden;
                    break;
                case TPChartStyle.Pie:
                    Chart.Visibility = Visibility.Hidden;
                    PieChart.Visibility = Visibility.Visible;
                    break;
            }
            MessageTbl.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Missing data is checked before a missing Y column, so an empty result reports no data
        /// even when no column is chosen.
        /// </summary>
        public void ShowResult()
        {
            if (ResColumns.Count == 0)
            {
                UpdateMessage?.Invoke(Localizer.Localized("NO_DATA"), true);
                ShowMessage();
            }
            else if (ChartYColumns.Count == 0)
            {
                UpdateMessage?.Invoke(Localizer.Localized("Please_select_a_y_axis_column"), true);
                ShowMessage();
            }
            else
            {
                ShowData();
            }
        }

        /// <summary>
        /// Wires the Y grid checkbox the same way as the X grid: store the setting, then redraw if
        /// visible.
        /// </summary>
        public void SetupColor()
        {
            YGridChb.Checked += (o, e) =>
            {
                Setting.ShowYAxisGridLines = true;
                ReloadChartIfNeeded();
            };
            YGridChb.Unchecked += (o, e) =>
            {
                Setting.ShowYAxisGridLines = false;
                ReloadChartIfNeeded();
            };
        }

        /// <summary>
        /// The flag blocks re-entry and keeps the popups open while the dialog runs, and it is
        /// cleared afterward whether or not a color was chosen. A custom color is stored with index
        /// -1, while the preset buttons pass 0 to 4.
        /// </summary>
        private void PickColor(object sender, RoutedEventArgs e)
        {
            if (IsColorPicking)
            {
                return;
            }
            IsColorPicking = true;
            if (StatusColorGrid.Background is SolidColorBrush brush)
            {
                var brush2 = SystemService.PickColor(brush);
                if (brush2 != null)
                {
                    var hex = ChartColorSelection.GetHex(brush2);
                    Setting.FirstSeriesColor.Set(hex, -1);
                    StatusColorGrid.Background = Setting.FirstSeriesBrush;
                    ReloadChartIfNeeded();
                    ColorSelectionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            IsColorPicking = false;
        }

        /// <summary>
        /// The button's Tag must parse to an index from 0 to 4, which selects the theme resource
        /// Chart{index}ColorBrush.
        /// </summary>
        private void StatusColorChanged(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (int.TryParse(btn.Tag as string, out var index) && index >= 0 && index < 5)
                {
                    var brush2 = ColorUtils.GetResource(String.Format("Chart{0}ColorBrush", index));
                    var hex = ChartColorSelection.GetHex(brush2);
                    Setting.FirstSeriesColor.Set(hex, index);
                    StatusColorGrid.Background = Setting.FirstSeriesBrush;
                    ReloadChartIfNeeded();
                    ColorSelectionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Input is filtered at four points: typed characters, pasted text, every text change, and
        /// focus loss, which normalizes or clears the text.
        /// </summary>
        private void SetupMinYAxisValue()
        {
            SetMinYAxisValueText(Setting.MinYAxisValue);
            MinYAxisValueTb.PreviewTextInput += MinYAxisValuePreviewTextInput;
            MinYAxisValueTb.TextChanged += MinYAxisValueTextChanged;
            MinYAxisValueTb.LostFocus += MinYAxisValueLostFocus;
            DataObject.AddPastingHandler(MinYAxisValueTb, MinYAxisValuePasting);
        }

        /// <summary>
        /// The guard flag stops TextChanged from reacting to this assignment. Invariant formatting
        /// writes '.' as the decimal point, which the validator always accepts.
        /// </summary>
        private void SetMinYAxisValueText(double? value)
        {
            IsUpdatingMinYAxisValue = true;
            MinYAxisValueTb.Text = value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            MinYAxisValueTb.CaretIndex = MinYAxisValueTb.Text.Length;
            IsUpdatingMinYAxisValue = false;
        }

        /// <summary>
        /// Validates the text as it would look after the keystroke, so partial input such as "-" or
        /// "1." passes while "1.2.3" or "a" is blocked.
        /// </summary>
        private void MinYAxisValuePreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            e.Handled = !IsValidMinYAxisText(GetProposedText(tb, e.Text), true);
        }

        /// <summary>
        /// A non-text paste or one that would produce an unparseable value is cancelled, and the
        /// minimum is also cleared and the chart redrawn. A valid paste goes through, and
        /// TextChanged picks it up.
        /// </summary>
        private void MinYAxisValuePasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb || !e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                Setting.MinYAxisValue = null;
                SetMinYAxisValueText(null);
                ReloadChartIfNeeded();
                return;
            }

            var pasted = e.DataObject.GetData(DataFormats.Text) as string ?? "";
            var proposedText = GetProposedText(tb, pasted);
            if (!TryParseMinYAxisValue(proposedText, out _))
            {
                e.CancelCommand();
                Setting.MinYAxisValue = null;
                SetMinYAxisValueText(null);
                ReloadChartIfNeeded();
            }
        }

        /// <summary>
        /// Empty text means an automatic minimum. A parseable value is applied at once. Partial
        /// text such as "-" leaves the setting unchanged, and anything else clears both the text
        /// and the setting.
        /// </summary>
        private void MinYAxisValueTextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsUpdatingMinYAxisValue)
            {
                return;
            }

            var text = MinYAxisValueTb.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                Setting.MinYAxisValue = null;
                ReloadChartIfNeeded();
                return;
            }

            if (TryParseMinYAxisValue(text, out var value))
            {
                Setting.MinYAxisValue = value;
                ReloadChartIfNeeded();
            }
            else if (!IsValidMinYAxisText(text, true))
            {
                Setting.MinYAxisValue = null;
                SetMinYAxisValueText(null);
                ReloadChartIfNeeded();
            }
        }

        /// <summary>
        /// Completes editing: valid text is rewritten in invariant form, for example "1,50" under a
        /// comma culture becomes "1.5". Leftover partial text such as "-" is cleared.
        /// </summary>
        private void MinYAxisValueLostFocus(object sender, RoutedEventArgs e)
        {
            var text = MinYAxisValueTb.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (TryParseMinYAxisValue(text, out var value))
            {
                Setting.MinYAxisValue = value;
                SetMinYAxisValueText(value);
                ReloadChartIfNeeded();
            }
            else
            {
                Setting.MinYAxisValue = null;
                SetMinYAxisValueText(null);
                ReloadChartIfNeeded();
            }
        }

        /// <summary>
        /// Builds the would-be text by replacing the selection with the input. For example, "12"
        /// with the "2" selected and input "5" gives "15".
        /// </summary>
        private static string GetProposedText(TextBox tb, string text)
        {
            var original = tb.Text ?? "";
            var selectionStart = tb.SelectionStart;
            var selectionLength = tb.SelectionLength;

            if (selectionLength > 0)
            {
                original = original.Remove(selectionStart, selectionLength);
            }
            return original.Insert(selectionStart, text);
        }

        /// <summary>
        /// Requires a complete value, meaning at least one digit, then parses it with the invariant
        /// culture. Only a leading sign and a decimal point are allowed, so thousands separators
        /// and exponents fail, as do NaN and infinity.
        /// </summary>
        private static bool TryParseMinYAxisValue(string text, out double value)
        {
            value = 0;
            if (!IsValidMinYAxisText(text, false))
            {
                return false;
            }

            var normalized = NormalizeMinYAxisText(text);
            return double.TryParse(normalized, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value) &&
                   !double.IsNaN(value) &&
                   !double.IsInfinity(value);
        }

        /// <summary>
        /// Accepts digits, a '-' only as the first character, and one decimal separator, either '.'
        /// or the current culture's. Empty text or text without digits, such as "-", passes only in
        /// partial mode. Surrounding whitespace is trimmed first.
        /// </summary>
        private static bool IsValidMinYAxisText(string text, bool allowPartial)
        {
            text = text.Trim();
            if (text.Length == 0)
            {
                return allowPartial;
            }

            var currentCultureSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var hasDecimalSeparator = false;
            var hasDigit = false;

            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (char.IsDigit(c))
                {
                    hasDigit = true;
                    continue;
                }

                if (c == '-' && i == 0)
                {
                    continue;
                }

                if (!hasDecimalSeparator && IsDecimalSeparator(text, i, currentCultureSeparator))
                {
                    hasDecimalSeparator = true;
                    if (currentCultureSeparator.Length > 1)
                    {
                        // Skips the rest of a multi-character culture separator so its later
                        // characters are not checked again.
                        i += currentCultureSeparator.Length - 1;
                    }
                    continue;
                }

                return false;
            }

            return hasDigit || allowPartial;
        }

        /// <summary>
        /// '.' always counts as a decimal separator, and so does the current culture's separator
        /// found at this index.
        /// </summary>
        private static bool IsDecimalSeparator(string text, int index, string currentCultureSeparator)
        {
            if (text[index] == '.')
            {
                return true;
            }
            return !string.IsNullOrEmpty(currentCultureSeparator) &&
                   index + currentCultureSeparator.Length <= text.Length &&
                   text.Substring(index, currentCultureSeparator.Length) == currentCultureSeparator;
        }

        /// <summary>
        /// Replaces the culture's decimal separator with '.' so the invariant parse accepts it. For
        /// example, "-1,5" under a comma culture becomes "-1.5".
        /// </summary>
        private static string NormalizeMinYAxisText(string text)
        {
            var currentCultureSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            text = text.Trim();
            if (!string.IsNullOrEmpty(currentCultureSeparator) && currentCultureSeparator != ".")
            {
                text = text.Replace(currentCultureSeparator, ".");
            }
            return text;
        }

        /// <summary>
        /// Distance from each chart edge to the plot area, raised through PropertyChanged whenever
        /// it is set.
        /// </summary>
        private Thickness _border;
        public Thickness ChartBorder
        {
            get
            {
                return _border;
            }
            set
            {
                _border = value;
                OnPropertyChanged("ChartBorder");
            }
        }

        /// <summary>
        /// For the cartesian engine, left and top come from the draw margin position, and right and
        /// bottom are what remains of the chart size. For example, a width of 400 with margin x 40
        /// and width 340 gives right 20. Other engines yield a zero thickness.
        /// </summary>
        private void ChartUpdateFinished(IChartView chart)
        {
            float left = 0;
            float right = 0;
            float top = 0;
            float bottom = 0;

            if (chart.CoreChart is CartesianChartEngine cartesianChart)
            {
                left = cartesianChart.DrawMarginLocation.X;
                top = cartesianChart.DrawMarginLocation.Y;
                right = (float)Chart.ActualWidth - left - (float)cartesianChart.DrawMarginSize.Width;
                bottom = (float)Chart.ActualHeight - top - (float)cartesianChart.DrawMarginSize.Height;
            }

            ChartBorder = new Thickness(left, top, right, bottom);
        }


        #endregion
        /// <summary>
        /// Mirrors ShowYAxisPopup: it opens only over an open edit popup and closes the Y popup
        /// first.
        /// </summary>
        public void ShowXAxisPopup()
        {
            if (!EditPopup.IsOpen)
            {
                CloseXAxisPopup();
                return;
            }
            if (YAxisPopup.IsOpen)
            {
                CloseYAxisPopup();
            }
            XAxisPopup.CustomPopupPlacementCallback = XAxisPopupPlacement;
            XAxisPopup.IsOpen = true;
        }

        public void CloseXAxisPopup()
        {
            if (!XAxisPopup.IsOpen)
            {
                return;
            }
            XAxisPopup.IsOpen = false;
        }

        /// <summary>
        /// When the X popup closes, the token field is reset to the current X column with its
        /// handler detached. Unapplied token edits are discarded without a reload. The pie style
        /// hides label and grid options and renames the axis buttons to value and label.
        /// </summary>
        void SetupXAxisPopup()
        {
            EditPopup.MouseDown += (o, e) =>
            {
                CloseSubPopups();
            };

            XAxisPopup.Closed += (o, e) =>
            {
                XColumnTokenField.TokenFieldChanged -= XColumnTokenFieldDidChange;
                XColumnTokenField.ClearTokens();
                XColumnTokenField.AddToken(ChartXColumn);
                XColumnTokenField.TokenFieldChanged += XColumnTokenFieldDidChange;
            };

            XColumnTokenField.TokenFieldChanged += XColumnTokenFieldDidChange;

            switch (ChartStyle)
            {
                case TPChartStyle.Line:
                case TPChartStyle.Bar:
                    LabelCountContainer.Visibility = Visibility.Visible;
                    LabelRotateContainer.Visibility = Visibility.Visible;
                    YGridChb.Visibility = Visibility.Visible;
                    XGridChb.Visibility = Visibility.Visible;

                    YAxisBtn.Content = "y-axis";
                    XAxisBtn.Content = "x-axis";
                    break;
                case TPChartStyle.Pie:
                    LabelCountContainer.Visibility = Visibility.Collapsed;
                    LabelRotateContainer.Visibility = Visibility.Collapsed;
                    YGridChb.Visibility = Visibility.Collapsed;
                    XGridChb.Visibility = Visibility.Collapsed;

                    YAxisBtn.Content = Localizer.Localized("value_lowercase");
                    XAxisBtn.Content = Localizer.Localized("label_lowercase");
                    break;
            }
        }

        /// <summary>
        /// Keeps only the last token when several exist, for example [a, b] becomes [b]. No token
        /// means an empty X column. ChartXColumn is set directly, so the redraw depends only on
        /// whether a chart is visible.
        /// </summary>
        private void XColumnTokenFieldDidChange(object sender, EventArgs e)
        {
            XColumnTokenField.TokenFieldChanged -= XColumnTokenFieldDidChange;

            List<string> tokens = XColumnTokenField.GetTokens();
            if (tokens.Count > 1)
            {
                var lastToken = tokens[tokens.Count - 1];
                XColumnTokenField.ClearTokens();
                XColumnTokenField.AddToken(lastToken);
                tokens = XColumnTokenField.GetTokens();
            }
            var colName = "";
            if (tokens.Count > 0)
            {
                colName = tokens[0];
            }
            ChartXColumn = colName;
            ReloadChartIfNeeded();

            XColumnTokenField.TokenFieldChanged += XColumnTokenFieldDidChange;
        }

        public ObservableCollection<string> XAxisColumnSource { get; set; } = new();

        /// <summary>
        /// Unlike the Y picker, there is no "All columns" entry and no separator. Sorting follows
        /// the same app setting.
        /// </summary>
        public void BuildXAxisColumnSource()
        {
            var columnNames = ResColumns.Select(o => o.Name).ToList();
            if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
            {
                columnNames.Sort();
            }
            XAxisColumnSource.Clear();
            if (columnNames.Count == 0)
            {
                return;
            }
            foreach (var columnName in columnNames)
            {
                XAxisColumnSource.Add(columnName);
            }
            XColumnCbb.Text = Localizer.Localized("Add_a_column");
        }

        /// <summary>
        /// Selecting a column replaces any existing X token, because the X axis takes a single
        /// column. The selection is reset so the same entry can be chosen again.
        /// </summary>
        private void XColumnsFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender == XColumnCbb && e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is string selectedItem)
                {
                    XColumnCbb.SelectedIndex = -1;
                    XColumnTokenField.ClearTokens();
                    XColumnTokenField.AddToken(selectedItem);
                }
            }
        }

        private void SetupTick()
        {
            XLabelCountSld.ValueChanged += TickChanged;
        }

        /// <summary>
        /// A label-count change rebuilds only the labels and the X axis. The series stay as they
        /// are, and this runs even while the chart is hidden.
        /// </summary>
        private void TickChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Setting.LabelCount = XLabelCountSld.Value;
            var (labels, _) = BuildLabels(ChartYColumns, ChartXColumn);
            LoadXAxes(labels.ToArray(), ChartXColumn);
            OnPropertyChanged("XAxes");
        }

        /// <summary>
        /// Slider value = (rotation + 90) / 1.8, so a rotation of -90 maps to 0, 0 maps to 50 and
        /// 90 maps to 100. The value is set before the handler attaches, so startup causes no
        /// rebuild.
        /// </summary>
        private void SetupLabelRotation()
        {
            RotateSld.Value = (Setting.LabelRotation + 90) / 1.8;
            RotateSld.ValueChanged += RotateSldChanged;
        }

        /// <summary>
        /// Inverse of the mapping above, for example slider 75 gives 75 × 1.8 − 90 = 45 degrees.
        /// Only the X axis is rebuilt.
        /// </summary>
        private void RotateSldChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Setting.LabelRotation = RotateSld.Value * 1.8 - 90;
            var (labels, _) = BuildLabels(ChartYColumns, ChartXColumn);
            LoadXAxes(labels.ToArray(), ChartXColumn);
            OnPropertyChanged("XAxes");
        }

        private LvcPoint? chartClickedPoint;
        /// <summary>
        /// Every assignment is forwarded to the chart, so the stored point and the chart's
        /// crosshair point stay in step.
        /// </summary>
        public LvcPoint? ChartClickedPoint
        {
            get
            {
                return chartClickedPoint;
            }
            set
            {
                chartClickedPoint = value;
                Chart.ChartClickedPoint = value;
            }
        }

        /// <summary>
        /// A click snaps the crosshair to the nearest data point, and clicking the same point again
        /// arms hiding. Dragging with the button down moves the crosshair and disarms hiding when
        /// the point changes or the chart zooms or pans. Mouse-up clears the crosshair only if
        /// hiding is still armed.
        /// </summary>
        void SetupChartCrosshair()
        {

            Chart.EnableCrosshairOnMouseClicked = true;

            Chart.MouseLeftButtonDown += (o, e) =>
            {
                if (Chart.Visibility != Visibility.Visible || Chart.Canvas == null)
                {
                    return;
                }
                var pos = e.GetPosition(Chart.Canvas);
                var nearPoint = FindNearestLvcPointAt(pos);

                if (ChartClickedPoint.HasValue)
                {
                    if (ChartClickedPoint.Value.Equals(nearPoint))
                    {
                        ShouldHideCrosshairOnSameClicked = true;
                    }
                    else
                    {
                        ChartClickedPoint = nearPoint;
                    }
                }
                else
                {
                    ChartClickedPoint = nearPoint;
                }
                IsCrosshairTracking = true;
            };

            Chart.MouseMove += (o, e) =>
            {
                var chart = Chart.CoreChart as CartesianChartEngine;
                if (chart is null)
                {
                    return;
                }

                if (IsCrosshairTracking && e.LeftButton == MouseButtonState.Pressed && ChartClickedPoint.HasValue)
                {
                    var pos = e.GetPosition(Chart.Canvas);
                    var nearPoint = FindNearestLvcPointAt(pos);
                    if (!ChartClickedPoint.HasValue 
                        || !ChartClickedPoint.Value.Equals(nearPoint) 
                        || chart.IsZoomingOrPanning)
                    {
                        ShouldHideCrosshairOnSameClicked = false;
                    }
                    ChartClickedPoint = nearPoint;
                }
            };

            Chart.MouseLeftButtonUp += (o, e) =>
            {
                if (ShouldHideCrosshairOnSameClicked)
                {
                    ShouldHideCrosshairOnSameClicked = false;
                    ChartClickedPoint = null;
                }
                IsCrosshairTracking = false;
            };
            // Pie chart mouse-downs are marked handled so they do not bubble to parent elements.
            PieChart.MouseDown += (o, e) =>
            {
                e.Handled = true;
            };
        }

        /// <summary>
        /// Works in pixels through each axis's scaler but returns data coordinates, the row index
        /// and the value. A point with a new index replaces the best only when it is horizontally
        /// closer or equally close. Among points at the best point's index, the vertically closest
        /// wins, which picks between series sharing a row. It returns null until axes exist and
        /// have a known orientation.
        /// </summary>
        private LvcPoint? FindNearestLvcPointAt(Point c)
        {
            var chart = Chart.CoreChart as CartesianChartEngine;
            if (chart is null)
            {
                return null;
            }

            if (XAxes.Count == 0 || YAxes.Count == 0)
            {
                return null;
            }

            var x = XAxes[0];
            var y = YAxes[0];
            if (x.Orientation == AxisOrientation.Unknown || y.Orientation == AxisOrientation.Unknown)
            {
                return null;
            }

            var xScaler = x.GetNextScaler(chart);
            var yScaler = y.GetNextScaler(chart);

            var points = GetAllLineSeriesPoints();

            double xDiff = double.MaxValue;
            double yDiff = double.MaxValue;
            Point? nearPoint = null;

            var clickPoint = new Point(c.X, 0);
            var clickValue = new Point(0, c.Y);

            foreach (var point in points)
            {
                var xPixels = xScaler.ToPixels(point.X);
                var yPixels = yScaler.ToPixels(point.Y);

                var xValue = new Point(xPixels, 0);
                var yValue = new Point(0, yPixels);

                var curXDiff = Point.Subtract(clickPoint, xValue).Length;
                var curYDiff = Point.Subtract(clickValue, yValue).Length;

                if (nearPoint.HasValue)
                {
                    if (nearPoint.Value.X == point.X)
                    {
                        if (curYDiff > yDiff)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (curXDiff > xDiff)
                        {
                            continue;
                        }
                    }
                }
                else if (curXDiff > xDiff)
                {
                    continue;
                }

                xDiff = curXDiff;
                yDiff = curYDiff;
                nearPoint = point;
            }

            if (nearPoint.HasValue)
            {
                return new LvcPoint((float)nearPoint.Value.X, (float)nearPoint.Value.Y);
            }
            return null;
        }

        /// <summary>
        /// Line style gathers every series, while bar style uses only the first series. Each value
        /// becomes (row index, value). Series whose values are not a List&lt;double&gt; are
        /// skipped.
        /// </summary>
        private List<Point> GetAllLineSeriesPoints()
        {
            List<Point> points = new List<Point>();
            if (XAxes.Count == 0 || YAxes.Count == 0 || Series.Count == 0)
            {
                return points;
            }

            var series = ChartStyle == TPChartStyle.Line ? Series : new List<ISeries> { Series[0] };

            foreach (var item in series)
            {
                if (item == null)
                {
                    continue;
                }
                if (item.Values is not List<double> values)
                {
                    continue;
                }
                for (var i = 0; i < values.Count; i++)
                {
                    points.Add(new Point(i, values[i]));
                }
            }
            return points;
        }

        /// <summary>
        /// Stores whether values are drawn on top and redraws; LoadSeries paints the labels
        /// transparent when this is off.
        /// </summary>
        void SetupShowValue()
        {
            YValueCbb.Unchecked += ChangeShowYAxisValues;
            YValueCbb.Checked += ChangeShowYAxisValues;
        }

        private void ChangeShowYAxisValues(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chb)
            {
                Setting.ShowYAxisValueOnTop = chb.IsChecked.GetValueOrDefault();
                ReloadChartIfNeeded();
            }
        }

        /// <summary>
        /// The initial value is set before the handlers attach, so it does not trigger a reload.
        /// </summary>
        void SetupShowValuesOutside(bool initValue)
        {
            OuterCb.IsChecked = initValue;
            OuterCb.Checked += ShowValuesOutsideChartChanged;
            OuterCb.Unchecked += ShowValuesOutsideChartChanged;
        }

        private void ShowValuesOutsideChartChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chb)
            {
                Setting.ShowValueOutsideChart = chb.IsChecked.GetValueOrDefault();
                ReloadChartIfNeeded();
            }
        }

        void SetupCalculatePercent(bool initValue)
        {
            PercentCb.IsChecked = initValue;
            PercentCb.Checked += CalculatePercentageChanged;
            PercentCb.Unchecked += CalculatePercentageChanged;
        }

        private void CalculatePercentageChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chb)
            {
                Setting.CalculatePercentage = chb.IsChecked.GetValueOrDefault();
                ReloadChartIfNeeded();
            }
        }

        /// <summary>
        /// Marks scroll events from the data area as handled so they do not propagate to parent
        /// elements.
        /// </summary>
        private void DataScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            e.Handled = true;
        }
    }
}
