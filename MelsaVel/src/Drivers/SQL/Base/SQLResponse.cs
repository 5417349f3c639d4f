namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// The outcome of a driver call that returns no rows: whether it worked, and the server's
    /// message when it did not.
    /// </summary>
    public class SQLResponse
    {
        public SQLResponse(bool status, string message = "")
        {
            IsOk = status;
            Message = message ?? "";
        }

        public bool IsOk { get; }
        public string Message { get; }
    }
}
