using System;
using System.Collections.Generic;

namespace ThymeApp
{
    /// <summary>
    /// The clipboard history and its limits. Saved locally, since the history is this machine's.
    /// </summary>
    [Serializable]
    public class ReactionClipboardPrefs : RPrefsBase
    {
        private int _itemsKept = 50;
        private int _itemLifespan = 0;
        private int _maxItemSize = 1000 * 1000;

        /// <summary>
        /// Newest first.
        /// </summary>
        public List<ReactionClipboardHistoryItem> History { get; private set; } = new List<ReactionClipboardHistoryItem>();

        /// <summary>
        /// 2 to 300 items.
        /// </summary>
        public int ItemsKept
        {
            get => _itemsKept;
            set { value = Math.Clamp(value, 2, 300); if (_itemsKept != value) { _itemsKept = value; ApplyPref(nameof(ItemsKept)); } }
        }

        /// <summary>
        /// Minutes an item is kept; 0 keeps it forever.
        /// </summary>
        public int ItemLifespan
        {
            get => _itemLifespan;
            set { if (_itemLifespan != value) { _itemLifespan = value; ApplyPref(nameof(ItemLifespan)); } }
        }

        /// <summary>
        /// Larger items (characters of text, bytes of an image) are not kept.
        /// </summary>
        public int MaxItemSize
        {
            get => _maxItemSize;
            set { if (_maxItemSize != value) { _maxItemSize = value; ApplyPref(nameof(MaxItemSize)); } }
        }

        public override string GetFileName() => "ReactionClipboard";

        public override bool IsGlobal() => false;

        public override void LoadData(SaveFile sf)
        {
            ItemsKept = SaveFile.Read(sf, "itemsKept", 50);
            ItemLifespan = SaveFile.Read(sf, "itemLifespan", 0);
            MaxItemSize = SaveFile.Read(sf, "maxItemSize", 1000 * 1000);
            History = SaveFile.Read(sf, "history", new List<ReactionClipboardHistoryItem>());
        }

        public override SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();
            SaveFile.Write(sf, "itemsKept", ItemsKept);
            SaveFile.Write(sf, "itemLifespan", ItemLifespan);
            SaveFile.Write(sf, "maxItemSize", MaxItemSize);
            SaveFile.Write(sf, "history", History);
            return sf;
        }
    }
}
