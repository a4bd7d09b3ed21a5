using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using System.Windows.Threading;

namespace ThymeApp
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private const int HWND_BROADCAST = 0xffff;
		private static readonly int thymeActivationMessage = RegisterWindowMessage("ActivateThyme");

		// Used to check if this is the only instance of our program running
		public static Mutex mutex;

		[DllImport("user32")]
		private static extern bool SendMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		[DllImport("user32")]
		private static extern int RegisterWindowMessage(string message);

		public void Application_Startup (object sender, StartupEventArgs e)
		{
			DispatcherUnhandledException += App_DispatcherUnhandledException;


			// Check if another instance of the program is running and quit in that case
			bool createdNew;
			// The mutex is requested already owned; createdNew is false when another process holds
			// the name, which is what marks a second launch.
			mutex = new Mutex(true, @"Local\Thyme", out createdNew);

			if (!createdNew)
			{
				//app is already running!
				Process currentProcess = Process.GetCurrentProcess();
				Process[] processList = Process.GetProcessesByName(currentProcess.ProcessName);

				// Look for the other process and activate it
				// Looking for a window with a specific name is unreliable
				Process process = null;
				foreach (var otherProcess in processList)
				{
					// The process list also holds this process, so it is skipped; the first other
					// match is taken.
					if (otherProcess.Id != currentProcess.Id)
					{
						process = otherProcess;
						break;
					}
				}


				// The broadcast is only sent when another copy is actually found; every top-level
				// window receives it, and only a window hooked on the same registered message
				// reacts.
				if (process != null)
				{
					// Pack the message into 2 ints
					SendMessage((IntPtr)HWND_BROADCAST, thymeActivationMessage, new IntPtr(0xCDCD), new IntPtr(0xEEEF));
				}

				Application.Current.Shutdown();
				return; // just in case it doesn't close immediately
			}


			bool startMinimized = false;
			// Any argument equal to "-startminimized" sets the flag and ends the loop early; the
			// comparison is case-sensitive.
			for (int i = 0; i != e.Args.Length  && !startMinimized; startMinimized |= e.Args[i] == "-startminimized", ++i) {}

			new Thyme();

			// Thyme's constructor may have put the app into the quitting state, in which case no
			// window is created or hooked.
			if (Thyme.AppState != Thyme.ThymeAppState.Quitting)
			{
				Thyme.UI.LoadInterface(!startMinimized);

				WindowInteropHelper interopHelper = new WindowInteropHelper(Thyme.UI);
				// The hook needs the window handle, so it can only be added after LoadInterface
				// has created the window.
				HwndSource.FromHwnd(interopHelper.Handle).AddHook(WndProc);
			}
		}

		private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// The registered message number is the same in every process that registers the same
			// name, so the second copy's broadcast matches here.
			if (msg == thymeActivationMessage)
			{
				Thyme.UI.SetActive(true);
			}

			return IntPtr.Zero;
		}

		void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// The exception is logged but Handled is left false, so the default crash behavior
			// still follows.
			Log.Exception(e.Exception);
		}
	}
}
