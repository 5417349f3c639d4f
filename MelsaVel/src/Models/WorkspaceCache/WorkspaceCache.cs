/*
 * Holds cached workspaces with a creation time. IsValid reports whether the cache is usable
 * against the current connections: true only when both lists are non-empty and at least one
 * workspace resolves to a connection through FindConnection.
 */
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache {
    public partial class WorkspaceCache {
        [JsonPropertyName("createdAt")]
        public System.DateTime CreatedAt { get; set; }

        public bool IsValid(System.Collections.Generic.List<Connection> connections) {
            if (((connections.Count == 0) || (this.Workspaces.Count == 0))) {
                return false;
            }

            foreach (var workspace in this.Workspaces) {
                if ((workspace.FindConnection(connections) != null)) {
                    return true;
                }
            }

            return false;
        }

        [JsonPropertyName("workspaces")]
        public System.Collections.Generic.List<WorkspaceItemCache> Workspaces { get; set; } = new System.Collections.Generic.List<WorkspaceItemCache>();
    }
}
