/*
 * Flashes a window's taskbar button (FlashWindowEx) until the window comes to the foreground;
 * a count of 0 stops the flashing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DORDETEC.Main
{
    public static class FlashWindow
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            /// <summary>
            /// Leaving dwTimeout at 0 makes the flash rate follow the system cursor blink rate.
            /// </summary>
            public uint dwTimeout;
        }

        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public static bool Flash(Window w, uint count)
        {
            FLASHWINFO fi = new FLASHWINFO();
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            // The handle is IntPtr.Zero until the window's native window exists, for example
            // before it is shown.
            fi.hwnd = new WindowInteropHelper(w).Handle;
            // For a nonzero count, the flags combine to 3 | 12 = 15.
            fi.dwFlags = count == 0 ? FLASHW_STOP : FLASHW_ALL | FLASHW_TIMERNOFG;
            fi.uCount = count;
            // The returned bool tells whether the window was drawn as active before the call, not
            // whether flashing started.
            return FlashWindowEx(ref fi);
        }
    }
}
