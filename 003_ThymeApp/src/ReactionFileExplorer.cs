using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ThymeApp
{
    /// <summary>
    /// Typed text is a search of the file index; each result is a file or folder reply whose
    /// payload is its full path.
    /// </summary>
    public class ReactionFileExplorer : ReactionBase
    {
        private const RAction FileActions = RAction.Select | RAction.Focus | RAction.Copy | RAction.Drag | RAction.NavigateLeft | RAction.NavigateRight | RAction.Rename;

        /// <summary>
        /// Created with the reaction, on the UI thread, because its timer belongs to that thread's
        /// dispatcher.
        /// </summary>
        private readonly QueuedSaveService saveService = new QueuedSaveService();
        private CancellationTokenSource iconHydration;

        public ReactionFileExplorerPrefs FileExplorerPrefs => (ReactionFileExplorerPrefs)Prefs;

        public ReactionFileExplorer()
        {
            // The tracker's hook reports on the thread that installs it, so it starts here, on the
            // UI thread, and not in Load.
            FileDialogTracker.Start();
        }

        public override void Init()
        {
            DisplayName = "File Explorer";
            DisplayDescription = "Find files and folders on your drives and in Google Drive.";
            InternalName = "filebrowser";
        }

        /// <summary>
        /// The search service reads its ignored paths from this reaction through Thyme.Reactions,
        /// so it is started once that list exists; it then loads the saved index in the
        /// background.
        /// </summary>
        public override void Load()
        {
            SpinWait.SpinUntil(() => Thyme.Reactions != null, TimeSpan.FromSeconds(30));
            _ = FileSearchService.Instance;
        }

        /// <summary>
        /// Any input may name a file, so the search runs off the UI thread and at Low priority,
        /// after the replies of the other reactions.
        /// </summary>
        public override void UpdateTriggers()
        {
            SetTriggers(new RTrigger { priority = RPriority.Low, isAsync = true });
        }

        protected override void ReplyAsync(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return;
            }

            ReactionFileExplorerPrefs prefs = FileExplorerPrefs;
            IList<FileSearchResult> results = FileSearchService.Instance.Search(new FileSearchQuery
            {
                Text = inputString.Trim(),
                MaxResults = targetList.MaxCount,
                IgnoredPaths = prefs.IgnoredPathList.Where(path => !string.IsNullOrWhiteSpace(path?.Value)).Select(path => path.Value).ToList(),
                CustomPaths = prefs.CustomPathList.ToList()
            });

            List<HydrationEntry> icons = new List<HydrationEntry>();
            foreach (FileSearchResult result in results)
            {
                RReply reply = new RReply(result.DisplayName, result.ParentPath, ReactionIcon, activeTrigger.priority, result.FullPath, this, FileActions);
                targetList.Add(reply);
                if (result.ItemType == FileSearchItemType.File)
                {
                    icons.Add(new HydrationEntry(reply, result.FullPath));
                }
            }

            // The replies show the reaction's icon until each file's own icon is read; a newer
            // search stops the reading for this one.
            CancellationTokenSource hydration = new CancellationTokenSource();
            Interlocked.Exchange(ref iconHydration, hydration)?.Cancel();
            FileIconHydrationService.HydrateBatchAsync(icons, Utils.GetImageSourceFromIcon, hydration.Token);
        }

        #region Events
        /// <summary>
        /// With an open or save dialog up, the dialog is taken to the item's folder (or the path
        /// is copied when that fails); otherwise the item is opened.
        /// </summary>
        public override bool Select(RReply reply)
        {
            string path = reply.payload as string;
            if (string.IsNullOrEmpty(path))
            {
                return true;
            }

            if (FileDialogTracker.IsArmed)
            {
                if (!FileDialogTracker.NavigateToFolder(path))
                {
                    Utils.CopyToClipboard(path);
                }
                return true;
            }

            Utils.StartProcess(path);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            string path = reply.payload as string;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            List<RFocusFunction> functions = new List<RFocusFunction>();
            functions.Add(new RFocusFunction("Open file location", new EventDelegate(nameof(Utils.OpenFileLocation), typeof(Utils), path)));
            if (File.Exists(path))
            {
                functions.Add(new RFocusFunction("Open with...", new EventDelegate(nameof(Utils.OpenWith), typeof(Utils), path)));
            }
            if (!string.IsNullOrEmpty(folder))
            {
                functions.Add(new RFocusFunction("Open command prompt here", new EventDelegate(nameof(Utils.OpenCMDInLocation), typeof(Utils), folder, false)));
            }
            functions.Add(new RFocusFunction("Copy file", new EventDelegate(nameof(Utils.CopyFileToClipboard), typeof(Utils), path)));
            return functions;
        }

        public override void Copy(RReply reply)
        {
            if (reply.payload is string path)
            {
                Utils.CopyFileToClipboard(path);
            }
        }

        public override RDragInfo Drag(RReply reply)
        {
            string path = reply.payload as string;
            if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
            {
                return null;
            }

            return new RDragInfo(new DataObject(DataFormats.FileDrop, new[] { path }), DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        }

        /// <summary>
        /// Searches the folder that holds the item.
        /// </summary>
        public override void NavigateLeft(RReply reply)
        {
            string parent = reply.payload is string path ? Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)) : null;
            if (!string.IsNullOrEmpty(parent))
            {
                Thyme.Instance.SetSearch(new ThymeQuery(FolderQuery(parent), saveHistory: true));
            }
        }

        /// <summary>
        /// Searches inside a folder; files have nothing to enter.
        /// </summary>
        public override void NavigateRight(RReply reply)
        {
            if (reply.payload is string path && Directory.Exists(path))
            {
                Thyme.Instance.SetSearch(new ThymeQuery(FolderQuery(path), saveHistory: true));
            }
        }

        public override (RReply reply, string error) ConfirmRename(RReply reply, string newName)
        {
            string path = reply.payload as string;
            string parent = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent))
            {
                return (null, "This item cannot be renamed.");
            }

            if (string.IsNullOrWhiteSpace(newName) || !Utils.IsValidFilename(newName))
            {
                return (null, "A file name can't contain any of the following characters:   \\ / : * ? \" < > | ");
            }

            // RenameItem returns the new path, or the reason the rename failed.
            string newPath = Path.Combine(parent, newName);
            string result = Utils.RenameItem(path, newName);
            if (result != newPath)
            {
                return (null, result);
            }

            return (new RReply(newName, reply.subText, reply.icon, reply.priority, newPath, this, FileActions), null);
        }

        public override void OnPrefChanged(string propertyName)
        {
            saveService.Schedule(Prefs);
        }

        public override void Stop()
        {
            FileDialogTracker.Stop();
            // Shutting the Google Drive side down flushes the pending account saves of the
            // service and of the preference manager.
            GoogleDriveAuthenticationService.Shutdown();
            GoogleDrivePreferenceManager.Shutdown();
            saveService.FlushAll();
        }
        #endregion

        /// <summary>
        /// A path: query for what lies below the folder; the trailing separator keeps the folder
        /// itself and its name-sharing siblings out.
        /// </summary>
        internal static string FolderQuery(string folder)
        {
            return "path:\"" + (folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar) + "\"";
        }

        #region Preferences
        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionFileExplorerCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionFileExplorerPrefs();
        }
        #endregion
    }
}
