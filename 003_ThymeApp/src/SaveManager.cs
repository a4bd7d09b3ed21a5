/*
 * Writes and reads ISavable objects as files named by the savable plus an extension, in a global
 * or local folder chosen by IsGlobal. Save serialises SaveData either as indented JSON or with
 * BinaryFormatter, depending on IsSavedInClearText, and Load reads the same format back into a
 * SaveFile for LoadData. When the file is missing or cannot be read, Load passes null so the
 * savable falls back to its defaults. SaveFile is a list of key/value rows that savables fill with
 * Write and query with Read.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;

namespace ThymeApp
{

    public class SaveManager
    {
        // Clear text savables are written as JSON, the others in binary
        private BinaryFormatter binFormatter = new BinaryFormatter();
        /// <summary>
        /// TypeNameHandling.All embeds .NET type names for objects so that values held as object in
        /// a SaveDataRow can be rebuilt as their own types; JSONSettings below is used for reading
        /// and must keep the same option.
        /// </summary>
        private JsonSerializer JSONSerializer = new JsonSerializer() { Formatting = Formatting.Indented, TypeNameHandling = TypeNameHandling.All };
		private readonly JsonSerializerSettings JSONSettings = new JsonSerializerSettings() { Formatting = Formatting.Indented, TypeNameHandling = TypeNameHandling.All };

		/// <summary>
		/// Makes sure the global prefs folder exists, then re-saves the prefs of every reaction
		/// that has them, so each prefs file is written to the current location.
		/// </summary>
		public void UpdatePrefsLocation()
        {
            if (!Directory.Exists(Thyme.Resources.GlobalPrefsPath))
            {
                Directory.CreateDirectory(Thyme.Resources.GlobalPrefsPath);
            }

            foreach (ReactionBase rctn in Thyme.Reactions)
            {
                if (rctn.Prefs != null)
                {
                    Thyme.Saves.SavePref(rctn.Prefs);
                }
            }
        }

		// --------------------------- PREFERENCES ----------------------------------------------
		public bool SavePref(ISavable savable)
		{
			// The same global-or-local choice is repeated in LoadPref and DeletePrefSaveFile, so
			// all three address one file.
			return (Save(savable, savable.IsGlobal() ? Thyme.Resources.GlobalPrefsPath : Thyme.Resources.LocalPrefsPath, ".thmpref"));
		}

		public bool LoadPref(ISavable savable)
		{
			return (Load(savable, savable.IsGlobal() ? Thyme.Resources.GlobalPrefsPath : Thyme.Resources.LocalPrefsPath, ".thmpref"));
		}

        public void DeletePrefSaveFile(ISavable savable)
        {
            DeleteSaveFile(savable, savable.IsGlobal() ? Thyme.Resources.GlobalPrefsPath : Thyme.Resources.LocalPrefsPath, ".thmpref");
        }

        // --------------------------- THEMES ---------------------------------------------------
        public bool SaveTheme(ISavable savable)
		{
			return Save(savable, savable.IsGlobal() ? Thyme.Resources.GlobalThemesPath : Thyme.Resources.LocalThemesPath, ".thmtheme");
		}

		public bool LoadTheme(ISavable savable)
		{
			return Load(savable, savable.IsGlobal() ? Thyme.Resources.GlobalThemesPath : Thyme.Resources.LocalThemesPath, ".thmtheme");
		}

        public void DeleteThemeSaveFile(ISavable savable)
        {
            DeleteSaveFile(savable, savable.IsGlobal() ? Thyme.Resources.GlobalThemesPath : Thyme.Resources.LocalThemesPath, ".thmtheme");
        }
        // ---------------------------------------------------------------------------------------

        // THE REAL METHOD
        public bool Save(ISavable savable, string path, string extension)
		{
			// Only IOException is caught here, returning false; any other exception raised while
			// serialising propagates to the caller.
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));

				if (savable.IsSavedInClearText())
				{
					using (StreamWriter writer = new StreamWriter(FileName(savable, path, extension)))
					{
						JSONSerializer.Serialize(writer, savable.SaveData());
						return true;
					}
				}
				else
				{
					// FileMode.Create truncates an existing file, so a shorter save leaves no
					// stale bytes behind.
					using (Stream stream = File.Open(FileName(savable, path, extension), FileMode.Create))
					{
						binFormatter.Serialize(stream, savable.SaveData());
						return true;
					}
				}
			}
			catch (IOException e)
			{
				Log.Exception(e);
				return false;
			}
		}

		// THE REAL METHOD
		public bool Load(ISavable savable, string path, string extension)
		{
			// Unlike Save, every exception is caught, so a corrupt file ends in LoadData(null) and
			// defaults.
			try
			{
				// It's ok if this file doesn't exist
				if (!File.Exists(FileName(savable, path, extension)))
				{
					// We need to load empty data into the savable's load func to load defaults
					savable.LoadData(null);
					// False here means no file was read, even though defaults were loaded.
					return false;
				}

				SaveFile savefile;
				if (savable.IsSavedInClearText())
				{
					using (StreamReader reader = new StreamReader(FileName(savable, path, extension)))
					{
						var serializer = JsonConvert.DeserializeObject<SaveFile>(reader.ReadToEnd(), JSONSettings);
						savefile = serializer;
					}
				}
				else
				{
					using (Stream stream = File.OpenRead(FileName(savable, path, extension)))
					{
						savefile = (SaveFile)binFormatter.Deserialize(stream);
					}
				}

				savable.LoadData(savefile);
				return true;
			}
			catch (Exception e)
			{
				Log.Exception(e);
				savable.LoadData(null);
				return false;
			}
		}

        public void DeleteSaveFile(ISavable savable, string path, string extension)
        {
            string fileName = FileName(savable, path, extension);
            // Deleting a file that does not exist does nothing.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

		// ---- private ----
		private string FileName(ISavable savable, string path, string extension)
		{
			// For example, path "prefs", file name "Clock" and extension ".thmpref" combine to
			// "prefs/Clock.thmpref", with the platform separator.
			return Path.Combine(path, savable.GetFileName() + extension);
		}
	}

    // The savefile object sent to the savable
	[Serializable]
	public class SaveFile : System.Collections.Generic.List<SaveDataRow>
	{
		// Never save float directly, use doubles
		public static void Write(SaveFile savefile, string key, object value)
		{
			// A null savefile is ignored. Rows are never deduplicated: writing a key twice adds
			// two rows, and Read returns the first matching one.
			if (savefile != null)
			{
				savefile.Add(new SaveDataRow(key, value));
			}
		}

		// notice how we specify the type we want to receive from this
		public static T Read<T>(SaveFile savefile, string key, T defaultValue)
		{
			if (savefile != null)
			{
				foreach (SaveDataRow row in savefile)
				{
					if (key == row.key)
					{
						// Rows whose value is not a T are skipped. For instance, JSON brings whole
						// numbers back as long, so Read<int> falls through to defaultValue.
						if (row.value is T)
						{
							return (T)row.value;
						}
					}
				}
			}

			return defaultValue;
		}
	}

	/// <summary>
	/// Binary saves require this row, and each stored value, to be serializable.
	/// </summary>
	[Serializable]
	public struct SaveDataRow
	{
		public string key;
		public object value;

		public SaveDataRow(string key, object value)
		{
			this.key = key;
			this.value = value;
		}
	}
}
