/*
 * Works out where the app's data folders live and keeps them filled. The global root comes from a
 * registry value, falling back to Globals.DefaultDataPath, while the local root is always the
 * default path; every folder path is rebuilt from its root on each read, so changing
 * GlobalDataParentLocation moves all global paths at once. Missing files are copied from the
 * installation data folder, and the same copy helper moves content when the global root changes.
 * It also holds the save, image and theme managers and sets or clears the run-on-startup registry
 * entry.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ThymeApp
{
	public class ResourcesManager
	{
		public string GlobalDataParentLocation { get; set; }
		public string GlobalDataLocation { get { return Path.Combine(GlobalDataParentLocation, "thymedata", "global"); } }
		/// <summary>
		/// Example: with a root of D:\Data this yields D:\Data\thymedata\global\prefs\ .
		/// </summary>
		public string GlobalPrefsPath { get { return Path.Combine(GlobalDataLocation, "prefs\\"); } }
		public string GlobalThemesPath { get { return Path.Combine(GlobalDataLocation, "themes\\"); } }
		public string GlobalImagesPath { get { return Path.Combine(GlobalDataLocation, "images\\"); } }
		public string GlobalOtherPath { get { return Path.Combine(GlobalDataLocation, "other\\"); } }
		public string LocalDataParentLocation { get { return Globals.DefaultDataPath; } }
		public string LocalDataLocation { get { return Path.Combine(LocalDataParentLocation, "thymedata", "local"); } }
		public string LocalPrefsPath { get { return Path.Combine(LocalDataLocation, "prefs\\"); } }
		public string LocalThemesPath { get { return Path.Combine(LocalDataLocation, "themes\\"); } }
		public string LocalImagesPath { get { return Path.Combine(LocalDataLocation, "images\\"); } }
		public string LocalOtherPath { get { return Path.Combine(LocalDataLocation, "other\\"); } }
		/// <summary>
		/// Saves Handler prototype
		/// </summary>
		public SaveManager Saves { get; protected set; }
		/// <summary>
		/// Saves, Images and Themes stay null until their Initialize method is called.
		/// </summary>
		public ImagesManager Images { get; protected set; }
		public ThemeManager Themes { get; protected set; }

		public ResourcesManager()
		{
			GlobalDataParentLocation = GetThymeGlobalDataPathFromRegistry();
		}

		public void InitializeSaves() { Saves = new SaveManager(); }
		public void InitializeImages() { Images = new ImagesManager(); }
		public void InitializeThemes() { Themes = new ThemeManager(); }

		public void LoadMissingThymeDataFilesFromInstallLocation(bool overwrite = false)
		{
			// overwrite defaults to false, so existing user files are kept and only absent ones
			// are copied.
			MigrateResources(Path.Combine(Globals.InstallationDataLocation, "global"), GlobalDataLocation, overwrite);
			MigrateResources(Path.Combine(Globals.InstallationDataLocation, "local"), LocalDataLocation, overwrite);
		}

		private string GetThymeGlobalDataPathFromRegistry()
		{
			string path = Utils.GetRegistryKey(@"SOFTWARE\pelvaLor\Thyme", "ThymeSettingsPath");
			if (path != null && !string.IsNullOrWhiteSpace(path))
			{
				path = Utils.GetCleanedRegisterKey(path);

				// Check if path is well formatted
				try
				{
					// GetFullPath is called only so a malformed path throws; its result is
					// discarded.
					Path.GetFullPath(path);
					return path;
				}
				catch (Exception e)
				{
					Log.Exception(e, "Error on retrieving the ThymeData path");
					UI.MessageDialog.Show("The preference path is not valid. The path has been set to the default one.");

					// Runs while GlobalDataParentLocation is still unset, so the comparison inside
					// differs and, if the default folder exists, the default is written to the
					// registry and filled from the install data.
					UpdateThymeDataLocation(Globals.DefaultDataPath, false);
					return Globals.DefaultDataPath;
				}
			}
			else
			{
				return Globals.DefaultDataPath;
			}
		}

		public void UpdateThymeDataLocation(string newLocation, bool moveContent)
		{
			if (newLocation.EndsWith("\\"))
			{
				newLocation = newLocation.Substring(0, newLocation.Length - 1);
			}
			bool directoryExists = Directory.Exists(newLocation);

			// Nothing happens when the location is unchanged or the folder does not exist.
			if (newLocation.CompareTo(GlobalDataParentLocation) != 0 && directoryExists)
			{

				// The old global folder must be read before the root changes, because
				// GlobalDataLocation is derived from it.
				string oldPath = moveContent ? GlobalDataLocation : null;
				GlobalDataParentLocation = newLocation;

				if (moveContent)
				{
					// Copies with overwriting on, since MigrateResources defaults
					// overwriteExistingFiles to true.
					MigrateResources(oldPath, GlobalDataLocation);
				}
				SetThymeDataGlobalLocationRegistryKey(newLocation);
				LoadMissingThymeDataFilesFromInstallLocation();
			}
		}

		public void MigrateResources(string fromPath, string toPath, bool overwriteExistingFiles = true)
		{
			if (!string.IsNullOrEmpty(toPath))
			{
				Utils.DirectoryCopy(fromPath, toPath, true, overwriteExistingFiles);
			}
		}

		public void SetRunOnStartupRegistryKey(bool HasToRunOnStartup)
		{
			if (HasToRunOnStartup)
			{
				string path = Utils.GetExecutablePath();
				// The executable path is quoted so spaces in it survive, and -startminimized is
				// passed to the launch at login.
				Utils.WriteRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Thyme", "\"" + path + "\" -startminimized");
			}
			else
			{
				if(Utils.GetRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Thyme") != null)
				{
					Utils.DeleteRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Thyme");
				}
			}
		}

		/// <summary>
		/// Writes the new Settings path in the registry so that the app knows where to look for the settings
		/// </summary>
		/// <param name="newPath">The new Settings path</param>
		public void SetThymeDataGlobalLocationRegistryKey(string newPath)
		{
			Utils.WriteRegistryKey(@"SOFTWARE\pelvaLor\Thyme", "ThymeSettingsPath", newPath);
		}
	}
}
