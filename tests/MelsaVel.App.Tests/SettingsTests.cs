using System;
using System.IO;
using System.Runtime.Loader;
using System.Text.Json;
using System.Windows.Input;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>AppDelegate.AppSetting is one static the whole app reads: its changers run alone.</summary>
    [CollectionDefinition("App settings", DisableParallelization = true)]
    public class AppSettingsCollection
    {
    }

    /// <summary>
    /// Preferences and shortcuts as the app keeps them: AppDelegate.AppSetting changed and saved
    /// the way PreferencesWindow does it, then SettingService.LoadSettings as the app's start runs
    /// it; KeymapService's rebinding, conflicts and stored gesture form. AppDelegate.AppSetting is
    /// a static that other classes read: each test works on a copy set in its place, and the
    /// original object and its file come back after; the classes that change the settings run in
    /// the "App settings" collection, alone.
    /// </summary>
    [Collection("App settings")]
    public class SettingsTests : IDisposable
    {
        private static string JsonPath => SettingConstants.JsonSettingPath;
        private static string PlistPath => SettingConstants.PlistSettingPath;

        private readonly Setting original = AppDelegate.AppSetting;

        public SettingsTests()
        {
            // A copy with the same values stands in as the app's setting while a test changes it.
            AppDelegate.AppSetting = JsonSerializer.Deserialize<Setting>(original.Clone(), SettingConstants.JsonOptions).InitializeTracking();
        }

        public void Dispose()
        {
            AppDelegate.AppSetting = original;
            File.Delete(PlistPath);
            SettingService.SaveSettings(JsonPath, original);
        }

        private static Setting Reload() => AppDelegate.AppSetting = SettingService.LoadSettings();

        // ---- Preferences ----

        [Fact]
        public void PreferenceChangedInPreferencesComesBackFromTheFile()
        {
            // As PreferencesWindow's SpaceNumberChanged and IndentStyleChanged store a choice.
            AppDelegate.AppSetting.TabWidthSpaces = 2;
            AppDelegate.AppSetting.Save();
            AppDelegate.AppSetting.IndentStyle = "tabularLeft";
            AppDelegate.AppSetting.Save();

            var loaded = Reload();

            Assert.Equal(2, loaded.GetEditorIndentSize());
            Assert.Equal("tabularLeft", loaded.GetEditorIndentStyle());
            // What was loaded is the baseline: saving again without a change writes nothing.
            Assert.False(loaded.HasChanges());
        }

        [Fact]
        public void OlderPlistSettingsAreCarriedOverOnceIntoTheJsonFile()
        {
            File.Delete(JsonPath);
            File.WriteAllText(PlistPath, Plist(8, "Light"));

            var migrated = Reload();

            Assert.True(File.Exists(JsonPath));
            Assert.Equal(8, migrated.GetEditorIndentSize());
            Assert.Equal("Light", migrated.ThemeName);
            Assert.Equal(14.5, migrated.DataFontSize);
            Assert.True(migrated.IsCountRowExactly);
            Assert.Equal("#FF0000", migrated.Tags["production"]);
            Assert.Equal("SELECT 1", Assert.Single(migrated.Favorites)["query"]);
            Assert.Equal(new[] { "SELECT" }, migrated.RecentMatchedKeywords);
            // A strategy the plist does not hold is normalised to the default.
            Assert.Equal("fuzzy", migrated.SearchMatchingStategy);

            // Once the JSON file exists the plist is not read again.
            File.WriteAllText(PlistPath, Plist(4, "Dark"));
            var again = Reload();
            Assert.Equal(8, again.TabWidthSpaces);
            Assert.Equal("Light", again.ThemeName);
        }

        private static string Plist(int tabWidth, string theme) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>" +
            $"<key>TabWidthSpaces</key><integer>{tabWidth}</integer>" +
            $"<key>ThemeName</key><string>{theme}</string>" +
            "<key>DataFontSize</key><real>14.5</real>" +
            "<key>IsCountRowExactly</key><true/>" +
            "<key>Tags</key><dict><key>production</key><string>#FF0000</string></dict>" +
            "<key>Favorites</key><array><dict><key>name</key><string>one</string><key>query</key><string>SELECT 1</string></dict></array>" +
            "<key>RecentMatchedKeywords</key><array><string>SELECT</string></array>" +
            "</dict></plist>";

        /// <summary>
        /// LoadSettings runs once in a process, as AppDelegate starts. This process has run it
        /// already (its fallback object is tracked since), so it runs here in a fresh load context
        /// of the app, whose statics are those of a new start; its result comes back as JSON.
        /// </summary>
        private static Setting LoadAsAtStart()
        {
            var context = new AssemblyLoadContext("settings-start", isCollectible: true);
            try
            {
                var app = context.LoadFromAssemblyPath(typeof(Setting).Assembly.Location);
                var loaded = app.GetType(typeof(SettingService).FullName).GetMethod(nameof(SettingService.LoadSettings)).Invoke(null, null);
                var json = (string)loaded.GetType().GetMethod(nameof(Setting.Clone)).Invoke(loaded, null);
                return JsonSerializer.Deserialize<Setting>(json, SettingConstants.JsonOptions);
            }
            finally
            {
                context.Unload();
            }
        }

        [Fact]
        public void DamagedSettingsFileGivesTheDefaultsAndIsKept()
        {
            const string damaged = "{ \"tabWidthSpaces\": 2, \"themeName\": ";
            File.WriteAllText(JsonPath, damaged);

            var loaded = LoadAsAtStart();

            Assert.Equal("Dark", loaded.ThemeName);
            Assert.Equal(200, loaded.LeftSidebarWidth);
            Assert.Equal(SettingConstants.DefaultTags, loaded.Tags.Keys);
            Assert.Equal(4, loaded.GetEditorIndentSize());
            // The bad file is left as it is, so what the user stored can still be mended by hand.
            Assert.Equal(damaged, File.ReadAllText(JsonPath));
            Assert.False(File.Exists(JsonPath + ".bak"));
        }

        // ---- Shortcuts ----

        private const string RunCurrent = "sqlEditor.runCurrentQuery";
        private const string RunAll = "sqlEditor.runAllQueries";

        [Fact]
        public void ReboundShortcutIsSavedAndResolvesAfterReload()
        {
            var f9 = new KeymapGesture(Key.F9, ModifierKeys.None);
            var ctrlEnter = new KeymapGesture(Key.Return, ModifierKeys.Control);
            Assert.Null(KeymapService.FindConflict(RunCurrent, f9));

            KeymapService.SetShortcut(RunCurrent, f9, replaceConflicting: false);
            Reload();

            Assert.True(KeymapService.GetGesture(RunCurrent).Equals(f9));
            Assert.Equal("F9", KeymapService.GestureText(RunCurrent));
            Assert.True(KeymapService.HasOverride(RunCurrent));
            // The old default is free: no other SQL editor action holds Ctrl+Enter now.
            Assert.Null(KeymapService.FindConflict(RunAll, ctrlEnter));

            KeymapService.ResetShortcut(RunCurrent);
            Reload();
            Assert.True(KeymapService.GetGesture(RunCurrent).Equals(ctrlEnter));
            Assert.False(KeymapService.HasOverride(RunCurrent));
        }

        [Fact]
        public void ConflictsFollowTheScopesAndReplacingClearsTheOtherAction()
        {
            var ctrlEnter = new KeymapGesture(Key.Return, ModifierKeys.Control);
            var ctrlSlash = new KeymapGesture(Key.Oem2, ModifierKeys.Control);
            var ctrlP = new KeymapGesture(Key.P, ModifierKeys.Control);

            // Same scope clashes; the action's own gesture is no clash with itself.
            Assert.Equal(RunCurrent, KeymapService.FindConflict(RunAll, ctrlEnter)?.Id);
            Assert.Null(KeymapService.FindConflict(RunCurrent, ctrlEnter));
            // Table grid and SQL editor may share a gesture; Workspace clashes with every scope.
            Assert.Null(KeymapService.FindConflict("tableGrid.jumpInGrid", ctrlSlash));
            Assert.Equal("workspace.openAnything", KeymapService.FindConflict("tableGrid.jumpInGrid", ctrlP)?.Id);

            // Confirmed replace (the window passes replaceConflicting when the user says Yes).
            KeymapService.SetShortcut(RunAll, ctrlEnter, replaceConflicting: true);
            Reload();
            Assert.True(KeymapService.GetGesture(RunAll).Equals(ctrlEnter));
            Assert.Null(KeymapService.GetGesture(RunCurrent));
            Assert.Equal("No Shortcut", KeymapService.GestureText(RunCurrent));
            Assert.Equal("", KeymapService.InputGestureText(RunCurrent));

            // A non-editable action keeps its gesture even on a confirmed replace.
            KeymapService.SetShortcut("tableGrid.jumpInGrid", ctrlP, replaceConflicting: true);
            Assert.True(KeymapService.GetGesture("workspace.openAnything").Equals(ctrlP));
            Assert.False(KeymapService.HasOverride("workspace.openAnything"));
        }

        [Fact]
        public void WorkspaceGestureResolvesToItsActionAsTheWindowAsks()
        {
            // As WorkspaceWindow's key handling asks KeymapService for the pressed gesture.
            var ctrlS = new KeymapGesture(Key.S, ModifierKeys.Control);
            var ctrlPlus = new KeymapGesture(Key.OemPlus, ModifierKeys.Control);
            var f9 = new KeymapGesture(Key.F9, ModifierKeys.None);
            Assert.Equal("workspace.commit", WorkspaceKeymap.ActionFor(ctrlS));
            Assert.Equal("workspace.openPreferences", WorkspaceKeymap.ActionFor(new KeymapGesture(Key.OemComma, ModifierKeys.Control)));
            Assert.Equal("sqlEditor.increaseFontSize", WorkspaceKeymap.ActionFor(ctrlPlus));
            // The SQL editor's own shortcut is left to the editor.
            Assert.Null(WorkspaceKeymap.ActionFor(new KeymapGesture(Key.Return, ModifierKeys.Control)));

            // Rebound in Preferences: the new gesture runs the action, the old one nothing.
            KeymapService.SetShortcut("sqlEditor.increaseFontSize", f9, replaceConflicting: false);
            Assert.Equal("sqlEditor.increaseFontSize", WorkspaceKeymap.ActionFor(f9));
            Assert.Null(WorkspaceKeymap.ActionFor(ctrlPlus));
            // A cleared shortcut in the settings file leaves the gesture unbound.
            AppDelegate.AppSetting.KeymapOverrides["workspace.commit"] = new KeymapShortcutSetting { IsCleared = true };
            Assert.Null(WorkspaceKeymap.ActionFor(ctrlS));
        }

        [Fact]
        public void StoredGestureTextReadsBackAndShowsInFixedOrder()
        {
            // Stored as enum names, read back in any order, shown as Ctrl, Alt, Shift.
            var gesture = new KeymapGesture(Key.Oem6, ModifierKeys.Shift | ModifierKeys.Alt | ModifierKeys.Control);
            var stored = gesture.ToSetting();
            Assert.Equal("Oem6", stored.Key);
            Assert.Equal("Alt, Control, Shift", stored.Modifiers);
            Assert.Equal("Ctrl+Alt+Shift+]", KeymapService.GestureText(gesture));
            Assert.Equal("Ctrl+0", KeymapService.GestureText("workspace.toggleLeftSidebar"));
            Assert.Equal("Ctrl+Shift+Enter", KeymapService.GestureText(RunAll));

            var overrides = AppDelegate.AppSetting.KeymapOverrides;
            overrides[RunCurrent] = new KeymapShortcutSetting { Key = "D5", Modifiers = "Shift ,Alt, Bogus" };
            Assert.Equal("Alt+Shift+5", KeymapService.GestureText(RunCurrent));

            // A hand-edited entry the recorder would refuse falls back to the default.
            overrides[RunCurrent] = new KeymapShortcutSetting { Key = "Escape", Modifiers = "Control" };
            Assert.Equal("Ctrl+Enter", KeymapService.GestureText(RunCurrent));
            overrides[RunCurrent] = new KeymapShortcutSetting { Key = "A", Modifiers = "" };
            Assert.Equal("Ctrl+Enter", KeymapService.GestureText(RunCurrent));
            overrides[RunCurrent] = new KeymapShortcutSetting { Key = "NoSuchKey", Modifiers = "Control" };
            Assert.Equal("Ctrl+Enter", KeymapService.GestureText(RunCurrent));
        }
    }
}
