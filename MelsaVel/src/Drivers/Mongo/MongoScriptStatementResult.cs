/*
 * Holds what one script statement produced. Documents and PrintedLines start empty so readers can
 * skip null checks, while Collection, ScalarRows and DatabaseSwitch start null and RowsAffected
 * starts unset.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.Mongo {
  internal sealed class MongoScriptStatementResult {
    public string Collection { get; set; }
    public MongoScriptDocumentBatch Documents { get; set; } = MongoScriptDocumentBatch.Empty;
    public List<string> PrintedLines { get; set; } = new List<string>();
    public List<string> ScalarRows { get; set; }
    public string DatabaseSwitch { get; set; }
    public bool ProducedDocuments { get; set; }
    public int? RowsAffected { get; set; }
  }
}
