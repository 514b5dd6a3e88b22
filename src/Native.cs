/*
 * Wraps the Win32 and DWM calls the main form needs: flashing the taskbar button, reading and
 * setting the foreground window, and switching the title bar to dark mode.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalvoNia
{
    static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public static void Flash(IntPtr hwnd)
        {
            var f = new FLASHWINFO();
            // FlashWindowEx requires cbSize to hold the structure's own size; a zero count and
            // timeout use the flags' default flashing behaviour.
            f.cbSize = (uint)Marshal.SizeOf(f);
            f.hwnd = hwnd;
            f.dwFlags = 0x0F; // FLASHW_ALL | FLASHW_TIMERNOFG
            f.uCount = 0;
            f.dwTimeout = 0;
            FlashWindowEx(ref f);
        }

        public static void DarkTitleBar(IntPtr hwnd, bool dark)
        {
            int v = dark ? 1 : 0;
            try
            {
                // atrybut 20 (Win10 2004+/Win11); 19 to wcześniejsze wersje testowe
                if (DwmSetWindowAttribute(hwnd, 20, ref v, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref v, sizeof(int));
            }
            catch { }
        }
    }
}
