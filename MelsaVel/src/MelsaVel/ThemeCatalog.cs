/*
 * Resolves a theme id to its colors by layering three sources. The first is the "Light" and "Dark"
 * system palettes. The second is built-in palettes that are loaded lazily from XAML resources and
 * can be shadowed by a custom entry with the same id. The third is custom themes stored in
 * Setting.Themes. Lookups go through GetOverrides and the baseline helpers. GridHeaderBackground
 * falls back to the AppContentBackground override when it has no valid value of its own. Import
 * and legacy migration write into Setting.Themes, choosing ids that do not collide with existing
 * ones. Colors are stored as "#AARRGGBB" strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Windows;

namespace MelsaVel;

public static class ThemeCatalog
{
    /// <summary>
    /// Describes one palette; its XAML dictionary and the flattened string map derived from it are
    /// each built once, on first access.
    /// </summary>
    public sealed class BuiltInTheme
    {
        private readonly Lazy<ResourceDictionary> resources;
        private readonly Lazy<Dictionary<string, string>> baseline;

        public string Id { get; }
        public string Name { get; }
        public string BaseOn { get; }
        public string ResourcePath { get; }
        public string Version { get; }
        public string AuthorName { get; }
        public string AuthorEmail { get; }
        internal ResourceDictionary Resources => resources.Value;
        internal Dictionary<string, string> Baseline => baseline.Value;

        internal BuiltInTheme(string id, string name, string baseOn, string resourcePath, string version = "", string authorName = "", string authorEmail = "")
        {
            Id = id;
            Name = name;
            BaseOn = baseOn;
            ResourcePath = resourcePath;
            Version = version;
            AuthorName = authorName;
            AuthorEmail = authorEmail;
            // Reading Resources loads the XAML from the component path inside the assembly;
            // nothing is loaded while the theme is only being listed or matched by id.
            resources = new Lazy<ResourceDictionary>(() => new ResourceDictionary
            {
                Source = new Uri("/MelsaVel;component/" + ResourcePath, UriKind.Relative)
            });
            // Baseline reads Resources, so the first Baseline access also triggers the XAML load.
            baseline = new Lazy<Dictionary<string, string>>(LoadBaseline);
        }

        /// <summary>
        /// Produces "name", "base" and one "#AARRGGBB" entry per color key, for example A=255,
        /// R=18, G=52, B=86 gives "#FF123456". Keys use ordinal, case-sensitive comparison.
        /// </summary>
        private Dictionary<string, string> LoadBaseline()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = Name,
                ["base"] = BaseOn
            };
            foreach (ColorKeys key in Enum.GetValues(typeof(ColorKeys)))
            {
                // These two keys never appear in the baseline, so TryGetThemeValue finds them for
                // system or built-in ids only through overrides; TryGetBaselineColor still reads
                // them from Resources.
                if (key == ColorKeys.AppContentSeparator || key == ColorKeys.GridCellSelectionBackground)
                    continue;
                var name = key.ToString();
                // A key missing from the dictionary, or holding something other than a Color,
                // falls back to the default color for this palette's base.
                var color = Resources[name] is Color themed ? themed : ThemeFileFormat.GetDefaultColor(key, BaseOn);
                result[name] = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            }
            return result;
        }
    }

    /// <summary>
    /// The system palettes are kept out of BuiltInThemes, so TryGetBuiltIn never returns them; only
    /// TryGetSystemPalette and TryGetPalette reach them.
    /// </summary>
    private static readonly BuiltInTheme SystemLight = new("Light", "Light", "light", "Theme/LightTheme.xaml");
    private static readonly BuiltInTheme SystemDark = new("Dark", "Dark", "dark", "Theme/DarkTheme.xaml");
    private static readonly IReadOnlyList<BuiltInTheme> BuiltInThemes = Array.AsReadOnly(new[]
    {
        new BuiltInTheme("builtin:silver-dark", "Silver Dark", "dark", "Theme/SilverDarkTheme.xaml", "1.0.0", "Alex", "alex@themes.example"),
        new BuiltInTheme("builtin:jade-dark", "Jade Dark", "dark", "Theme/JadeDarkTheme.xaml", "1.0.0", "Alex", "alex@themes.example"),
        new BuiltInTheme("builtin:polaris-dark", "Polaris Dark", "dark", "Theme/PolarisDarkTheme.xaml", "1.0.0", "Alex", "alex@themes.example"),
        new BuiltInTheme("builtin:sunset-dark", "Sunset Dark", "dark", "Theme/SunsetDarkTheme.xaml", "1.0.0", "Alex", "alex@themes.example"),
        new BuiltInTheme("builtin:sunset-light", "Sunset Light", "light", "Theme/SunsetLightTheme.xaml", "1.0.0", "Alex", "alex@themes.example")
    });

    /// <summary>
    /// Matches "Light" and "Dark" exactly and case-sensitively.
    /// </summary>
    private static bool TryGetSystemPalette(string id, out BuiltInTheme theme)
    {
        theme = id switch
        {
            "Light" => SystemLight,
            "Dark" => SystemDark,
            _ => null
        };
        return theme != null;
    }

    /// <summary>
    /// System ids win first, and a custom entry in setting.Themes does not hide them. A built-in id
    /// counts only when no custom entry with that id shadows it.
    /// </summary>
    private static bool TryGetPalette(string id, Setting setting, out BuiltInTheme theme)
        => TryGetSystemPalette(id, out theme) || IsBuiltIn(id, setting) && TryGetBuiltIn(id, out theme);

    /// <summary>
    /// Ignores settings, so this still finds a built-in palette that a custom theme shadows; use
    /// IsBuiltIn to respect shadowing.
    /// </summary>
    public static bool TryGetBuiltIn(string id, out BuiltInTheme theme)
    {
        theme = BuiltInThemes.FirstOrDefault(item => item.Id == id);
        return theme != null;
    }

    public static ResourceDictionary GetBuiltInResources(string id)
        => TryGetBuiltIn(id, out var theme) ? theme.Resources : null;

    /// <summary>
    /// Returns false until the application setting exists.
    /// </summary>
    public static bool IsBuiltIn(string id)
        => AppDelegate.AppSetting != null && IsBuiltIn(id, AppDelegate.AppSetting);

    /// <summary>
    /// A null Themes map shadows nothing, because the null-conditional result is not true.
    /// </summary>
    public static bool IsBuiltIn(string id, Setting setting)
        => setting.Themes?.ContainsKey(id) != true && TryGetBuiltIn(id, out _);

    /// <summary>
    /// Order: unshadowed built-in name, then a custom theme's stored name (blank falls back to the
    /// id), then the id itself.
    /// </summary>
    public static string GetDisplayName(string id)
    {
        if (IsBuiltIn(id) && TryGetBuiltIn(id, out var builtIn))
            return builtIn.Name;
        if (!TPTheme.SystemThemes.Contains(id) &&
            AppDelegate.AppSetting?.Themes?.TryGetValue(id, out var theme) is true)
            return GetCustomName(id, theme);
        return id;
    }

    /// <summary>
    /// Without any setting the full list is returned unfiltered; with one, built-ins shadowed by
    /// custom ids are hidden.
    /// </summary>
    public static IReadOnlyList<BuiltInTheme> GetBuiltInThemes(Setting setting = null)
    {
        setting ??= AppDelegate.AppSetting;
        if (setting != null)
            return BuiltInThemes.Where(theme => IsBuiltIn(theme.Id, setting)).ToList().AsReadOnly();
        return BuiltInThemes;
    }

    /// <summary>
    /// Builds a new Themes map and assigns it to the setting only after every import is processed.
    /// An imported theme whose display name matches an existing custom theme overwrites that entry;
    /// any other theme gets a fresh id. Two imports with the same name map to the same id, so the
    /// later one wins and the id is listed once.
    /// </summary>
    public static IReadOnlyList<string> AddOrReplaceCustomThemes(
        Dictionary<string, Dictionary<string, string>> imported, Setting setting)
    {
        var themes = setting.Themes != null
            ? new Dictionary<string, Dictionary<string, string>>(setting.Themes, StringComparer.Ordinal)
            : new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var result = new List<string>();

        foreach (var pair in imported)
        {
            var theme = new Dictionary<string, string>(pair.Value, StringComparer.Ordinal);
            var name = GetCustomName(pair.Key, theme);
            theme["name"] = name;
            if (theme.TryGetValue("base", out var baseValue))
            {
                // Only "light" or "dark", after trimming and ignoring case, is rewritten to lower
                // case; any other base value is kept unchanged.
                var normalized = baseValue?.Trim().ToLowerInvariant();
                if (normalized is "light" or "dark") theme["base"] = normalized;
            }

            // Because themes grows inside the loop, later imports see the names and ids assigned
            // to earlier ones.
            var targetId = FindCustomByName(themes, name) ?? GetAvailableCustomId(themes, name);
            themes[targetId] = theme;
            if (!result.Contains(targetId)) result.Add(targetId);
        }

        setting.Themes = themes;
        return result.AsReadOnly();
    }

    /// <summary>
    /// Returns false only when there is no legacy data. Otherwise it moves every non-null
    /// definition into Themes and clears the legacy map so the migration is not repeated.
    /// </summary>
    public static bool MigrateLegacyGitThemes(Setting setting)
    {
        var imported = setting.LegacyGitThemeDefinitions;
        if (imported == null) return false;

        setting.Themes ??= new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        foreach (var pair in imported)
        {
            if (pair.Value == null) continue;
            var theme = new Dictionary<string, string>(pair.Value, StringComparer.Ordinal);
            // Overrides stored under the legacy id are merged on top, but the name and base keep
            // their legacy values.
            if (setting.BuiltInThemeOverrides != null &&
                setting.BuiltInThemeOverrides.TryGetValue(pair.Key, out var overrides) &&
                overrides != null)
            {
                foreach (var entry in overrides)
                    if (entry.Key != "name" && entry.Key != "base")
                        theme[entry.Key] = entry.Value;
            }
            // When AppLogText is missing or does not parse, it is rebuilt from the first parseable
            // source. Candidates are the legacy AppLogText (before overrides), then the legacy
            // EditorText, then the default EditorText color for the base. Any base other than
            // "light" is treated as dark.
            if (!theme.TryGetValue(nameof(ColorKeys.AppLogText), out var markers) ||
                !ThemeFileFormat.TryGetColorBrush(markers, out _))
            {
                var violetFallback = theme.TryGetValue("base", out var baseOn) &&
                    string.Equals(baseOn, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
                var messageMarkers = pair.Value.TryGetValue(nameof(ColorKeys.AppLogText), out var log) &&
                    ThemeFileFormat.TryGetColorBrush(log, out var logBrush)
                    ? logBrush.Color
                    : pair.Value.TryGetValue(nameof(ColorKeys.EditorText), out var code) &&
                      ThemeFileFormat.TryGetColorBrush(code, out var codeBrush)
                        ? codeBrush.Color
                        : ThemeFileFormat.GetDefaultColor(ColorKeys.EditorText, violetFallback);
                theme[nameof(ColorKeys.AppLogText)] =
                    $"#{messageMarkers.A:X2}{messageMarkers.R:X2}{messageMarkers.G:X2}{messageMarkers.B:X2}";
            }
            var sourceId = pair.Key;
            var displayName = GetCustomName(sourceId, theme);
            var targetDisplayName = displayName + " imported";
            var suffix = 2;
            // A name clash adds " imported", then numbers from 2, so "Foo" becomes "Foo imported"
            // and then "Foo imported 2".
            if (FindCustomByName(setting.Themes, displayName) != null)
            {
                displayName = targetDisplayName;
                while (FindCustomByName(setting.Themes, displayName) != null)
                    displayName = targetDisplayName + " " + suffix++;
            }
            theme["name"] = displayName;
            var targetId = GetAvailableCustomId(setting.Themes, displayName);
            // References are redirected to the new id only when the legacy id was not already a
            // custom key. If it was, existing references keep pointing at that custom theme.
            var hadTarget = setting.Themes.ContainsKey(sourceId);
            setting.Themes[targetId] = theme;
            if (!hadTarget)
            {
                if (setting.ThemeName == sourceId) setting.ThemeName = targetId;
                if (setting.DefaultLightTheme == sourceId) setting.DefaultLightTheme = targetId;
                if (setting.DefaultDarkTheme == sourceId) setting.DefaultDarkTheme = targetId;
            }
            // The overrides have been merged into the migrated theme, so they are dropped.
            setting.BuiltInThemeOverrides?.Remove(sourceId);
        }

        setting.LegacyGitThemeDefinitions = null;
        return true;
    }

    /// <summary>
    /// A null theme, or a missing or blank name, falls back to the id.
    /// </summary>
    private static string GetCustomName(string id, Dictionary<string, string> theme)
    {
        return theme != null && theme.TryGetValue("name", out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : id;
    }

    /// <summary>
    /// excludeId lets a rename ignore the theme being renamed; system theme ids are never counted,
    /// and names are compared case-sensitively.
    /// </summary>
    public static bool CustomDisplayNameExists(string name, Setting setting, string excludeId = null)
    {
        return setting.Themes != null && setting.Themes.Any(entry =>
            entry.Key != excludeId &&
            !TPTheme.SystemThemes.Contains(entry.Key) &&
            GetCustomName(entry.Key, entry.Value) == name);
    }

    /// <summary>
    /// Returns the first matching id that enumeration yields, or null; system ids are skipped.
    /// </summary>
    private static string FindCustomByName(Dictionary<string, Dictionary<string, string>> themes, string name)
    {
        foreach (var entry in themes)
            if (!TPTheme.SystemThemes.Contains(entry.Key) && GetCustomName(entry.Key, entry.Value) == name)
                return entry.Key;
        return null;
    }

    /// <summary>
    /// Uses the name as the id when it is free, otherwise "custom:" plus the name with a numeric
    /// suffix. For example, if "Ocean" and "custom:Ocean" are taken, the result is
    /// "custom:Ocean:2".
    /// </summary>
    private static string GetAvailableCustomId(Dictionary<string, Dictionary<string, string>> themes, string name)
    {
        if (!TPTheme.SystemThemes.Contains(name) && !TryGetBuiltIn(name, out _) && !themes.ContainsKey(name))
            return name;

        var baseId = "custom:" + name;
        var candidate = baseId;
        var suffix = 2;
        while (themes.ContainsKey(candidate) || TryGetBuiltIn(candidate, out _))
            candidate = baseId + ":" + suffix++;
        return candidate;
    }

    /// <summary>
    /// Returns the stored dictionary itself rather than a copy. A custom entry under the id,
    /// including a system id such as "Light", takes precedence. Built-in overrides are used only
    /// when no custom entry shadows the id.
    /// </summary>
    public static Dictionary<string, string> GetOverrides(string id, Setting setting)
    {
        if (setting.Themes != null && setting.Themes.TryGetValue(id, out var custom))
            return custom;
        return IsBuiltIn(id, setting) && setting.BuiltInThemeOverrides != null &&
               setting.BuiltInThemeOverrides.TryGetValue(id, out var overrides)
            ? overrides
            : null;
    }

    /// <summary>
    /// True when the override holds a non-blank value that fails to parse or differs from the
    /// baseline. It is also true when there is no baseline to compare against, as with a custom
    /// theme. GridHeaderBackground is compared with the inherited header color.
    /// </summary>
    public static bool IsColorCustomized(string id, Setting setting, ColorKeys key)
    {
        var overrides = GetOverrides(id, setting);
        if (overrides == null || !overrides.TryGetValue(key.ToString(), out var value)
            || string.IsNullOrWhiteSpace(value)) return false;
        if (key == ColorKeys.GridHeaderBackground
            ? !TryGetInheritedHeaderBackground(id, setting, out var baseline)
            : !TryGetBaselineColor(id, setting, key, out baseline)) return true;
        return !ThemeFileFormat.TryGetColorBrush(value, out var brush) || brush.Color != baseline;
    }

    /// <summary>
    /// A parseable AppContentBackground override becomes the header color; otherwise the palette's
    /// own GridHeaderBackground is used, and ids without a palette return false.
    /// </summary>
    public static bool TryGetInheritedHeaderBackground(string id, Setting setting, out Color color)
    {
        var overrides = GetOverrides(id, setting);
        if (overrides != null && overrides.TryGetValue(ColorKeys.AppContentBackground.ToString(), out var value)
            && ThemeFileFormat.TryGetColorBrush(value, out var brush))
        {
            color = brush.Color;
            return true;
        }
        return TryGetBaselineColor(id, setting, ColorKeys.GridHeaderBackground, out color);
    }

    /// <summary>
    /// Custom themes and unknown ids return false with a default Color.
    /// </summary>
    public static bool TryGetBaselineColor(string id, Setting setting, ColorKeys key, out Color color)
    {
        color = default;
        if (!TryGetPalette(id, setting, out var theme)) return false;
        color = theme.Resources[key.ToString()] is Color themed
            ? themed : ThemeFileFormat.GetDefaultColor(key, theme.BaseOn);
        return true;
    }

    /// <summary>
    /// Custom themes return a copy of their stored map with no baseline filling or header
    /// resolution. Other ids start from a copy of the baseline, or an empty map when unknown.
    /// Overrides are then applied except name and base, and system-palette overrides must pass
    /// IsUsableSystemOverride. The result is always a new dictionary.
    /// </summary>
    public static Dictionary<string, string> GetEffectiveTheme(string id, Setting setting)
    {
        var systemTheme = TryGetSystemPalette(id, out _);
        if (!systemTheme && setting.Themes != null && setting.Themes.TryGetValue(id, out var custom))
            return custom == null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(custom, StringComparer.Ordinal);

        var builtIn = TryGetPalette(id, setting, out var theme);
        var result = builtIn
            ? new Dictionary<string, string>(theme.Baseline, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        var overrides = builtIn ? GetOverrides(id, setting) : null;
        if (overrides != null)
            foreach (var pair in overrides)
                if (pair.Key != "name" && pair.Key != "base")
                    if (!systemTheme || IsUsableSystemOverride(pair.Key, pair.Value))
                        result[pair.Key] = pair.Value;
        // Resolved last, so an inherited AppContentBackground replaces the baseline header color
        // unless a parseable header override exists.
        if (TryGetThemeValue(id, setting, ColorKeys.GridHeaderBackground.ToString(), out var header))
            result[ColorKeys.GridHeaderBackground.ToString()] = header;
        return result;
    }

    /// <summary>
    /// Keys that are not color keys always pass; color keys pass only when the value parses, so an
    /// unparseable value leaves the baseline color in place.
    /// </summary>
    private static bool IsUsableSystemOverride(string key, string value)
        => !Enum.TryParse<ColorKeys>(key, out _) || ThemeFileFormat.TryGetColorBrush(value, out _);

    /// <summary>
    /// Checks in this order: the header special case, system palette, custom theme, then built-in
    /// overrides and baseline.
    /// </summary>
    public static bool TryGetThemeValue(string id, Setting setting, string key, out string value)
    {
        value = "";
        // When neither a valid header override nor an inherited color exists, control falls
        // through to the ordinary lookup below.
        if (key == ColorKeys.GridHeaderBackground.ToString())
        {
            var overrides = GetOverrides(id, setting);
            if (overrides != null && overrides.TryGetValue(key, out var headerValue)
                && ThemeFileFormat.TryGetColorBrush(headerValue, out _))
            {
                value = headerValue;
                return true;
            }
            if (TryGetInheritedHeaderBackground(id, setting, out var inherited))
            {
                value = $"#{inherited.A:X2}{inherited.R:X2}{inherited.G:X2}{inherited.B:X2}";
                return true;
            }
        }

        // For system ids, name and base always come from the baseline; the other keys use an
        // override only when it is usable.
        if (TryGetSystemPalette(id, out var system))
        {
            var overrides = GetOverrides(id, setting);
            if (key != "name" && key != "base" && overrides != null &&
                overrides.TryGetValue(key, out value) && IsUsableSystemOverride(key, value))
                return true;
            return system.Baseline.TryGetValue(key, out value);
        }

        // A custom theme returns its stored value unvalidated, without falling back to any
        // baseline.
        if (setting.Themes != null && setting.Themes.TryGetValue(id, out var custom))
            return custom != null && custom.TryGetValue(key, out value);

        // Shadowed or unknown ids return false. Built-in overrides cannot replace name or base.
        if (!IsBuiltIn(id, setting) || !TryGetBuiltIn(id, out var builtIn)) return false;
        if (key != "name" && key != "base" &&
            setting.BuiltInThemeOverrides != null &&
            setting.BuiltInThemeOverrides.TryGetValue(id, out var builtInOverrides) &&
            builtInOverrides != null &&
            builtInOverrides.TryGetValue(key, out value))
            return true;
        return builtIn.Baseline.TryGetValue(key, out value);
    }
}
