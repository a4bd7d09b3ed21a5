// Stand-in for Squirrel.UpdateManager with its UpdateInfo and ReleaseEntry (Squirrel is served by no package registry). CheckForUpdate reads the
// RELEASES list at the feed URL ("SHA1 file-1.2.3-full.nupkg size" per line) and lists the newest full
// package above the installed version (the entry assembly's version), as Squirrel does with delta
// updates ignored. There is no Squirrel installer (Update.exe, app-x.y.z folders) behind this app, so
// UpdateApp downloads and checks those packages, then throws: it cannot install them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NuGet;
using Splat;

namespace Squirrel
{
    public class ReleaseEntry
    {
        public string SHA1 { get; set; }
        public string Filename { get; set; }
        public long Filesize { get; set; }
        public SemanticVersion Version { get; set; }
        public bool IsDelta { get; set; }
    }

    public class UpdateInfo
    {
        /// <summary>
        /// Real Squirrel's UpdateInfo also reports the installed and the newest release entries;
        /// this stub keeps only the list to apply.
        /// </summary>
        public List<ReleaseEntry> ReleasesToApply { get; } = new List<ReleaseEntry>();
    }

    public class UpdateManager : IDisposable
    {
        private static readonly Regex entryLine = new Regex(@"^([0-9a-fA-F]{40})\s+(\S+)\s+(\d+)\s*$");
        private static readonly Regex packageName = new Regex(@"-(\d+(?:\.\d+){1,3}(?:-[0-9A-Za-z.]+)?)-(full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        private readonly string feedUrl;
        private readonly HttpClient http = new HttpClient();

        public UpdateManager(string urlOrPath)
        {
            // Real Squirrel also accepts a local folder as the feed; this stub reads the feed only
            // through HttpClient.
            feedUrl = urlOrPath.TrimEnd('/') + "/";
        }

        public SemanticVersion CurrentlyInstalledVersion()
        {
            Version version = Assembly.GetEntryAssembly()?.GetName().Version;
            // The revision is dropped and a missing build becomes 0, e.g. 2.1 gives 2.1.0. Real
            // Squirrel takes the version from its app-x.y.z install folder instead.
            return version == null ? null : new SemanticVersion(new Version(version.Major, version.Minor, Math.Max(version.Build, 0)));
        }

        public async Task<UpdateInfo> CheckForUpdate()
        {
            Log("Downloading RELEASES from " + feedUrl);
            string releases = await http.GetStringAsync(feedUrl + "RELEASES");

            var entries = new List<ReleaseEntry>();
            foreach (string line in releases.Split('\n'))
            {
                Match entry = entryLine.Match(line.Trim());
                Match name = entry.Success ? packageName.Match(entry.Groups[2].Value.Split('?')[0]) : Match.Empty;
                if (!name.Success) continue;
                entries.Add(new ReleaseEntry
                {
                    SHA1 = entry.Groups[1].Value,
                    Filename = entry.Groups[2].Value,
                    Filesize = long.Parse(entry.Groups[3].Value),
                    Version = SemanticVersion.Parse(name.Groups[1].Value),
                    IsDelta = name.Groups[2].Value.Equals("delta", StringComparison.OrdinalIgnoreCase),
                });
            }

            var info = new UpdateInfo();
            SemanticVersion installed = CurrentlyInstalledVersion();
            ReleaseEntry latestFull = entries.Where(e => !e.IsDelta).OrderBy(e => e.Version).LastOrDefault();
            if (latestFull != null && (installed == null || latestFull.Version.CompareTo(installed) > 0))
            {
                info.ReleasesToApply.Add(latestFull);
            }
            Log($"{entries.Count} release(s) listed, {info.ReleasesToApply.Count} to apply over {installed}");
            return info;
        }

        public async Task UpdateApp()
        {
            UpdateInfo info = await CheckForUpdate();
            if (info.ReleasesToApply.Count == 0) return;

            string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Assembly.GetEntryAssembly()?.GetName().Name ?? "App", "packages");
            Directory.CreateDirectory(packages);
            foreach (ReleaseEntry release in info.ReleasesToApply)
            {
                Uri source = new Uri(new Uri(feedUrl), release.Filename);
                byte[] package = await http.GetByteArrayAsync(source);
                if (!Convert.ToHexString(SHA1.HashData(package)).Equals(release.SHA1, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Checksum of {source} does not match RELEASES.");
                }
                File.WriteAllBytes(Path.Combine(packages, Path.GetFileName(source.LocalPath)), package);
                Log("Downloaded " + source);
            }
            throw new NotSupportedException($"The update packages are in {packages}, but this app was not installed by Squirrel's installer, which applying them needs.");
        }

        /// <summary>Starts a hidden PowerShell that waits for this process to exit, then starts it again.</summary>
        public static void RestartAppWhenExited()
        {
            var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-Command");
            start.ArgumentList.Add($"Wait-Process -Id {Environment.ProcessId}; Start-Process '{Environment.ProcessPath.Replace("'", "''")}'");
            Process.Start(start);
        }

        private static void Log(string message)
        {
            (Locator.Current.GetService(typeof(ILogger)) as ILogger)?.Write(message, typeof(UpdateManager), LogLevel.Info);
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
