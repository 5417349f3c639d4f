/*
 * Names three chart styles, with Bar as the default value 0.
 */
namespace MelsaVel.Source.Chart
{
    public enum TPChartStyle
    {
        Bar,
        Line,
        Pie
    }
}
