using System.Text.Json;
using MelsaVel.Libraries;

namespace MelsaVel.Source.Models.Setting
{
    /// <summary>Where the settings are kept and the fixed values they are checked against.</summary>
    public static class SettingConstants
    {
        /// <summary>The settings file the app reads and writes.</summary>
        public static string JsonSettingPath => Constants.HomePath + "\\Setting.json";

        /// <summary>The older settings file, read once to carry its values over to the JSON file.</summary>
        public static string PlistSettingPath => Constants.HomePath + "\\Setting.plist";

        /// <summary>
        /// Setting keeps its values in public fields, each named for JSON with JsonPropertyName, so
        /// fields take part; the file is written indented so it can be read by hand.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
        };

        /// <summary>Smallest font sizes of the data grids and the editor; a smaller or unset size gives these.</summary>
        public const int DATA_MIN_FONT_SIZE = 12;
        public const int EDITOR_MIN_FONT_SIZE = 12;

        /// <summary>The indent widths the editor offers.</summary>
        public static readonly int[] IndentSizes = { 2, 4, 8 };

        /// <summary>The tags every setup has, which can be recoloured but not removed.</summary>
        public static readonly string[] DefaultTags = { "local", "testing", "staging", "development", "production" };
    }
}
