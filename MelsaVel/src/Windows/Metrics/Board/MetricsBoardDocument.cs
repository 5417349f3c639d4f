/*
 * Holds one board file split into known items, items kept as read, and the other top-level values
 * as settings. Item finds a known item by id, and UnknownItemIDs gathers the unread items' string
 * ids, skipping any without one.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Windows.Metrics.Board
{
    public sealed class MetricsBoardDocument
    {
        public List<Dictionary<string, object>> Items { get; set; } = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> UnknownItems { get; set; } = new List<Dictionary<string, object>>();
        public Dictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, object> Item(string id) =>
            Items.FirstOrDefault(item => MetricsBoardStore.Id(item) == id);

        public HashSet<string> UnknownItemIDs =>
            new HashSet<string>(UnknownItems.Select(item =>
                item.TryGetValue("id", out var value) ? value as string : null)
                .Where(id => id != null));
    }
}
