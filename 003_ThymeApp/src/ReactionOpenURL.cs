using System;
using System.Collections.Generic;
using System.Linq;

namespace ThymeApp
{
    /// <summary>
    /// Opens typed URLs, and the user's keyword links: "g cats" with keyword "g" and url
    /// "https://www.google.com/search?q=[PAR]" opens the search for "cats". The payload is the URL.
    /// </summary>
    public class ReactionOpenURL : ReactionBase
    {
        private ReactionOpenURLPrefs URLPrefs => (ReactionOpenURLPrefs)Prefs;

        public override void Init()
        {
            DisplayName = "Open URL";
            DisplayDescription = "Quick web searches and links";
            InternalName = "openurl";
        }

        /// <summary>
        /// One trigger per keyword, which also makes the keywords hints, and one for any input,
        /// which may be a URL.
        /// </summary>
        public override void UpdateTriggers()
        {
            List<RTrigger> ts = URLPrefs.UserUrlDataList
                .Where(d => !string.IsNullOrWhiteSpace(d.Keyword))
                .Select(d => d.Keyword.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .Select(k => new RTrigger(k, RTrigger.KeyType.InputStartsWithKeyWord, RPriority.High))
                .ToList();
            ts.Add(new RTrigger { priority = RPriority.Normal });
            SetTriggers(ts.ToArray());
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            if (activeTrigger.type == RTrigger.KeyType.Any)
            {
                string candidate = inputString.Trim();
                // A letter is required so that numbers such as "1.5" are not taken for addresses.
                if (candidate.Any(char.IsLetter) && Utils.IsValidURL(candidate))
                {
                    string url = candidate.Contains("://") ? candidate : "http://" + candidate;
                    targetList.Add(new RReply("Open " + candidate, url, ReactionIcon, activeTrigger.priority, url, this, RAction.Select | RAction.Focus));
                }
                return;
            }

            var entries = URLPrefs.UserUrlDataList.Where(d => string.Equals(d.Keyword?.Trim(), activeTrigger.key, StringComparison.InvariantCultureIgnoreCase));
            foreach (var (data, url) in ExpandKeywords(entries, inputString))
            {
                targetList.Add(new RReply(url, "Open " + data.Keyword.Trim(), data.Icon ?? ReactionIcon, activeTrigger.priority, url, this, RAction.Select | RAction.Focus));
            }
        }

        /// <summary>
        /// The entries whose keyword is the first word of the input, each with its URL where
        /// [PAR] is replaced by the URL-escaped rest of the input.
        /// </summary>
        public static List<(ReactionOpenURLData data, string url)> ExpandKeywords(IEnumerable<ReactionOpenURLData> list, string input)
        {
            var result = new List<(ReactionOpenURLData, string)>();
            input = input.TrimStart();
            foreach (ReactionOpenURLData data in list)
            {
                if (string.IsNullOrWhiteSpace(data.Keyword) || string.IsNullOrWhiteSpace(data.Url) || !Utils.StartsWithWord(input, data.Keyword.Trim()))
                    continue;
                string parameter = Utils.TrimInitialWord(input, data.Keyword.Trim());
                result.Add((data, data.Url.Trim().Replace(Globals.SP_Parameter, Uri.EscapeDataString(parameter))));
            }
            return result;
        }

        public override bool Select(RReply reply)
        {
            Utils.OpenURL(reply.payload as string);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            return UrlFunctions(reply.payload as string);
        }

        /// <summary>
        /// Open and copy, for every reply whose payload is a URL (bookmarks too).
        /// </summary>
        internal static List<RFocusFunction> UrlFunctions(string url)
        {
            List<RFocusFunction> functions = new List<RFocusFunction>();
            functions.Add(new RFocusFunction("Open", new EventDelegate(nameof(Utils.OpenURL), typeof(Utils), new object[] { url })));
            functions.Add(new RFocusFunction("Copy URL", new EventDelegate(nameof(Utils.CopyToClipboard), typeof(Utils), new object[] { url })));
            return functions;
        }

        /// <summary>
        /// An edited list may carry new keywords: their icons and triggers are refreshed.
        /// </summary>
        public override void OnPrefChanged(string propertyName)
        {
            foreach (ReactionOpenURLData data in URLPrefs.UserUrlDataList)
            {
                data.SetIcon(this);
            }
            UpdateTriggers();
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionOpenURLCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionOpenURLPrefs(this);
        }
    }
}
