// Stands in for ClickHouse.Ado's ClickHouseCommand, which no registry here serves: a query text and
// timeout, run through the served ClickHouse.Client (see ClickHouseConnection.cs). Running takes the
// connection's DialogueLock; the reader's Close gives it back, and when the query fails the lock
// stays taken for the caller to release.
using System.Threading.Tasks;

namespace ClickHouse.Ado
{
    public class ClickHouseCommand
    {
        internal ClickHouseCommand(ClickHouseConnection connection)
        {
            Connection = connection;
        }

        public ClickHouseConnection Connection { get; }

        public string CommandText { get; set; }

        /// <summary>Seconds the query may run.</summary>
        public int CommandTimeout { get; set; }

        public ClickHouseDataReader ExecuteReader()
        {
            Connection.DialogueLock.Wait();
            var command = CreateInner();
            return new ClickHouseDataReader(Connection, (ClickHouse.Client.ADO.Readers.ClickHouseDataReader)command.ExecuteReader());
        }

        public async Task<ClickHouseDataReader> ExecuteReaderAsync()
        {
            await Connection.DialogueLock.WaitAsync().ConfigureAwait(false);
            var command = CreateInner();
            return new ClickHouseDataReader(Connection, (ClickHouse.Client.ADO.Readers.ClickHouseDataReader)await command.ExecuteReaderAsync().ConfigureAwait(false));
        }

        private ClickHouse.Client.ADO.ClickHouseCommand CreateInner()
        {
            var command = Connection.Inner.CreateCommand();
            command.CommandText = CommandText;
            command.CommandTimeout = CommandTimeout;
            return command;
        }
    }
}
