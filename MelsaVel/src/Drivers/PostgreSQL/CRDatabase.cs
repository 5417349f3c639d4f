using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.PostgreSQL;

/// <summary>
/// CockroachDB speaks the PostgreSQL wire protocol and answers the pg_catalog queries, so it runs
/// on the PostgreSQL driver over libpq, with its connection form's TLS modes and files. It names
/// itself Cockroach to the screens, and row edits match rows by key only: CockroachDB has no
/// ctid or tableoid system columns.
/// </summary>
internal class CRDatabase : PGDatabase, DatabaseInterface
{
    public CRDatabase()
    {
        EnableRowIdent = false;
    }

    public new SQLDriver Driver()
    {
        return SQLDriver.Cockroach;
    }
}
