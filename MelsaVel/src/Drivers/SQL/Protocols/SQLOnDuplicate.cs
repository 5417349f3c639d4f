/*
 * Passed to InsertRowsQuery; ERROR, UPDATE and REPLACE take the implicit values 0, 1 and 2.
 */
namespace MelsaVel.Source.Drivers.SQL.Protocols
{
    public enum SQLOnDuplicate
    {
        ERROR,
        UPDATE,
        REPLACE
    }
}
