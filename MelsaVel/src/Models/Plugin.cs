using System.Collections.Generic;
using System.Globalization;
using SimpleJSON;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A plugin, as its manifest.json describes it (installed under Plugins\&lt;identifier&gt;.melsavelplugin)
    /// or as the plugin list of the vendor's server offers it (with the zip to download in "source").
    /// </summary>
    public class Plugin
    {
        public string Identifier { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>The plugin's web page.</summary>
        public string Site { get; set; } = "";
        /// <summary>Where the plugin's zip is downloaded from.</summary>
        public string Source { get; set; } = "";
        public List<PluginScript> Scripts { get; set; } = new List<PluginScript>();
        /// <summary>True when the server offers a newer version than the one installed.</summary>
        public bool UpdateAvailable { get; private set; }

        private string availableVersion;

        /// <summary>The version as a number ("1.2" gives 1.2), so versions compare; 0 when it is none.</summary>
        public double VersionDouble =>
            double.TryParse(Version, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;

        public void SetUpdateAvailable(bool value, string version)
        {
            UpdateAvailable = value;
            availableVersion = value ? version : null;
        }

        public void Load(JObject json)
        {
            // No JSON (an empty or malformed manifest) is an error: PluginService skips that plugin.
            if (json == null) throw new System.FormatException("The plugin manifest is no JSON.");
            Identifier = Text(json, "identifier");
            Name = Text(json, "name");
            Version = Text(json, "version");
            Site = Text(json, "site");
            Source = Text(json, "source");
            Scripts = PluginScript.LoadList(json, "scripts");
        }

        internal static string Text(JObject json, string key)
        {
            if (!json.HasKey(key)) return "";
            return json[key]?.StringValue ?? "";
        }
    }

    /// <summary>
    /// One entry of a plugin's menu: an "action" that runs <see cref="Handler"/> of the script file
    /// <see cref="Script"/>, a "submenu" of <see cref="children"/>, or a "separator". It shows in the
    /// menus of <see cref="Location"/>.
    /// </summary>
    public class PluginScript
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string Location { get; set; } = "";
        public string Script { get; set; } = "";
        /// <summary>The function of the script to call; empty means the script's default.</summary>
        public string Handler { get; set; } = "";
        public List<PluginScript> children { get; set; } = new List<PluginScript>();

        public void Load(JObject json)
        {
            if (json == null) return;
            Name = Plugin.Text(json, "name");
            Type = Plugin.Text(json, "type");
            Location = Plugin.Text(json, "location");
            Script = Plugin.Text(json, "script");
            Handler = Plugin.Text(json, "handler");
            children = LoadList(json, "children");
        }

        internal static List<PluginScript> LoadList(JObject json, string key)
        {
            var list = new List<PluginScript>();
            var items = json.HasKey(key) ? json[key]?.ArrayValue : null;
            if (items == null) return list;
            foreach (var item in items)
            {
                if (item?.ObjectValue == null) continue;
                var script = new PluginScript();
                script.Load(item);
                list.Add(script);
            }
            return list;
        }
    }
}
