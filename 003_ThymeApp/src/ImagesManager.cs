/*
 * Loads PNG images from the local or global images folder and keeps them in memory by key, so each
 * image is read from disk once and shared afterwards. GetLocalImage and GetReactionImage both
 * build a key and go through GetImage, which loads the file only when the key is not cached yet.
 * SaveReactionImage copies a new file into a reaction's folder and drops the matching cache entry,
 * so the next request rereads it. The application icon is loaded lazily the first time ThymeIcon
 * is read.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using System.Linq;
using System;
using System.Drawing;

namespace ThymeApp
{
    public class ImagesManager
    {
        public Icon _thymeIcon;
        public Icon ThymeIcon
        {
            get
            {
                // Loaded on first read and reused afterwards; if the Icon constructor throws, the
                // field stays null and the next read tries again.
                if(_thymeIcon == null)
                {
                    _thymeIcon = new Icon(Path.Combine(Thyme.Resources.LocalImagesPath, "thyme.ico"));
                }
                return _thymeIcon;
            }
        }

        //loaded images by name
        private Dictionary<string, BitmapImage> loadedImages = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Returns a disk image from the default Thyme images directory
        /// </summary>
        /// <param name="name">The requested image's file name, without extension</param>
        public BitmapImage GetLocalImage(string name)
        {
            // The cache key and the file name are the same here, e.g. "recycle" loads recycle.png
            // from LocalImagesPath under the key "recycle".
            return GetImage(name, name, null, false);
        }

        /// <summary>
        /// Returns a disk image from a reaction
        /// </summary>
        /// <param name="reaction">The reaction from which the image is loaded</param>
        /// <param name="fileName">The requested image's file name, without extension</param>
        /// <param name="isGlobal">If the image is global or local</param>
        public BitmapImage GetReactionImage(ReactionBase reaction, string fileName, bool isGlobal = true)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            // Prefixing the reaction's internal name keeps same-named files of different reactions
            // apart, e.g. key "windowsCommands icon". isGlobal is not part of the key, so
            // whichever folder is loaded first serves both. SaveReactionImage builds the same key
            // to evict the entry.
            string dictionaryName = reaction.InternalName + " " + fileName;
            return GetImage(dictionaryName, fileName, reaction.InternalName, isGlobal);
        }


        private BitmapImage GetImage(string dictionaryName, string fileName, string customFolder = null, bool isGlobal= false)
        {
            BitmapImage result;
            // Failures are not cached: the exception is logged, null is returned, and the next
            // call for the same key tries the disk again.
            if (!loadedImages.ContainsKey(dictionaryName)) //load it from disk
            {
                try
                {
                    string imageLocation = isGlobal ? Thyme.Resources.GlobalImagesPath : Thyme.Resources.LocalImagesPath;

                    if (customFolder != null)
                    {
                        imageLocation = Path.Combine(imageLocation, customFolder, fileName + ".png");
                    }
                    else
                    {
                        imageLocation = Path.Combine(imageLocation, fileName + ".png");
                    }

                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new System.Uri(imageLocation ?? "");
                    // OnLoad reads the whole file during EndInit and releases it, so the file is
                    // not held open and SaveReactionImage can later overwrite it. Freeze then
                    // makes the bitmap read-only and usable from any thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    loadedImages.Add(dictionaryName, image);
                }
                catch(Exception e)
                {
                    Log.Exception(e, "Error at GetImage");
                    return null;
                }
            }
            result = loadedImages[dictionaryName];
            return result;
        }

        public void SaveReactionImage(ReactionBase reaction, string destinationFileName, string sourcePath, bool isGlobal = true)
        {
            string destinationFolder = isGlobal ? Thyme.Resources.GlobalImagesPath : Thyme.Resources.LocalImagesPath;

            destinationFolder = Path.Combine(destinationFolder, reaction.InternalName);

            Directory.CreateDirectory(destinationFolder);

            string destinationPath = Path.Combine(destinationFolder, destinationFileName + "." + Utils.GetFileExtension(sourcePath));

            // The overwrite flag is true only when the destination already exists, so an existing
            // image with the same name and extension is replaced.
            File.Copy(sourcePath, destinationPath, File.Exists(destinationPath));
            string dictionaryName = reaction.InternalName + " " + destinationFileName;
            // Evicting the cached copy makes the next GetReactionImage call reload from disk
            // instead of returning the old bitmap.
            if (loadedImages.Keys.Contains(dictionaryName))
            {
                loadedImages.Remove(dictionaryName);
            }
        }
    }
}
