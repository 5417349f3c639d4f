namespace RalraRa
{
    /// <summary>
    /// The axis a CanvasLine runs along.
    /// </summary>
    public enum LineOrientation
    {
        Horizontal,
        Vertical
    }

    public static class LineOrientationExtension
    {
        /// <summary>
        /// The number a saved line carries: 1 for Vertical and 0 for Horizontal, as
        /// CanvasLine.SetObjectData reads it back.
        /// </summary>
        public static int ToInt(this LineOrientation orientation)
        {
            return orientation == LineOrientation.Vertical ? 1 : 0;
        }
    }
}
