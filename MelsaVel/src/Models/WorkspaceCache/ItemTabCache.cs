using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>A tab of one database item (a table, view, function, procedure or sequence), named by schema and name.</summary>
    public class ItemTabCache : WorkspaceTabCache
    {
        [JsonPropertyName("type")]
        public override string Type => "item";

        [JsonPropertyName("itemType")]
        public string ItemType { get; set; } = "";

        [JsonPropertyName("schema")]
        public string Schema { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("oid")]
        public string Oid { get; set; } = "";
    }
}
