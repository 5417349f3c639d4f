using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>
    /// One tab of a pane. Type names the kind ("editor", "overview", "item") and picks the class
    /// the tab reads back as (WorkspaceTabConverter).
    /// </summary>
    public abstract class WorkspaceTabCache
    {
        [JsonPropertyName("type")]
        public abstract string Type { get; }
    }
}
