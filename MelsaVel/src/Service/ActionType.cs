namespace MelsaVel.Source.Service
{
    /// <summary>What an undoable change did.</summary>
    public enum ActionType
    {
        Add,
        Delete,
        Modified,
        Rename,
        Primary,
        Clone,
        Truncate,
    }
}
