using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>The tabs of one pane of the split view, in their order.</summary>
    public class SplitPaneCache
    {
        [JsonPropertyName("items")]
        public List<WorkspaceTabCache> Items { get; set; } = new List<WorkspaceTabCache>();
    }
}
