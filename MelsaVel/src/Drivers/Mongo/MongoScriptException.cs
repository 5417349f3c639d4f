/*
 * Defines the failures raised for scripts: a base exception carrying a message and an optional
 * cause, and an execution variant that also keeps an integer Code supplied by whoever throws it.
 */
using System;

namespace MelsaVel.Source.Drivers.Mongo {
  /// <summary>
  /// A failure raised while evaluating a script or its operations.
  /// </summary>
  internal class MongoScriptException : Exception {
    internal MongoScriptException(string message) : base(message) {}
    internal MongoScriptException(string message, Exception innerException) : base(message, innerException) {}
  }

  internal sealed class MongoScriptExecutionException : MongoScriptException {
    internal MongoScriptExecutionException(int code, string message, Exception innerException = null)
      : base(message, innerException) {
      Code = code;
    }

    internal int Code { get; }
  }
}
