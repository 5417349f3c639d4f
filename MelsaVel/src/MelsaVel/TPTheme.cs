/*
 * Supplies the application's colour palette as one of two TPTheme implementations, dark or light,
 * chosen from the stored theme name. TPThemeBase.GetTheme picks the implementation, and callers
 * then read brushes through the TPTheme interface, because every member is implemented explicitly.
 * Most brushes come from hex strings passed to SystemService.GetColor on each property read, and a
 * few use the framework's predefined Brushes. GetColor turns a WPF brush into a System.Drawing
 * colour for code that needs that type.
 */
using System.Windows.Media;
using Color = System.Drawing.Color;
using static MelsaVel.Source.Windows.AppDelegate;
using System.Collections.Generic;

namespace MelsaVel
{
    internal class TPThemeBase
    {
        /// <summary>
        /// Builds a new theme object on every call, so a change to AppSetting.ThemeName shows up
        /// the next time this is called rather than in objects already returned.
        /// </summary>
        public static TPTheme GetTheme()
        {
            // The comparison is exact and case-sensitive, so "Light", null or any other value
            // falls through to the dark theme.
            if (AppSetting.ThemeName == "light") return new TPThemeLight();

            return new TPThemeDark();
        }

        /// <summary>
        /// Copies alpha, red, green and blue from the brush's colour. The brush's Opacity is not
        /// part of the result, so a half-transparent brush with an opaque colour gives an opaque
        /// colour. A null brush throws when its Color is read.
        /// </summary>
        public static Color GetColor(SolidColorBrush brush)
        {
            return Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
        }

    }

    /// <summary>
    /// Members are explicit interface implementations, so they can only be read through a TPTheme
    /// reference and not through a TPThemeDark variable.
    /// </summary>
    internal class TPThemeDark : TPTheme
    {
        /// <summary>
        /// Each getter is an expression body, so GetColor runs again on every read instead of the
        /// brush being stored once.
        /// </summary>
        SolidColorBrush TPTheme.CommonBackground { get => Source.Service.SystemService.GetColor("#1E1E1E"); }
        SolidColorBrush TPTheme.CommonText { get => Source.Service.SystemService.GetColor("#FFFFFF"); }
        SolidColorBrush TPTheme.SecondaryText { get => Source.Service.SystemService.GetColor("#7C7C7C"); }
        SolidColorBrush TPTheme.PlaceHolderText { get => Source.Service.SystemService.GetColor("#595959"); }

        SolidColorBrush TPTheme.Control { get => Source.Service.SystemService.GetColor("#333333"); }
        SolidColorBrush TPTheme.DarkControl { get => Source.Service.SystemService.GetColor("#252525"); }
        SolidColorBrush TPTheme.SecondaryControl { get => Source.Service.SystemService.GetColor("#686868"); }
        SolidColorBrush TPTheme.SelectedControl { get => Source.Service.SystemService.GetColor("#686868"); }
        SolidColorBrush TPTheme.SelectedControlText { get => Source.Service.SystemService.GetColor("#FFFFFF"); }
        SolidColorBrush TPTheme.ControlBorder { get => Source.Service.SystemService.GetColor("#4B4B4B"); }

        SolidColorBrush TPTheme.SelectedColor { get => Source.Service.SystemService.GetColor("#164F7B"); }

        SolidColorBrush TPTheme.RowBackground { get => Source.Service.SystemService.GetColor("#1E1E1E"); }
        SolidColorBrush TPTheme.SecondaryRowBackground { get => Source.Service.SystemService.GetColor("#292929"); }
        SolidColorBrush TPTheme.RowBorder { get => Source.Service.SystemService.GetColor("#353535"); }

        SolidColorBrush TPTheme.NumericText { get => Source.Service.SystemService.GetColor("#BEAB05"); }
        SolidColorBrush TPTheme.NormalText { get => Source.Service.SystemService.GetColor("#D5D5D5"); }

        SolidColorBrush TPTheme.Yellow { get => Source.Service.SystemService.GetColor("#AD7B15"); }
        SolidColorBrush TPTheme.Green { get => Source.Service.SystemService.GetColor("#558C3A"); }

        SolidColorBrush TPTheme.Red { get => Source.Service.SystemService.GetColor("#8F2F31"); }

        SolidColorBrush TPTheme.TagRed { get => Source.Service.SystemService.GetColor("#B60606"); }
        SolidColorBrush TPTheme.TagYellow { get => Source.Service.SystemService.GetColor("#ACA40A"); }
        /// <summary>
        /// These are the framework's shared predefined brushes, which are frozen, so code that
        /// tries to change their colour or animate them throws instead of altering every user.
        /// </summary>
        SolidColorBrush TPTheme.TagPurple { get => Brushes.MediumPurple; }
        SolidColorBrush TPTheme.TagBlue { get => Brushes.DeepSkyBlue; }
        SolidColorBrush TPTheme.TagGreen { get => Brushes.LimeGreen; }

        SolidColorBrush TPTheme.SelectionPlaceHolder { get => Source.Service.SystemService.GetColor("#303030"); }

        SolidColorBrush TPTheme.PopupBackground { get => Source.Service.SystemService.GetColor("#252525"); }
        SolidColorBrush TPTheme.PopupBorder { get => Source.Service.SystemService.GetColor("#333333"); }


        SolidColorBrush TPTheme.StringValue { get => Source.Service.SystemService.GetColor("#E04978"); }
        SolidColorBrush TPTheme.NumberValue { get => Source.Service.SystemService.GetColor("#B57AFF"); }
        SolidColorBrush TPTheme.BooleanValue { get => Source.Service.SystemService.GetColor("#B57AFF"); }
        SolidColorBrush TPTheme.NullValue { get => Source.Service.SystemService.GetColor("#529BD8"); }

        /// <summary>
        /// This value differs from the ThemeName check in GetTheme, which only tests for "light"
        /// and treats every other name as dark.
        /// </summary>
        string TPTheme.Name => "dark";

        /// <summary>
        /// A new list is built on every read, so a caller that changes the returned list does not
        /// change the theme. Callers pick entries by position, and the light theme keeps the same
        /// count of five, so an index that works in one theme also works in the other.
        /// </summary>
        List<SolidColorBrush> TPTheme.StatusColors => new List<SolidColorBrush>()
        {
            Source.Service.SystemService.GetColor("#252525"),
            Source.Service.SystemService.GetColor("#005392"),
            Source.Service.SystemService.GetColor("#AA7941"),
            Source.Service.SystemService.GetColor("#007F3D"),
            Source.Service.SystemService.GetColor("#6D0000"),
        };
    }

    /// <summary>
    /// Implements the same interface members as the dark theme. A member added to TPTheme must be
    /// added to both classes, or the class that lacks it will not compile.
    /// </summary>
    internal class TPThemeLight : TPTheme
    {
        SolidColorBrush TPTheme.CommonBackground { get => Source.Service.SystemService.GetColor("#FFFFFF"); }
        SolidColorBrush TPTheme.CommonText { get => Source.Service.SystemService.GetColor("#000000"); }
        SolidColorBrush TPTheme.SecondaryText { get => Source.Service.SystemService.GetColor("#626262"); }
        SolidColorBrush TPTheme.PlaceHolderText { get => Source.Service.SystemService.GetColor("#969696"); }

        SolidColorBrush TPTheme.Control { get => Source.Service.SystemService.GetColor("#F0F0F0"); }
        SolidColorBrush TPTheme.DarkControl { get => Source.Service.SystemService.GetColor("#E3E3E3"); }
        SolidColorBrush TPTheme.SecondaryControl { get => Source.Service.SystemService.GetColor("#CDCDCD"); }
        SolidColorBrush TPTheme.SelectedControl { get => Source.Service.SystemService.GetColor("#FFFFFF"); }
        SolidColorBrush TPTheme.SelectedControlText { get => Source.Service.SystemService.GetColor("#0000FF"); }
        SolidColorBrush TPTheme.ControlBorder { get => Source.Service.SystemService.GetColor("#E1E5EF"); }

        /// <summary>
        /// Unlike the dark theme, this selection colour comes from a predefined frozen brush rather
        /// than from GetColor.
        /// </summary>
        SolidColorBrush TPTheme.SelectedColor { get => Brushes.SkyBlue; }

        SolidColorBrush TPTheme.RowBackground { get => Source.Service.SystemService.GetColor("#FFFFFF"); }
        SolidColorBrush TPTheme.SecondaryRowBackground { get => Source.Service.SystemService.GetColor("#F4F4F4"); }
        SolidColorBrush TPTheme.RowBorder { get => Source.Service.SystemService.GetColor("#DFDFDF"); }

        SolidColorBrush TPTheme.NumericText { get => Source.Service.SystemService.GetColor("#1D00FF"); }
        SolidColorBrush TPTheme.NormalText { get => Source.Service.SystemService.GetColor("#000000"); }

        SolidColorBrush TPTheme.Yellow { get => Source.Service.SystemService.GetColor("#FFE18E"); }
        SolidColorBrush TPTheme.Green { get => Source.Service.SystemService.GetColor("#DAEBC2"); }

        SolidColorBrush TPTheme.Red { get => Source.Service.SystemService.GetColor("#F5A6B0"); }

        SolidColorBrush TPTheme.TagRed { get => Brushes.Red; }
        SolidColorBrush TPTheme.TagYellow { get => Brushes.DarkOrange; }
        SolidColorBrush TPTheme.TagPurple { get => Brushes.Purple; }
        SolidColorBrush TPTheme.TagBlue { get => Brushes.Blue; }
        SolidColorBrush TPTheme.TagGreen { get => Brushes.Green; }

        SolidColorBrush TPTheme.SelectionPlaceHolder { get => Source.Service.SystemService.GetColor("#F2F2F2"); }

        SolidColorBrush TPTheme.PopupBackground { get => Source.Service.SystemService.GetColor("#F2F2F2"); }
        SolidColorBrush TPTheme.PopupBorder { get => Source.Service.SystemService.GetColor("#E1E5EF"); }

        SolidColorBrush TPTheme.StringValue { get => Source.Service.SystemService.GetColor("#B72621"); }
        SolidColorBrush TPTheme.NumberValue { get => Source.Service.SystemService.GetColor("#1D00FF"); }
        SolidColorBrush TPTheme.BooleanValue { get => Source.Service.SystemService.GetColor("#1D00FF"); }
        SolidColorBrush TPTheme.NullValue { get => Source.Service.SystemService.GetColor("#529BD8"); }

        /// <summary>
        /// This string matches the value GetTheme tests for, so a saved name taken from here
        /// selects this class again.
        /// </summary>
        string TPTheme.Name => "light";


        /// <summary>
        /// Entries must stay in the same order as the dark list, because a position means the same
        /// status in both themes. Five entries allow indexes 0 to 4, and a higher index throws.
        /// </summary>
        List<SolidColorBrush> TPTheme.StatusColors => new List<SolidColorBrush>()
        {
            Source.Service.SystemService.GetColor("#FFFFFF"),
            Source.Service.SystemService.GetColor("#BDCCF4"),
            Source.Service.SystemService.GetColor("#F8F7BD"),
            Source.Service.SystemService.GetColor("#DAEBC2"),
            Source.Service.SystemService.GetColor("#FFD7D4"),
        };
    }
}
