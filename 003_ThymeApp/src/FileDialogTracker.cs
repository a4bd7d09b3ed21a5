/*
 * Tracks which common file-open or save dialog is currently showing and can push a folder path
 * into it. Start installs an out-of-context WinEvent hook for window show and destroy events from
 * other processes. The callback arms a #32770 window that holds a shell view or a file-name edit,
 * and disarms it when that handle is destroyed, raising ArmedChanged on each change.
 * NavigateToFolder rechecks the armed handle, turns a file path into its folder and brings the
 * dialog forward. It then fills the file-name box and accepts it, trying UI Automation first and
 * Win32 messages second. All state lives in static fields shared by the hook callback and callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace ThymeApp
{
    /// <summary>
    /// Watches the desktop for file-open/save dialogs ("Common File Dialog" 32770 windows)
    /// and exposes the currently open one so Thyme can offer a "Quick Switch" jump — typing
    /// a folder into the dialog's file-name box — without the user having to drag anything.
    /// </summary>
    public static class FileDialogTracker
    {
        // --- Win32 constants ---
        private const uint WM_SETTEXT = 0x000C;
        private const uint WM_COMMAND = 0x0111;
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const int VK_RETURN = 0x0D;
        private const int IDOK = 1;

        // Standard control IDs used by comdlg32.dll's open/save dialogs.
        private const int CMB13_FILENAME_ID = 0x047C; // 1148: combo-box hosting the file-name edit
        private const int EDT1_FILENAME_ID = 0x0480;  // 1152: plain file-name edit (older dialog layout)

        private const string DIALOG_CLASS = "#32770";
        private const string COMBO_BOX_EX_CLASS = "ComboBoxEx32";
        private const string COMBO_BOX_CLASS = "ComboBox";
        private const string EDIT_CLASS = "Edit";
        private const string SHELL_VIEW_CLASS = "SHELLDLL_DefView";

        /// <summary>
        /// The hook range runs from DESTROY to SHOW, and these two ids are adjacent, so exactly
        /// these two event types reach WinEventCallback.
        /// </summary>
        private const uint EVENT_OBJECT_DESTROY = 0x8001;
        private const uint EVENT_OBJECT_SHOW = 0x8002;
        private const int OBJID_WINDOW = 0;
        private const int CHILDID_SELF = 0;
        private const uint WINEVENT_OUTOFCONTEXT = 0;
        private const uint WINEVENT_SKIPOWNPROCESS = 2;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        private delegate void WinEventDelegate(
            IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject,
            int idChild, uint dwEventThread, uint dwmsEventTime);

        // --- user32.dll imports ---
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [DllImport("user32.dll")]
        private static extern int GetDlgCtrlID(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hwndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(
            uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
            WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        /// <summary>
        /// Kept in a static field so the garbage collector cannot collect the delegate while native
        /// code still holds the callback pointer given to SetWinEventHook.
        /// </summary>
        private static WinEventDelegate _winEventDelegate;
        private static IntPtr _hook = IntPtr.Zero;

        /// <summary>
        /// Handle of the dialog that navigation acts on, where zero means disarmed. It is written
        /// by Arm and Disarm from the hook callback and read by IsArmed and NavigateToFolder.
        /// </summary>
        private static IntPtr _armedDialog = IntPtr.Zero;
        /// <summary>
        /// Used only for the log line in Arm, and cleared again in Disarm.
        /// </summary>
        private static string _armedProcessName;

        /// <summary>Fires when the tracked file dialog opens or closes.</summary>
        public static event Action<bool> ArmedChanged;

        /// <summary>
        /// Revalidates on every read because a handle can outlive its window or be reused by an
        /// unrelated window before the destroy event arrives. Unlike NavigateToFolder, a failed
        /// check here does not disarm.
        /// </summary>
        public static bool IsArmed => _armedDialog != IntPtr.Zero && IsWindow(_armedDialog) && IsFileDialogWindow(_armedDialog);

        public static void Start()
        {
            // Repeated Start calls, for example SetEnabled(true) twice, return here instead of
            // installing a second hook.
            if (_hook != IntPtr.Zero) return;
            _winEventDelegate = WinEventCallback;
            // Process and thread ids of 0 select every process and thread. With
            // WINEVENT_OUTOFCONTEXT the callback runs on the thread that called Start, so that
            // thread needs a message loop for events to arrive.
            _hook = SetWinEventHook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_SHOW, IntPtr.Zero, _winEventDelegate, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
            if (_hook == IntPtr.Zero)
            {
                Log.Warning("FileDialogTracker: failed to install WinEvent hook; Quick Switch will be unavailable.");
                // _hook stays zero after a failed install, so a later Start call tries again.
                _winEventDelegate = null;
            }
        }

        public static void Stop()
        {
            if (_hook != IntPtr.Zero)
            {
                UnhookWinEvent(_hook);
                _hook = IntPtr.Zero;
            }
            // The delegate is released only after unhooking, so no callback can arrive for a
            // collected delegate.
            _winEventDelegate = null;
            // If a dialog was armed, this raises ArmedChanged(false), so listeners learn that
            // tracking has stopped.
            Disarm();
        }

        public static void SetEnabled(bool enabled)
        {
            if (enabled) Start(); else Stop();
        }

        /// <summary>
        /// Types <paramref name="path"/> (a folder or file; if a file, its parent directory is used)
        /// into the currently tracked file dialog's name box and activates it. Returns true on success;
        /// on failure (dialog gone, no filename control found, etc.) the caller should fall back to
        /// copying the path to the clipboard.
        /// </summary>
        public static bool NavigateToFolder(string path)
        {
            // A missing dialog or an empty path fails fast without touching any window, and the
            // false result sends the caller to its fallback.
            if (_armedDialog == IntPtr.Zero || string.IsNullOrEmpty(path))
            {
                Log.Warning("FileDialogTracker: NavigateToFolder aborted (no armed dialog or empty path).");
                return false;
            }
            // The handle may be stale, or reused by a non-dialog window, if the destroy event was
            // missed. It is checked again here and cleared when it no longer qualifies.
            if (!IsWindow(_armedDialog) || !IsFileDialogWindow(_armedDialog))
            {
                Disarm();
                return false;
            }

            // Example: C:\Docs\a.txt resolves to C:\Docs, while a path that exists as neither a
            // file nor a folder yields null.
            string folder = ResolveFolder(path);
            if (folder == null)
            {
                Log.Warning($"FileDialogTracker: could not resolve folder for '{path}'.");
                return false;
            }
            // Forward slashes become backslashes, for example C:/Docs becomes C:\Docs, before the
            // text is typed into the name box.
            folder = folder.Replace('/', '\\');

            // Both attempts work on this local copy, so they target the same handle even if
            // _armedDialog changes meanwhile.
            IntPtr dialog = _armedDialog;
            NativeApiHelper.ForceForegroundWindow(dialog, false);

            // Primary: UI Automation (modern common file dialogs are largely owner-drawn),
            // then Win32 messages as a second attempt for older dialog layouts.
            if (TryNavigateViaUiAutomation(dialog, folder))
            {
                return true;
            }
            // This runs only when the UIA path returned false. It never runs after a UIA attempt
            // that reported success, which avoids accepting the dialog twice.
            if (TryNavigateViaWin32(dialog, folder))
            {
                return true;
            }

            Log.Warning($"FileDialogTracker: navigation failed for '{folder}' (UIA and Win32 both failed).");
            return false;
        }

        private static void WinEventCallback(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            // Only events for whole windows matter. Show and destroy events for child objects or
            // accessible sub-elements are ignored here.
            if (idObject != OBJID_WINDOW || idChild != CHILDID_SELF || hwnd == IntPtr.Zero)
            {
                return;
            }

            if (eventType == EVENT_OBJECT_DESTROY)
            {
                // The destruction of any other window, including a child of the armed dialog,
                // leaves the armed state unchanged.
                if (hwnd == _armedDialog)
                {
                    Disarm();
                }
                return;
            }

            // A newly shown file dialog replaces whatever was armed before, with no separate false
            // notification for the old one.
            if (eventType == EVENT_OBJECT_SHOW && IsFileDialogWindow(hwnd))
            {
                Arm(hwnd);
            }
        }

        private static void Arm(IntPtr hwnd)
        {
            _armedDialog = hwnd;
            // A pid of 0 skips the process query. A process that has already exited makes
            // GetProcessById throw, which leaves the name null.
            GetWindowThreadProcessId(hwnd, out uint pid);
            try { _armedProcessName = pid > 0 ? Process.GetProcessById((int)pid)?.ProcessName : null; }
            catch { _armedProcessName = null; }
            Log.Info($"FileDialogTracker: armed dialog from {_armedProcessName}");
            ArmedChanged?.Invoke(true);
        }

        private static void Disarm()
        {
            // The early return makes Disarm idempotent, so ArmedChanged(false) fires at most once
            // per armed dialog.
            if (_armedDialog == IntPtr.Zero) return;
            _armedDialog = IntPtr.Zero;
            _armedProcessName = null;
            ArmedChanged?.Invoke(false);
        }

        private static bool IsFileDialogWindow(IntPtr hWnd)
        {
            // The #32770 class alone also matches message boxes and ordinary dialogs. The window
            // must therefore also contain a shell folder view or a file-name edit.
            if (hWnd == IntPtr.Zero || GetClassNameOf(hWnd) != DIALOG_CLASS) return false;
            return HasChildOfClass(hWnd, SHELL_VIEW_CLASS) || FindFilenameEditControl(hWnd) != IntPtr.Zero;
        }

        private static string GetClassNameOf(IntPtr hWnd)
        {
            // 256 characters covers the Win32 class-name limit. A failed call leaves the builder
            // empty, so the result is an empty string, never null.
            StringBuilder sb = new StringBuilder(256);
            GetClassName(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        private static bool HasChildOfClass(IntPtr hWnd, string targetClass)
        {
            bool found = false;
            // EnumChildWindows walks all descendants, not only direct children, and returning
            // false stops the walk at the first match.
            EnumChildWindows(hWnd, (child, param) =>
            {
                if (GetClassNameOf(child) == targetClass)
                {
                    found = true;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>Locates the file-name <c>Edit</c> control inside a common file dialog, unwrapping the
        /// usual ComboBoxEx32 / ComboBox hosting layers down to the <c>Edit</c> child.</summary>
        private static IntPtr FindFilenameEditControl(IntPtr dialogHandle)
        {
            // The known control ids are tried first. GetDlgItem searches only direct children of
            // the dialog, so nested layouts fall through to the enumeration below.
            IntPtr candidate = GetDlgItem(dialogHandle, CMB13_FILENAME_ID);
            if (candidate == IntPtr.Zero)
            {
                candidate = GetDlgItem(dialogHandle, EDT1_FILENAME_ID);
            }

            if (candidate == IntPtr.Zero)
            {
                IntPtr preferred = IntPtr.Zero;
                IntPtr lastComboEx = IntPtr.Zero;
                // Scans every ComboBoxEx32 descendant. One carrying the file-name id wins,
                // otherwise the last one seen in enumeration order is used.
                EnumChildWindows(dialogHandle, (child, param) =>
                {
                    if (GetClassNameOf(child) != COMBO_BOX_EX_CLASS) return true;
                    lastComboEx = child;
                    if (GetDlgCtrlID(child) == CMB13_FILENAME_ID) preferred = child;
                    return true;
                }, IntPtr.Zero);
                candidate = preferred != IntPtr.Zero ? preferred : lastComboEx;
            }

            // A candidate from either path is unwrapped to its inner Edit, and a candidate of any
            // other class yields zero.
            return candidate != IntPtr.Zero ? ResolveToEdit(candidate) : IntPtr.Zero;
        }

        /// <summary>Returns the <c>Edit</c> window for a control that is either an <c>Edit</c> itself
        /// or a ComboBoxEx32 / ComboBox host; otherwise zero.</summary>
        private static IntPtr ResolveToEdit(IntPtr control)
        {
            string className = GetClassNameOf(control);
            if (className == EDIT_CLASS)
            {
                return control;
            }
            if (className == COMBO_BOX_EX_CLASS || className == COMBO_BOX_CLASS)
            {
                // A ComboBoxEx32 wraps a ComboBox that wraps the Edit. An Ex host therefore needs
                // two FindWindowEx hops and a plain ComboBox needs one, and each hop looks only at
                // direct children.
                IntPtr comboBox = className == COMBO_BOX_CLASS
                    ? control
                    : FindWindowEx(control, IntPtr.Zero, COMBO_BOX_CLASS, null);
                if (comboBox == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                return FindWindowEx(comboBox, IntPtr.Zero, EDIT_CLASS, null);
            }
            return IntPtr.Zero;
        }

        /// <summary>Locates the file-name edit as a UIA element. Modern file dialogs are
        /// owner-drawn enough that the legacy window-message path is unreliable; the UIA editable
        /// control remains addressable through the accessibility tree.</summary>
        private static AutomationElement FindFilenameAutomationElement(AutomationElement dialog)
        {
            try
            {
                // The id lookups come first because they are the most specific. An element found
                // by id is accepted only if it exposes ValuePattern, so a non-editable match falls
                // through to the next id.
                AutomationElement byId = dialog.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    AutomationElement.AutomationIdProperty, CMB13_FILENAME_ID.ToString()));
                if (byId != null && SupportsValue(byId))
                {
                    return PreferEditableChild(byId);
                }

                byId = dialog.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    AutomationElement.AutomationIdProperty, EDT1_FILENAME_ID.ToString()));
                if (byId != null && SupportsValue(byId))
                {
                    return PreferEditableChild(byId);
                }
            }
            catch { }

            // Any failure in the id lookup above is swallowed, so this broader scan runs whenever
            // no id match was returned.
            AutomationElement fallback = null;
            try
            {
                Condition editable = new OrCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox));
                AutomationElementCollection elements = dialog.FindAll(TreeScope.Descendants, editable);
                foreach (AutomationElement element in elements)
                {
                    // Disabled elements and elements without ValuePattern are skipped. Any element
                    // whose name or automation id contains Search is excluded from both the
                    // immediate match and the fallback.
                    if (!SupportsValue(element) || !element.Current.IsEnabled) continue;
                    string name = element.Current.Name ?? string.Empty;
                    string automationId = element.Current.AutomationId ?? string.Empty;
                    if (name.IndexOf("Search", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        automationId.IndexOf("Search", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    // A name containing File, or the file-name id, returns at once. Otherwise the
                    // last qualifying element in FindAll order becomes the fallback, so null comes
                    // back only when none qualify or the scan throws first.
                    if (name.IndexOf("File", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        automationId == CMB13_FILENAME_ID.ToString())
                    {
                        return PreferEditableChild(element);
                    }
                    fallback = PreferEditableChild(element);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"FileDialogTracker: UIA filename scan failed: {ex.Message}");
            }

            return fallback;
        }

        private static bool SupportsValue(AutomationElement element)
        {
            try
            {
                // Any UIA error, such as an element that is no longer available, counts as not
                // supporting the pattern.
                return element.TryGetCurrentPattern(ValuePattern.Pattern, out _);
            }
            catch
            {
                return false;
            }
        }

        private static AutomationElement PreferEditableChild(AutomationElement element)
        {
            if (element == null) return null;
            try
            {
                // For a combo box, the method descends to its first descendant Edit that exposes
                // ValuePattern. When none is found or UIA throws, the element itself is returned.
                if (element.Current.ControlType == ControlType.ComboBox)
                {
                    AutomationElement edit = element.FindFirst(TreeScope.Descendants, new PropertyCondition(
                        AutomationElement.ControlTypeProperty, ControlType.Edit));
                    if (edit != null && SupportsValue(edit)) return edit;
                }
            }
            catch { }
            return element;
        }

        private static bool TryInvokeOkButton(AutomationElement dialog)
        {
            try
            {
                // Finds the OK/Open button by the automation id string of IDOK and presses it
                // through InvokePattern. It returns false if the button is missing, cannot be
                // invoked, or UIA throws.
                AutomationElement ok = dialog.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    AutomationElement.AutomationIdProperty, IDOK.ToString()));
                if (ok != null && ok.TryGetCurrentPattern(InvokePattern.Pattern, out var p))
                {
                    ((InvokePattern)p).Invoke();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"FileDialogTracker: Invoke OK failed: {ex.Message}");
            }
            return false;
        }

        private static bool TryNavigateViaUiAutomation(IntPtr dialogHandle, string folder)
        {
            try
            {
                // FromHandle throws for an invalid handle. The outer catch turns that into false,
                // which lets the Win32 path take its turn.
                AutomationElement dialog = AutomationElement.FromHandle(dialogHandle);
                if (dialog == null) return false;

                AutomationElement filenameElement = FindFilenameAutomationElement(dialog);
                if (filenameElement == null) return false;

                if (!filenameElement.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern))
                    return false;
                ((ValuePattern)valuePattern).SetValue(folder);

                // Focus is best effort, and a failure here does not stop navigation.
                try { filenameElement.SetFocus(); } catch { }

                // Enter activates the "Open" default. Post WM_KEYDOWN / WM_KEYUP directly to the
                // dialog's child window so the native accept path runs; falls back to Invoke on the
                // OK button if the native child handle is unavailable.
                IntPtr editHwnd = IntPtr.Zero;
                // NativeWindowHandle is 0 for an element without its own window, which sends the
                // flow to the OK-button invoke instead.
                try { editHwnd = new IntPtr(filenameElement.Current.NativeWindowHandle); }
                catch { editHwnd = IntPtr.Zero; }

                if (editHwnd != IntPtr.Zero)
                {
                    // The keys are posted rather than sent, so this call does not wait for the
                    // dialog. True is returned once both messages are queued, whatever the dialog
                    // then does with them.
                    PostMessage(editHwnd, WM_KEYDOWN, new IntPtr(VK_RETURN), IntPtr.Zero);
                    PostMessage(editHwnd, WM_KEYUP, new IntPtr(VK_RETURN), IntPtr.Zero);
                    return true;
                }

                return TryInvokeOkButton(dialog);
            }
            catch (Exception ex)
            {
                Log.Warning($"FileDialogTracker: UI Automation navigation failed: {ex.Message}");
                return false;
            }
        }

        private static bool TryNavigateViaWin32(IntPtr dialogHandle, string folder)
        {
            // This path needs a real Edit window, located through the control ids or through
            // ComboBoxEx32 enumeration. Without one it returns false.
            IntPtr editControl = FindFilenameEditControl(dialogHandle);
            if (editControl == IntPtr.Zero)
            {
                return false;
            }

            // Windows marshals WM_SETTEXT text across process boundaries, so passing a local
            // string works on another process's edit control.
            SendMessage(editControl, WM_SETTEXT, IntPtr.Zero, folder);

            // The combo host gets the same text too when the file-name id names a window other
            // than the edit itself.
            IntPtr comboBoxEx = GetDlgItem(dialogHandle, CMB13_FILENAME_ID);
            if (comboBoxEx != IntPtr.Zero && comboBoxEx != editControl)
            {
                SendMessage(comboBoxEx, WM_SETTEXT, IntPtr.Zero, folder);
            }

            // Accept is fired once, by the OK command: a second accept would act on the dialog
            // after it has navigated and could confirm it.
            IntPtr okButton = GetDlgItem(dialogHandle, IDOK);
            if (okButton != IntPtr.Zero)
            {
                // WM_COMMAND with IDOK in wParam and the button handle in lParam acts like a click
                // on OK. Without a button, lParam 0 is sent, as for a menu or accelerator command.
                SendMessage(dialogHandle, WM_COMMAND, new IntPtr(IDOK), okButton);
            }
            else
            {
                SendMessage(dialogHandle, WM_COMMAND, new IntPtr(IDOK), IntPtr.Zero);
            }

            // True means the messages were sent, not that the dialog has navigated.
            return true;
        }

        /// <summary>If <paramref name="path"/> is an existing folder, returns it; if it is an existing
        /// file, returns the file's parent folder; otherwise null.</summary>
        private static string ResolveFolder(string path)
        {
            try
            {
                // Checking Directory.Exists first returns a folder unchanged. Any exception from
                // either check is logged and treated like a path that does not exist.
                if (Directory.Exists(path)) return path;
                if (File.Exists(path)) return Path.GetDirectoryName(path);
            }
            catch (Exception ex)
            {
                Log.Warning($"FileDialogTracker: failed to resolve folder for '{path}': {ex.Message}");
            }
            return null;
        }
    }
}
