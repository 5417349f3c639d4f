/*
 * Works out how granted connection UUIDs must change when connections move from a before map (key
 * to UUID) to an after map. The constructor finds, for each old entry, the key it holds afterwards
 * using KeysAfter. It then files the old UUID under renamed (old to new), dropped, or, for outside
 * changes, kept alongside its new UUID. An optional owner map also drops UUIDs that now sit under
 * a key other than their owner's. Applied rewrites a list of granted UUIDs using these sets.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.MCP
{
    internal sealed class MCPConnectionAccessChange
    {
        /// <summary>
        /// Old UUID mapped to the UUID the same connection holds afterwards.
        /// </summary>
        private readonly Dictionary<Guid, Guid> renamed = new Dictionary<Guid, Guid>();
        private readonly HashSet<Guid> dropped = new HashSet<Guid>();
        /// <summary>
        /// Old UUIDs that stay granted next to their rename target; only filled for outside
        /// changes.
        /// </summary>
        private readonly HashSet<Guid> kept = new HashSet<Guid>();

        /// <summary>
        /// With recorded renames every UUID change counts as a rename, with no derived-UUID check
        /// and nothing kept.
        /// </summary>
        public MCPConnectionAccessChange(
            IReadOnlyDictionary<ConnectionItemKey, Guid> before,
            IReadOnlyDictionary<ConnectionItemKey, Guid> after,
            IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames,
            IReadOnlyDictionary<Guid, ConnectionItemKey> owners = null)
            : this(before, after, renames, owners, false)
        {
        }

        /// <summary>
        /// A change made outside: a connection whose UUID was derived from
        /// its key migrates to the new UUID and also keeps the old one,
        /// while a changed stored UUID is dropped.
        /// </summary>
        public static MCPConnectionAccessChange FromOutside(
            IReadOnlyDictionary<ConnectionItemKey, Guid> before,
            IReadOnlyDictionary<ConnectionItemKey, Guid> after,
            IReadOnlyDictionary<Guid, ConnectionItemKey> owners = null)
        {
            // Null renames make KeysAfter return an empty map, so each connection is matched only
            // under its unchanged key.
            return new MCPConnectionAccessChange(before, after, null, owners, true);
        }

        private MCPConnectionAccessChange(
            IReadOnlyDictionary<ConnectionItemKey, Guid> before,
            IReadOnlyDictionary<ConnectionItemKey, Guid> after,
            IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames,
            IReadOnlyDictionary<Guid, ConnectionItemKey> owners,
            bool outside)
        {
            var afterUuids = new HashSet<Guid>(after.Values);
            var keysAfter = KeysAfter(before, after, renames);

            foreach (var pair in before)
            {
                // No entry in keysAfter means the connection kept its key.
                if (!keysAfter.TryGetValue(pair.Key, out var key))
                    key = pair.Key;

                // An unchanged UUID records nothing. If the key is gone but its old UUID now
                // belongs to another key, that UUID is dropped rather than carried over. A key
                // that simply vanished leaves its UUID untouched.
                if (after.TryGetValue(key, out var uuid))
                {
                    if (uuid != pair.Value)
                    {
                        // Outside example: old key (S, x) stored DerivedUuid(S, x) and now has
                        // another UUID, so it is renamed and kept; any other stored UUID is
                        // dropped.
                        if (!outside || pair.Value == MCPConnectionResolver.DerivedUuid(pair.Key.SourceID, pair.Key.ID))
                        {
                            renamed[pair.Value] = uuid;
                            if (outside)
                                kept.Add(pair.Value);
                        }
                        else
                            dropped.Add(pair.Value);
                    }
                }
                else if (afterUuids.Contains(pair.Value))
                    dropped.Add(pair.Value);
            }

            // A UUID whose owner key now maps to another connection is
            // dropped instead of being inherited.
            if (owners != null)
            {
                foreach (var entry in after)
                {
                    // The owner key is followed through keysAfter; if the result differs from the
                    // key this UUID sits under, the UUID is dropped.
                    if (owners.TryGetValue(entry.Value, out var owner)
                        && !(keysAfter.TryGetValue(owner, out var moved) ? moved : owner).Equals(entry.Key))
                        dropped.Add(entry.Value);
                }
            }
        }

        public IReadOnlyDictionary<Guid, Guid> Renamed => renamed;

        public IReadOnlyCollection<Guid> Dropped => dropped;

        /// <summary>
        /// True when Applied would only deduplicate its input.
        /// </summary>
        public bool IsEmpty => renamed.Count == 0 && dropped.Count == 0;

        /// <summary>
        /// Keeps input order and skips duplicates. Renamed is checked before dropped, so an id in
        /// both is still mapped. Example: renamed {A→B}, dropped {C}, input [A, C, B, D] gives [B,
        /// D].
        /// </summary>
        public IReadOnlyCollection<Guid> Applied(IEnumerable<Guid> ids)
        {
            var applied = new List<Guid>();
            var seen = new HashSet<Guid>();
            foreach (var id in ids)
            {
                if (renamed.TryGetValue(id, out var uuid))
                {
                    if (seen.Add(uuid))
                        applied.Add(uuid);
                    // A rename that keeps its entry identity also leaves
                    // the old UUID granted.
                    if (kept.Contains(id) && seen.Add(id))
                        applied.Add(id);
                    continue;
                }

                if (!dropped.Contains(id) && seen.Add(id))
                    applied.Add(id);
            }
            return applied;
        }

        /// <summary>
        /// The key every connection holds after the change: the recorded
        /// renames, plus unrecorded old keys that match exactly one new key
        /// by an ID unique among the new keys.
        /// </summary>
        private static Dictionary<ConnectionItemKey, ConnectionItemKey> KeysAfter(
            IReadOnlyDictionary<ConnectionItemKey, Guid> before,
            IReadOnlyDictionary<ConnectionItemKey, Guid> after,
            IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames)
        {
            var keys = new Dictionary<ConnectionItemKey, ConnectionItemKey>();
            // Without recorded renames no key is inferred either.
            if (renames == null)
                return keys;

            foreach (var rename in renames)
                keys[rename.Key] = rename.Value;

            // Targets already taken by a recorded rename are out.
            var renameTargets = new HashSet<ConnectionItemKey>(renames.Values);
            // Candidates are new keys not claimed by a recorded rename, kept only when their ID
            // occurs once among them, compared ordinally.
            foreach (var target in after.Keys.Where(key => !before.ContainsKey(key)
                    && !renameTargets.Contains(key))
                .GroupBy(key => key.ID, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .Select(group => group.First()))
            {
                // An old key qualifies if unmapped, absent afterwards and of the same ID; two or
                // more make the match ambiguous. Example: before (S1, x), after (S2, x), no rename
                // gives (S1, x) → (S2, x).
                var leftovers = before.Keys.Where(key => !keys.ContainsKey(key)
                    && !after.ContainsKey(key)
                    && string.Equals(key.ID, target.ID, StringComparison.Ordinal))
                    .ToList();
                if (leftovers.Count == 1)
                    keys[leftovers[0]] = target;
            }

            return keys;
        }
    }
}
