/*
 * Registers a system-wide hotkey with the Win32 RegisterHotKey call and turns its WM_HOTKEY
 * messages into a HotkeyFired event. The constructor converts the WPF key and modifier list into a
 * virtual-key code and modifier flags. It then registers at once under an id taken from the
 * object's hash code and subscribes to ComponentDispatcher.ThreadPreprocessMessage, which sees the
 * messages of the creating thread. Dispose, also reached from the finalizer, unsubscribes and
 * unregisters.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Forms;

namespace ThymeApp
{
    public sealed class WinHotkey : IDisposable
    {
        #region Private internal stuff
        private readonly int id;
        private bool isKeyRegistered;
        private readonly IntPtr handle;
        #endregion

        #region Events
        public event Action<KeysCombination> HotkeyFired;
        #endregion

        #region Constructors
        public WinHotkey(KeysCombination combination, Window window) : this(combination, new WindowInteropHelper(window))
        {
        }

        /// <summary>
        /// If the window has no handle yet, Handle is IntPtr.Zero; RegisterHotKey then binds the
        /// hotkey to the calling thread, whose messages still reach ThreadPreprocessMessage.
        /// </summary>
        public WinHotkey(KeysCombination combination, WindowInteropHelper window) : this(combination, window.Handle)
        {
        }

        public WinHotkey(KeysCombination combination, IntPtr windowHandle)
        {
            // default value 
            Keys key = System.Windows.Forms.Keys.None;
            ModifierKeys keyModifier = ModifierKeys.None;

            // you need to convert a Key to a VirtualKeyCode, and I'm inclined to believe that they're essentially identical
            Keys virtualKeyCode = (Keys)KeyInterop.VirtualKeyFromKey(combination.key);
            key = virtualKeyCode;

            // WPF ModifierKeys values (Alt 1, Control 2, Shift 4, Windows 8) equal the Win32
            // modifier flags, so the enum goes straight to RegisterHotKey.
            keyModifier = Utils.ConvertKeyListToModifierKeys(combination.modifierKeys);

            Combination = combination;
            Key = key;
            KeyModifier = keyModifier;
            // The same id is passed to RegisterHotKey and compared with the message's wParam,
            // which carries it back when the hotkey fires.
            this.id = GetHashCode();
            this.handle = windowHandle;

            RegisterHotkey();

            ComponentDispatcher.ThreadPreprocessMessage += ThreadPreprocessMessageMethod;
        }

        ~WinHotkey()
        {
            this.Dispose();
        }
        #endregion

        #region Public Properties
        public Keys Key { get; private set; }
        public ModifierKeys KeyModifier { get; private set; }
        public KeysCombination Combination { get; private set; }
        #endregion

        public void RegisterHotkey()
        {
            // Key.None maps to virtual key 0; such a hotkey is never registered, so there is no
            // exception and no event.
            if (Key == Keys.None) return;

            if (isKeyRegistered)
                this.UnregisterHotkey();            // Just in case.

            // register the hotkey, throw if any error
            isKeyRegistered = HotkeyWinApi.RegisterHotKey(handle, id, KeyModifier, Key);
            if (isKeyRegistered == false)
                throw new ApplicationException("Hotkey already in use");
        }
        public void UnregisterHotkey()
        {
            // The flag becomes the negation of success, so a failed unregister leaves it true and
            // the next RegisterHotkey unregisters again first.
            isKeyRegistered = !HotkeyWinApi.UnregisterHotKey(handle, id);
        }

        public void Dispose()
        {
            ComponentDispatcher.ThreadPreprocessMessage -= ThreadPreprocessMessageMethod;
            UnregisterHotkey();
        }

        private void ThreadPreprocessMessageMethod(ref MSG msg, ref bool handled)
        {
            // Skips messages an earlier handler consumed, and marks a matching one handled so
            // later handlers ignore it.
            if (handled == false)
                if (msg.message == HotkeyWinApi.WmHotkey && msg.wParam.ToInt32() == this.id)
                {
                    HotkeyFired?.Invoke(Combination);
                    
                    handled = true;
                }
        }

        public override string ToString()
        {
            return "Hotkey: " + KeyModifier.ToString() + " + " + Key.ToString();
        }
    }

    class HotkeyWinApi
    {
        // hotkey message to act on
        public const int WmHotkey = 0x0312;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, ModifierKeys fsModifiers, Keys vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
