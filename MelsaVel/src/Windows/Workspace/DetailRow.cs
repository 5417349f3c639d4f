using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// One field of a row as shown in the detail view; all font members read the data font settings
    /// rather than per-row values.
    /// </summary>
    public class DetailRow
    {
        /// <summary>
        /// Name of the row
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Content of the value in the cell
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Hint text in grayed color.
        /// </summary>
        public string PlaceHolder { get; set; }

        /// <summary>
        /// Type of the value field.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Interface of the row
        /// </summary>
        public RowInterface Row { get; set; }

        /// <summary>
        /// Value of index on the row list.
        /// </summary>
        public int ColumnIndex { get; set; }

        /// <summary>
        /// Type of the DetailRow.
        /// </summary>
        public RowType Type { get; set; }

        /// <summary>
        /// Table from row data.
        /// </summary>
        public SQLItem Table { get; set; }

        /// <summary>
        /// Plain public field with no property notification, so bindings do not see later changes.
        /// </summary>
        public double Score;

        /// <summary>
        /// string Color System color for readonly content.
        /// </summary>
        public SolidColorBrush SecondaryTextColor => AppDelegate.AppTheme.SecondaryText;

        /// <summary>
        /// FontFamily System font family for data source.
        /// </summary>
        public FontFamily FontFamily => new FontFamily(AppDelegate.AppSetting.GetDataFontFamily());

        /// <summary>
        /// FontStyle System font style for data source.
        /// </summary>
        public FontStyle FontStyle => SystemService.GetFontStyle(AppDelegate.AppSetting.GetDataFontStyle());

        /// <summary>
        /// FontWeight System font weight for data source.
        /// </summary>
        public FontWeight FontWeight => SystemService.GetFontWeight(AppDelegate.AppSetting.GetDataFontWeight());

        /// <summary>
        /// FontStretch System font stretch for data source.
        /// </summary>
        public FontStretch FontStretch => SystemService.GetFontStretch(AppDelegate.AppSetting.GetDataFontWeight());

        /// <summary>
        /// FontSize System font size for data source.
        /// </summary>
        public float FontSize => AppDelegate.AppSetting.GetDataFontSize();
    }

}
