namespace MelsaVel.Source.Service
{
    /// <summary>One entry of the undo and redo history of a database's pending changes.</summary>
    public interface IChangeObject
    {
        ActionType Action { get; }
    }
}
