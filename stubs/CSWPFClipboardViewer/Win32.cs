// Stand-in for CSWPFClipboardViewer.Win32 from the CSWPFClipboardViewer sample (code, not a package): the
// user32 calls that join, leave and pass on messages in the clipboard viewer chain.
using System;
using System.Runtime.InteropServices;

namespace CSWPFClipboardViewer
{
    public static class Win32
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
