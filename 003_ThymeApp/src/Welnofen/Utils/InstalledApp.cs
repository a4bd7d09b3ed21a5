using System.IO;
using System.Linq;
using System.Windows.Media;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;

namespace Welnofen.Utils
{
    /// <summary>
    /// A program that can be started: path is what the shell runs (an executable, a shortcut, or
    /// a store app's shell:AppsFolder entry).
    /// </summary>
    public abstract class InstalledApp
    {
        public string name;
        public string path;
        /// <summary>
        /// Null until known; store apps bring their logo.
        /// </summary>
        public ImageSource icon;
    }

    /// <summary>
    /// A desktop program found as a file (App Paths entry, Start Menu shortcut or its target).
    /// </summary>
    public class WinApp : InstalledApp
    {
        public static WinApp FromPath(string path)
        {
            return new WinApp { name = Path.GetFileNameWithoutExtension(path), path = path };
        }
    }

    /// <summary>
    /// A store app, started through its application user model id.
    /// </summary>
    public class UWPApp : InstalledApp
    {
        /// <summary>
        /// Null for frameworks, resource packages and packages that show no entry in the Start
        /// list.
        /// </summary>
        public static UWPApp FromPackage(Package package)
        {
            if (package.IsFramework || package.IsResourcePackage)
                return null;
            AppListEntry entry = package.GetAppListEntries().FirstOrDefault();
            if (entry == null)
                return null;
            ImageSource logo = InstalledAppsRetriever.GetUWPAppLogo(package);
            // Read on a background thread, shown on the UI thread.
            if (logo != null && logo.CanFreeze)
                logo.Freeze();
            return new UWPApp
            {
                name = entry.DisplayInfo.DisplayName,
                path = @"shell:AppsFolder\" + entry.AppUserModelId,
                icon = logo
            };
        }
    }
}
