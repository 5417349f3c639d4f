namespace MelsaVel.Source.Service
{
    /// <summary>
    /// A holder of pending changes that can step them back and forth.
    /// </summary>
    public interface IUndoRedo
    {
        bool IsUndoPossible { get; }
        bool IsRedoPossible { get; }
        void Undo(int level);
        void Redo(int level);
    }
}
