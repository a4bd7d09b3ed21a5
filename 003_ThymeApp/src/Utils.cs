/*
 * Collects static helpers used across the application. They cover registry access under
 * HKEY_CURRENT_USER, default-browser lookup, process launching, folder copy and rename, clipboard
 * access with retries and keystrokes simulated through SendKeys. Others do string matching and
 * word wrapping, clamping and interpolation, password generation, key-to-modifier conversion and
 * parsing DER public-key bytes into an RSA provider. Many launch helpers catch failures, log them
 * and return normally, so callers get no error signal. Several helpers start their work on
 * background tasks and return at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Key = System.Windows.Input.Key;
using System.Security.Cryptography;
using System.Reflection;
using Microsoft.Win32;
using File = System.IO.File;
using static ThymeApp.IconUtilities;
using System.Windows.Media;
using Point = System.Windows.Point;
using System.Security;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using TextDataFormat = System.Windows.TextDataFormat;
using DataFormats = System.Windows.DataFormats;
using System.Windows.Media.Imaging;

namespace ThymeApp
{
    internal static class Utils
    {
        // Checks if computer connected to the internet
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        /// <summary>
        /// One client for the whole app, as HttpClient is meant to be reused.
        /// </summary>
        public static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient();


        /// <summary>
        /// Removes the marker lines of the chosen format and trims outer whitespace; line breaks
        /// inside the body remain. The license markers have spaces inside the dashes, unlike the
        /// public-key ones, so a string in the other format keeps its markers.
        /// </summary>
        public static string CleanLicense(string license, bool isPublicKey)
        {
            var beginPublic = isPublicKey ? "-----BEGIN PUBLIC KEY-----" : "----- BEGIN LICENSE KEY -----";
            var endPublic = isPublicKey ? "-----END PUBLIC KEY-----" : "----- END LICENSE KEY -----";
            return license.Replace(beginPublic, string.Empty)
                .Replace(endPublic, string.Empty)
                .Trim();
        }
        /// <summary>
        /// Walks DER-encoded public-key bytes by hand and builds an RSACryptoServiceProvider from
        /// the modulus and exponent it finds. Every unexpected byte, and every exception including
        /// a read past the end, returns null. The returned provider is IDisposable and owned by the
        /// caller.
        /// </summary>
        public static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509Key)
        {
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

            using (var ms = new MemoryStream(x509Key))
            {
                using (var reader = new BinaryReader(ms))
                {
                    try
                    {
                        // ReadUInt16 is little-endian, so the first stream byte is the low half of
                        // the value compared below. The two accepted cases differ only in how many
                        // length bytes follow, one or two, which are then skipped.
                        var twoBytes = reader.ReadUInt16();
                        switch (twoBytes)
                        {
                            case 0x8130:
                                reader.ReadByte(); //advance 1 byte
                                break;
                            case 0x8230:
                                reader.ReadInt16(); //advance 2 bytes
                                break;
                            default:
                                return null;
                        }

                        // ReadBytes returns fewer bytes at the end of the stream instead of
                        // throwing, and CompareBytearrays then fails on its length check.
                        var seq = reader.ReadBytes(15);
                        if (!CompareBytearrays(seq, SeqOID))
                        {
                            return null;
                        }

                        twoBytes = reader.ReadUInt16();
                        switch (twoBytes)
                        {
                            case 0x8103:
                                reader.ReadByte(); //advance 1 byte
                                break;
                            case 0x8203:
                                reader.ReadInt16(); //advance 2 bytes
                                break;
                            default:
                                return null;
                        }

                        if (reader.ReadByte() != 0x00)
                        {
                            return null;
                        }

                        twoBytes = reader.ReadUInt16();
                        switch (twoBytes)
                        {
                            case 0x8130:
                                reader.ReadByte(); //advance 1 byte
                                break;
                            case 0x8230:
                                reader.ReadInt16(); //advance 2 bytes
                                break;
                            default:
                                return null;
                        }

                        twoBytes = reader.ReadUInt16();
                        byte lowbyte = 0x00;
                        byte highbyte = 0x00;

                        // The modulus length follows either in one byte or, big-endian, in two.
                        switch (twoBytes)
                        {
                            case 0x8102:
                                lowbyte = reader.ReadByte(); // read next bytes which is bytes in modulus
                                break;
                            case 0x8202:
                                highbyte = reader.ReadByte(); //advance 2 bytes
                                lowbyte = reader.ReadByte();
                                break;
                            default:
                                return null;
                        }

                        // Packs the length little-endian for BitConverter: highbyte 0x01 and
                        // lowbyte 0x01 give {01,01,00,00}, read as 257; a one-byte length leaves
                        // highbyte at 0.
                        byte[] modInt = { lowbyte, highbyte, 0x00, 0x00 }; //reverse byte order since asn.1 key uses big endian order
                        int modSize = BitConverter.ToInt32(modInt, 0);

                        // Peeks at the first modulus byte and steps back, so the read below still
                        // starts at the modulus.
                        byte firstbyte = reader.ReadByte();
                        reader.BaseStream.Seek(-1, SeekOrigin.Current);

                        if (firstbyte == 0x00)
                        { //if first byte (highest order) of modulus is zero, don't include it
                            reader.ReadByte(); //skip this null byte
                            modSize -= 1; //reduce modulus buffer size by 1
                        }

                        // Continuing the example, a 257-byte field starting with zero yields a
                        // 256-byte modulus here.
                        var modulus = reader.ReadBytes(modSize); //read the modulus bytes

                        if (reader.ReadByte() != 0x02)
                        { //expect an Integer for the exponent data
                            return null;
                        }

                        var expBytes = reader.ReadByte();        // should only need one byte for actual exponent data (for all useful values)
                        var exponent = reader.ReadBytes(expBytes);

                        // ------- create RSACryptoServiceProvider instance and initialize with public key -----
                        var RSA = new RSACryptoServiceProvider();
                        var RSAKeyInfo = new RSAParameters { Modulus = modulus, Exponent = exponent };
                        // ImportParameters throws on an unusable modulus or exponent, and the
                        // catch below turns that into null as well.
                        RSA.ImportParameters(RSAKeyInfo);

                        return RSA;
                    }
                    catch (Exception e)
                    {
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// Returns false at the first differing byte, after a length check; a null array throws
        /// instead of comparing.
        /// </summary>
        public static bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            var i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                {
                    return false;
                }

                i++;
            }
            return true;
        }

        /// <summary>
        /// Finds an instance method by name on classType, inherited ones included, and takes its
        /// first declaration through GetBaseDefinition. It then walks from classType up the base
        /// chain and returns true once a class declares its own method with that base definition. A
        /// method first declared in classType fails the subclass check and throws
        /// ArgumentException. Overloads sharing the name make GetMethod throw
        /// AmbiguousMatchException. An unknown name returns false.
        /// </summary>
        public static bool IsMethodOverriddenInClass(Type classType, string methodName)
        {
            if (classType == null)
            {
                throw new ArgumentNullException("type");
            }

            var baseMethod = classType.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (baseMethod == null)
            {
                return false;
            }
            var method = baseMethod.GetBaseDefinition();

            if (method == null)
            {
                throw new ArgumentNullException("baseMethod");
            }

            if (!classType.IsSubclassOf(method.ReflectedType))
            {
                throw new ArgumentException(string.Format("Type must be subtype of {0}", method.DeclaringType));
            }

            while (classType != method.ReflectedType)
            {
                var foundmethod = classType.GetMethods(BindingFlags.Public |
                                                         BindingFlags.NonPublic |
                                                        BindingFlags.Instance |
                                                        BindingFlags.DeclaredOnly)
                                             .Any(m => m.GetBaseDefinition() == method);

                if (foundmethod)
                {
                    return true;
                }

                classType = classType.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Same upward walk as IsMethodOverriddenInClass, starting from a given MethodInfo.
        /// Candidates are matched by comparing their GetBaseDefinition with baseMethod, so passing
        /// an override rather than the first declaration matches nothing. Methods hidden with new
        /// have their own base definition and do not count.
        /// </summary>
        public static bool Overrides(MethodInfo baseMethod, Type type)
        {
            if (baseMethod == null)
            {
                throw new ArgumentNullException("baseMethod");
            }

            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            if (!type.IsSubclassOf(baseMethod.ReflectedType))
            {
                throw new ArgumentException(string.Format("Type must be subtype of {0}", baseMethod.DeclaringType));
            }

            while (type != baseMethod.ReflectedType)
            {
                var method = type.GetMethods(BindingFlags.Public |
                                                        BindingFlags.NonPublic |
                                                        BindingFlags.Instance |
                                                        BindingFlags.DeclaredOnly)
                                            .Any(m => m.GetBaseDefinition() == baseMethod);

                if (method)
                {
                    return true;
                }

                type = type.BaseType;
            }

            return false;
        }
        /// <summary>
        /// Recursive product n·(n−1)·… while the factor stays above 1; n ≤ 1 gives 1. Fractions
        /// work too: 3.5 gives 3.5·2.5·1.5 = 13.125. From 171 on the double result overflows to
        /// infinity, and the recursion depth grows with n.
        /// </summary>
        public static double factorial(double n)
        {
            if (n > 1)
            {
                return n * factorial(n - 1);
            }

            return 1;
        }

        public static bool ListsAreEqual<T>(List<T> a, List<T> b)
        {
            // A null list counts as length −1, so null against a non-null list is false. Once
            // counts match, it only checks that each element of b occurs somewhere in a by default
            // equality. Order and repeat counts are not compared, so [1,1,2] and [1,2,2] compare
            // equal.
            if ((a?.Count ?? -1) != (b?.Count ?? -1))
            {
                return false;
            }

            foreach (var elem in b)
            {
                if (!a.Contains(elem))
                {
                    return false;
                }
            }
            return true;
        }

        public static string FirstCharToUpper(string s)
        {
            // Uppercases the first character under the current culture and keeps the rest; null or
            // empty gives an empty string.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            return char.ToUpper(s[0]) + s.Substring(1);
        }

        public static int PerformNavigation(int currentIndex, int itemsNum, int mov, bool loop)
        {
            // Moves an index by mov within itemsNum items after clamping the start into range.
            // With loop, C#'s % keeps the sign, so negatives are shifted up once: 5 items, index
            // 1, mov −3 gives −2 % 5 = −2, then 3. Without loop the result is clamped, here to 0.
            // No items gives 0.
            if (itemsNum <= 0)
            {
                return 0;
            }

            currentIndex = Utils.Clamp(currentIndex, 0, itemsNum - 1);

            var newIndex = currentIndex + mov;
            if (loop)
            {
                newIndex = newIndex % itemsNum;
                if (newIndex < 0)
                {
                    newIndex = itemsNum + newIndex;
                }
            }
            else
            {
                newIndex = Utils.Clamp(newIndex, 0, itemsNum - 1);
            }

            return newIndex;
        }

        /// <summary>
        /// Convert pixels to Wpf Units. Used for placing and setting window size.
        /// </summary>
        public static float PixelsToWPFUnitsX(int pixels)
        {
            //Set resolution from Windows Forms
            float dpiXScale = 96 / Graphics.FromHwnd(IntPtr.Zero).DpiX;
            // WPF units are 1/96 inch, so pixels are scaled by 96 over the screen DPI read from a
            // desktop Graphics: at 144 DPI, 300 pixels become 200 units.
            float x = pixels * dpiXScale;
            return x;
        }

        public static float PixelsToWPFUnitsY(int pixels)
        {
            float dpiYScale = 96 / Graphics.FromHwnd(IntPtr.Zero).DpiY;
            float y = pixels * dpiYScale;
            return y;
        }

        /// <param name="timeToWait"> expressed in seconds</param>
        /// <param name="del"></param>
        public static void WaitThenDo(float timeToWait, EventDelegate del)
        {
            // Returns at once. A background task sleeps for the floored millisecond count (1.25 s
            // becomes 1250 ms) and then runs the delegate on that worker thread. Work there that
            // touches WPF objects has to go through a dispatcher.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep((int)Math.Floor(timeToWait * 1000));
                del.Execute();
            });
        }

        public static void TryEjectAllDrives()
        {
            // Every removable drive is tried in turn, and each result is ignored.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable)
                {
                    TryEjectDrive(drive);
                }
            }
        }

        public static bool TryEjectDrive(DriveInfo drive)
        {
            try
            {
                // Normalizes both sides with Path.GetFullPath before comparing, then ejects the
                // first matching volume and stops. The result is true even when no volume matched;
                // only an exception gives false.
                UsbEject.DeviceClass deviceClass = new UsbEject.VolumeDeviceClass();
                foreach (UsbEject.Volume volume in deviceClass.Devices)
                {
                    if (!string.IsNullOrWhiteSpace(volume.LogicalDrive) && Path.GetFullPath(volume.LogicalDrive) == Path.GetFullPath(drive.Name))
                    {
                        volume.Eject(false);
                        break;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Opens the specified web page or file in the user's default program.
        /// </summary>
        public static void OpenURL(string URL)
        {
            // With a browser path from the registry, the URL is passed to that executable as its
            // argument. When the lookup returns null, the URL is shell-executed instead and opens
            // in whatever the system associates with it.
            var defaultBrowser = GetDefaultBrowserPath();
            if (defaultBrowser != null)
            {
                StartProcessWithArgs(defaultBrowser, URL);
            }
            else
            {
                //Failed to get default browser
                StartProcess(URL);
            }
        }

        public static void StartProcess(string URL)
        {
            try
            {
                // Errors are logged and swallowed, so callers never learn whether the launch
                // failed.
                // Shell execution lets URLs, folders and documents open in their default app.
                Process.Start(new ProcessStartInfo(URL) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Couldn't run {URL}");
            }
        }

        public static void StartProcessWithArgs(string URL, string arguments)
        {
            try
            {
                // This overload does not use the shell on .NET, where UseShellExecute defaults to
                // false, so URL must name an executable file, as OpenURL supplies; failures are
                // only logged.
                Process.Start(URL, arguments);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Couldn't run {URL} with args {arguments}");
            }
        }

        public static void RunAsAdministrator(string path)
        {
            // Returns immediately. After 10 ms a background task starts the item with the "runas"
            // verb, which asks Windows for elevation and needs UseShellExecute. A refused
            // elevation prompt surfaces as an exception and is logged.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(10);
                try
                {
                    var processInfo = new ProcessStartInfo(path)
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    Process.Start(processInfo);
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"Error at RunAsAdministrator - Couldn't run {path} as administrator **** error:  ");
                }
            });
        }

        /// <summary>
        /// Crashes with exception if the folder exists
        /// </summary>
        public static void CrashIfFolder(string folderName)
        {
            // A relative name is resolved against the current directory; the thrown Exception
            // carries no message.
            if (Directory.Exists(folderName))
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Writes the given value at the given key.
        /// If path doesn't exist, it creates it
        /// </summary>
        /// <param name="keyPath"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void WriteRegistryKey(string keyPath, string key, string value)
        {
            // Opens the key writable under HKEY_CURRENT_USER; if it is absent it is created and
            // reopened, then the value is stored as a string and the key closed.
            RegistryKey sk1 = Registry.CurrentUser.OpenSubKey(keyPath, true);
            if (sk1 == null)
            {
                Registry.CurrentUser.CreateSubKey(keyPath);
                sk1 = Registry.CurrentUser.OpenSubKey(keyPath, true);
            }
            sk1.SetValue(key, value);
            sk1.Close();
        }

        public static void DeleteRegistryKey(string keyPath, string key)
        {
            // Deletes a value, not a key. An absent key leaves sk1 null and the next line throws;
            // an absent value makes DeleteValue throw.
            RegistryKey sk1 = Registry.CurrentUser.OpenSubKey(keyPath, true);
            string[] names = sk1.GetSubKeyNames();
            sk1.DeleteValue(key);
        }

        public static string GetRegistryKey(string keyPath, string key)
        {
            // Returns the value's ToString, so a numeric value comes back as decimal text; an
            // absent key or value gives null.
            RegistryKey sk1 = Registry.CurrentUser.OpenSubKey(keyPath, true);
            if (sk1 != null)
            {
                var names = sk1.GetSubKeyNames();
                var val = sk1.GetValue(key);
                if (val != null)
                {
                    return val.ToString();
                }
            }

            return null;
        }

        public static string GetCleanedRegisterKey(string registerKeySettingsPath)
        {
            // Keeps everything from the character before the first ':' and drops one trailing
            // quote, so a quoted "C:\Data\x" becomes C:\Data\x. Input with no ':' or with ':'
            // first makes Substring throw.
            registerKeySettingsPath = registerKeySettingsPath.Trim();
            int start = registerKeySettingsPath.IndexOf(":") - 1;
            registerKeySettingsPath = registerKeySettingsPath.Substring(start);
            if (registerKeySettingsPath.EndsWith("\""))
            {
                registerKeySettingsPath = registerKeySettingsPath.Substring(0, registerKeySettingsPath.Length - 1);
            }

            return registerKeySettingsPath;
        }

        #region Default Browser
        // Gets the http-handling browser executable's path from the Windows Registry.
        public static string GetDefaultBrowserPath()
        {
            // Prefers the user's ProgId under UserChoice and reads that ProgId's open command from
            // HKEY_CLASSES_ROOT. Without UserChoice it reads HTTP\shell\open\command, then the
            // http association key. In every case RemoveQuotes cuts the quoted executable out of
            // the command line. Any failure, including an absent key or a command with no quotes,
            // returns null.
            string urlAssociation = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http";
            string browserPathKey = @"$BROWSER$\shell\open\command";

            try
            {
                // Read default browser path from userChoiceLKey
                RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(urlAssociation + @"\UserChoice", false);

                // If user choice was not found, try machine default
                if (userChoiceKey == null)
                {
                    //Read default browser path from Win XP registry key
                    var browserKey = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                    //If browser path wasn’t found, try Win Vista (and newer) registry key
                    if (browserKey == null)
                    {
                        browserKey = Registry.CurrentUser.OpenSubKey(urlAssociation, false);
                    }

                    // GetValue(null) reads the key's default value, which holds the command line.
                    var path = RemoveQuotes(browserKey.GetValue(null) as string);
                    browserKey.Close();
                    return path;
                }
                else
                {
                    // user defined browser choice was found
                    string progId = (userChoiceKey.GetValue("ProgId").ToString());
                    userChoiceKey.Close();

                    // now look up the path of the executable
                    string concreteBrowserKey = browserPathKey.Replace("$BROWSER$", progId);
                    var kp = Registry.ClassesRoot.OpenSubKey(concreteBrowserKey, false);
                    string path = RemoveQuotes(kp.GetValue(null) as string);
                    kp.Close();
                    return path;
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }
        #endregion

        public static void AltTab()
        {
            // % stands for Alt in SendKeys notation, and SendWait blocks until the keystrokes are
            // processed.
            System.Windows.Forms.SendKeys.SendWait("%{TAB}");
        }
        public static void OpenWith(string path)
        {
            try
            {
                // Shows the Windows "Open with" chooser through rundll32; path is appended after a
                // space exactly as given.
                Process.Start("rundll32.exe", "shell32.dll, OpenAs_RunDLL " + path);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error at OpenWith - Couldn't open {path} in \"open with\" mode");
            }
        }

        public static void OpenFileLocation(string path)
        {
            try
            {
                // A root such as C:\ has no parent, so nothing opens; otherwise Explorer opens
                // with the item selected.
                if (Directory.GetParent(path) != null)
                {
                    string argument = $"/e, /select, \"{path}\"";
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "explorer",
                        Arguments = argument
                    };
                    Process.Start(startInfo);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error at OpenFileLocation - Couldn't open {path} in \"open with\" mode");
            }
        }

        public static void OpenCMDInLocation(string path, bool asAdmin)
        {
            try
            {
                Process myProcess = new Process();
                // cmd starts in path; the "runas" verb asks for an elevated prompt and needs the
                // UseShellExecute set below.
                myProcess.StartInfo.FileName = "cmd.exe";
                myProcess.StartInfo.WorkingDirectory = path;
                myProcess.StartInfo.UseShellExecute = true;
                if (asAdmin)
                {
                    myProcess.StartInfo.Verb = "runas";
                }
                myProcess.Start();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error at OpenCMDInLocation - Couldn't open cmd in {path}");
            }
        }

        public static Process StartCMDAndExecuteCommands(string commands) { //originally from http://stackoverflow.com/questions/5987996/control-a-command-prompt-input-from-c-sharp
            // Redirecting standard input requires UseShellExecute false. The commands go in as one
            // line, and cmd keeps reading input, so the returned process runs until the caller
            // closes StandardInput or sends exit. Null means the launch failed.
            Process p = new Process();
            p.StartInfo.FileName = "cmd";
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.UseShellExecute = false;
            try
            {
                p.Start();
                p.StandardInput.WriteLine(commands);
                p.StandardInput.Flush();
                return p;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Unable to launch CMD and execute programs.");
                return null;
            }
        }

        public static string GetFileExtension(string path)
        {
            // Lowercased and without the dot: "Photo.JPG" gives "jpg"; no extension or a null path
            // gives an empty string.
            string ext = Path.GetExtension(path)?.ToLower();
            if (!string.IsNullOrEmpty(ext))
            {
                return ext.Substring(1); //Remove the .
            }
            else
            {
                return string.Empty;
            }
        }

        public static string GetExecutablePath()
        {
            // The .exe that started the process, not the assembly's .dll.
            return Environment.ProcessPath;
        }

        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwriteExistingFiles)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // The subfolder list is taken before the destination is created, so a destination
            // inside the source is not picked up at this level.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                try
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    // Existing files are skipped unless overwriting was requested; a file that
                    // fails to copy is logged and the loop continues.
                    if (overwriteExistingFiles || !File.Exists(temppath))
                    {
                        file.CopyTo(temppath, true);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "");
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    // Recursion passes the same flags, so copySubDirs stays true all the way down.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwriteExistingFiles);
                }
            }
        }

        // renames the file or directory. Returns the new path or a string containing the error message
        public static string RenameItem(string oldPath, string newName)
        {
            // The result is either the new path or a user-facing error message, with nothing else
            // to tell them apart. Checks run in order: valid name, unchanged path, folder clash,
            // file clash, then the move, whose known failures map to messages. oldPath must have a
            // parent folder, or GetParent returns null and the method throws.
            if (!IsValidFilename(newName))
            {
                return "A file name can't contain any of the following characters:   \\ / : * ? \" < > | ";
            }

            bool isDirectory = Directory.Exists(oldPath);
            string newPath = Path.Combine(Directory.GetParent(oldPath).FullName, newName);

            //If the name is unchanged, nothing to do
            if (oldPath == newPath)
            {
                return newPath;
            }

            //Check if newPath is already in use. If so return error
            if (Directory.Exists(newPath))
            {
                return "This destination already contains a folder named \"" + newName + "\"";
            }
            if (File.Exists(newPath))
            {
                return "This destination already contains a file named \"" + newName + "\"";
            }

            //Try to change name and return error if that doesn't happen.
            try
            {
                if (isDirectory)
                {
                    Directory.Move(oldPath, newPath);
                }
                else
                {
                    File.Move(oldPath, newPath);
                }
            }
            catch (UnauthorizedAccessException)
            {
                return "You don't have permission to perform the rename";
            }
            catch (PathTooLongException)
            {
                return "This name is too long";
            }
            catch (Exception)
            {
                return "There was an error renaming this item. Is the file locked?";
            }

            //All good
            return newPath;
        }

        public static bool IsValidFilename(string testName)
        {
            // Builds a regex character class of the platform's invalid file-name characters,
            // escaped, and rejects any name containing one; an empty name passes and null throws.
            Regex containsABadCharacter = new Regex("[" 
                + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]");
            return !containsABadCharacter.IsMatch(testName);
        }
        
        public static string GetExecutableFolder()
        {
            return Directory.GetParent(GetExecutablePath()).ToString();
        }

        public static float Lerp(float a, float b, float value)
        {
            // The weight is clamped to 0..1 first: Lerp(10, 20, 0.25) is 12.5, and a weight of 2
            // gives 20.
            value = Clamp(value, 0, 1);
            return a * (1 - value) + b * value;
        }

        public static T Clamp<T>(T value, T min, T max) where T : IComparable
        {
            // A value equal to a bound returns that bound. For float, NaN compares below
            // everything, so it becomes min.
            if (value.CompareTo(min) <= 0)
            {
                value = min;
            }
            else if (value.CompareTo(max) >= 0)
            {
                value = max;
            }
            return value;
        }

        public static byte FloatToByte(float value)
        {
            // Clamps to 0..255, then the cast truncates: 12.7 gives 12, −3 gives 0, 300 gives 255
            // and NaN gives 0.
            return (byte)Utils.Clamp(value, 0, 255);
        }

        public static void CopyToClipboard(string s)
        {
            // Three retries after the first attempt, so four tries in all, 100 ms apart.
            CopyToClipboard_internal(s, 3);
        }
        private static void CopyToClipboard_internal(string s, int retryNumber)
        {
            try
            {
                Clipboard.SetDataObject(s);
            }
            catch (ExternalException e)
            {
                // Only ExternalException, the type the clipboard throws when another process holds
                // it open, is retried; other exceptions reach the caller. Log.ScreenTrace gets the
                // text with the remaining retry count appended.
                if (retryNumber > 0)
                {
                    Thread.Sleep(100);
                    Log.ScreenTrace(s + retryNumber);
                    CopyToClipboard_internal(s, retryNumber - 1);
                }
                else
                {
                    Log.Error($"Error at copying to clipboard **** error:  {e.Message}");
                    Log.Exception(e, "");
                }
            }
        }

        /// <summary>
        /// Copy file from a path to clipboard using file list format
        /// </summary>
        /// <param name="path"></param>
        public static void CopyFileToClipboard(string path)
        {
            // Two retries, so three tries in all; here every exception type is retried.
            CopyFileToClipboard_internal(path, 2);
        }
        private static void CopyFileToClipboard_internal(string path, int retryNumber)
        {
            try
            {
                Clipboard.SetFileDropList(new StringCollection() { path });
            }
            catch (Exception e)
            {
                if (retryNumber > 0)
                {
                    Thread.Sleep(100);
                    CopyFileToClipboard_internal(path, retryNumber - 1);
                }
                else
                {
                    Log.Exception(e, $"Error at copying to clipboard {path}");
                }
            }
        }
        public static string GetClipboardText()
        {
            try
            {
                var text = "";
                // Gives an empty string when no text is present and null when clipboard access
                // throws, so callers can tell those cases apart.
                if (Clipboard.ContainsText(TextDataFormat.Text))
                {
                    text = (string)Clipboard.GetDataObject().GetData(DataFormats.UnicodeText);
                }
                return text;
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
                return null;
            }
        }

        public static string GetSelectedText() //From https://stackoverflow.com/questions/7607777/how-to-get-selected-text-outside-the-window-of-application
        {
            // Clears the clipboard, so its previous contents are lost, then sends Ctrl+Insert to
            // the active window and polls for text. maxWait starts at 50 and grows by 50 per
            // failed poll until it reaches 500. That allows nine polls, each failed one followed
            // by another copy keystroke. If no text arrives the result is an empty string.
            Clipboard.Clear();
            Thread.Sleep(100);
            SimulateCopy();
            var maxWait = 50;
            Thread.Sleep(50);
            bool containsText = false;
            while (!containsText && maxWait < 500)
            {
                try
                {
                    containsText = Clipboard.ContainsText();
                }
                catch (ExternalException e)
                {
                    containsText = false;
                }

                if (!containsText)
                {
                    Thread.Sleep(50);
                    maxWait += 50;
                    SimulateCopy();
                }
            }
            return GetClipboardText();
        }

        public static void SimulateEnter(int delayMillisec = 0)
        {
            // Without a delay the keystroke is sent on the calling thread and waited for; with
            // one, a background task sends it later and the method returns at once.
            if (delayMillisec <= 0)
            {
                SendKeys.SendWait("{ENTER}");
            }
            else
            {
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(delayMillisec);
                    SendKeys.SendWait("{ENTER}");
                });
            }
        }
        public static void SimulateCopy()
        {
            // ^{INS} is Ctrl+Insert in SendKeys notation.
            SendKeys.SendWait("^{INS}");
        }
        public static void SimulatePaste(string s)
        {
            // The clipboard is set synchronously first; Shift+Insert follows 200 ms later on a
            // background task, after this method has returned.
            CopyToClipboard(s);
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(200);
                SendKeys.SendWait("+{Ins}");
            });
        }

        public static ImageSource GetImageSourceFromIcon(string path)
        {
            // Gets the icon the shell shows for the file, converts it into a WPF BitmapSource and
            // then releases the icon; a path that does not exist makes ExtractAssociatedIcon
            // throw.
            var icon = Icon.ExtractAssociatedIcon(path);
            var myIcon =
            System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            icon.Dispose();
            return myIcon;
        }

        public static bool IsInternetAvailable()
        {
            int description;
            // The out flags describing the connection type are discarded; only the overall result
            // is returned.
            return InternetGetConnectedState(out description, 0); //Source: http://stackoverflow.com/questions/2031824/what-is-the-best-way-to-check-for-internet-connectivity-using-net
        }

        public static bool IsValidURL(string candidateURL)
        {
            // A heuristic: the text must be well formed as an absolute or relative URI, contain a
            // dot, and not be an existing folder or file. "localhost" fails for lack of a dot. A
            // relative "notes.txt" passes unless such a file exists in the current directory.
            return (Uri.IsWellFormedUriString(candidateURL, UriKind.RelativeOrAbsolute) && candidateURL.Contains(".") && !Directory.Exists(candidateURL) && !File.Exists(candidateURL));
        }

        //Tells "s" starts with a specific word followed by a space or end of line.
        public static bool StartsWithWord(string s, string word, bool matchCase = false)
        {
            // Matches a prefix and then requires a space or the end of s right after it, ignoring
            // case by default through invariant uppercase. With word "open", "open" and "open
            // files" match but "opener" and "open\tfiles" do not. A blank s or word gives false.
            if (!string.IsNullOrWhiteSpace(s) && !string.IsNullOrWhiteSpace(word))
            {
                if (!matchCase)
                {
                    s = s.ToUpperInvariant();
                    word = word.ToUpperInvariant();
                }

                if (s.Length >= word.Length && s.Substring(0, word.Length) == word)
                {
                    if (s.Length == word.Length  || s.ElementAt(word.Length) == ' ')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool StringTrimmedSimilar(string a, string b)
        {
            // Trims both, then compares ignoring case under the current culture; a null argument
            // throws.
            return string.Equals(a.Trim(), b.Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool StringContains(string s, string subString, bool matchCase = false)
        {
            // A null or empty s contains only a null or empty subString; otherwise subString must
            // not be null. Case is ignored by default through invariant uppercase.
            if (string.IsNullOrEmpty(s))
            {
                return string.IsNullOrEmpty(subString);
            }
            if (!matchCase)
            {
                return s.ToUpperInvariant().Contains(subString.ToUpperInvariant());
            }
            else
            {
                return s.Contains(subString);
            }
        }

        public static string TrimInitialWord(string s, string word)
        {
            // StartsWithWord runs with case ignored; on a match, word.Length characters are cut
            // and both ends trimmed: "Open  notes " with "open" gives "notes".
            if (StartsWithWord(s, word))
            {
                return s.Substring(word.Length).Trim();
            }
            else
            {
                return s;
            }
        }
        //Source: http://stackoverflow.com/questions/17199595/how-to-add-an-interaction-parameter-with-carriage-return-in-a-toolname/17207470#17207470
        public static string WordWrap(string text, int width)
        {
            // Splits text at Environment.NewLine into paragraphs and breaks each into lines of at
            // most width characters at whitespace through BreakLine. Empty paragraphs are kept as
            // blank lines. Width 10 on "the quick brown fox" gives "the quick" then "brown fox". A
            // lone \n is no paragraph break where NewLine is \r\n. All trailing line-break
            // characters are trimmed at the end.
            var pos = 0;
            var pos2 = 0;
            var result = new StringBuilder();

            if (width < 1)
            {
                return text;
            }
            while (pos < text.Length)
            {
                int index = text.IndexOf(Environment.NewLine, pos);
                if (index == -1)
                {
                    pos2 = index = text.Length;
                }
                else
                {
                    pos2 = index + Environment.NewLine.Length;
                }

                if (index > pos)
                {
                    while (index > pos)
                    {
                        int len = index - pos;
                        if (len > width)
                        {
                            // len > width here, so pos + width still lies inside the paragraph and
                            // BreakLine can index it.
                            len = BreakLine(text, pos, width);
                        }
                        result.Append(text, pos, len);
                        result.Append(Environment.NewLine);
                        //Move past the space.
                        pos += len;
                        // Drops the whitespace that would start the next line, so wrapped lines do
                        // not begin with spaces.
                        while (pos < index && char.IsWhiteSpace(text[pos])) { ++pos; }
                    }
                }
                else
                {
                    result.Append(Environment.NewLine);
                }

                pos = pos2;
            }
            return result.ToString().TrimEnd(Environment.NewLine.ToCharArray());
        }

        private static int BreakLine(string text, int pos, int max)
        {
            // Scans back from pos + max to whitespace, then back over that whitespace run,
            // returning the length up to the last non-space character. In the WordWrap example,
            // index 10 is 'b', 9 a space and 8 'k', so 9 is returned. With no whitespace it
            // hard-breaks at max.
            int i = max;
            while ((i >= 0) && (!char.IsWhiteSpace(text[pos + i])))
            {
                --i;
            }

            if (i < 0)
            {
                return max;
            }

            while ((i >= 0) && (char.IsWhiteSpace(text[pos + i])))
            {
                --i;
            }

            return i + 1;
        }

        public static string ReplaceFirstOccurrence(string source, string find, string replaceWith)
        {
            // IndexOf(string) compares under the current culture; an empty find matches at 0, so
            // replaceWith is inserted at the start.
            int place = source.IndexOf(find);
            if (place >= 0)
            {
                return source.Remove(place, find.Length).Insert(place, replaceWith);
            }
            else
            {
                return source;
            }
        }

        public static bool StringEquals(string a, string b, bool matchCase = true, bool trimStrings = false)
        {
            // Optionally lowercases (invariant) and trims, then maps null and empty to null so
            // they compare equal: with trimming "  " equals null, without it it does not.
            if (!matchCase)
            {
                if (a != null)
                {
                    a = a.ToLowerInvariant();
                }

                if (b != null)
                {
                    b = b.ToLowerInvariant();
                }
            }

            if (trimStrings)
            {
                if (a != null)
                {
                    a = a.Trim();
                }

                if (b != null)
                {
                    b = b.Trim();
                }
            }

            if (string.IsNullOrEmpty(a))
            {
                a = null;
            }
            if (string.IsNullOrEmpty(b))
            {
                b = null;
            }
            return a == b; //This method lets you consider null == empty
        }

        private static string RemoveQuotes(string p)
        {
            // Returns the text between the first two double quotes, so a command line starting
            // with a quoted executable yields just its path. Input with no quote has no element 1
            // and throws, which GetDefaultBrowserPath turns into null.
            return p.Split('"')[1];
        }
        /// <summary>
        /// Lowercase letters always, plus the chosen classes; each class appears at least once when
        /// the length allows. Characters come from the cryptographic RandomNumberGenerator.
        /// </summary>
        public static string GeneratePassword(bool upper, bool numbers, bool symbols, int length)
        {
            List<string> classes = new List<string> { "abcdefghijklmnopqrstuvwxyz" };
            if (upper) classes.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
            if (numbers) classes.Add("0123456789");
            if (symbols) classes.Add("!@#$%^&*()-_=+[]{};:,.<>?/~");
            string all = string.Concat(classes);

            // A length of 0 or less gives an empty string. If length is below the number of
            // classes, the later classes are not guaranteed. With upper and numbers and length 2,
            // the result holds one lowercase and one uppercase character and no digit.
            char[] password = new char[Math.Max(length, 0)];
            for (int i = 0; i < password.Length; i++)
            {
                // The first positions take one character of each class, the others any character.
                string pool = i < classes.Count ? classes[i] : all;
                password[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
            }
            // Shuffled so those guaranteed characters are not always at the start.
            RandomNumberGenerator.Shuffle(password.AsSpan());
            return new string(password);
        }

        #region Keys / ModifierKeys
        public static ModifierKeys ConvertKeyListToModifierKeys(List<Key> list)
        {
            // ORs the flag of each key, so left and right variants and repeats merge: [LeftCtrl,
            // RightShift, A] gives Control | Shift. Non-modifier keys add nothing, and a null list
            // throws.
            var m = ModifierKeys.None;
            foreach (var k in list)
            {
                m |= ConvertKeyToModifierKeys(k);
            }
            return m;
        }

        public static ModifierKeys ConvertKeyToModifierKeys(Key key)
        {
            var m = ModifierKeys.None;
            // Left and right keys map to the same flag; any other key gives None.
            switch (key)
            {
                case Key.LeftAlt:
                    m = ModifierKeys.Alt;
                    break;
                case Key.RightAlt:
                    m = ModifierKeys.Alt;
                    break;
                case Key.LeftCtrl:
                    m = ModifierKeys.Control;
                    break;
                case Key.RightCtrl:
                    m = ModifierKeys.Control;
                    break;
                case Key.LeftShift:
                    m = ModifierKeys.Shift;
                    break;
                case Key.RightShift:
                    m = ModifierKeys.Shift;
                    break;
                case Key.LWin:
                    m = ModifierKeys.Windows;
                    break;
                case Key.RWin:
                    m = ModifierKeys.Windows;
                    break;
            }
            return m;
        }
        #endregion Keys / ModifierKeys

        /// <summary>
        /// COM declaration of the shell link interface. COM calls its members by slot position, so
        /// these methods must stay in exactly this order with these signatures.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        internal interface IShellLink
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
