/*
 * Installs, removes and reports on the helper Windows service. Install and uninstall each build a
 * PowerShell script, write it to a temp file, run it elevated through RunElevatedScriptAndWait and
 * wait for its exit code. The resulting status text is then read back from the registry and the
 * service controller. The install script copies service files from the app folder or, failing
 * that, from a build output found by walking up parent folders. Both scripts append a transcript
 * to OperationLogPath.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Collections.Generic;

namespace ThymeApp
{
    public class PrivilegedFileSearchServiceManager
    {
        /// <summary>
        /// Instance view of InstalledServiceExecutablePath; it points at the install location, not
        /// at the folder the files were copied from.
        /// </summary>
        public string ServiceExecutablePath { get { return InstalledServiceExecutablePath; } }

        /// <summary>
        /// Folder under Program Files that the install script creates and copies the service files
        /// into.
        /// </summary>
        public static string InstalledServiceDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Thyme", "FileSearchService");
            }
        }

        public static string InstalledServiceExecutablePath
        {
            get
            {
                return Path.Combine(InstalledServiceDirectory, "Thyme.FileSearch.Service.exe");
            }
        }

        /// <summary>
        /// Returns a line such as "Helper service: Running", using the ServiceControllerStatus
        /// name. A missing registry key, or any exception, reads as not installed.
        /// </summary>
        public string GetDisplayStatus()
        {
            try
            {
                if (!IsServiceInstalled())
                {
                    return "Helper service: not installed";
                }

                using (ServiceController controller = new ServiceController("ThymeFileSearchService"))
                {
                    return "Helper service: " + controller.Status;
                }
            }
            catch
            {
                return "Helper service: not installed";
            }
        }

        public bool IsInstalled()
        {
            try
            {
                return IsServiceInstalled();
            }
            catch
            {
                return false;
            }
        }

        public void InstallServiceElevated()
        {
            InstallServiceElevatedAndWait();
        }

        /// <summary>
        /// The source folder is located before the script is built, so a missing service executable
        /// throws FileNotFoundException before any elevation prompt appears. Any nonzero exit code,
        /// including -1 when elevation is refused and -2 on timeout, adds an install-failed note
        /// that points to the log.
        /// </summary>
        public string InstallServiceElevatedAndWait()
        {
            string source = GetServiceSourceDirectory();
            // The script stops and deletes any existing service and pauses two seconds before
            // copying files and recreating it. With ErrorActionPreference set to Stop, a failing
            // cmdlet jumps to the catch block, which exits with 1. Every inserted value goes
            // through PowerShellQuote.
            string script = "$ErrorActionPreference = 'Stop'\r\n" +
                            "$log = " + PowerShellQuote(OperationLogPath) + "\r\n" +
                            "$source = " + PowerShellQuote(source) + "\r\n" +
                            "$target = " + PowerShellQuote(InstalledServiceDirectory) + "\r\n" +
                            "$binary = " + PowerShellQuote(InstalledServiceExecutablePath) + "\r\n" +
                            "New-Item -ItemType Directory -Force -Path (Split-Path $log) | Out-Null\r\n" +
                            "Start-Transcript -Path $log -Append\r\n" +
                            "try {\r\n" +
                            "  $existing = Get-Service -Name " + PowerShellQuote("ThymeFileSearchService") + " -ErrorAction SilentlyContinue\r\n" +
                            "  if ($existing) {\r\n" +
                            "    Stop-Service -Name " + PowerShellQuote("ThymeFileSearchService") + " -ErrorAction SilentlyContinue\r\n" +
                            "    sc.exe delete " + PowerShellQuote("ThymeFileSearchService") + " | Out-Host\r\n" +
                            "    Start-Sleep -Seconds 2\r\n" +
                            "  }\r\n" +
                            "  New-Item -ItemType Directory -Force -Path $target | Out-Null\r\n" +
                            "  Copy-Item -Path (Join-Path $source '*') -Destination $target -Recurse -Force\r\n" +
                            "  if (!(Test-Path $binary)) { throw 'Service executable was not copied to the install directory.' }\r\n" +
                            "  New-Service -Name " + PowerShellQuote("ThymeFileSearchService") + " -BinaryPathName $binary -DisplayName " + PowerShellQuote("Thyme File Search Service") + " -StartupType Automatic | Out-Host\r\n" +
                            "  Set-ItemProperty -Path " + PowerShellQuote(@"HKLM:\SYSTEM\CurrentControlSet\Services\ThymeFileSearchService") + " -Name Description -Value " + PowerShellQuote("Provides privileged NTFS metadata indexing for Thyme.") + "\r\n" +
                            "  Start-Service -Name " + PowerShellQuote("ThymeFileSearchService") + "\r\n" +
                            "  Get-Service -Name " + PowerShellQuote("ThymeFileSearchService") + " | Format-List | Out-Host\r\n" +
                            "  exit 0\r\n" +
                            "} catch {\r\n" +
                            "  Write-Error $_\r\n" +
                            "  exit 1\r\n" +
                            "} finally {\r\n" +
                            "  Stop-Transcript\r\n" +
                            "}\r\n";

            int exitCode = RunElevatedScriptAndWait(script);
            // Status is read whatever the exit code, so after a timeout it reflects the moment of
            // the check while the script may still be running.
            string statusText = GetDisplayStatus();
            if (exitCode != 0)
            {
                return statusText + " (install failed; see " + OperationLogPath + ")";
            }

            return statusText;
        }

        public void UninstallServiceElevated()
        {
            UninstallServiceElevatedAndWait();
        }

        public string UninstallServiceElevatedAndWait()
        {
            // Unlike install, this script uses Continue, so a failed stop still goes on to sc.exe
            // delete; it has no catch block and no explicit exit.
            string script = "$ErrorActionPreference = 'Continue'\r\n" +
                            "$log = " + PowerShellQuote(OperationLogPath) + "\r\n" +
                            "New-Item -ItemType Directory -Force -Path (Split-Path $log) | Out-Null\r\n" +
                            "Start-Transcript -Path $log -Append\r\n" +
                            "Stop-Service -Name " + PowerShellQuote("ThymeFileSearchService") + " -ErrorAction SilentlyContinue\r\n" +
                            "sc.exe delete " + PowerShellQuote("ThymeFileSearchService") + " | Out-Host\r\n" +
                            "Stop-Transcript\r\n";
            int exitCode = RunElevatedScriptAndWait(script);
            string statusText = GetDisplayStatus();
            if (exitCode != 0)
            {
                return statusText + " (uninstall may have failed; see " + OperationLogPath + ")";
            }

            return statusText;
        }

        /// <summary>
        /// Shared log under the common application data folder. Both scripts create its folder and
        /// append to it, so it accumulates across runs.
        /// </summary>
        public static string OperationLogPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Thyme", "filesearch-helper-install.log");
            }
        }

        /// <summary>
        /// Runs the script elevated and returns its exit code. It returns -1 when the process could
        /// not be started, for example when the user declines the UAC prompt, and -2 when the
        /// script does not finish within 90 seconds.
        /// </summary>
        private static int RunElevatedScriptAndWait(string script)
        {
            // A GUID in N format gives each run its own file name. Encoding.UTF8 writes a byte
            // order mark, which lets Windows PowerShell read non-ASCII paths in the script
            // correctly.
            string scriptPath = Path.Combine(Path.GetTempPath(), "thyme-filesearch-helper-" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(scriptPath, script, Encoding.UTF8);

            // The runas verb requests elevation and works only with UseShellExecute set to true,
            // which also means the script's output cannot be redirected here.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArgument(scriptPath),
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            };

            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                return -1;
            }

            using (process)
            {
                if (process == null)
                {
                    return -1;
                }

                if (!process.WaitForExit((int)TimeSpan.FromSeconds(90).TotalMilliseconds))
                {
                    return -2;
                }

                return process.ExitCode;
            }
        }

        /// <summary>
        /// Prefers the app's own base directory when it contains the service executable. Otherwise
        /// it falls back to a build output folder, and throws with the expected local path when
        /// neither exists.
        /// </summary>
        private string GetServiceSourceDirectory()
        {
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Thyme.FileSearch.Service.exe");
            if (File.Exists(local))
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }

            string repoOutput = FindBuiltServiceExecutable();
            if (string.IsNullOrEmpty(repoOutput))
            {
                throw new FileNotFoundException("Helper service executable was not found. Rebuild the solution so Thyme.FileSearch.Service.exe is produced.", local);
            }

            return Path.GetDirectoryName(repoOutput);
        }

        /// <summary>
        /// Checks each candidate root from nearest to farthest, trying x64 Debug, Debug, x64
        /// Release and then Release, and returns the first file that exists. So a Debug build wins
        /// over a Release build at the same level.
        /// </summary>
        private static string FindBuiltServiceExecutable()
        {
            foreach (string candidateRoot in CandidateRepoRoots(AppDomain.CurrentDomain.BaseDirectory))
            {
                string[] candidates = new[]
                {
                    Path.Combine(candidateRoot, "Thyme.FileSearch.Service", "bin", "x64", "Debug", "net48", "Thyme.FileSearch.Service.exe"),
                    Path.Combine(candidateRoot, "Thyme.FileSearch.Service", "bin", "Debug", "net48", "Thyme.FileSearch.Service.exe"),
                    Path.Combine(candidateRoot, "Thyme.FileSearch.Service", "bin", "x64", "Release", "net48", "Thyme.FileSearch.Service.exe"),
                    Path.Combine(candidateRoot, "Thyme.FileSearch.Service", "bin", "Release", "net48", "Thyme.FileSearch.Service.exe")
                };

                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lists appRoot and its ancestors, nearest first, capped at eight entries and stopping
        /// early at the drive root. For a base folder two levels below a drive root, this gives
        /// three entries: the folder, its parent and the root.
        /// </summary>
        private static string[] CandidateRepoRoots(string appRoot)
        {
            List<string> roots = new List<string>();
            DirectoryInfo directory = new DirectoryInfo(appRoot);
            for (int i = 0; directory != null && i < 8; i++)
            {
                roots.Add(directory.FullName);
                directory = directory.Parent;
            }

            return roots.ToArray();
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal by doubling embedded quotes, so it's becomes
        /// 'it''s', and null becomes ''. Single quotes keep PowerShell from expanding variables
        /// inside the value.
        /// </summary>
        private static string PowerShellQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Wraps a command-line argument in double quotes and backslash-escapes any embedded double
        /// quote; here it is used for the temp script path.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Same registry-key test as the client: the service counts as installed when its key
        /// exists.
        /// </summary>
        private static bool IsServiceInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ThymeFileSearchService"))
            {
                return key != null;
            }
        }
    }
}
