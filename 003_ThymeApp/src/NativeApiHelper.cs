using System;
using System.Runtime.InteropServices;

namespace ThymeApp
{
    /// <summary>
    /// Win32 window calls shared by the app.
    /// </summary>
    public static class NativeApiHelper
    {
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Windows lets only the foreground thread hand the foreground on, so the calling thread
        /// shares the input of the current foreground window while it raises hWnd. Returns whether
        /// hWnd became the foreground window.
        /// </summary>
        public static bool ForceForegroundWindow(IntPtr hWnd, bool restoreIfMinimized)
        {
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            if (restoreIfMinimized && IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE);
            }

            uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            uint currentThread = GetCurrentThreadId();
            bool attached = foregroundThread != 0 && foregroundThread != currentThread && AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                BringWindowToTop(hWnd);
                return SetForegroundWindow(hWnd);
            }
            finally
            {
                if (attached)
                {
                    AttachThreadInput(currentThread, foregroundThread, false);
                }
            }
        }
    }
}
