using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ThymeApp
{
    /// <summary>
    /// A bookmark read from a browser's Bookmarks file.
    /// </summary>
    public class BrowserBookmark
    {
        public string Title;
        public string Url;
        public string Browser;
    }

    /// <summary>
    /// Finds the Chrome and Edge bookmarks of every profile whose title or URL contains the input;
    /// selecting one opens it. The files are read again when a browser has rewritten them.
    /// </summary>
    public class ReactionBookmarks : ReactionBase
    {
        private static readonly (string browser, string userData)[] Browsers =
        {
            ("Chrome", Path.Combine("Google", "Chrome", "User Data")),
            ("Edge", Path.Combine("Microsoft", "Edge", "User Data"))
        };

        // Each replaced whole by ReadAll, so a query never sees a list being filled.
        private List<BrowserBookmark> bookmarks = new List<BrowserBookmark>();
        private Dictionary<string, DateTime> readFiles = new Dictionary<string, DateTime>();
        private Task reading;

        public override void Init()
        {
            DisplayName = "Bookmarks";
            DisplayDescription = "Open your browser bookmarks.";
            InternalName = "bookmarks";
        }

        public override void Load()
        {
            ReadAll();
        }

        public override void UpdateTriggers()
        {
            SetTriggers(new RTrigger("", RTrigger.KeyType.Any, RPriority.Low));
        }

        /// <summary>
        /// The Bookmarks file of every profile folder (Default, Profile 1, ...) of each browser.
        /// </summary>
        public static List<(string browser, string file)> FindBookmarkFiles(string localAppData)
        {
            var files = new List<(string, string)>();
            foreach (var (browser, userData) in Browsers)
            {
                string root = Path.Combine(localAppData, userData);
                if (!Directory.Exists(root))
                    continue;
                foreach (string profile in Directory.GetDirectories(root))
                {
                    string file = Path.Combine(profile, "Bookmarks");
                    if (File.Exists(file))
                        files.Add((browser, file));
                }
            }
            return files;
        }

        /// <summary>
        /// The "url" nodes found under every root of a Chromium Bookmarks JSON document, at any
        /// folder depth.
        /// </summary>
        public static List<BrowserBookmark> ParseBookmarks(string json, string browser)
        {
            var result = new List<BrowserBookmark>();
            if (JObject.Parse(json)["roots"] is JObject roots)
            {
                foreach (JProperty root in roots.Properties())
                    Collect(root.Value, browser, result);
            }
            return result;
        }

        private static void Collect(JToken node, string browser, List<BrowserBookmark> result)
        {
            if (!(node is JObject folder))
                return;
            string url = (string)folder["url"];
            if ((string)folder["type"] == "url" && !string.IsNullOrEmpty(url))
            {
                string name = (string)folder["name"];
                // An untitled bookmark shows its address.
                result.Add(new BrowserBookmark { Title = string.IsNullOrEmpty(name) ? url : name, Url = url, Browser = browser });
            }
            if (folder["children"] is JArray children)
            {
                foreach (JToken child in children)
                    Collect(child, browser, result);
            }
        }

        private void ReadAll()
        {
            var files = FindBookmarkFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var read = new Dictionary<string, DateTime>();
            var all = new List<BrowserBookmark>();
            foreach (var (browser, file) in files)
            {
                try
                {
                    read[file] = File.GetLastWriteTimeUtc(file);
                    all.AddRange(ParseBookmarks(File.ReadAllText(file), browser));
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Could not read the bookmarks in " + file);
                }
            }
            // The same page saved in several profiles or browsers is listed once.
            bookmarks = all.GroupBy(b => b.Url).Select(g => g.First()).ToList();
            readFiles = read;
        }

        /// <summary>
        /// True when a file read before was rewritten or removed since.
        /// </summary>
        private bool FilesChanged()
        {
            foreach (var entry in readFiles)
            {
                if (!File.Exists(entry.Key) || File.GetLastWriteTimeUtc(entry.Key) != entry.Value)
                    return true;
            }
            return false;
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            // Changed files are read again in the background; this query uses the list it has.
            if ((reading == null || reading.IsCompleted) && FilesChanged())
                reading = Task.Run(ReadAll);

            string input = inputString.Trim();
            if (input.Length == 0)
                return;
            foreach (BrowserBookmark bookmark in bookmarks)
            {
                if (targetList.IsFull)
                    break;
                if (Utils.StringContains(bookmark.Title, input) || Utils.StringContains(bookmark.Url, input))
                    targetList.Add(new RReply(bookmark.Title, bookmark.Url, ReactionIcon, activeTrigger.priority, bookmark.Url, this, RAction.Select | RAction.Focus));
            }
        }

        public override bool Select(RReply reply)
        {
            Utils.OpenURL(reply.payload as string);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            return ReactionOpenURL.UrlFunctions(reply.payload as string);
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionBookmarksCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionBookmarksPrefs();
        }

        public override void OnPrefChanged(string propertyName)
        {
        }
    }
}
