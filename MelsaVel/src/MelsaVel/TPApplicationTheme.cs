/*
 * Builds and installs the application's theme resources from a baseline resource dictionary plus
 * the user's per-theme color overrides. ApplyResources looks each overridden ColorKeys value up in
 * the Roles table and writes the parsed color or brush under every resource name that role lists.
 * It then derives hover, pressed, disabled, scrollbar, welcome, update-button and tab colors from
 * those values. The result goes into a merged dictionary that replaces slot 0 of the application
 * resources. The Overrides and AppliedBase fields keep what was last installed, so TryGetBrush can
 * read it and a repeat call with unchanged input returns early. Attached properties let XAML mark
 * which surface a scrollbar or control sits on.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel
{
    public static class TPApplicationTheme
    {
        /// <summary>
        /// Inherited attached property naming the surface a scrollbar is drawn on. It defaults to
        /// AppContentBackground, and any element below the setter in the tree receives the same
        /// value unless it sets its own.
        /// </summary>
        public static readonly DependencyProperty ScrollbarSurfaceProperty =
            DependencyProperty.RegisterAttached("ScrollbarSurface", typeof(ColorKeys), typeof(TPApplicationTheme),
                new FrameworkPropertyMetadata(ColorKeys.AppContentBackground, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Inherited attached property for the surface controls sit on. It defaults to
        /// AppWindowBackground and flows down the element tree like ScrollbarSurface.
        /// </summary>
        public static readonly DependencyProperty ControlSurfaceProperty =
            DependencyProperty.RegisterAttached("ControlSurface", typeof(ColorKeys), typeof(TPApplicationTheme),
                new FrameworkPropertyMetadata(ColorKeys.AppWindowBackground, FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// Registered with no metadata, so it is not inherited and its default is null.
        /// </summary>
        public static readonly DependencyProperty NeutralControlBackgroundProperty =
            DependencyProperty.RegisterAttached("NeutralControlBackground", typeof(Brush), typeof(TPApplicationTheme));

        /// <summary>
        /// One row of the theme mapping: a ColorKeys value, the resource name used for its default
        /// color, and the resource names an override of that key rewrites.
        /// </summary>
        private sealed class Role
        {
            public readonly ColorKeys Key;
            /// <summary>
            /// Resource name returned by GetDefaultColorResourceName. It need not appear in Colors;
            /// several roles name a default but rewrite nothing.
            /// </summary>
            public readonly string DefaultColor;
            /// <summary>
            /// Resource names that receive the override as a Color; the names in Brushes receive it
            /// as a frozen SolidColorBrush.
            /// </summary>
            public readonly string[] Colors;
            public readonly string[] Brushes;
            public Role(ColorKeys key, string defaultColor, string[] colors = null, string[] brushes = null)
            {
                Key = key;
                DefaultColor = defaultColor;
                // Null arguments become empty arrays, so ApplyResources can loop over both lists
                // without null checks.
                Colors = colors ?? Array.Empty<string>();
                Brushes = brushes ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Table walked in order by ApplyResources. Order matters when two roles list the same
        /// resource name: "AppGridHeaderBackgroundBrush" appears under both AppContentBackground
        /// and GridHeaderBackground, so when both are overridden the later GridHeaderBackground
        /// value wins.
        /// </summary>
        private static readonly Role[] Roles =
        {
            new Role(ColorKeys.AppWindowBackground, "CommonBackgroundColor",
                new[] { "CommonBackgroundColor", "TitleBarColor", "PopupBackgroundColor" },
                new[] { "MenuBackground", "SubMenuBackgroundBrush", "AppTextBoxContextMenuBackgroundBrush", "AppWindowSurfaceBrush", "AppWindowContentSurfaceBrush" }),
            new Role(ColorKeys.AppContentBackground, "ControlBackgroundColor",
                new[] { "ControlBackgroundColor", "ComboBoxPopupBackgroundColor", "ListBoxPopupBackgroundColor" },
                new[] { "WindowBackgroundSecondaryBrush", "BackgroundColor1Brush", "ContainerBrush", "DataGridBackgroundBrush", "ComboBoxListBackgroundBrush", "AppGridHeaderBackgroundBrush", "AppGridRowHeaderBackgroundBrush", "AppImportColumnPopupBrush", "AppMetricsCardBackgroundBrush", "AppJsonTreeBackgroundBrush", "AppAssistantComposerBackgroundBrush", "AppWorkspaceContentBackgroundBrush" }),
            new Role(ColorKeys.AppSidebarBackground, "SidebarBackgroundColor",
                new[] { "SidebarBackgroundColor" },
                new[] { "WorkspaceTabItemColorBrush", "WorkspaceTabItemSelectedColorBrush", "AppSidebarPaneBackgroundBrush", "AppDiagramCanvasBackgroundBrush" }),
            new Role(ColorKeys.AppSeparator, "WorkspaceSeparatorColor"),
            new Role(ColorKeys.AppContentSeparator, "AppContentSeparatorDefaultColor"),
            new Role(ColorKeys.AppControlBorder, "ControlBorderColor",
                new[] { "ControlBorderColor", "PopupBorderColor", "RoundedButtonBorderColor", "ComboBoxPopupBorderColor", "ListBoxPopupBorderColor" },
                new[] { "ButtonBorderBrush", "ButtonBorder", "ComboBoxNonEditableBorderBrush", "ComboBoxButtonBorderBrush", "ComboBoxListBorderBrush", "DataGridBorderBrush", "SubMenuBorderBrush", "TabControlNormalBorderBrush" }),
            new Role(ColorKeys.AppControlBackground, "TextBoxBackgroundColor", new[] { "TextBoxBackgroundColor" }),
            new Role(ColorKeys.AppWelcomeButtonBackground, "WelcomeBtnBackgroundColor", new[] { "WelcomeBtnBackgroundColor" }),
            new Role(ColorKeys.AppInputValidBackground, "TextBoxSuccessColor", new[] { "TextBoxSuccessColor" }),
            new Role(ColorKeys.AppInputInvalidBackground, "TextBoxFailedColor", new[] { "TextBoxFailedColor" }),
            new Role(ColorKeys.AppNotificationSuccessBackground, "NoticeSuccessColor", new[] { "NoticeSuccessColor" }),
            new Role(ColorKeys.AppNotificationWarningBackground, "NoticeWarningColor", new[] { "NoticeWarningColor" }),
            new Role(ColorKeys.AppNotificationErrorBackground, "NoticeErrorColor", new[] { "NoticeErrorColor" }),
            new Role(ColorKeys.AppPluginUpdateText, "UpdateAvailableColor", new[] { "UpdateAvailableColor" }),
            new Role(ColorKeys.AppLogText, "SQLOtherColor"),
            new Role(ColorKeys.AppQueryMessageText, "ControlForegroundColor"),
            new Role(ColorKeys.SearchResultCountText, "SearchResultCountTextDefaultColor"),
            new Role(ColorKeys.AppConnectionStatusBorder, "AppConnectionStatusBorderDefaultColor", brushes: new[] { "AppConnectionStatusCapsuleBorderBrush" }),
            new Role(ColorKeys.AppConnectionStatusDefaultBackground, "StatusColor0", new[] { "StatusColor0" }, new[] { "AppConnectionStatusCapsuleDefaultBrush" }),
            new Role(ColorKeys.AppConnectionStatusErrorBackground, "StatusBarDisconnectedColor"),
            new Role(ColorKeys.AppConnectionStatusDisconnectedBackground, "StatusBarDisconnectedColor", new[] { "StatusBarDisconnectedColor" }),
            new Role(ColorKeys.AppConnectionStatusReconnectingBackground, "NoticeWarningColor"),
            new Role(ColorKeys.AppTabSelectedBackground, "TabItemSelectedBackgroundColor", new[] { "TabItemSelectedBackgroundColor" }),
            new Role(ColorKeys.AppTabSelectedWindowInactiveBackground, "AppTabSelectedWindowInactiveBackgroundDefaultColor", brushes: new[] { "AppWorkspaceTabSelectedWindowInactiveBackgroundBrush" }),
            new Role(ColorKeys.AppTabBackground, "TabItemBackgroundColor", new[] { "TabItemBackgroundColor" }, new[] { "AppNormalTabBackgroundBrush" }),
            new Role(ColorKeys.AppTabHoverBackground, "WorkspaceTabHoverBackgroundColor", new[] { "WorkspaceTabHoverBackgroundColor" }, new[] { "TabItemHotBackground" }),
            new Role(ColorKeys.AppTabSelectedBarInactiveText, "AppTabSelectedBarInactiveTextDefaultColor"),
            new Role(ColorKeys.AppTabSelectedWindowInactiveText, "AppTabSelectedWindowInactiveTextDefaultColor"),
            new Role(ColorKeys.AppTabUnselectedText, "AppTabUnselectedTextDefaultColor"),
            new Role(ColorKeys.AppTabButtonHoverBackground, "TitleBarCapsuleIconButtonHoverBackgroundColor", new[] { "TitleBarCapsuleIconButtonHoverBackgroundColor" }),
            new Role(ColorKeys.AppConnectionColorPreset1, "StatusColor1", new[] { "StatusColor1" }),
            new Role(ColorKeys.AppConnectionColorPreset2, "StatusColor2", new[] { "StatusColor2" }),
            new Role(ColorKeys.AppConnectionColorPreset3, "StatusColor3", new[] { "StatusColor3" }),
            new Role(ColorKeys.AppConnectionColorPreset4, "StatusColor4", new[] { "StatusColor4" }),
            new Role(ColorKeys.AppConnectionColorPreset5, "StatusColor5", new[] { "StatusColor5" }),
            new Role(ColorKeys.AppChartPaletteColor1, "Chart0Color", new[] { "Chart0Color" }),
            new Role(ColorKeys.AppChartPaletteColor2, "Chart1Color", new[] { "Chart1Color" }),
            new Role(ColorKeys.AppChartPaletteColor3, "Chart2Color", new[] { "Chart2Color" }),
            new Role(ColorKeys.AppChartPaletteColor4, "Chart3Color", new[] { "Chart3Color" }),
            new Role(ColorKeys.AppChartPaletteColor5, "Chart4Color", new[] { "Chart4Color" }),
            new Role(ColorKeys.EditorErrorBackground, "SQLErrorSelectionBackgroundColor", new[] { "SQLErrorSelectionBackgroundColor" }),
            new Role(ColorKeys.EditorMatchingBracketBackground, "SQLBracketColor", new[] { "SQLBracketColor" }),
            new Role(ColorKeys.JSONKeyText, "GridRowOtherColor", brushes: new[] { "AppJsonKeyTextBrush" }),
            new Role(ColorKeys.GridSeparator, "DataGridHeaderBorderColor", new[] { "DataGridHeaderBorderColor" }),
            new Role(ColorKeys.GridOddRowBackground, "DataGridRowBackgroundColor", new[] { "DataGridRowBackgroundColor" }),
            new Role(ColorKeys.GridEvenRowBackground, "DataGridAlternatingRowBackgroundColor", new[] { "DataGridAlternatingRowBackgroundColor" }),
            new Role(ColorKeys.GridInactiveSelectionText, "GridRowNumbersColor"),
            new Role(ColorKeys.GridAccessoryForeground, "GridRowNumbersColor"),
            new Role(ColorKeys.GridPlaceholderText, "GridPlaceholderTextDefaultColor"),
            new Role(ColorKeys.GridLinkText, "GridRowOtherColor"),
            new Role(ColorKeys.GridIconCellText, "GridRowOtherColor"),
            new Role(ColorKeys.GridHeaderBackground, "DataGridHeaderBackgroundColor", brushes: new[] { "AppGridHeaderBackgroundBrush" }),
            new Role(ColorKeys.GridCellSelectionBackground, "GridCellSelectionBackgroundDefaultColor"),
            new Role(ColorKeys.GridHeaderText, "ControlForegroundColor", brushes: new[] { "AppGridHeaderTextBrush", "AppGridHeaderHoverTextBrush" }),
            new Role(ColorKeys.GridRowHeaderForeground, "GridRowNumbersColor"),
            new Role(ColorKeys.GridRowDetailText, "GridRowOtherColor"),
            new Role(ColorKeys.SpatialPreviewGeometryStroke, "GridDeletedColor"),
            new Role(ColorKeys.SpatialPreviewPolygonFill1, "GridAddedColor"),
            new Role(ColorKeys.SpatialPreviewPolygonFill2, "GridModifiedColor"),
            new Role(ColorKeys.SpatialPreviewPolygonFill3, "SQLKeywordColor"),
        };

        /// <summary>
        /// Baseline dictionary instance that was last installed; null until the first successful
        /// ApplyResources, so that first call never takes the early return.
        /// </summary>
        private static ResourceDictionary AppliedBase;
        /// <summary>
        /// Override dictionary currently merged into the application, read by TryGetBrush and
        /// HasSameOverrides. It starts empty, so lookups before the first apply fall through to the
        /// baseline.
        /// </summary>
        private static ResourceDictionary Overrides = new ResourceDictionary();
        /// <summary>
        /// Loaded once on first use; only its keys are read, to pick which baseline brushes
        /// CreateSharedBrushResources copies.
        /// </summary>
        private static readonly Lazy<ResourceDictionary> SharedBrushDefinitions = new Lazy<ResourceDictionary>(() => new ResourceDictionary
        {
            Source = new Uri("/MelsaVel;component/Theme/Brushes/ThemeBrushes.xaml", UriKind.Relative)
        });

        /// <summary>
        /// Standard attached-property accessors; the getters cast the stored value back to its
        /// registered type.
        /// </summary>
        public static ColorKeys GetScrollbarSurface(DependencyObject element) { return (ColorKeys)element.GetValue(ScrollbarSurfaceProperty); }
        public static void SetScrollbarSurface(DependencyObject element, ColorKeys value) { element.SetValue(ScrollbarSurfaceProperty, value); }
        public static ColorKeys GetControlSurface(DependencyObject element) { return (ColorKeys)element.GetValue(ControlSurfaceProperty); }
        public static void SetControlSurface(DependencyObject element, ColorKeys value) { element.SetValue(ControlSurfaceProperty, value); }
        public static Brush GetNeutralControlBackground(DependencyObject element) { return (Brush)element.GetValue(NeutralControlBackgroundProperty); }
        public static void SetNeutralControlBackground(DependencyObject element, Brush value) { element.SetValue(NeutralControlBackgroundProperty, value); }

        /// <summary>
        /// Returns the brush TryGetBrush finds for the key, otherwise the caller's fallback rather
        /// than the Transparent brush TryGetBrush sets.
        /// </summary>
        public static Brush GetBrushOrFallback(ColorKeys key, Brush fallback)
        {
            Brush brush;
            return TryGetBrush(key, out brush) ? brush : fallback;
        }

        /// <summary>
        /// Looks up "&lt;key&gt;Brush" first in the currently installed overrides and then in the
        /// baseline. Returns false with Brushes.Transparent when neither has it.
        /// </summary>
        public static bool TryGetBrush(ColorKeys key, out Brush brush)
        {
            // Concatenation uses the enum name, e.g. ColorKeys.AppControlBorder gives
            // "AppControlBorderBrush", the same name ApplyResources writes.
            var explicitBrushKey = key + "Brush";
            // The ResourceDictionary indexer yields null for a missing key, so a missing entry and
            // a non-brush entry both fall through.
            var explicitBrush = Overrides[explicitBrushKey] as Brush;
            if (explicitBrush != null)
            {
                brush = explicitBrush;
                return true;
            }

            var baseline = TPTheme.GetBaseResources();
            // The baseline brush is used only when the baseline also defines a Color under the
            // bare key name. A baseline with the brush but no matching Color returns false.
            if (baseline[key.ToString()] is Color)
            {
                var explicitBaselineBrush = baseline[explicitBrushKey] as Brush;
                if (explicitBaselineBrush != null)
                {
                    brush = explicitBaselineBrush;
                    return true;
                }
            }

            brush = Brushes.Transparent;
            return false;
        }

        /// <summary>
        /// Linear search over Roles that returns the first matching row's DefaultColor, or null
        /// when the key has no row.
        /// </summary>
        internal static string GetDefaultColorResourceName(ColorKeys key)
        {
            foreach (var role in Roles)
            {
                if (role.Key == key)
                    return role.DefaultColor;
            }
            return null;
        }

        /// <summary>
        /// Resolves a key's default in three steps: the theme catalog's baseline color for the
        /// current theme name, then a special case for AppLogText, then the built-in "dark" or
        /// "light" default from ThemeFileFormat.
        /// </summary>
        public static SolidColorBrush GetDefaultBrush(ColorKeys key)
        {
            var settings = AppDelegate.AppSetting;
            Color baselineColor;
            if (ThemeCatalog.TryGetBaselineColor(TPTheme.GetThemeName(TPTheme.Current), settings, key, out baselineColor))
                return CreateBrush(baselineColor);

            // AppLogText with no catalog baseline follows the editor text color. ApplyResources
            // applies the same rule when it fills "AppLogTextBrush".
            if (key == ColorKeys.AppLogText)
                return settings.GetThemeColorFor(ColorKeys.EditorText);

            return CreateBrush(ThemeFileFormat.GetDefaultColor(key, TPTheme.IsDarkTheme() ? "dark" : "light"));
        }

        /// <summary>
        /// Rebuilds the full theme resource set and installs it. Returns early when there is no
        /// running Application, or when the baseline instance and every desired value match what is
        /// already installed.
        /// </summary>
        public static void ApplyResources()
        {
            if (Application.Current == null) return;
            var baseline = TPTheme.GetBaseResources();
            var desired = new Dictionary<string, object>();
            var settings = AppDelegate.AppSetting;
            // With no settings, desired gets only the derived entries below, which all fall back
            // to baseline colors.
            if (settings != null)
            {
                var overrides = ThemeCatalog.GetOverrides(TPTheme.GetThemeName(TPTheme.Current), settings);
                foreach (var role in Roles)
                {
                    string colorValue;
                    SolidColorBrush brush;
                    // Skips a role when there are no overrides, no entry under the key's enum
                    // name, or a value ThemeFileFormat cannot parse. That role's resources keep
                    // their baseline values.
                    if (overrides == null || !overrides.TryGetValue(role.Key.ToString(), out colorValue) ||
                        !ThemeFileFormat.TryGetColorBrush(colorValue, out brush)) continue;
                    var color = brush.Color;
                    // Freezing makes the brush read-only, so one instance can be stored under many
                    // resource names below.
                    if (brush.CanFreeze) brush.Freeze();
                    // Always stored under "<key>Brush" as well as under the role's listed names.
                    // ApplyStateResources, the scrollbar helpers and TryGetBrush read this name.
                    desired[role.Key + "Brush"] = brush;
                    foreach (var key in role.Colors) desired[key] = color;
                    foreach (var key in role.Brushes) desired[key] = brush;
                }
                Color completionBackground;
                // Fills "AppLogTextBrush" only when AppLogText was neither overridden nor has a
                // catalog baseline color. It then uses the EditorText override if it parses, else
                // the built-in EditorText default for the current dark or light mode.
                if (!desired.ContainsKey("AppLogTextBrush") &&
                    !ThemeCatalog.TryGetBaselineColor(TPTheme.GetThemeName(TPTheme.Current), settings, ColorKeys.AppLogText, out completionBackground))
                {
                    string completionText;
                    SolidColorBrush completionTextBrush;
                    desired["AppLogTextBrush"] = overrides != null && overrides.TryGetValue("EditorText", out completionText) &&
                        ThemeFileFormat.TryGetColorBrush(completionText, out completionTextBrush)
                            ? CreateBrush(completionTextBrush.Color)
                            : CreateBrush(ThemeFileFormat.GetDefaultColor(ColorKeys.EditorText, TPTheme.IsDarkTheme() ? "dark" : "light"));
                }
            }
            // All six helpers read override entries written above, so they must run after the role
            // loop.
            ApplyStateResources(desired);
            ApplyScrollbarResources(desired);
            // ApplyWelcomeResources must run before ApplyUpdateButtonResources, which casts
            // desired["AppWelcomeActionButtonBackgroundBrush"] and would throw if that entry were
            // absent.
            ApplyWelcomeResources(desired, baseline, TPTheme.IsDarkTheme());
            ApplyUpdateButtonResources(desired, baseline, TPTheme.IsDarkTheme());
            ApplySidebarTabResources(desired, baseline, TPTheme.IsDarkTheme());
            ApplyTabSeparatorResources(desired, baseline, TPTheme.IsDarkTheme());
            // The welcome, update-button, sidebar and tab helpers always add entries, so desired
            // is never empty. It therefore never matches the initial empty Overrides, and the
            // first apply always installs.
            if (ReferenceEquals(AppliedBase, baseline) && HasSameOverrides(desired))
                return;
            var overrideDictionary = new ResourceDictionary();
            foreach (var item in desired)
                overrideDictionary.Add(item.Key, item.Value);

            // Later merged dictionaries take precedence in WPF lookups. Overrides therefore beat
            // the copied shared brushes, which in turn beat the baseline.
            var themeDictionary = new ResourceDictionary();
            themeDictionary.MergedDictionaries.Add(baseline);
            themeDictionary.MergedDictionaries.Add(CreateSharedBrushResources(baseline));
            themeDictionary.MergedDictionaries.Add(overrideDictionary);
            // Fields are updated before the swap, so TryGetBrush and the next HasSameOverrides see
            // the newly installed set.
            Overrides = overrideDictionary;
            AppliedBase = baseline;
            // Replaces slot 0 of the application's merged dictionaries, so that slot must already
            // exist. DynamicResource references re-resolve against the new dictionary.
            Application.Current.Resources.MergedDictionaries[0] = themeDictionary;
        }

        /// <summary>
        /// Derives the welcome screen's colors from CommonBackgroundColor, using the override when
        /// one was written and otherwise the baseline, which must hold a Color under that name.
        /// Dark themes call ColorUtils.Lighter for the action button and ColorUtils.Darker for the
        /// connections panel; light themes call the opposite helpers.
        /// </summary>
        private static void ApplyWelcomeResources(Dictionary<string, object> desired, ResourceDictionary baseline, bool isDark)
        {
            var background = desired.TryGetValue("CommonBackgroundColor", out var value) && value is Color color
                ? color : (Color)baseline["CommonBackgroundColor"];
            desired["AppWelcomeConnectionsBackgroundBrush"] = CreateBrush(isDark ? ColorUtils.Darker(background, 0.10) : ColorUtils.Lighter(background, 0.10));
            // Hover and pressed step further from this action base in the same direction as the
            // base itself, by 0.15/0.30 in dark and 0.07/0.14 in light.
            var actionBase = isDark ? ColorUtils.Lighter(background, 0.30) : ColorUtils.Darker(background, 0.10);
            desired["AppWelcomeActionButtonBackgroundBrush"] = CreateBrush(actionBase);
            desired["AppWelcomeActionButtonHoverBackgroundBrush"] = CreateBrush(isDark ? ColorUtils.Lighter(actionBase, 0.15) : ColorUtils.Darker(actionBase, 0.07));
            desired["AppWelcomeActionButtonPressedBackgroundBrush"] = CreateBrush(isDark ? ColorUtils.Lighter(actionBase, 0.30) : ColorUtils.Darker(actionBase, 0.14));
            desired["AppWelcomeLocationHoverBackgroundBrush"] = CreateBrush(isDark ? ColorUtils.Lighter(background, 0.15) : ColorUtils.Darker(background, 0.05));
        }

        /// <summary>
        /// Derives opaque update-button colors from the window and welcome action backgrounds,
        /// pushing them toward white in dark themes and black in light themes. Each state's text
        /// color is picked for contrast.
        /// </summary>
        private static void ApplyUpdateButtonResources(Dictionary<string, object> desired, ResourceDictionary baseline, bool isDark)
        {
            var window = (Color)baseline["CommonBackgroundColor"];
            // An override is composited over the baseline by its alpha. For example, A=128 mixes
            // about 50% of the way from the baseline window color to the override's RGB.
            if (desired.TryGetValue("CommonBackgroundColor", out var value) && value is Color color)
                window = MixUpdateButtonColor(window, color, color.A / 255.0);
            // The action background may be translucent, so it is blended over the window color the
            // same way to get an opaque base.
            var background = ((SolidColorBrush)desired["AppWelcomeActionButtonBackgroundBrush"]).Color;
            background = MixUpdateButtonColor(window, background, background.A / 255.0);
            var direction = isDark ? Colors.White : Colors.Black;
            // Increasing mix amounts give the states their order. For a red channel of 40 in a
            // dark theme, normal is 40+(255-40)*0.18=78.7, rounded to 79.
            var normal = MixUpdateButtonColor(background, direction, 0.18);
            var hover = MixUpdateButtonColor(background, direction, 0.25);
            var pressed = MixUpdateButtonColor(background, direction, 0.32);
            // Disabled sits halfway between the button base and the window, and its text is then
            // pulled 45% toward that disabled background.
            var disabled = MixUpdateButtonColor(background, window, 0.5);
            desired["AppUpdateButtonBackgroundBrush"] = CreateBrush(normal);
            desired["AppUpdateButtonForegroundBrush"] = CreateBrush(UpdateButtonText(normal));
            desired["AppUpdateButtonHoverBackgroundBrush"] = CreateBrush(hover);
            desired["AppUpdateButtonHoverForegroundBrush"] = CreateBrush(UpdateButtonText(hover));
            desired["AppUpdateButtonPressedBackgroundBrush"] = CreateBrush(pressed);
            desired["AppUpdateButtonPressedForegroundBrush"] = CreateBrush(UpdateButtonText(pressed));
            desired["AppUpdateButtonDisabledBackgroundBrush"] = CreateBrush(disabled);
            desired["AppUpdateButtonDisabledForegroundBrush"] = CreateBrush(MixUpdateButtonColor(UpdateButtonText(disabled), disabled, 0.45));
        }

        /// <summary>
        /// Picks black or white, whichever has the higher contrast ratio against the background;
        /// ties go to black. For mid gray (128,128,128), luminance is about 0.216, giving about
        /// 5.32 against black and 3.95 against white, so black.
        /// </summary>
        private static Color UpdateButtonText(Color background)
        {
            var black = UpdateButtonContrast(background, Colors.Black);
            var white = UpdateButtonContrast(background, Colors.White);
            return black >= white ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Per-channel linear interpolation: amount 0 returns from, 1 returns to. Color.FromRgb
        /// makes the result fully opaque, dropping both inputs' alpha.
        /// </summary>
        private static Color MixUpdateButtonColor(Color from, Color to, double amount)
        {
            return Color.FromRgb(
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }

        /// <summary>
        /// WCAG contrast ratio from sRGB relative luminance, ranging from 1 (identical) to 21
        /// (black on white). The argument order does not matter because Max and Min are taken.
        /// </summary>
        private static double UpdateButtonContrast(Color first, Color second)
        {
            double Linear(byte channel)
            {
                var c = channel / 255.0;
                // sRGB-to-linear conversion: the linear segment below 0.04045, then the 2.4 power
                // curve.
                return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            double Luminance(Color color)
            {
                return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
            }
            var firstLuminance = Luminance(first);
            var secondLuminance = Luminance(second);
            return (Math.Max(firstLuminance, secondLuminance) + 0.05) / (Math.Min(firstLuminance, secondLuminance) + 0.05);
        }

        /// <summary>
        /// Derives sidebar tab hover and selected brushes from the sidebar color, override first
        /// then baseline. Dark themes call ColorUtils.Lighter with 0.30 and 0.60; light themes call
        /// ColorUtils.Darker with 0.07 and 0.15.
        /// </summary>
        private static void ApplySidebarTabResources(Dictionary<string, object> desired, ResourceDictionary baseline, bool isDark)
        {
            var sidebar = desired.TryGetValue("SidebarBackgroundColor", out var value) && value is Color color
                ? color : (Color)baseline["SidebarBackgroundColor"];
            desired["AppSidebarTabHoverBackgroundBrush"] = CreateBrush(isDark ? ColorUtils.Lighter(sidebar, 0.30) : ColorUtils.Darker(sidebar, 0.07));
            desired["AppSidebarTabSelectedBackgroundBrush"] = CreateBrush(isDark ? ColorUtils.Lighter(sidebar, 0.60) : ColorUtils.Darker(sidebar, 0.15));
        }

        /// <summary>
        /// Derives the workspace tab separator from the tab background color, override first then
        /// baseline, with 0.30 in dark and 0.15 in light.
        /// </summary>
        private static void ApplyTabSeparatorResources(Dictionary<string, object> desired, ResourceDictionary baseline, bool isDark)
        {
            var tab = desired.TryGetValue("TabItemBackgroundColor", out var value) && value is Color color
                ? color : (Color)baseline["TabItemBackgroundColor"];
            desired["WorkspaceTabSeparatorBrush"] = CreateBrush(isDark ? ColorUtils.Lighter(tab, 0.30) : ColorUtils.Darker(tab, 0.15));
        }

        /// <summary>
        /// For each key defined in ThemeBrushes.xaml, copies the baseline's brush under that key
        /// into a new dictionary, so each installed theme holds its own instances.
        /// </summary>
        private static ResourceDictionary CreateSharedBrushResources(ResourceDictionary baseline)
        {
            var dictionary = new ResourceDictionary();
            foreach (var key in SharedBrushDefinitions.Value.Keys)
            {
                var brush = baseline[key] as Brush;
                // Clone returns an independent unfrozen copy. Frozen baseline brushes and keys the
                // baseline lacks are skipped, so lookups for them fall through to the baseline.
                if (brush != null && !brush.IsFrozen)
                    dictionary.Add(key, brush.Clone());
            }
            return dictionary;
        }

        /// <summary>
        /// Checks whether desired matches the installed Overrides key for key. Colors are compared
        /// by value and SolidColorBrushes by Color only; any other value type counts as a change.
        /// </summary>
        private static bool HasSameOverrides(Dictionary<string, object> desired)
        {
            // Equal counts plus every desired key matching means the two key sets are the same.
            if (Overrides.Count != desired.Count) return false;
            foreach (var item in desired)
            {
                // A key missing from Overrides yields null, fails both checks and reports a
                // change.
                var current = Overrides[item.Key];
                if (current is Color currentColor && item.Value is Color desiredColor && currentColor == desiredColor)
                    continue;
                if (current is SolidColorBrush currentBrush && item.Value is SolidColorBrush desiredBrush &&
                    currentBrush.Color == desiredBrush.Color)
                    continue;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adds hover, pressed and disabled variants for surfaces the user overrode, each produced
        /// by CreateStateBrush. Surfaces without an override add nothing here and keep their
        /// baseline resources.
        /// </summary>
        private static void ApplyStateResources(Dictionary<string, object> desired)
        {
            AddControlResources(desired, ColorKeys.AppWindowBackground, "AppWindowControl");
            AddControlResources(desired, ColorKeys.AppContentBackground, "AppContentControl");
            AddControlResources(desired, ColorKeys.AppSidebarBackground, "AppSidebarControl");
            // Entries exist only when the matching role was overridden, and the `is
            // SolidColorBrush` test guards the value type.
            if (desired.TryGetValue("AppControlBackgroundBrush", out var controlBrush) && controlBrush is SolidColorBrush control)
                SetStateBrushes(desired, control, "TextBoxDisabledBackground");
            if (desired.TryGetValue("AppControlBorderBrush", out var borderBrush) && borderBrush is SolidColorBrush border)
            {
                SetStateBrushes(desired, border, "ButtonDisabledBorderBrush");
                SetStateBrushes(desired, CreateStateBrush(border.Color, 0.08), "RoundedButtonBorderHoveredBrush");
                SetStateBrushes(desired, CreateStateBrush(border.Color, 0.16), "RoundedButtonBorderPressedBrush");
            }
            if (desired.TryGetValue("AppContentBackgroundBrush", out var contentBrush) && contentBrush is SolidColorBrush content)
            {
                SetStateBrushes(desired, CreateStateBrush(content.Color, 0.08),
                    "ComboBoxItemHighlightedBackgroundBrush", "ListBoxItemHighlightedBackgroundBrush", "AppGridHeaderHoverBackgroundBrush", "AppImportColumnControlBrush");
                SetStateBrushes(desired, CreateStateBrush(content.Color, 0.16),
                    "ComboBoxItemSelectedBackgroundBrush", "ListBoxItemSelectedBackgroundBrush", "OpenAnythingRowSelectedBrush");
            }
            // Runs after the content-background block, so an overridden grid header replaces the
            // content-derived "AppGridHeaderHoverBackgroundBrush".
            if (desired.TryGetValue("GridHeaderBackgroundBrush", out var gridHeaderBrush) && gridHeaderBrush is SolidColorBrush gridHeader)
                SetStateBrushes(desired, CreateStateBrush(gridHeader.Color, 0.08), "AppGridHeaderHoverBackgroundBrush");
            // The window background drives the neutral button and menu states at three steps:
            // 0.08, 0.16 and 0.24.
            if (desired.TryGetValue("AppWindowBackgroundBrush", out var neutralBrush) && neutralBrush is SolidColorBrush neutral)
            {
                var hover = CreateStateBrush(neutral.Color, 0.08);
                var pressed = CreateStateBrush(neutral.Color, 0.16);
                // These two names hold a Color, not a brush, so they take the hover brush's Color.
                desired["ControlColor"] = hover.Color;
                desired["RoundedButtonBackgroundColor"] = hover.Color;
                SetStateBrushes(desired, hover, "ButtonBackgroundBrush", "ButtonBackground", "ComboBoxNonEditableBackgroundBrush", "MenuItemSelectionFill", "MouseOverColorBrush", "AppPreferencesCategoryHoverBackgroundBrush");
                SetStateBrushes(desired, pressed, "RoundedButtonBackgroundHoveredBrush", "MouseOverButtonBackground", "ButtonHoverBackgroundBrush", "MenuItemPressedFill", "SubMenuHoverRepeatButtonBrush", "AppPreferencesCategorySelectedBackgroundBrush");
                SetStateBrushes(desired, CreateStateBrush(neutral.Color, 0.24), "RoundedButtonBackgroundPressedBrush");
            }
            if (desired.TryGetValue("AppSidebarBackgroundBrush", out var sidebarBrush) && sidebarBrush is SolidColorBrush sidebar)
            {
                SetStateBrushes(desired, CreateStateBrush(sidebar.Color, 0.08), "AppPanelHoverBackgroundBrush");
                SetStateBrushes(desired, CreateStateBrush(sidebar.Color, 0.16), "AppPanelSelectedBackgroundBrush", "AppControlActionHoverBackgroundBrush");
            }
        }

        /// <summary>
        /// Writes four state backgrounds named "&lt;prefix&gt;…BackgroundBrush" at 0.08, 0.16, 0.24
        /// and 0.04 toward the contrasting extreme. Does nothing unless "&lt;surface&gt;Brush"
        /// holds a SolidColorBrush.
        /// </summary>
        private static void AddControlResources(Dictionary<string, object> desired, ColorKeys surface, string prefix)
        {
            if (!desired.TryGetValue(surface + "Brush", out var value) || !(value is SolidColorBrush brush)) return;
            desired[prefix + "BackgroundBrush"] = CreateStateBrush(brush.Color, 0.08);
            desired[prefix + "HoverBackgroundBrush"] = CreateStateBrush(brush.Color, 0.16);
            desired[prefix + "PressedBackgroundBrush"] = CreateStateBrush(brush.Color, 0.24);
            desired[prefix + "DisabledBackgroundBrush"] = CreateStateBrush(brush.Color, 0.04);
        }

        /// <summary>
        /// Applies the scrollbar scheme for each of four surfaces under its own prefix. The plain
        /// "ScrollBar" prefix follows the content background.
        /// </summary>
        private static void ApplyScrollbarResources(Dictionary<string, object> desired)
        {
            AddScrollbarResources(desired, ColorKeys.AppContentBackground, "ScrollBar");
            AddScrollbarResources(desired, ColorKeys.AppSidebarBackground, "AppSidebarScrollBar");
            AddScrollbarResources(desired, ColorKeys.AppControlBackground, "AppControlScrollBar");
            AddScrollbarResources(desired, ColorKeys.AppWindowBackground, "AppWindowScrollBar");
            // The scroll viewer background copies the content-surface scrollbar background, and is
            // set only when that surface was overridden.
            if (desired.TryGetValue("ScrollBarBackgroundBrush", out var backgroundBrush))
                desired["ScrollViewerBackgroundBrush"] = backgroundBrush;
        }

        /// <summary>
        /// The track reuses the surface brush itself; the thumb states are stepped 0.35, 0.50 and
        /// 0.15 toward contrast.
        /// </summary>
        private static void AddScrollbarResources(Dictionary<string, object> desired, ColorKeys surface, string prefix)
        {
            if (!desired.TryGetValue(surface + "Brush", out var value) || !(value is SolidColorBrush brush)) return;
            desired[prefix + "BackgroundBrush"] = brush;
            desired[prefix + "ForegroundBrush"] = CreateStateBrush(brush.Color, 0.35);
            desired[prefix + "HoverForegroundBrush"] = CreateStateBrush(brush.Color, 0.50);
            desired[prefix + "DisabledForegroundBrush"] = CreateStateBrush(brush.Color, 0.15);
        }

        /// <summary>
        /// Stores the same frozen brush instance under every given name, overwriting any earlier
        /// value.
        /// </summary>
        private static void SetStateBrushes(Dictionary<string, object> desired, SolidColorBrush brush, params string[] names)
        {
            foreach (var name in names) desired[name] = brush;
        }

        /// <summary>
        /// Moves each RGB channel the given fraction toward white for dark colors and toward black
        /// for light ones, keeping alpha.
        /// </summary>
        private static SolidColorBrush CreateStateBrush(Color color, double amount)
        {
            // Weights sum to 1000, so the value is 1000 times a 0–255 brightness, and 128000
            // corresponds to brightness 128.
            var luminance = color.R * 299 + color.G * 587 + color.B * 114;
            // For (30,30,30), 30000 is below 128000, so the target is 255 and 0.08 gives
            // 30+225*0.08=48. For (200,200,200) at 0.16, the target is 0, giving 168.
            var target = luminance < 128000 ? (byte)255 : (byte)0;
            return CreateBrush(Color.FromArgb(color.A,
                (byte)Math.Round(color.R + (target - color.R) * amount),
                (byte)Math.Round(color.G + (target - color.G) * amount),
                (byte)Math.Round(color.B + (target - color.B) * amount)));
        }

        /// <summary>
        /// Every brush built here is frozen, so it is read-only and can be shared across resource
        /// names.
        /// </summary>
        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
