/*
 * Records one message produced while a batch runs: a row count, a server message or a client-side
 * error. The constructor is private, so the three factory methods are the only way to build an
 * entry. IsError is derived from Level alone, which is why ClientError uses level 11 and RowCount
 * uses 0.
 */
namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public sealed class BatchMessageEntry
    {
        private BatchMessageEntry(int? recordsAffected, int number, int lineNumber, int state, int level, string text, bool isServerMessage)
        {
            RecordsAffected = recordsAffected;
            Number = number;
            LineNumber = lineNumber;
            State = state;
            Level = level;
            Text = text;
            IsServerMessage = isServerMessage;
        }

        public int? RecordsAffected { get; }
        public int Number { get; }
        public int LineNumber { get; }
        public int State { get; }
        public int Level { get; }
        public string Text { get; }
        public bool IsServerMessage { get; }
        /// <summary>
        /// Level 10 is not an error and level 11 is one, so a server message counts as an error
        /// only when its level is above 10.
        /// </summary>
        public bool IsError => Level > 10;

        public static BatchMessageEntry RowCount(int recordsAffected) =>
            new BatchMessageEntry(recordsAffected, 0, 0, 0, 0, "", false);

        public static BatchMessageEntry ServerMessage(int number, int lineNumber, int state, int level, string text) =>
            new BatchMessageEntry(null, number, lineNumber, state, level, text, true);

        public static BatchMessageEntry ClientError(string text) =>
            new BatchMessageEntry(null, 0, 0, 0, 11, text, false);
    }
}
