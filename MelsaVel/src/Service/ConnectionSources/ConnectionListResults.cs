/*
 * Two enums list the outcomes a move and a delete can report, with the same four cases in each.
 */
namespace MelsaVel.Source.Service.ConnectionSources
{
    public enum ConnectionListMoveResult
    {
        Moved,
        NoChange,
        PersistenceFailed,
        StaleSnapshot
    }

    public enum ConnectionListDeleteResult
    {
        Deleted,
        NoChange,
        PersistenceFailed,
        StaleSnapshot
    }
}
