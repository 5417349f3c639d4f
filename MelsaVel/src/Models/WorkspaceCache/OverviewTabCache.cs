using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>The overview tab of the schema picked in the item list.</summary>
    public class OverviewTabCache : WorkspaceTabCache
    {
        [JsonPropertyName("type")]
        public override string Type => "overview";
    }
}
