namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    /// <summary>
    /// A result's validity; RawValue is the QueryResultInterface.Status value it stands for.
    /// </summary>
    public sealed class StatusType
    {
        public static readonly StatusType Valid = new StatusType(QueryStatus.Success);
        public static readonly StatusType Invalid = new StatusType(QueryStatus.Error);

        private StatusType(int rawValue)
        {
            RawValue = rawValue;
        }

        public int RawValue { get; }
    }
}
