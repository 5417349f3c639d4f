/*
 * Holds a widget's runtime settings as public mutable fields: refresh and event behaviour, the
 * query, editing and refreshing flags, and chart display options. The three color selections start
 * from presets 0, 1 and 3 and are readonly, and each brush property reads its selection's Brush on
 * every access.
 */
using System.Windows.Media;
using MelsaVel.Source.Chart;

namespace MelsaVel.Source.Windows.Metrics.Models;

public class MetricsObjectSetting
{
    public bool StopRefresh;
    /// <summary>
    /// The default of 3 matches the refresh_rate that ToCreateData gives most widget types.
    /// </summary>
    public int RefreshRate = 3;
    public MetricsSubmitType SubmitType = MetricsSubmitType.EndEditing;
    public MetricsEventType EventType;
    public int TickTackCounter;

    public readonly ChartColorSelection FirstSeriesColor = ChartColorSelection.Preset(0);
    public SolidColorBrush FirstSeriesBrush => FirstSeriesColor.Brush;
    public readonly ChartColorSelection ScoreColor = ChartColorSelection.Preset(1);
    public SolidColorBrush ScoreBrush => ScoreColor.Brush;
    public readonly ChartColorSelection DetailColor = ChartColorSelection.Preset(3);
    public SolidColorBrush DetailBrush => DetailColor.Brush;
    public string Query = "";
    public bool IsEditing;
    public bool IsRefreshing;
    public bool ShowYAxisGridLines;
    public bool ShowXAxisGridLines;
    public bool ShowYAxisValueOnTop;
    public bool CalculatePercentage;
    public bool ShowValueOutsideChart;
    public double LabelCount;
    public double LabelRotation;
    public double? MinYAxisValue;
}
