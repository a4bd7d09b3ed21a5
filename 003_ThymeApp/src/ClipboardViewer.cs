using CSWPFClipboardViewer;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace ThymeApp
{
	/// <summary>
	/// Joins the Win32 clipboard viewer chain through the owner window. ClipboardChanged fires on
	/// each WM_DRAWCLIPBOARD.
	/// </summary>
	public class ClipboardViewer
	{
		private const int WM_DRAWCLIPBOARD = 0x0308;
		private const int WM_CHANGECBCHAIN = 0x030D;

		private WindowInteropHelper interopHelper;
		private IntPtr hWndNextViewer;
		public Action ClipboardChanged;
		private HwndSource hWndSource;

		public ClipboardViewer(Window owner)
		{
			interopHelper = new WindowInteropHelper(owner);

			// The window handle exists only once the window has loaded, so hooking waits for
			// Loaded.
			if (owner.IsLoaded)
			{
				InitCBViewer();
			}
			else
			{
				owner.Loaded += (sender, e) => {
					InitCBViewer();
				};
			}

			// Leaving the chain on close keeps later viewers receiving clipboard messages.
			owner.Closing += (object sender, CancelEventArgs e) => {
				CloseCBViewer();
			};
		}

		private void InitCBViewer()
		{
			// Failures are swallowed. The viewer then simply raises no events.
			try
			{
				hWndSource = HwndSource.FromHwnd(interopHelper.Handle);
				hWndSource.AddHook(WinProc); // start processing window messages
				hWndNextViewer = Win32.SetClipboardViewer(hWndSource.Handle); // set this window as a viewer
			}
			catch
			{ }
		}

		private void CloseCBViewer()
		{
			try
			{
				// remove this window from the clipboard viewer chain
				Win32.ChangeClipboardChain(hWndSource.Handle, this.hWndNextViewer);
				hWndNextViewer = IntPtr.Zero;
				hWndSource.RemoveHook(WinProc);
			}
			catch
			{ }
		}

		private IntPtr WinProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
				case WM_DRAWCLIPBOARD:
					if (ClipboardChanged != null)
					{
						ClipboardChanged();
					}
					// Every viewer must forward this message, or viewers after it in the chain
					// stop being notified.
					Win32.SendMessage(this.hWndNextViewer, msg, wParam, lParam); // pass the message to the next viewer
					break;
				case WM_CHANGECBCHAIN:
					// wParam is the window leaving the chain, and lParam is its successor.
					if (wParam == this.hWndNextViewer)
					{
						// clipboard viewer chain changed, need to fix it.
						this.hWndNextViewer = lParam;
					}
					else if (this.hWndNextViewer != IntPtr.Zero)
					{
						// pass the message to the next viewer.
						Win32.SendMessage(hWndNextViewer, msg, wParam, lParam);
					}
					break;
			}

			// handled is never set, so these messages also reach the window's normal processing.
			return IntPtr.Zero;
		}
	}
}
