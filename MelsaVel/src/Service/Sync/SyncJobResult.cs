/*
 * Holds how a sync job ended, as a kind plus a message, with shared Done and Cancelled instances
 * and a factory for failures.
 */
namespace MelsaVel.Source.Service.Sync
{
    internal sealed record SyncJobResult
    {
        /// <summary>Why it ended, so the caller can decide what it means.</summary>
        internal enum ResultKind { Done, Failed, Cancelled }
        public ResultKind Kind { get; }
        public string Message { get; }
        private SyncJobResult(ResultKind kind, string message)
        {
            Kind = kind;
            Message = message;
        }
        /// <summary>
        /// Done and Cancelled carry an empty message, so only failures have text.
        /// </summary>
        public static readonly SyncJobResult Done = new(ResultKind.Done, "");
        public static readonly SyncJobResult Cancelled = new(ResultKind.Cancelled, "");
        public static SyncJobResult Failed(string message) => new(ResultKind.Failed, message);
    }
}
