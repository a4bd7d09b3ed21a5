/*
 * Keeps a history of what is copied and offers it as replies. Load hooks OnClipboardChanged to the
 * app's clipboard event; each change is read as text, else an image, else a file list, turned into
 * history items, added with AddToHistory, trimmed and saved. Reply trims again, then lists the
 * items that match the filter after the trigger word. Select and the Focus functions put an item
 * back on the clipboard and paste it, copy it, or flip its pin. The history list lives in the
 * prefs object, which the handler, replies, pinning and ClearHistory all change and then save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ThymeApp
{
    /// <summary>
    /// Keeps what is copied (text, images, files) and lists it, newest first, for "Clipboard"
    /// followed by an optional filter. Selecting an item puts it back on the clipboard and pastes it.
    /// </summary>
    public class ReactionClipboard : ReactionBase
    {
        /// <summary>
        /// Reply strips this same word with Utils.TrimInitialWord to get the filter, so the trigger
        /// and the filter stay in step only while both use this constant.
        /// </summary>
        private const string TriggerWord = "Clipboard";

        /// <summary>
        /// The cast holds because CreatePrefs makes a ReactionClipboardPrefs; the history and all
        /// its limits are kept there, so they are saved together with the prefs.
        /// </summary>
        private ReactionClipboardPrefs ClipboardPrefs => (ReactionClipboardPrefs)Prefs;

        public override void Init()
        {
            DisplayName = "Clipboard History";
            DisplayDescription = "Find and paste what you copied before.";
            InternalName = "clipboard";
        }

        public override void Load()
        {
            // From here on every clipboard change, including the ones CopyToClipboard below makes,
            // reaches OnClipboardChanged.
            Thyme.Clipboard.ClipboardChanged += OnClipboardChanged;
        }

        public override void UpdateTriggers()
        {
            SetTriggers(new RTrigger(TriggerWord, RTrigger.KeyType.InputStartsWithKeyWord, RPriority.High));
        }

        /// <summary>
        /// Runs on the UI thread for each clipboard change, ours included: putting an item back
        /// moves it to the top.
        /// </summary>
        private void OnClipboardChanged()
        {
            try
            {
                // One timestamp for all items of this change, so the files of one copy share a
                // creation date.
                DateTime now = DateTime.Now;
                List<ReactionClipboardHistoryItem> items = new List<ReactionClipboardHistoryItem>();
                // Text first: a copy that also carries a picture (spreadsheet cells) is kept as text.
                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    // Whitespace-only text adds nothing, so items stays empty and the method
                    // returns before saving.
                    if (!string.IsNullOrWhiteSpace(text))
                        items.Add(ReactionClipboardHistoryItem.FromText(text, now));
                }
                else if (Clipboard.ContainsImage())
                {
                    // An image copied from a file also names it.
                    string source = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().FirstOrDefault() : null;
                    BitmapSource image = Clipboard.GetImage();
                    if (image != null)
                        items.Add(ReactionClipboardHistoryItem.FromImage(image, source, now));
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    // Each path becomes its own item: copying three files adds three entries.
                    foreach (string path in Clipboard.GetFileDropList())
                        items.Add(ReactionClipboardHistoryItem.FromFile(path, now));
                }
                // Nothing usable on the clipboard: the history and its file are left as they were.
                if (items.Count == 0)
                    return;
                // Items go in list order; the limits are applied only after all of them are added,
                // then the prefs are written.
                foreach (ReactionClipboardHistoryItem item in items)
                    ReactionClipboardHistoryItem.AddToHistory(ClipboardPrefs.History, item);
                TrimHistory();
                Thyme.Saves.SavePref(Prefs);
            }
            catch (Exception e)
            {
                // Any failure while reading is logged and that change is dropped, so the handler
                // never throws into the clipboard event.
                Log.Exception(e, "Clipboard history could not read the clipboard");
            }
        }

        private bool TrimHistory()
        {
            // Reply uses the returned flag to decide whether the trimmed history must be saved.
            return ReactionClipboardHistoryItem.TrimHistory(ClipboardPrefs.History, ClipboardPrefs.ItemsKept, ClipboardPrefs.ItemLifespan, ClipboardPrefs.MaxItemSize, DateTime.Now);
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            // Items past their lifespan go before they can be listed.
            if (TrimHistory())
                Thyme.Saves.SavePref(Prefs);

            // An empty filter lists every item; otherwise only items whose value contains it.
            string filter = Utils.TrimInitialWord(inputString, TriggerWord);
            foreach (ReactionClipboardHistoryItem item in ClipboardPrefs.History)
            {
                // Items are taken in stored history order, so once the list is full the later ones
                // are not shown.
                if (targetList.IsFull)
                    break;
                if (filter.Length > 0 && !Utils.StringContains(item.value, filter))
                    continue;
                // A file shows its name as the title and its full path in the subtext; text and
                // images show their trimmed value.
                string title = item.contentType == ClipboardContentType.File ? Path.GetFileName(item.filePath) : item.value.Trim();
                string subText = (item.isPinned ? "Pinned, copied " : "Copied ") + item.creationDate.ToString("g")
                    + (item.contentType == ClipboardContentType.File ? " - " + item.filePath : "");
                // An image reply uses its own picture as the icon; the item is both payload and
                // Tag, which is how Select, Focus and Magnify get it back.
                targetList.Add(new RReply(title, subText, item.contentType == ClipboardContentType.Image ? item.ImageData : ReactionIcon, activeTrigger.priority, item, this, RAction.Select | RAction.Focus)
                {
                    Tag = item,
                    regulateWithUsagePriorities = false
                });
            }
        }

        public override bool Select(RReply reply)
        {
            Paste(reply.payload as ReactionClipboardHistoryItem);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            ReactionClipboardHistoryItem item = reply.payload as ReactionClipboardHistoryItem;
            List<RFocusFunction> functions = new List<RFocusFunction>();
            functions.Add(new RFocusFunction("Paste", new EventDelegate(this, nameof(Paste), item)));
            functions.Add(new RFocusFunction("Copy to Clipboard", new EventDelegate(this, nameof(CopyToClipboard), item)));
            functions.Add(new RFocusFunction(item.isPinned ? "Unpin" : "Pin", new EventDelegate(this, nameof(TogglePin), item)));
            return functions;
        }

        public override string Magnify(RReply reply)
        {
            // Shows the full stored value, and falls back to the title when the payload is not a
            // history item or its value is null.
            return (reply.payload as ReactionClipboardHistoryItem)?.value ?? reply.title;
        }

        private void CopyToClipboard(ReactionClipboardHistoryItem item)
        {
            // A content type not listed here falls through and leaves the clipboard unchanged.
            switch (item.contentType)
            {
                case ClipboardContentType.Text:
                    Utils.CopyToClipboard(item.value);
                    break;
                case ClipboardContentType.File:
                    Utils.CopyFileToClipboard(item.filePath);
                    break;
                case ClipboardContentType.Image:
                    Clipboard.SetImage(item.ImageData);
                    break;
            }
        }

        private void Paste(ReactionClipboardHistoryItem item)
        {
            // Text is handed to Utils.SimulatePaste directly; files and images must first be
            // placed on the clipboard.
            if (item.contentType == ClipboardContentType.Text)
            {
                Utils.SimulatePaste(item.value);
                return;
            }
            CopyToClipboard(item);
            // The same paste keystroke as Utils.SimulatePaste, after the clipboard has settled.
            Task.Run(() =>
            {
                // Runs on a pool thread so the 200 ms wait does not block the UI; "+{Ins}" is
                // Shift+Insert.
                Thread.Sleep(200);
                System.Windows.Forms.SendKeys.SendWait("+{Ins}");
            });
        }

        private void TogglePin(ReactionClipboardHistoryItem item)
        {
            // Saved at once; Focus reads isPinned to label its function Pin or Unpin.
            item.isPinned = !item.isPinned;
            Thyme.Saves.SavePref(Prefs);
        }

        public void ClearHistory()
        {
            // Removes pinned items too.
            ClipboardPrefs.History.Clear();
            Thyme.Saves.SavePref(Prefs);
        }

        /// <summary>
        /// New limits apply at once; the panel's Save writes the result.
        /// </summary>
        public override void OnPrefChanged(string propertyName)
        {
            TrimHistory();
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionClipboardCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionClipboardPrefs();
        }
    }
}
