using System;
using System.Collections.Generic;
using System.Linq;
using Welnofen.Utils;

namespace ThymeApp
{
    /// <summary>
    /// Starts installed programs by name: desktop programs (App Paths, Start Menu shortcuts) and
    /// store apps. Names starting with the input come first, then names with a word starting with
    /// it, then the other names that contain it.
    /// </summary>
    public class ReactionLaunchApp : ReactionBase
    {
        // Replaced whole by Load, so readers never see a list being filled.
        private List<InstalledApp> apps = new List<InstalledApp>();

        public override void Init()
        {
            DisplayName = "App Launcher";
            DisplayDescription = "Launch applications";
            InternalName = "launchApp";
        }

        /// <summary>
        /// The scan of the registry, the Start Menu and the store packages is slow, so it runs
        /// here, in the background.
        /// </summary>
        public override void Load()
        {
            apps = InstalledAppsRetriever.GetAllApps().Where(a => !string.IsNullOrWhiteSpace(a.name)).ToList();
        }

        public override void UpdateTriggers()
        {
            SetTriggers(new RTrigger());
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            string input = inputString.Trim();
            if (input.Length == 0)
                return;

            var matches = apps
                .Select(a => (app: a, rank: MatchRank(a.name, input)))
                .Where(m => m.rank >= 0)
                .OrderBy(m => m.rank)
                .ThenBy(m => m.app.name, StringComparer.InvariantCultureIgnoreCase);
            foreach (var (app, _) in matches)
            {
                if (targetList.IsFull)
                    break;
                targetList.Add(new RReply(app.name, app.path, GetIcon(app), activeTrigger.priority, app, this, app is WinApp ? RAction.Select | RAction.Focus : RAction.Select));
            }
        }

        /// <summary>
        /// 0 when the name starts with the input, 1 when one of its words does, 2 when it only
        /// contains it, -1 otherwise.
        /// </summary>
        private static int MatchRank(string name, string input)
        {
            int index = name.IndexOf(input, StringComparison.InvariantCultureIgnoreCase);
            if (index < 0)
                return -1;
            if (index == 0)
                return 0;
            return name.Split(' ', '-', '_', '.').Any(w => w.StartsWith(input, StringComparison.InvariantCultureIgnoreCase)) ? 1 : 2;
        }

        /// <summary>
        /// A desktop program's icon is read from its file on first display, on the UI thread; a
        /// program without one keeps the reaction's icon.
        /// </summary>
        private System.Windows.Media.ImageSource GetIcon(InstalledApp app)
        {
            if (app.icon == null && app is WinApp)
            {
                try
                {
                    app.icon = Utils.GetImageSourceFromIcon(app.path);
                }
                catch (Exception e)
                {
                    Log.Exception(e, "No icon for " + app.path);
                }
                app.icon ??= ReactionIcon;
            }
            return app.icon ?? ReactionIcon;
        }

        public override bool Select(RReply reply)
        {
            Utils.StartProcess(((InstalledApp)reply.payload).path);
            return true;
        }

        /// <summary>
        /// Desktop programs can also run elevated or be shown in their folder.
        /// </summary>
        public override List<RFocusFunction> Focus(RReply reply)
        {
            if (!(reply.payload is WinApp app))
                return null;
            List<RFocusFunction> functions = new List<RFocusFunction>();
            functions.Add(new RFocusFunction("Run as administrator", new EventDelegate(nameof(Utils.RunAsAdministrator), typeof(Utils), new object[] { app.path })));
            functions.Add(new RFocusFunction("Open file location", new EventDelegate(nameof(Utils.OpenFileLocation), typeof(Utils), new object[] { app.path })));
            return functions;
        }

        /// <summary>
        /// The program names, so typing the start of one completes it.
        /// </summary>
        public override List<string> GetHints()
        {
            return apps.Select(a => a.name).Distinct().ToList();
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return null;
        }

        protected override RPrefsBase CreatePrefs()
        {
            return null;
        }

        public override void OnPrefChanged(string propertyName)
        {
        }
    }
}
