/*
 * Turns typed input into Windows system actions: the recycle bin, power states, lock, screen
 * saver, display, mute, closing or killing apps, listing, opening and ejecting drives, and running
 * a command-line command. UpdateTriggers maps phrases to group numbers taken from
 * WinCommandsReactionType. Query passes each matched trigger to Reply, which builds replies whose
 * payload is that enum value, a drive operation or a command string. ReplyAsync builds kill
 * replies that carry a group of processes. Select then dispatches on the payload's runtime type
 * and performs the action through shell processes or the Win32 calls declared at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace ThymeApp
{
    class ReactionWinCommands : ReactionBase
    {
        public enum SpecialHandles
        {
            HWND_DESKTOP,
            /// <summary>
            /// 0xFFFF is the Win32 broadcast handle; TurnOnScreenSaver passes the same value as a
            /// raw IntPtr.
            /// </summary>
            HWND_BROADCAST = 0xFFFF
        };

        private const uint WM_SYSCOMMAND = 0x0112;
        private const uint SC_SCREENSAVE = 0xF140;
        /// <summary>
        /// For SC_MONITORPOWER the lParam chooses the power state; TurnOffMonitors passes 2, which
        /// Windows treats as off.
        /// </summary>
        private const uint SC_MONITORPOWER = 0xF170;
        /// <summary>
        /// This is the mute command already shifted into the high word of lParam, where
        /// WM_APPCOMMAND expects the command code.
        /// </summary>
        private const int APPCOMMAND_VOLUME_MUTE = 0x80000;
        private const int WM_APPCOMMAND = 0x319;

        private static uint WM_CLOSE = 0x0010;

        /// <summary>
        /// The values double as trigger group numbers and, boxed, as reply payloads that Select
        /// casts back. Any is -1, so the catch-all trigger cannot collide with a real command.
        /// </summary>
        private enum WinCommandsReactionType
        {
            Any = -1,
            OpenRecycleBin = 0,
            EmptyRecycleBin = 1,
            ShutDown = 2,
            Reboot = 3,
            Sleep = 4,
            Hibernate = 5,
            Lock = 6,
            ScreenSaver = 7,
            TurnOffDisplay = 8,
            Mute = 9,
            CloseAllApps = 10,
            Kill = 11,
            Drive = 12,
            EjectDrive = 13,
            EjectAllDrives = 14,
            LaunchCmdCommand = 15,
        }

        /// <summary>
        /// Payload for drive replies: the drive, plus whether selecting it ejects it (true, from an
        /// Eject query) or opens it in the shell.
        /// </summary>
        private class DriveInfoOperation
        {
            public DriveInfo drive;
            public bool ejectByDefault;

            public DriveInfoOperation(DriveInfo info, bool ejectByDefault)
            {
                drive = info;
                this.ejectByDefault = ejectByDefault;
            }
        }

        public override void Init()
        {
            DisplayName = "Windows Commands";
            DisplayDescription = "Execute Windows-related commands";
            InternalName = "windowsCommands";
        }

        public override void UpdateTriggers()
        {
            // Several phrases share one group. "Recycle bin" and "Trash" each appear twice, so one
            // input yields both the open and the empty reply. The last, keyless trigger carries
            // group Any, which Reply turns into a drive search by volume label.
            SetTriggers(
                new RTrigger("Recycle bin", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.OpenRecycleBin),
                new RTrigger("Trash", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.OpenRecycleBin),
                new RTrigger("Recycle bin", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.EmptyRecycleBin),
                new RTrigger("Trash", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.EmptyRecycleBin),
                new RTrigger("Empty recycle bin", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.EmptyRecycleBin),
                new RTrigger("Shut down", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.ShutDown),
                new RTrigger("Reboot", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Reboot),
                new RTrigger("Restart", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Reboot),
                new RTrigger("Sleep", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Sleep),
                new RTrigger("Hibernate", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Hibernate),
                new RTrigger("Lock", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Lock),
                new RTrigger("Screen saver", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.ScreenSaver),
                new RTrigger("Turn off display", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.TurnOffDisplay),
                new RTrigger("Display", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.TurnOffDisplay),
                new RTrigger("Mute", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Mute),
                new RTrigger("Toggle mute", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.Mute),
                new RTrigger("Close all apps", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.CloseAllApps),
                new RTrigger("Quit all apps", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, (int)WinCommandsReactionType.CloseAllApps),
                new RTrigger("Kill", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, (int)WinCommandsReactionType.Kill,true),
                new RTrigger("Force quit", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, (int)WinCommandsReactionType.Kill, true),
                new RTrigger("Drives", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, (int)WinCommandsReactionType.Drive),
                new RTrigger("Disks", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, (int)WinCommandsReactionType.Drive),
                new RTrigger("Eject", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, (int)WinCommandsReactionType.EjectDrive),
                new RTrigger("Eject All", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, (int)WinCommandsReactionType.EjectAllDrives),
                new RTrigger("$", RTrigger.KeyType.InputStartsWithKey, RPriority.Normal, (int)WinCommandsReactionType.LaunchCmdCommand),
                new RTrigger() { group = (int)WinCommandsReactionType.Any });
        }

        /// <summary>
        /// Only the Normal priority pass produces replies. Every matching trigger adds its own, so
        /// input that matches several triggers gets several replies.
        /// </summary>
        public override void Query(string inputString, ref SmartList<RReply> targetList, RPriority priority)
        {
            if (priority == RPriority.Normal)
            {
                for (int a = 0; a < triggers.Length; a++)
                {
                    if (triggers[a].IsTriggered(inputString))
                    {
                        Reply(inputString, ref targetList, triggers[a]);
                    }
                }
            }
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            // Kill has no case in the switch below; its replies come only from ReplyAsync.
            WinCommandsReactionType type = (WinCommandsReactionType)activeTrigger.group;
            string typeFilter = null;

            // The catch-all trigger reuses the drive listing with the whole input as a label
            // filter, e.g. input "backup" lists only drives whose volume label contains "backup".
            if(type == WinCommandsReactionType.Any)
            {
                type = WinCommandsReactionType.Drive;
                typeFilter = inputString;
            }

            switch (type)
            {
                case WinCommandsReactionType.OpenRecycleBin:
                    targetList.Add(new RReply("Open recycle bin", "Did you throw away something?", Thyme.Images.GetLocalImage("recycle"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.EmptyRecycleBin:
                    targetList.Add(new RReply("Empty recycle bin", "Remember to keep the world clean", Thyme.Images.GetLocalImage("recycle"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.ShutDown:
                    targetList.Add(new RReply("Shut down", "Bye bye", Thyme.Images.GetLocalImage("shutdown"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.Reboot:
                    targetList.Add(new RReply("Reboot", "I'll be back soon", Thyme.Images.GetLocalImage("reboot"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.Sleep:
                    targetList.Add(new RReply("Sleep", "Zzz", Thyme.Images.GetLocalImage("sleep"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.Hibernate:
                    targetList.Add(new RReply("Hibernate", "Freeze!", Thyme.Images.GetLocalImage("hibernate"), activeTrigger.priority, type, this));
                    break;             
              
                case WinCommandsReactionType.Lock:
                    targetList.Add(new RReply("Lock", "Lock or switch account", Thyme.Images.GetLocalImage("lockPC"), activeTrigger.priority, type, this));
                    break;                    
                
                case WinCommandsReactionType.ScreenSaver:
                    targetList.Add(new RReply("Screen saver", "Idle desktop is boring", Thyme.Images.GetLocalImage("screensaver"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.TurnOffDisplay:
                    targetList.Add(new RReply("Turn off display", "Idle desktop is boring", Thyme.Images.GetLocalImage("turnOffDisplay"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.Mute:
                    targetList.Add(new RReply("Toggle mute", "Too much noise?", Thyme.Images.GetLocalImage("toggleMuteOff"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.CloseAllApps:
                    targetList.Add(new RReply("Close all apps", "Let's clean this mess.", Thyme.Images.GetLocalImage("closeAllApps"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.EjectDrive:
                case WinCommandsReactionType.Drive:
                    // Any exception, such as reading the size of a drive that is not ready, ends
                    // the listing silently and keeps the replies added so far.
                    try
                    {
                        // Eject mode lists only removable drives; open mode lists every drive.
                        bool ejectByDefault = (type == WinCommandsReactionType.EjectDrive);
                        foreach (DriveInfo info in DriveInfo.GetDrives())
                        {
                            if (!ejectByDefault || (info.DriveType == DriveType.Removable))
                            {
                                if (typeFilter == null || Utils.StringContains(info.VolumeLabel, typeFilter, false))
                                {
                                    // Bytes become GB by dividing by 1024³ and rounding to two
                                    // places: 512,110,190,592 bytes gives 476.94.
                                    double totalSpace = Math.Round(info.TotalSize / (1024.0 * 1024.0 * 1024.0), 2);
                                    double freeSpace = Math.Round(info.TotalFreeSpace / (1024.0 * 1024.0 * 1024.0), 2);

                                    string label = $"{info.Name}   |   {freeSpace} GB free of {totalSpace} GB   |   ";
                                    label += ejectByDefault ? "Select to eject" : "Select to open";

                                    RAction forceActions = RAction.Select;
                                    string imageFile = "diskDrive";

                                    // Removable drives in open mode also get Focus, whose
                                    // functions offer both Eject and Open; replies in eject mode
                                    // only select.
                                    if (ejectByDefault)
                                    {
                                        imageFile = "USBEject";
                                    }
                                    else if(!ejectByDefault && info.DriveType == DriveType.Removable)
                                    {
                                        forceActions |= RAction.Focus;
                                        imageFile = "USB";
                                    }

                                    // A drive without a label is titled by its root, e.g. "Drive
                                    // in E:\". Usage-priority regulation is switched off, as it is
                                    // for process replies.
                                    RReply reply = new RReply(String.IsNullOrWhiteSpace(info.VolumeLabel) ? ("Drive in " + info.Name) : info.VolumeLabel, label,
                                    Thyme.Images.GetLocalImage(imageFile), activeTrigger.priority, new DriveInfoOperation(info, ejectByDefault), this, forceActions)
                                    {
                                        regulateWithUsagePriorities = false,
                                    };
                                    targetList.Add(reply);
                                }
                            }
                        }
                    }
                    catch { }
                    break;
                
                case WinCommandsReactionType.EjectAllDrives:
                    targetList.Add(new RReply("Eject all removable drives", "Removing dongles...", Thyme.Images.GetLocalImage("USBEject"), activeTrigger.priority, type, this));
                    break;

                case WinCommandsReactionType.LaunchCmdCommand:
                    // Drops the leading "$": "$ipconfig /all" gives the command "ipconfig /all".
                    // It becomes a string payload, which Select runs in CMD.
                    string command = inputString.Substring(1);
                    targetList.Add(new RReply("Launch on CMD: " + command, "Commands!", Thyme.Images.GetLocalImage("runCMD"), activeTrigger.priority, command, this));
                    break;
            }
        }

        protected override void ReplyAsync(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            WinCommandsReactionType activeReactionType = (WinCommandsReactionType)activeTrigger.group;
            
            // Only Kill triggers are handled here.
            if (activeReactionType == WinCommandsReactionType.Kill)
            {
                Process[] procList = Process.GetProcesses();
                // The trigger word is removed to leave the filter, e.g. "kill note" filters by
                // "note"; an empty filter lists every process.
                string filter = Utils.TrimInitialWord(inputString, activeTrigger.key);

                // A process matches when the filter occurs in its window title or its process
                // name. Matches are grouped by name and title joined together, so several
                // instances with the same name and title become one reply. Groups with a window
                // title score 100 and sort above the rest, since Windows base priorities run from
                // 0 to 31. The others are ordered by the first process's base priority.
                foreach (var procGroup in procList.Where(delegate (Process proc)
                {
                    if (String.IsNullOrWhiteSpace(filter) || (proc.MainWindowTitle != null && Utils.StringContains(proc.MainWindowTitle, filter, false)) || (proc.ProcessName != null && Utils.StringContains(proc.ProcessName, filter, false)))
                    {
                        return true;
                    }
                    return false;
                }).GroupBy(proc => proc.ProcessName + proc.MainWindowTitle).OrderByDescending(procGroup => !String.IsNullOrWhiteSpace(procGroup.First().MainWindowTitle)? 100 : procGroup.First().BasePriority))
                {
                    Process proc = procGroup.First();

                    // The window title is the heading when there is one, with the process name as
                    // the description. Three untitled "chrome" processes give heading "chrome" and
                    // description "3 processes". Two "notepad" windows with the same title give
                    // that title and "notepad | 2 processes".
                    string name = String.IsNullOrWhiteSpace(proc.MainWindowTitle)?proc.ProcessName : proc.MainWindowTitle;
                    string desc = name == proc.ProcessName ? null : proc.ProcessName;

                    if(procGroup.Count() > 1)
                    {
                        desc += (String.IsNullOrWhiteSpace(desc)?"":" | ") + procGroup.Count() + " processes";
                    }

                    // The whole group is the payload, so selecting the reply kills every process
                    // in it.
                    RReply reply = new RReply(name, desc, Thyme.Images.GetLocalImage("forceClose"), activeTrigger.priority, procGroup, this)
                    {
                        regulateWithUsagePriorities = false,
                    };
                    targetList.Add(reply);
                }
            }
        }

        public override bool Select(RReply reply)
        {
            // Select dispatches on the payload type. The process group, the command string and the
            // drive operation are tested first. The final cast in the else branch only succeeds
            // for a boxed WinCommandsReactionType.
            if(reply.payload is IGrouping<string, Process>)
            {
                foreach(var process in reply.payload as IGrouping<string, Process>)
                {
                    // Process.Kill ends the process at once, without letting it save or close on
                    // its own.
                    process.Kill();
                }
            }
            else if(reply.payload is string)
            {
                Utils.StartCMDAndExecuteCommands(reply.payload as string);
            }
            else if (reply.payload is DriveInfoOperation)
            {
                var info = reply.payload as DriveInfoOperation;
                // Eject mode ejects the drive. Open mode passes the drive root, e.g. "E:\", to
                // Utils.StartProcess.
                if (info.ejectByDefault)
                {
                    Utils.TryEjectDrive(info.drive);
                }
                else
                {
                    Utils.StartProcess((reply.payload as DriveInfoOperation).drive.Name);
                }
            }
            else
            {
                switch ((WinCommandsReactionType)reply.payload)
                {
                    case WinCommandsReactionType.OpenRecycleBin:
                        Process.Start("explorer.exe", "shell:RecycleBinFolder");
                        break;


                    case WinCommandsReactionType.EmptyRecycleBin:
                        EmptyRecycleBin();
                        break;


                    case WinCommandsReactionType.ShutDown:
                        // Declining the confirmation returns false without running the power
                        // command.
                        if (!ConfirmPowerCommand(reply))
                            return false;
                        Shutdown();
                        break;


                    case WinCommandsReactionType.Reboot:
                        if (!ConfirmPowerCommand(reply))
                            return false;
                        Reboot();
                        break;


                    case WinCommandsReactionType.Sleep:
                        if (!ConfirmPowerCommand(reply))
                            return false;
                        SleepMode();
                        break;


                    case WinCommandsReactionType.Hibernate:
                        if (!ConfirmPowerCommand(reply))
                            return false;
                        Hibernate();
                        break;


                    case WinCommandsReactionType.Lock:
                        LockWorkStation();
                        break;


                    case WinCommandsReactionType.ScreenSaver:
                        TurnOnScreenSaver();
                        break;


                    case WinCommandsReactionType.TurnOffDisplay:
                        TurnOffMonitors();
                        break;


                    case WinCommandsReactionType.Mute:
                        ToggleMute();
                        break;


                    case WinCommandsReactionType.CloseAllApps:
                        // Any open Thyme control panel is saved and closed before the other apps
                        // are asked to close.
                        Thyme.ControlPanel?.SaveAndCloseControlPanelIfActive();
                        CloseAllApps();
                        break;

                    case WinCommandsReactionType.EjectAllDrives:
                        Utils.TryEjectAllDrives();
                        break;
                }
            }
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            if(reply.payload is DriveInfoOperation)
            {
                var drive = reply.payload as DriveInfoOperation;
                var functions = new List<RFocusFunction>();

                // The Utils methods are named by string rather than referenced, so a rename of
                // TryEjectDrive or StartProcess in Utils is not caught at compile time. Replies
                // with any other payload get null instead of focus functions.
                functions.Add(new RFocusFunction("Eject", new EventDelegate("TryEjectDrive", typeof(Utils), new object[] { drive.drive })));
                functions.Add(new RFocusFunction("Open", new EventDelegate("StartProcess", typeof(Utils), new object[] { drive.drive.Name })));

                return functions;
            }
            return null;
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionWinCommandsCP();
        }

        public override void OnPrefChanged(string propertyName)
        {
            
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionWinCommandsPrefs();
        }

        /// <summary>
        /// With ConfirmPowerCommands set, asks before shutting down, rebooting, sleeping or
        /// hibernating; true means the command goes ahead.
        /// </summary>
        private bool ConfirmPowerCommand(RReply reply)
        {
            if (!((ReactionWinCommandsPrefs)Prefs).ConfirmPowerCommands)
                return true;
            return UI.MessageDialog.Show(reply.title + " now?", "Thyme", UI.MessageDialogButtons.YesNo, UI.MessageDialogImage.Question) == UI.MessageDialogResult.Yes;
        }



        //FUNCTIONS:
        [DllImport("user32.dll")]
        public static extern bool LockWorkStation();

        /// <summary>
        /// SendMessage waits for the target window to process the message; PostMessage queues it
        /// and returns at once.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

        [DllImport("User32.dll")]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

        public static void TurnOnScreenSaver()
        {
            // Broadcasts SC_SCREENSAVE to the top-level windows, so the default handling starts
            // the configured screen saver.
            SendMessage((IntPtr)0xFFFF, WM_SYSCOMMAND, SC_SCREENSAVE, 0);
        }

        public static void TurnOffMonitors()
        {
            // Sent to Thyme's own window, whose default system-command handling turns the displays
            // off.
            SendMessage(new WindowInteropHelper(Thyme.UI).Handle, WM_SYSCOMMAND, SC_MONITORPOWER, 2);
        }

        public static void ToggleMute()
        {
            IntPtr hWnd = new WindowInteropHelper(Thyme.UI).Handle;
            // wParam carries the sending window's handle and lParam the command. Each call
            // toggles, so a second call unmutes.
            SendMessage(hWnd, WM_APPCOMMAND, (uint)(int)hWnd, APPCOMMAND_VOLUME_MUTE);
        }

        private enum RecycleFlag : int
        {
            SHERB_NOCONFIRMATION = 0x00000001,
            SHERB_NOPROGRESSUI = 0x00000001,
            SHERB_NOSOUND = 0x00000004
        }

        [DllImport("Shell32.dll")]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, RecycleFlag dwFlags);

        public static void EmptyRecycleBin()
        {
            Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(10);
                // Runs on a worker task, so the caller returns at once. A null root path empties
                // the bins of all drives. Flags 0 suppress nothing: the confirmation dialog,
                // progress display and sound still appear.
                SHEmptyRecycleBin(IntPtr.Zero, null, (RecycleFlag)0);
            });
        }


        public static void Shutdown()
        {
            // /s shuts down and /t 0 sets a zero-second delay; Reboot below uses /r to restart the
            // same way.
            Process.Start("shutdown", "/s /t 0");
        }

        public static void Reboot()
        {
            Process.Start("shutdown", "/r /t 0");
        }

        [DllImport("Powrprof.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        public static void SleepMode()
        {
            // A first argument of false means sleep rather than hibernate. The last true disables
            // wake events, so wake timers do not wake the machine.
            SetSuspendState(false, true, true);
        }

        public static void Hibernate()
        {
            // The same call as SleepMode, with hibernate set to true.
            SetSuspendState(true, true, true);
        }

        /// <summary>
        /// Posts WM_CLOSE to the main window of each process except Thyme itself and the shell
        /// process "explorer". This asks them to close rather than forcing them, so an app may
        /// prompt to save or ignore it, and PostMessage does not wait for an answer.
        /// </summary>
        private void CloseAllApps()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] procList = Process.GetProcesses();

            foreach (Process proc in procList)
            {
                if (proc.Id != currentProcess.Id && proc.ProcessName != "explorer")
                {
                    PostMessage(proc.MainWindowHandle, WM_CLOSE, 0, 0);
                }
            }
        }
    }
}
