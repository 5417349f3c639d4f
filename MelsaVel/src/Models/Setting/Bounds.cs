/*
 * Holds a rectangle as four public doubles: top and left position plus width and height. The
 * constructor sets all four together.
 */
namespace MelsaVel.Source.Models.Setting
{
    public struct Bounds
    {
        public double Top;
        public double Left;
        public double Width;
        public double Height;

        public Bounds(double top, double left, double width, double height)
        {
            Top = top;
            Left = left;
            Width = width;
            Height = height;
        }
    }
}
