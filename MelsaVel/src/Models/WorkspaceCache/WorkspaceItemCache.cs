using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache {
    public partial class WorkspaceCache {
        /// <summary>
        /// One open workspace: the connection (by ID within its source) and database it shows, the
        /// schema picked in its item list, its panes with their tabs, and whether metrics were
        /// open.
        /// </summary>
        public class WorkspaceItemCache {
            [JsonPropertyName("workspaceId")]
            public string WorkspaceId { get; set; } = "";

            [JsonPropertyName("sourceId")]
            public string SourceId { get; set; } = "";

            [JsonPropertyName("database")]
            public string Database { get; set; } = "";

            [JsonPropertyName("schema")]
            public string Schema { get; set; } = "";

            [JsonPropertyName("panes")]
            public List<SplitPaneCache> Panes { get; set; } = new List<SplitPaneCache>();

            [JsonPropertyName("metricsOpened")]
            public bool MetricsOpened { get; set; }

            /// <summary>
            /// The saved connection this workspace was opened on, or null when it is gone. An
            /// entry written before sources existed has no source, which is the local list.
            /// </summary>
            public Connection FindConnection(List<Connection> connections) {
                var sourceID = string.IsNullOrEmpty(this.SourceId) ? "local" : this.SourceId;
                return connections.FirstOrDefault(connection => connection != null
                    && connection.ID == this.WorkspaceId
                    && (string.IsNullOrEmpty(connection.SourceID) ? "local" : connection.SourceID) == sourceID);
            }
        }
    }
}
