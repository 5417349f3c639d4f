using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.JSExport;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using Microsoft.ClearScript.V8;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>A test that needs ClearScript's V8, whose native library is served for linux-x64 only.</summary>
    public sealed class V8FactAttribute : FactAttribute
    {
        public V8FactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "ClearScript's V8 native library is served for x64 only; this machine is " + RuntimeInformation.ProcessArchitecture + ", so its scripts (plugins, the MongoDB shell) cannot run here.";
        }
    }

    /// <summary>
    /// Plugins through PluginService: listing the plugins folder (AppDelegate.ReloadPlugins), a
    /// plugin's script run on a query result as the data grid runs it, installing and removing a
    /// plugin folder, and the rules under them. Paths are joined as the app joins them (with "\\",
    /// which on Linux makes single odd names: install's folder and the list's folders then differ,
    /// so the list test writes its plugin where the list reads).
    /// Not reached: the menus (PluginMenuItem is a WPF MenuItem), the grid and workspace that run a
    /// script (TableContentV4.RunScript, WorkspaceController.RunPlugin: WPF controls), the toast that
    /// ends an install (it needs the WPF Application, so InstallPlugin returns false here after its
    /// copy), and a script error, which RunScript only hands to AppDelegate.Logger (empty).
    /// </summary>
    public class PluginTests : IDisposable
    {
        private readonly List<string> made = new List<string>();

        /// <summary>Where the app puts (and removes) the plugin with this identifier.</summary>
        private static string Installed(string identifier) => PluginService.PluginPath + "\\" + identifier + ".melsavelplugin";

        /// <summary>A plugin folder as the install takes it: its files, and its manifest where InstallPlugin reads it.</summary>
        private string Source(string manifest, params (string file, string text)[] files)
        {
            string src = Path.Combine(Path.GetTempPath(), "plugtest-src-" + Guid.NewGuid().ToString("N"));
            made.Add(src);
            made.Add(src + "\\manifest.json");
            foreach (var (file, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, file)));
                File.WriteAllText(Path.Combine(src, file), text);
            }
            Directory.CreateDirectory(src);
            File.WriteAllText(src + "\\manifest.json", manifest);
            return src;
        }

        /// <summary>A plugin in the plugins folder, written where GetPlugins and LoadScript read.</summary>
        private void InPluginsFolder(string folderName, string manifest, string script = null, string scriptText = null)
        {
            string folder = Path.Combine(PluginService.PluginPath, folderName);
            made.Add(folder);
            Directory.CreateDirectory(folder);
            if (manifest != null) File.WriteAllText(folder + "\\manifest.json", manifest);
            if (script != null)
            {
                string path = PluginService.PluginPath + "\\" + folderName + "\\" + script;
                made.Add(path);
                File.WriteAllText(path, scriptText);
            }
        }

        public void Dispose()
        {
            foreach (string path in made)
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>What the data grid gives a script as "context": its clicked row and column, and update() to redraw.</summary>
        public sealed class GridContext
        {
            public RowInterface Row;
            public ColumnInterface Column;
            public int Updates;
            public RowInterface clickedRow() => Row;
            public ColumnInterface clickedColumn() => Column;
            public void update() => Updates++;
        }

        [V8Fact]
        public void ListedPluginRunsItsHandlerOnTheClickedCellOfAResult()
        {
            InPluginsFolder("plugtest-upper.melsavelplugin",
                "{\"identifier\":\"plugtest-upper\",\"name\":\"Upper case\",\"version\":\"1.0\",\"scripts\":[" +
                "{\"name\":\"Text\",\"type\":\"submenu\",\"location\":\"data\",\"children\":[" +
                "{\"name\":\"Upper case\",\"type\":\"action\",\"script\":\"upper.js\",\"handler\":\"upperCell\"}]}]}",
                "upper.js",
                "function upperCell(context) {\n" +
                "  var row = context.clickedRow();\n" +
                "  var name = context.clickedColumn().Name;\n" +
                "  row.update(name, row.raw(name).toUpperCase());\n" +
                "  context.update();\n" +
                "}\n");

            AppDelegate.ReloadPlugins();
            Plugin plugin = AppDelegate.Plugins.Single(p => p.Identifier == "plugtest-upper");
            PluginScript menu = plugin.Scripts.Single();
            Assert.Equal(("submenu", "data"), (menu.Type, menu.Location));
            PluginScript action = menu.children.Single();

            // A result of the SQLite driver, the way the grid holds it.
            string file = Path.Combine(Path.GetTempPath(), "plugtest-" + Guid.NewGuid().ToString("N") + ".db");
            made.Add(file);
            var database = new SLDatabase();
            try
            {
                Assert.True(database.Connect(TestSessions.SqliteParams(file)), database.LastError());
                var result = database.AvailableConnection().Execute(new QueryParams("SELECT 1 AS id, 'Ann Lee' AS name;"));
                var context = new GridContext { Row = result.Rows.Single(), Column = result.Columns.Single(c => c.Name == "name") };

                // As TableContentV4.RunScript runs the script of the clicked menu item.
                string code = PluginService.LoadScript(plugin, action);
                using (var engine = new V8ScriptEngine())
                {
                    engine.AddHostObject("context", context);
                    engine.AddHostType("Application", typeof(JSApplication));
                    engine.AddHostType("SystemService", typeof(JSAppService));
                    engine.Execute(code);
                    engine.Evaluate($"{action.Handler}(context);");
                }

                Assert.Equal("ANN LEE", context.Row.LastRaw("name"));
                Assert.Equal("Ann Lee", context.Row.Raw("name"));
                Assert.True(context.Row.IsModified("name"));
                Assert.Equal(1, context.Updates);
            }
            finally
            {
                database.Close();
            }
        }

        [Fact]
        public void InstallCopiesThePluginFolderWithoutDependencyFoldersReplacingAnEarlierInstall()
        {
            string src = Source("{\"identifier\":\"plugtest-install\",\"name\":\"Install\",\"version\":\"2\"}",
                ("main.js", "function onRun(c) {}"), (Path.Combine("lib", "util.js"), "var u = 1;"),
                (Path.Combine("node_modules", "dep", "index.js"), "x"), (Path.Combine(".git", "HEAD"), "ref"));
            string installed = Installed("plugtest-install");
            made.Add(installed);
            Directory.CreateDirectory(installed);
            File.WriteAllText(Path.Combine(installed, "old.js"), "from version 1");

            PluginService.InstallPlugin(src);

            Assert.Equal("function onRun(c) {}", File.ReadAllText(Path.Combine(installed, "main.js")));
            Assert.Equal("var u = 1;", File.ReadAllText(Path.Combine(installed, "lib", "util.js")));
            Assert.False(Directory.Exists(Path.Combine(installed, "node_modules")));
            Assert.False(Directory.Exists(Path.Combine(installed, ".git")));
            Assert.False(File.Exists(Path.Combine(installed, "old.js")));
        }

        [Fact]
        public void RemoveDeletesTheInstalledFolder()
        {
            string installed = Installed("plugtest-remove");
            made.Add(installed);
            Directory.CreateDirectory(Path.Combine(installed, "lib"));
            File.WriteAllText(Path.Combine(installed, "lib", "a.js"), "a");

            Assert.True(PluginService.RemovePlugin(new Plugin { Identifier = "plugtest-remove" }));

            Assert.False(Directory.Exists(installed));
        }

        [Fact]
        public void BadManifestIsLeftOutOfTheListAndRefusedByInstall()
        {
            InPluginsFolder("plugtest-good.melsavelplugin", "{\"identifier\":\"plugtest-good\",\"name\":\"Good\"}");
            InPluginsFolder("plugtest-bad.melsavelplugin", "{\"identifier\":\"plugtest-bad\",");
            InPluginsFolder("plugtest-none.melsavelplugin", null);

            List<Plugin> plugins = PluginService.GetPlugins();

            Assert.Contains(plugins, p => p.Identifier == "plugtest-good");
            Assert.DoesNotContain(plugins, p => p.Identifier == "" || p.Identifier.StartsWith("plugtest-bad"));
            Assert.False(PluginService.InstallPlugin(Source("{\"identifier\":\"plugtest-bad\",", ("main.js", "x"))));
        }

        [Fact]
        public void IdentifierReachingOutOfThePluginsFolderIsRefusedByInstallAndRemove()
        {
            // "/" is a separator on both systems: this identifier climbs out of the plugins folder.
            const string identifier = "/../plugtest-victim";
            string victim = Path.GetFullPath(Installed(identifier));
            made.Add(victim);
            Directory.CreateDirectory(victim);
            File.WriteAllText(Path.Combine(victim, "keep.txt"), "mine");

            Assert.False(PluginService.InstallPlugin(Source("{\"identifier\":\"" + identifier + "\",\"name\":\"Escape\"}", ("main.js", "x"))));
            Assert.False(PluginService.RemovePlugin(new Plugin { Identifier = identifier }));

            Assert.Equal("mine", File.ReadAllText(Path.Combine(victim, "keep.txt")));
            Assert.False(File.Exists(Path.Combine(victim, "main.js")));
        }
    }
}
