/*
 * Holds the license policy that turns features off and pins updates to an approved build.
 * LicensePolicyModel parses a policy from a JSON element or from text, writes it back out, and
 * compares by value. LicensePolicy keeps one effective policy under a lock. Update and Reload
 * normalize a policy, Update also hands it to LicenseService for the active location, and both
 * pass it to Apply, which stores it and posts Changed to the UI dispatcher only when it differs.
 * IsDisabled, ApprovedBuild and IsCrashReportLocked read that stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The license body and the .tplicensepolicy file both carry these names.
    /// </summary>
    public static class LicenseFeatureNames
    {
        /// <summary>
        /// Every value not listed, LicenseFeature.History included, maps to "history".
        /// </summary>
        public static string Name(this LicenseFeature feature)
        {
            switch (feature)
            {
                case LicenseFeature.Mcp:
                    return "mcp";
                case LicenseFeature.AIChat:
                    return "llm";
                case LicenseFeature.CrashReport:
                    return "crash_report";
                case LicenseFeature.ScheduledBackup:
                    return "scheduled_backup";
                default:
                    return "history";
            }
        }

        /// <summary>
        /// Normalized keeps only the names of these features, so a feature left out here never
        /// stays disabled.
        /// </summary>
        public static readonly LicenseFeature[] All = new[]
        {
            LicenseFeature.Mcp,
            LicenseFeature.AIChat,
            LicenseFeature.CrashReport,
            LicenseFeature.History,
            LicenseFeature.ScheduledBackup
        };
    }

    public sealed class LicensePolicyModel : IEquatable<LicensePolicyModel>
    {
        /// <summary>
        /// Maps feature names to a disabled flag; a name present with false counts the same as an
        /// absent one in IsDisabled and Normalized.
        /// </summary>
        public IReadOnlyDictionary<string, bool> DisableFeatures { get; }
        public bool? AllowedAutoUpdate { get; }
        public int? AllowedUpdateFrom { get; }
        public int? AllowedUpdateTo { get; }

        public LicensePolicyModel(IReadOnlyDictionary<string, bool> disableFeatures = null, bool? allowedAutoUpdate = null, int? allowedUpdateFrom = null, int? allowedUpdateTo = null)
        {
            DisableFeatures = disableFeatures ?? new Dictionary<string, bool>();
            AllowedAutoUpdate = allowedAutoUpdate;
            AllowedUpdateFrom = allowedUpdateFrom;
            AllowedUpdateTo = allowedUpdateTo;
        }

        /// <summary>
        /// An empty policy, with no disabled features and no update limits, built fresh on each
        /// access.
        /// </summary>
        public static LicensePolicyModel None => new LicensePolicyModel();

        /// <summary>
        /// The policy read from the license body, or from the ".tplicensepolicy" file. Unknown
        /// properties are left alone. A known property of the wrong shape makes the whole
        /// policy null.
        /// </summary>
        public static LicensePolicyModel From(JsonElement value)
        {
            // A JSON null means no policy, while any other non-object is a wrong shape and gives
            // null, so callers can tell the two apart.
            if (value.ValueKind == JsonValueKind.Null)
                return None;
            if (value.ValueKind != JsonValueKind.Object)
                return null;
            var disableFeatures = new Dictionary<string, bool>();
            bool? allowedAutoUpdate = null;
            int? allowedUpdateFrom = null;
            int? allowedUpdateTo = null;
            foreach (var item in value.EnumerateObject())
            {
                var property = item.Value;
                switch (item.Name)
                {
                    case "disable_features":
                        if (property.ValueKind == JsonValueKind.Null)
                            break;
                        if (property.ValueKind != JsonValueKind.Object)
                            return null;
                        // Each value must be true or false, or the whole policy is null; a
                        // repeated name keeps its last value.
                        foreach (var feature in property.EnumerateObject())
                        {
                            if (feature.Value.ValueKind != JsonValueKind.True && feature.Value.ValueKind != JsonValueKind.False)
                                return null;
                            disableFeatures[feature.Name] = feature.Value.GetBoolean();
                        }
                        break;
                    case "allowed_auto_update":
                        if (property.ValueKind == JsonValueKind.Null)
                            break;
                        if (property.ValueKind != JsonValueKind.True && property.ValueKind != JsonValueKind.False)
                            return null;
                        allowedAutoUpdate = property.GetBoolean();
                        break;
                    case "allowed_update_from":
                    case "allowed_update_to":
                        if (property.ValueKind != JsonValueKind.Null)
                        {
                            // Only whole numbers within Int32 pass: 3.5 or 3000000000 make the
                            // policy null, and a JSON null leaves the bound unset.
                            if (property.ValueKind != JsonValueKind.Number || !property.TryGetInt32(out int build))
                                return null;
                            if (item.Name == "allowed_update_from")
                                allowedUpdateFrom = build;
                            else
                                allowedUpdateTo = build;
                        }
                        break;
                }
            }
            return new LicensePolicyModel(disableFeatures, allowedAutoUpdate, allowedUpdateFrom, allowedUpdateTo);
        }

        /// <summary>Null for a policy file that is not valid JSON or not the shape above.</summary>
        public static LicensePolicyModel FromJson(string json)
        {
            // Empty text and JSON that fails to parse give null, like a wrong shape; the text
            // "null" gives None.
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                using (var document = JsonDocument.Parse(json))
                {
                    return From(document.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// disable_features is always written and the other properties only when set, so FromJson
        /// on the output returns an equal model.
        /// </summary>
        public string ToJson()
        {
            var body = new Dictionary<string, object>
            {
                ["disable_features"] = DisableFeatures.ToDictionary(o => o.Key, o => o.Value)
            };
            if (AllowedAutoUpdate != null)
                body["allowed_auto_update"] = AllowedAutoUpdate.GetValueOrDefault();
            if (AllowedUpdateFrom != null)
                body["allowed_update_from"] = AllowedUpdateFrom.GetValueOrDefault();
            if (AllowedUpdateTo != null)
                body["allowed_update_to"] = AllowedUpdateTo.GetValueOrDefault();
            return JsonSerializer.Serialize(body);
        }

        public bool Equals(LicensePolicyModel other)
        {
            if (other == null)
                return false;
            if (AllowedAutoUpdate != other.AllowedAutoUpdate ||
                AllowedUpdateFrom != other.AllowedUpdateFrom ||
                AllowedUpdateTo != other.AllowedUpdateTo)
                return false;
            // The count check plus a lookup of every entry compares the dictionaries without
            // regard to order.
            if (DisableFeatures.Count != other.DisableFeatures.Count)
                return false;
            foreach (var item in DisableFeatures)
            {
                if (!other.DisableFeatures.TryGetValue(item.Key, out bool value) || value != item.Value)
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LicensePolicyModel);
        }

        /// <summary>
        /// Built only from values Equals compares, so equal models hash alike.
        /// </summary>
        public override int GetHashCode() => (AllowedUpdateTo ?? 0) ^ DisableFeatures.Count;

        public static bool AreEqual(LicensePolicyModel lhs, LicensePolicyModel rhs)
        {
            if (lhs == null)
                return rhs == null;
            return lhs.Equals(rhs);
        }
    }

    public static class LicensePolicy
    {
        /// <summary>
        /// Guards effective and isWaitingForKey; both are read and written only inside it.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Null while no policy is in force, otherwise the normalized model last applied.
        /// </summary>
        private static LicensePolicyModel effective;
        private static bool isWaitingForKey;

        /// <summary>
        /// Posted on the main thread when the policy changes.
        /// </summary>
        public static event EventHandler Changed;

        public static LicensePolicyModel Current
        {
            get
            {
                lock (gate)
                {
                    return effective;
                }
            }
        }

        /// <summary>
        /// True only when the feature's name is present and set to true; a null policy disables
        /// nothing.
        /// </summary>
        public static bool IsDisabled(LicenseFeature feature)
        {
            return Current is LicensePolicyModel policy && policy.DisableFeatures.TryGetValue(feature.Name(), out bool disabled) && disabled;
        }

        /// <summary>
        /// The newest build the policy approves, or null if it approves none.
        /// </summary>
        public static int? ApprovedBuild => ApprovedBuildOf(Current);

        /// <summary>
        /// True while a key is awaited, or while the policy disables crash reports.
        /// </summary>
        public static bool IsCrashReportLocked
        {
            get
            {
                bool disabled = false;
                lock (gate)
                {
                    // Read as isWaitingForKey || (lookup && disabled); with no policy the
                    // null-conditional yields null, ?? turns it into false, and disabled keeps its
                    // initial false.
                    return isWaitingForKey || (effective?.DisableFeatures.TryGetValue(LicenseFeature.CrashReport.Name(), out disabled) ?? false) && disabled;
                }
            }
        }

        /// <summary>
        /// A build counts as approved only when auto-update is explicitly false and the upper bound
        /// is positive: false with allowed_update_to 512 gives 512, while true, null or a bound of
        /// 0 gives null. AllowedUpdateFrom plays no part.
        /// </summary>
        private static int? ApprovedBuildOf(LicensePolicyModel policy)
        {
            if (policy?.AllowedUpdateTo is int build && policy.AllowedAutoUpdate == false && build > 0)
                return build;
            return null;
        }

        /// <summary>
        /// Keeps the policy for the active license location, if there is one, and applies it.
        /// </summary>
        public static void Update(LicensePolicyModel policy)
        {
            // Normalizing before keeping makes the stored copy match what is applied.
            policy = Normalized(policy);
            // Without an active location nothing is kept, but the policy still applies.
            if (AppDelegate.License.ActiveLocation is LicenseLocation location)
                LicenseService.KeepPolicy(policy, location);
            Apply(policy);
        }

        /// <summary>Called when a license answers, with the policy it came with.</summary>
        public static void Reload(Models.License license)
        {
            // Without a license the kept policy is applied instead.
            Apply(Normalized(license != null ? license.Policy : LicenseService.KeptPolicy()));
        }

        private static void Apply(LicensePolicyModel policy)
        {
            bool changed;
            lock (gate)
            {
                // Comparison and store share one lock, so each call compares against the exact
                // value it replaces.
                changed = !LicensePolicyModel.AreEqual(effective, policy);
                effective = policy;
            }
            // Since policies arrive normalized, ones that differ only in unknown features or in
            // the lower bound compare equal and raise nothing.
            if (!changed)
                return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a WPF application the new policy is still stored, but Changed isn't raised.
            if (dispatcher == null)
                return;
            // Posted rather than raised, so handlers run on the main thread.
            dispatcher.BeginInvoke((Action)(() => Changed?.Invoke(null, EventArgs.Empty)));
        }

        /// <summary>
        /// Marks whether a key is still awaited; while it is, crash reports stay locked.
        /// </summary>
        public static void WaitForKey(bool isWaiting)
        {
            lock (gate)
            {
                // Kept apart from the policy, so changing it neither goes through Apply nor raises
                // Changed.
                isWaitingForKey = isWaiting;
            }
        }

        /// <summary>
        /// A policy that names nothing is the same as no policy.
        /// </summary>
        public static LicensePolicyModel Normalized(LicensePolicyModel policy)
        {
            if (policy == null)
                return null;
            // For {"mcp": true, "llm": false, "foo": true} only mcp survives; unknown names and
            // false entries are dropped.
            var disableFeatures = new Dictionary<string, bool>();
            foreach (var feature in LicenseFeatureNames.All)
            {
                if (policy.DisableFeatures.TryGetValue(feature.Name(), out bool disabled) && disabled)
                    disableFeatures[feature.Name()] = true;
            }
            int? approvedBuild = ApprovedBuildOf(policy);
            // A policy with no disabled feature and no approved build collapses to null, the same
            // as no policy.
            if (disableFeatures.Count == 0 && approvedBuild == null)
                return null;
            // An approved build is stored as auto-update false plus allowed_update_to, which
            // ApprovedBuildOf recognizes again; otherwise auto-update is true with no bound, and
            // AllowedUpdateFrom is not carried over.
            return new LicensePolicyModel(disableFeatures, allowedAutoUpdate: approvedBuild == null, allowedUpdateTo: approvedBuild);
        }
    }
}
