/*
 * The user32 and gdi32 calls the layered forms and the launch manager make: device contexts and
 * UpdateLayeredWindow for drawing, WM_COPYDATA for talking to the game, and the window calls that
 * find another launcher's window and host the game's window.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MiniLaunch.Classes.Core
{
    public static class Win32
    {
        /// <summary>
        /// Message number the start form receives from the game; lParam points at a COPYDATASTRUCT,
        /// as the tests' Send builds it.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// AC_SRC_OVER in BlendOp with AC_SRC_ALPHA in AlphaFormat makes UpdateLayeredWindow blend
        /// by the bitmap's own per-pixel alpha, which it expects premultiplied; ULW_ALPHA is the
        /// dwFlags value that selects this blend.
        /// </summary>
        public const byte AC_SRC_OVER = 0x00;
        public const byte AC_SRC_ALPHA = 0x01;
        public const int ULW_ALPHA = 0x00000002;

        /// <summary>
        /// Sequential layout keeps the fields in the order the native SIZE and POINT have, which
        /// UpdateLayeredWindow reads by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Size
        {
            public int cx;
            public int cy;

            public Size(int cx, int cy)
            {
                this.cx = cx;
                this.cy = cy;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int x;
            public int y;

            public Point(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes adjacent, the 4-byte layout of the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        /// <summary>
        /// dwData carries the message code (1501, 3001, 10001...), lpData the payload of cbData bytes
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Callback for EnumWindows, called once per top-level window; returning false stops the
        /// enumeration.
        /// </summary>
        public delegate bool WindowEnumProc(IntPtr hwnd, IntPtr lparam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// pptDst is the window's new screen position, psize its size and pprSrc the origin in
        /// hdcSrc, the memory DC that holds the bitmap.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
            IntPtr hdcSrc, ref Point pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        /// <summary>
        /// With WM_COPYDATA the system copies cbData bytes from lpData into the receiving process,
        /// which may read them only during the call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(WindowEnumProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Returns the thread id and writes the owning process id into lpdwProcessId.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);
    }
}
