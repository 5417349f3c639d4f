namespace MelsaVel.Source.Windows.Sync;

/// <summary>The key that presses the command log's button.</summary>
internal enum CommandLogButtonKey
{
    None,
    Return,
    Escape,
}
