/*
 * Collects the cursor modifiers a script chains onto a query and turns them into JSON for MongoDB:
 * an options document for find, an options document for aggregate, or extra stages appended to a
 * pipeline. Apply is called once per modifier and only stores values, parsing the numeric ones.
 * The rendering methods and EffectiveLimit then read the stored state. Sort, projection, hint and
 * collation are kept as raw JSON text and spliced into the output as given. Because this is a
 * struct, Apply only changes the variable it is called on, so callers must mutate a variable
 * rather than a copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace MelsaVel.Source.Drivers.Mongo {
  /// <summary>
  /// The modifiers a script applied to a cursor.
  /// </summary>
  internal struct MongoScriptCursorOptions : IEquatable<MongoScriptCursorOptions> {
    internal string Sort { get; set; }
    internal string Projection { get; set; }
    internal long? Skip { get; set; }
    internal long? Limit { get; set; }
    internal long? BatchSize { get; set; }
    internal string Hint { get; set; }
    internal string Collation { get; set; }
    internal long? MaxTimeMS { get; set; }
    internal bool AllowDiskUse { get; set; }

    internal static MongoScriptCursorOptions None => default;
    /// <summary>
    /// Compares against the all-default value, so setting any property counts, including values
    /// that render the same: after .skip(0), Skip is 0 rather than null, so this is true.
    /// </summary>
    internal bool IsMutated => !Equals(None);

    /// <summary>
    /// A repeated key overwrites the earlier value. The value passed with allowDiskUse is ignored
    /// and always sets true. An unknown key throws before any property changes.
    /// </summary>
    internal void Apply(string key, string value) {
      switch(key) {
        case "sort": Sort = value; break;
        case "projection": Projection = value; break;
        case "hint": Hint = value; break;
        case "collation": Collation = value; break;
        case "limit": Limit = WholeNumber(value, key); break;
        case "skip": Skip = WholeNumber(value, key); break;
        case "batchSize": BatchSize = WholeNumber(value, key); break;
        case "maxTimeMS": MaxTimeMS = WholeNumber(value, key); break;
        case "allowDiskUse": AllowDiskUse = true; break;
        default: throw new MongoScriptException(MongoScriptText.UnsupportedCursorOption(key));
      }
    }

    /// <summary>
    /// Skip and limit are always written, with skip defaulting to 0. Document-valued options are
    /// written only when they hold text other than "null". maxTimeMS is the script's own positive
    /// value, otherwise timeoutMS when that is positive, otherwise it is left out.
    /// </summary>
    internal string FindOptionsJson(long ceiling, int timeoutMS) {
      var fields = new List<string> { $"\"skip\": {(Skip ?? 0).ToString(CultureInfo.InvariantCulture)}",
        $"\"limit\": {FindFetchLimit(ceiling).ToString(CultureInfo.InvariantCulture)}" };
      AppendDocument(fields, "sort", Sort);
      AppendDocument(fields, "projection", Projection);
      AppendDocument(fields, "hint", Hint);
      AppendDocument(fields, "collation", Collation);
      if(BatchSize.HasValue) fields.Add($"\"batchSize\": {BatchSize.Value.ToString(CultureInfo.InvariantCulture)}");
      if(AllowDiskUse) fields.Add("\"allowDiskUse\": true");
      var timeout = ResolvedMaxTimeMS(timeoutMS);
      if(timeout.HasValue) fields.Add($"\"maxTimeMS\": {timeout.Value.ToString(CultureInfo.InvariantCulture)}");
      return "{" + string.Join(", ", fields) + "}";
    }

    internal string AggregateOptionsJson(int timeoutMS) {
      var fields = new List<string>();
      AppendDocument(fields, "hint", Hint);
      AppendDocument(fields, "collation", Collation);
      if(BatchSize.HasValue) fields.Add($"\"batchSize\": {BatchSize.Value.ToString(CultureInfo.InvariantCulture)}");
      if(AllowDiskUse) fields.Add("\"allowDiskUse\": true");
      var timeout = ResolvedMaxTimeMS(timeoutMS);
      if(timeout.HasValue) fields.Add($"\"maxTimeMS\": {timeout.Value.ToString(CultureInfo.InvariantCulture)}");
      // Returns null instead of "{}" when no option applies; skip, limit, sort and projection are
      // never included here.
      return fields.Count == 0 ? null : "{" + string.Join(", ", fields) + "}";
    }

    /// <summary>
    /// Appends $sort, then $skip, then $limit after the existing stages, so skipping happens before
    /// limiting. Text not wrapped in brackets comes back unchanged and the modifiers are dropped.
    /// For example, [{"$match":{}}] with Skip 5 becomes [{"$match":{}},{"$skip": 5}].
    /// </summary>
    internal string DecoratedPipeline(string pipeline) {
      var stages = new List<string>();
      if(Sort != null) stages.Add("{\"$sort\": " + Sort + "}");
      if(Skip.HasValue && Skip.Value > 0) stages.Add($"{{\"$skip\": {Skip.Value.ToString(CultureInfo.InvariantCulture)}}}");
      if(Limit.HasValue && Limit.Value > 0) stages.Add($"{{\"$limit\": {Limit.Value.ToString(CultureInfo.InvariantCulture)}}}");
      if(stages.Count == 0) return pipeline;
      var trimmed = pipeline.Trim();
      if(!trimmed.StartsWith("[", StringComparison.Ordinal) || !trimmed.EndsWith("]", StringComparison.Ordinal)) return pipeline;
      var existing = trimmed.Substring(1, trimmed.Length - 2).Trim();
      var addition = string.Join(",", stages);
      return existing.Length == 0 ? "[" + addition + "]" : "[" + existing + "," + addition + "]";
    }

    /// <summary>
    /// A missing or non-positive limit means none, and a non-positive ceiling means unbounded.
    /// Limit 50 with ceiling 20 gives 20; no limit with ceiling 20 gives 20; Limit 50 with ceiling
    /// 0 gives 50.
    /// </summary>
    internal long EffectiveLimit(long ceiling) {
      if(!Limit.HasValue || Limit.Value <= 0) return ceiling;
      if(ceiling <= 0) return Limit.Value;
      return Math.Min(Limit.Value, ceiling);
    }

    /// <summary>
    /// Asks for one document past the ceiling, so the caller can see more exists. Ceiling 100 with
    /// no limit gives 101; with Limit 50 it gives 50. long.MaxValue is kept as is to avoid
    /// overflow. A non-positive ceiling with no limit gives 0, which MongoDB's find treats as no
    /// limit.
    /// </summary>
    private long FindFetchLimit(long ceiling) {
      if(ceiling <= 0) return Limit.HasValue && Limit.Value > 0 ? Limit.Value : 0;
      long scanned = ceiling == long.MaxValue ? ceiling : ceiling + 1;
      return Limit.HasValue && Limit.Value > 0 ? Math.Min(Limit.Value, scanned) : scanned;
    }

    private long? ResolvedMaxTimeMS(int timeoutMS) {
      if(MaxTimeMS.HasValue && MaxTimeMS.Value > 0) return MaxTimeMS.Value;
      return timeoutMS <= 0 ? null : (long?)timeoutMS;
    }

    private static void AppendDocument(List<string> fields, string key, string value) {
      // The literal "null" is skipped like an empty value, so .sort(null) leaves the option out.
      if(string.IsNullOrEmpty(value) || value == "null") return;
      fields.Add($"\"{key}\": {value}");
    }

    /// <summary>
    /// Plain integer text is tried first. Otherwise the text is parsed as JSON and accepted if
    /// MongoScriptJson.Numeric yields a value. Malformed JSON and non-numeric JSON both end in the
    /// same whole-number error naming the key.
    /// </summary>
    private static long WholeNumber(string value, string key) {
      var trimmed = value.Trim();
      if(long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number;
      try {
        using var document = JsonDocument.Parse(trimmed);
        if(MongoScriptJson.Numeric(document.RootElement) is { } numeric) return numeric;
      } catch(JsonException) {}
      throw new MongoScriptException(MongoScriptText.WholeNumberExpected(key));
    }

    /// <summary>
    /// String options are compared by their exact text, so {a:1} and { a: 1 } are unequal even
    /// though MongoDB reads them the same.
    /// </summary>
    public bool Equals(MongoScriptCursorOptions other) {
      return Sort == other.Sort && Projection == other.Projection && Skip == other.Skip &&
        Limit == other.Limit && BatchSize == other.BatchSize && Hint == other.Hint &&
        Collation == other.Collation && MaxTimeMS == other.MaxTimeMS && AllowDiskUse == other.AllowDiskUse;
    }

    public override bool Equals(object obj) => obj is MongoScriptCursorOptions other && Equals(other);

    /// <summary>
    /// Mixes exactly the fields Equals compares, so equal values hash equally. unchecked lets the
    /// multiply-and-add wrap instead of throwing on overflow.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        var hash = 17;
        hash = hash * 31 + (Sort?.GetHashCode() ?? 0);
        hash = hash * 31 + (Projection?.GetHashCode() ?? 0);
        hash = hash * 31 + Skip.GetHashCode();
        hash = hash * 31 + Limit.GetHashCode();
        hash = hash * 31 + BatchSize.GetHashCode();
        hash = hash * 31 + (Hint?.GetHashCode() ?? 0);
        hash = hash * 31 + (Collation?.GetHashCode() ?? 0);
        hash = hash * 31 + MaxTimeMS.GetHashCode();
        hash = hash * 31 + AllowDiskUse.GetHashCode();
        return hash;
      }
    }

    public static bool operator ==(MongoScriptCursorOptions left, MongoScriptCursorOptions right) => left.Equals(right);
    public static bool operator !=(MongoScriptCursorOptions left, MongoScriptCursorOptions right) => !left.Equals(right);
  }
}
