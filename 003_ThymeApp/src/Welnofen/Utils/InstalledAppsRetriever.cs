/*
 * Collects installed Windows applications from three sources and merges them into one list: the
 * App Paths registry keys of the machine and the current user, the .lnk shortcuts under the
 * per-user and all-users Start Menu Programs folders, and the current user's UWP packages.
 * Registry and shortcut entries become WinApp objects keyed by an executable path. Package entries
 * come from UWPApp.FromPackage. AppendAppList merges the sources in a fixed order, so a later
 * source replaces an earlier entry that has the same path. GetUWPAppLogo separately finds a
 * package's logo image through its AppxManifest.xml.
 */
using Welnofen;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Welnofen.Utils
{
    public static class InstalledAppsRetriever
    {
        /// <summary>
        /// Lower-case extensions without the dot, compared against GetFileExtension output; a
        /// shortcut target counts as an app only if its extension is listed here.
        /// </summary>
        private static string[] ValidAppExtensions = { "exe", "lnk", "bat", "appref-ms" };

        /// <summary>
        /// The order matters: AppendAppList drops earlier entries whose path equals a newly
        /// appended one, so a Start Menu entry replaces a registry entry for the same executable.
        /// UWP entries are not WinApp, so they are never merged away.
        /// </summary>
        public static List<InstalledApp> GetAllApps()
        {
            var result = new List<InstalledApp>();
            AppendAppList(result, GetAllAppsFromRegistryKeys());
            AppendAppList(result, GetAppsFromStartMenu());
            AppendAppList(result, GetUWPApps());
            return result;
        }

        /// <summary>
        /// This method gets the installed applications by looking for 
        /// .LNK files in the Programs folders in the Start Menu.
        /// </summary>
        public static List<InstalledApp> GetAppsFromStartMenu()
        {
            var result = new List<InstalledApp>();
            result.AddRange(GetAllAppsFromLNKIn(Environment.GetFolderPath(Environment.SpecialFolder.Programs)));
            result.AddRange(GetAllAppsFromLNKIn(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)));

            return result;
        }



        /// <summary>
        /// Recursive walk that collects every .lnk below path. Only UnauthorizedAccessException is
        /// caught, so a denied folder drops just that subtree and returns what was gathered so far
        /// at that level. Any other IO exception propagates to the caller.
        /// </summary>
        private static List<InstalledApp> GetAllAppsFromLNKIn(string path)
        {
            var result = new List<InstalledApp>();
            try
            {
                // Reparse points such as junctions are not entered, so the recursion does not
                // follow links that can point back into the tree.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                {
                    foreach (var file in Directory.GetFiles(path))
                    {
                        // GetFiles may list entries that are gone by the time they are checked, so
                        // each one is tested again before it is resolved.
                        if (File.Exists(file))
                        {
                            var extension = GetFileExtension(file);
                            if (extension == "lnk")
                            {
                                var app = GetAppFromLNK(file);
                                if (app != null) result.Add(app);
                            }
                        }
                    }
                    foreach (var dir in Directory.GetDirectories(path))
                    {
                        result.AddRange(GetAllAppsFromLNKIn(Path.GetFullPath(dir)));
                    }
                }
                else
                {
                    Trace.TraceWarning("Failed to read path =( : " + path);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.TraceError($"Apps retriever: No access to path \"{path}\". Error: {e.Message}");
            }
            return result;
        }

        /// <summary>
        /// Always returns an app named after the shortcut file. If resolution fails or the target
        /// is not an existing executable, the WinApp is built from the .lnk path itself rather than
        /// from its target.
        /// </summary>
        private static WinApp GetAppFromLNK(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            try
            {
                var resolvedPath = ShellLinkResolver.ResolveShortcut(path, false);
                if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(path))
                {
                    // A 32-bit process sees System32 redirected, so a 64-bit-only target under
                    // system32 can look missing. The sysnative alias reaches the real folder.
                    // Replace is case-sensitive and only matches the lower-case form.
                    if (!File.Exists(resolvedPath)) resolvedPath = resolvedPath.Replace(@"\system32\", @"\sysnative\");
                    resolvedPath = Path.GetFullPath(resolvedPath);
                    // Targets such as documents or folders are rejected, e.g. a shortcut to
                    // "readme.txt" keeps the .lnk path.
                    if (IsAnExecutable(resolvedPath) && File.Exists(resolvedPath)) path = resolvedPath;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Apps retriever: couldn't resolve \"{path}\". Error: {e.Message}");
            }
            var result = WinApp.FromPath(path);
            result.name = name;
            return result;
        }

        /// <summary>
        /// The "*exe" search pattern can match names that merely end in exe, so the extension check
        /// keeps only true .exe files from the system directory.
        /// </summary>
        private static List<InstalledApp> AddAllExes()
        {
            var result = new List<InstalledApp>();
            foreach (var file in Directory.GetFiles(Environment.SystemDirectory, "*exe", SearchOption.TopDirectoryOnly))
            {
                if (File.Exists(file))
                {
                    var extension = GetFileExtension(file);
                    if (extension == "exe")
                    {
                        result.Add(WinApp.FromPath(file));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// HKLM is read before HKCU, and both lists are simply concatenated, so an app registered
        /// in both hives appears twice at this stage.
        /// </summary>
        private static List<InstalledApp> GetAllAppsFromRegistryKeys()
        {
            var result = new List<InstalledApp>();



            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"))
            {
                if (key != null)
                {
                    result.AddRange(GetAppsFromRegistryKey(key));
                }
            }
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"))
            {
                if (key != null)
                {
                    result.AddRange(GetAppsFromRegistryKey(key));
                }
            }

            return result;
        }

        private static List<InstalledApp> GetAppsFromRegistryKey(RegistryKey root)
        {
            var result = new List<InstalledApp>();
            if (root.GetSubKeyNames() != null)
            {
                foreach (var subKeyName in root.GetSubKeyNames())
                {
                    var app = GetAppDataFromRegistrySubkey(root, subKeyName);
                    if (app != null) result.Add(app);
                }
            }
            return result;
        }

        /// <summary>
        /// Each App Paths subkey is named after an executable, e.g. "notepad.exe", and its default
        /// (unnamed) value holds the full path. That subkey name becomes the display name. A
        /// missing key, empty value or nonexistent file yields null.
        /// </summary>
        private static InstalledApp GetAppDataFromRegistrySubkey(RegistryKey root, string subkey)
        {
            using (var appKey = root.OpenSubKey(subkey))
            {
                if (appKey != null)
                {
                    var keyName = @"";
                    var path = appKey.GetValue(keyName) as string;
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Stored paths are often quoted and may contain variables, e.g.
                        // "\"%ProgramFiles%\\App\\app.exe\" " becomes C:\Program Files\App\app.exe
                        // before the existence check.
                        path = path.Trim(new char[]{'"',' '});
                        path = Environment.ExpandEnvironmentVariables(path);
                        if (File.Exists(path))
                        {
                            var result = WinApp.FromPath(path);
                            result.name = subkey;
                            return result;
                        }
                        else
                            return null;
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
        }

        public static bool IsAnExecutable(string path)
        {
            return ValidAppExtensions.Contains(GetFileExtension(path));
        }

        /// <summary>
        /// Returns the lower-case extension without its dot, e.g. "C:\\Tools\\Run.EXE" gives "exe".
        /// A path with no extension gives an empty string, which matches nothing in
        /// ValidAppExtensions.
        /// </summary>
        public static string GetFileExtension(string path)
        {
            var ext = Path.GetExtension(path)?.ToLower();
            if (!string.IsNullOrEmpty(ext))
            {
                return ext.Substring(1);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// For each incoming app, every WinApp in mainList whose path matches it case-insensitively
        /// is removed, and then the whole incoming list is appended at the end. Duplicates inside
        /// listToAppend itself are kept.
        /// </summary>
        public static void AppendAppList(List<InstalledApp> mainList, List<InstalledApp> listToAppend)
        {
            foreach (var app in listToAppend)
            {
                // i only advances when nothing is removed, because RemoveAt shifts the next item
                // into slot i.
                for (var i = 0; i < mainList.Count;)
                {
                    if (app is WinApp &&
                        mainList[i] is WinApp &&
                        (mainList[i] as WinApp).path.ToLowerInvariant() == (app as WinApp).path.ToLowerInvariant())
                    {
                        mainList.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            mainList.AddRange(listToAppend);
        }


        /// <summary>
        /// Gets a list of current user's UWP packages.
        /// </summary>
        /// <returns>Returns a list of UWP packages.</returns>
        public static List<InstalledApp> GetUWPApps()
        {
            var result = new List<InstalledApp>();
            // The SID string selects whose packages are listed. If there is no user SID, an empty
            // string is passed instead.
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            string UserSID = user != null ? user.Value : string.Empty;
            try
            {
                PackageManager packageManager = new PackageManager();
                // The outer catch returns whatever was collected before a failure. The inner catch
                // skips a single package that cannot be converted, so one bad package does not
                // stop the scan.
                foreach (Package package in packageManager.FindPackagesForUser(UserSID))
                {
                    try
                    {
                        UWPApp uwp = UWPApp.FromPackage(package);
                        if (uwp != null)
                        {
                            result.Add(uwp);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return result;
        }

        private static void DisplayPackageInfo(Package package)
        {
            Console.WriteLine($"Name: {package.Id.Name}");
            Console.WriteLine($"FullName: {package.Id.FullName}");
            Console.WriteLine($"Version: {package.Id.Version.Major}.{package.Id.Version.Minor}.{package.Id.Version.Build}.{package.Id.Version.Revision}");
            Console.WriteLine($"Publisher: {package.Id.Publisher}");
            Console.WriteLine($"PublisherId: {package.Id.PublisherId}");
            Console.WriteLine($"Installed Location: {package.InstalledLocation.Path}");
            Console.WriteLine($"IsFramework: {package.IsFramework}");
        }

        /// <summary>
        /// Reads AppxManifest.xml in the package folder and tries the Logo element's relative path
        /// first. If that exact file does not exist, it searches the folder tree for scaled or
        /// themed variants. Any exception is written to the console and the result stays null.
        /// </summary>
        public static ImageSource GetUWPAppLogo(Package package)
        {
            ImageSource logo = null;
            try
            {
                string manifestLocation = Path.Combine(package.InstalledLocation.Path, "AppxManifest.xml");
                if (File.Exists(manifestLocation))
                {
                    XmlDocument manifest = new XmlDocument();
                    // With no resolver, the parser does not fetch external DTDs or entities
                    // referenced by the manifest.
                    manifest.XmlResolver = null;
                    FileStream fs = new FileStream(manifestLocation, FileMode.Open, FileAccess.Read);
                    manifest.Load(fs);
                    XmlNodeList appNamesList = manifest.GetElementsByTagName("Logo");

                    string logos = null;
                    // When the manifest has several Logo elements, the loop leaves the text of the
                    // last one.
                    for (int i = 0; i <= appNamesList.Count - 1; i++)
                    {
                        logos = appNamesList[i].InnerText;
                    }
                    string path = Path.Combine(package.InstalledLocation.Path, logos);
                    if (File.Exists(path))
                    {
                        logo = new BitmapImage(new Uri(path));
                    }
                    else
                    {
                        var dir = Directory.GetParent(manifestLocation);
                        if (dir.Exists)
                        {
                            string imageFileName = Path.GetFileNameWithoutExtension(path);
                            string ext = Path.GetExtension(path);
                            // Packages usually ship variants such as "StoreLogo.scale-200.png"
                            // instead of the plain "StoreLogo.png" named in the manifest. The
                            // pattern "*StoreLogo*.png" matches them in any subfolder.
                            var filesCandidates = dir.EnumerateFiles("*" + imageFileName + "*" + ext, SearchOption.AllDirectories);
                            int maxpriority = 0;
                            foreach (var candidate in filesCandidates)
                            {
                                if (candidate.Exists)
                                {
                                    var lcn = candidate.Name.ToLower();
                                    // choose the biggest and highest quality image available
                                    int priority = (lcn.Contains("contrast-black") ? 3 : 0) +
                                        (lcn.Contains("splash") ? 1 : 0) +
                                        (lcn.Contains("scale-100") ? 1 : 0) +
                                        (lcn.Contains("scale-200") ? 2 : 0) +
                                        (lcn.Contains("large") ? 2 : 0);
                                    // The first existing candidate is always taken. A later one
                                    // replaces it only with a strictly higher score, so ties keep
                                    // the earlier file. Example:
                                    // "Logo.scale-200_contrast-black.png" scores 3+2=5 and beats
                                    // "Logo.scale-100.png" at 1.
                                    if (logo == null || maxpriority < priority)
                                    {
                                        logo = new BitmapImage(new Uri(candidate.FullName));
                                        maxpriority = priority;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("UWP retriever could not load logo: " + e.Message);
            }

            return logo;
        }
    }
}
