using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ThymeApp
{
    public enum ClipboardContentType
    {
        Text,
        Image,
        File
    }

    /// <summary>
    /// One copied item. Images are kept as PNG bytes, because the prefs are saved with
    /// BinaryFormatter and a BitmapSource cannot be; ImageData decodes them on first use.
    /// </summary>
    [Serializable]
    public class ReactionClipboardHistoryItem
    {
        public ClipboardContentType contentType;
        public DateTime creationDate;
        public bool isPinned;
        /// <summary>
        /// The text, the file path, or for an image its size ("Image 640x480"); the filter matches it.
        /// </summary>
        public string value;
        public string sourceFileName;
        public string filePath;
        public byte[] imageBytes;
        [NonSerialized]
        private BitmapSource imageData;

        public BitmapSource ImageData
        {
            get
            {
                if (imageData == null && imageBytes != null)
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = new MemoryStream(imageBytes);
                    image.EndInit();
                    image.Freeze();
                    imageData = image;
                }
                return imageData;
            }
        }

        /// <summary>
        /// Characters of text or of the path, bytes of an image: what the maximum item size limits.
        /// </summary>
        public int Size => contentType == ClipboardContentType.Image ? (imageBytes?.Length ?? 0) : (value?.Length ?? 0);

        public static ReactionClipboardHistoryItem FromText(string text, DateTime now)
        {
            return new ReactionClipboardHistoryItem { contentType = ClipboardContentType.Text, value = text, creationDate = now };
        }

        public static ReactionClipboardHistoryItem FromFile(string path, DateTime now)
        {
            return new ReactionClipboardHistoryItem { contentType = ClipboardContentType.File, value = path, filePath = path, creationDate = now };
        }

        public static ReactionClipboardHistoryItem FromImage(BitmapSource image, string sourceFileName, DateTime now)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return new ReactionClipboardHistoryItem
                {
                    contentType = ClipboardContentType.Image,
                    value = "Image " + image.PixelWidth + "x" + image.PixelHeight,
                    sourceFileName = sourceFileName,
                    imageBytes = stream.ToArray(),
                    creationDate = now
                };
            }
        }

        public bool HasSameContent(ReactionClipboardHistoryItem other)
        {
            return contentType == other.contentType && value == other.value
                && (imageBytes == null ? other.imageBytes == null : other.imageBytes != null && imageBytes.SequenceEqual(other.imageBytes));
        }

        /// <summary>
        /// Puts the item first (the history is newest first); an older copy of the same content is
        /// dropped and hands over its pin.
        /// </summary>
        public static void AddToHistory(List<ReactionClipboardHistoryItem> history, ReactionClipboardHistoryItem item)
        {
            ReactionClipboardHistoryItem old = history.FirstOrDefault(i => i.HasSameContent(item));
            if (old != null)
            {
                history.Remove(old);
                item.isPinned = old.isPinned;
            }
            history.Insert(0, item);
        }

        /// <summary>
        /// Drops the items larger than maxItemSize or older than lifespanMinutes (0 = forever),
        /// then the oldest ones beyond itemsKept. Pinned items always stay. True when something
        /// was dropped.
        /// </summary>
        public static bool TrimHistory(List<ReactionClipboardHistoryItem> history, int itemsKept, int lifespanMinutes, int maxItemSize, DateTime now)
        {
            int removed = history.RemoveAll(i => !i.isPinned && (i.Size > maxItemSize || (lifespanMinutes > 0 && now - i.creationDate > TimeSpan.FromMinutes(lifespanMinutes))));
            for (int i = history.Count - 1; i >= 0 && history.Count > itemsKept; i--)
            {
                if (!history[i].isPinned)
                {
                    history.RemoveAt(i);
                    removed++;
                }
            }
            return removed > 0;
        }
    }
}
