using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost
    {
        /// <summary>
        /// The user32/gdi32 imports the row detail's native window calls (its paint, its EDIT
        /// editors, mouse capture and cursor).
        /// </summary>
        private static class NativeMethods
        {
            public const int GwlpWndProc = -4;
            public const int SW_HIDE = 0;
            public const int SwHide = 0;
            public const int SW_SHOW = 5;
            /// <summary>
            /// The hit-test code carried in the low word of WM_SETCURSOR's lParam.
            /// </summary>
            public const int HtClient = 1;
            /// <summary>
            /// A leave request yields one WM_MOUSELEAVE and is then cancelled, so tracking has to
            /// be requested again after each leave.
            /// </summary>
            public const uint TmeLeave = 0x00000002;
            public const uint TrackMouseLeave = TmeLeave;
            public const int TransparentBackground = 1;
            /// <summary>
            /// Top and left are zero, so OR-ing them changes no format; they only name the default.
            /// </summary>
            public const int DrawTextTop = 0x00000000;
            public const int DrawTextLeft = 0x00000000;
            public const int DrawTextSingleLine = 0x00000020;
            /// <summary>
            /// With this flag DrawText draws nothing and only grows the rectangle to fit the text.
            /// </summary>
            public const int DrawTextCalculateRectangle = 0x00000400;
            public const int DrawTextNoPrefix = 0x00000800;
            public const int DrawTextEndEllipsis = 0x00008000;
            public const int SourceCopy = 0x00CC0020;
            public const int VkShift = 0x10;
            public const int VkControl = 0x11;
            public const int VkMenu = 0x12;
            public const int VkLWin = 0x5B;
            public const int VkRWin = 0x5C;

            /// <summary>
            /// A delegate handed to native code as a window procedure must stay referenced for as
            /// long as the window uses it, or the collector frees it and the next message crashes.
            /// </summary>
            public delegate IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

            [StructLayout(LayoutKind.Sequential)]
            public struct Rect
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Point
            {
                public int X;
                public int Y;
            }


            /// <summary>
            /// Layout must match Win32 PAINTSTRUCT: each bool marshals as a 4-byte BOOL and
            /// Reserved must be exactly 32 bytes, or BeginPaint writes past the struct.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PaintStruct
            {
                public IntPtr Hdc;
                public bool Erase;
                public Rect Paint;
                public bool Restore;
                public bool IncUpdate;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] Reserved;
            }

            /// <summary>
            /// Size must be set to Marshal.SizeOf of this struct before TrackMouseEvent, or the
            /// call fails.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct TrackMouseEventData
            {
                public uint Size;
                public uint Flags;
                public IntPtr Target;
                public uint HoverTime;
            }

            /// <summary>
            /// SetLastError lets Marshal.GetLastWin32Error explain a zero handle.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
                int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DestroyWindow(IntPtr hwnd);

            [DllImport("user32.dll")]
            public static extern IntPtr DefWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr CallWindowProc(IntPtr previous, IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);


            /// <summary>
            /// With GwlpWndProc this returns the previous procedure, which must be kept for
            /// CallWindowProc and restored before the window is destroyed.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
            public static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

            /// <summary>
            /// After a successful call the system owns the region, so it must not be passed to
            /// DeleteObject.
            /// </summary>
            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetWindowRgn(IntPtr hwnd, IntPtr region, [MarshalAs(UnmanagedType.Bool)] bool redraw);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ShowWindow(IntPtr hwnd, int command);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, ref Rect lParam);

            /// <summary>
            /// Both parameters marshal as pointers to ints that the receiving window writes.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hwnd, int msg, out int wParam, out int lParam);



            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool TranslateMessage(ref MSG message);

            [DllImport("user32.dll")]
            public static extern IntPtr DispatchMessage(ref MSG message);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetWindowText(IntPtr hwnd, string text);

            /// <summary>
            /// maxCount includes the terminating null: for a GetWindowTextLength of 5 the buffer
            /// needs 6.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern int GetWindowTextLength(IntPtr hwnd);



            [DllImport("user32.dll")]
            public static extern IntPtr SetFocus(IntPtr hwnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetFocus();

            [DllImport("user32.dll")]
            public static extern IntPtr SetCapture(IntPtr hwnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetCapture();

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ReleaseCapture();



            /// <summary>
            /// The high bit marks a key as down, so a negative result means pressed; for example
            /// 0xFF80 reads as -128.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern short GetKeyState(int virtualKey);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetCursorPos(out Point point);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ScreenToClient(IntPtr hwnd, ref Point point);



            [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
            public static extern IntPtr LoadCursor(IntPtr instance, IntPtr cursorName);

            [DllImport("user32.dll")]
            public static extern IntPtr SetCursor(IntPtr cursor);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool TrackMouseEvent(ref TrackMouseEventData data);

            /// <summary>
            /// 96 means 100% scaling; 144 gives a factor of 1.5. A zero result means the handle was
            /// not valid.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
            public static extern int GetWindowDpi(IntPtr hwnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetClientRect(IntPtr hwnd, out Rect rect);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, [MarshalAs(UnmanagedType.Bool)] bool erase);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool InvalidateRect(IntPtr hwnd, ref Rect rect, [MarshalAs(UnmanagedType.Bool)] bool erase);

            /// <summary>
            /// BeginPaint validates the update region; EndPaint must follow with the same struct.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern IntPtr BeginPaint(IntPtr hwnd, ref PaintStruct paint);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool EndPaint(IntPtr hwnd, ref PaintStruct paint);

            [DllImport("user32.dll")]
            public static extern int FillRect(IntPtr hdc, ref Rect rect, IntPtr brush);

            /// <summary>
            /// Every DC obtained here must go back through ReleaseDC with the same window handle.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern IntPtr GetDC(IntPtr hwnd);

            [DllImport("user32.dll")]
            public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool RedrawWindow(IntPtr hwnd, IntPtr updateRect, IntPtr updateRegion, int flags);

            /// <summary>
            /// Milliseconds; 0xFFFFFFFF when blinking is turned off.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern uint GetCaretBlinkTime();

            [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DrawTextW")]
            public static extern int DrawText(IntPtr hdc, string text, int length, ref Rect rect, int format);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

            /// <summary>
            /// Pass the window's DC, not the memory DC; a bitmap made from a fresh memory DC is a
            /// one-pixel monochrome bitmap.
            /// </summary>
            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

            [DllImport("gdi32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DeleteDC(IntPtr hdc);

            [DllImport("gdi32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DeleteObject(IntPtr handle);

            /// <summary>
            /// Returns the object previously selected; it has to be selected back before the memory
            /// DC or the new object is deleted.
            /// </summary>
            [DllImport("gdi32.dll")]
            public static extern IntPtr SelectObject(IntPtr hdc, IntPtr handle);


            /// <summary>
            /// The colour is a COLORREF laid out as 0x00BBGGRR, so pure red is 0x000000FF.
            /// </summary>
            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateSolidBrush(int color);


            [DllImport("gdi32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool BitBlt(IntPtr hdc, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

            [DllImport("gdi32.dll")]
            public static extern int SetTextColor(IntPtr hdc, int color);


            [DllImport("gdi32.dll")]
            public static extern int SetBkMode(IntPtr hdc, int mode);




            /// <summary>
            /// fit receives how many characters lie within maxExtent; System.Drawing.Size has the
            /// same two-int layout as SIZE.
            /// </summary>
            [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetTextExtentExPointW")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetTextExtentExPoint(IntPtr hdc, string text, int length, int maxExtent,
                out int fit, IntPtr dx, out System.Drawing.Size size);

        }
    }
}
