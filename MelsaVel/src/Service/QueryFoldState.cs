/*
 * Holds one saved query's fold flags, keyed by ordinal string comparison, and a last-access value,
 * serialized under the names folds and last_access.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Folds of the JSON cells of one saved query.
    /// </summary>
    public sealed class QueryFoldState
    {
        public QueryFoldState()
        {
            Folds = new Dictionary<string, bool>(StringComparer.Ordinal);
        }

        [JsonPropertyName("folds")]
        public Dictionary<string, bool> Folds { get; set; }

        [JsonPropertyName("last_access")]
        public double LastAccess { get; set; }

        /// <summary>
        /// Copies entries into a fresh ordinal dictionary so later edits to one copy don't reach
        /// the other; a null Folds yields an empty one.
        /// </summary>
        internal QueryFoldState Clone()
        {
            var copy = new QueryFoldState { LastAccess = LastAccess };
            if (Folds != null)
            {
                foreach (var pair in Folds)
                {
                    copy.Folds[pair.Key] = pair.Value;
                }
            }
            return copy;
        }
    }
}
