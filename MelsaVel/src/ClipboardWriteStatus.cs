/// <summary>
/// How a clipboard write ended: the clipboard confirmed it, it holds the data for delayed rendering,
/// or it failed.
/// </summary>
internal enum ClipboardWriteStatus
{
    Failed,
    Confirmed,
    DelayedRendering,
}
