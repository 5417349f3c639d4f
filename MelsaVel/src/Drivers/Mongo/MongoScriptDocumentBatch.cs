using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.Mongo {
  /// <summary>
  /// The documents a script produced, together with whether the buffer stopped before
  /// their source was exhausted.
  /// </summary>
  internal sealed class MongoScriptDocumentBatch {
    /// <summary>
    /// The input is copied, so later changes to the caller's sequence do not reach this batch.
    /// </summary>
    public MongoScriptDocumentBatch(IEnumerable<string> json = null, bool isTruncated = false) {
      Json = json == null ? new List<string>() : new List<string>(json);
      IsTruncated = isTruncated;
    }

    public List<string> Json { get; }
    public bool IsTruncated { get; }
    public string JsonArray => "[" + string.Join(",", Json) + "]";
    /// <summary>
    /// Builds a new instance on every read, so callers never share one Json list.
    /// </summary>
    public static MongoScriptDocumentBatch Empty => new MongoScriptDocumentBatch();
  }
}
