/*
 * Carries one shortcut entry as a cleared flag plus key and modifier strings, each mapped to a
 * camel-case JSON name.
 */
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.Setting
{
    public class KeymapShortcutSetting
    {
        [JsonPropertyName("isCleared")]
        public bool IsCleared;

        [JsonPropertyName("key")]
        public string Key;

        [JsonPropertyName("modifiers")]
        public string Modifiers;
    }
}
