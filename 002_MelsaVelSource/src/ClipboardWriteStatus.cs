/// <summary>
/// How a clipboard write ended: the data is on the clipboard (Confirmed), the clipboard holds a
/// promise of it to be rendered later (DelayedRendering), or the write did not happen (Failed).
/// </summary>
internal enum ClipboardWriteStatus
{
    Confirmed,
    DelayedRendering,
    Failed
}
