namespace ThymeApp
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Detects which Google Drive `.lnk` files point at folders and
    /// resolves them to their target folder path.
    ///
    /// Detection is intentionally narrow:
    ///   • Path must end in `.lnk` (case-insensitive).
    ///   • Path must be a Google Drive path (see
    ///     `GoogleDrivePathManager.IsGoogleDrivePath`).
    ///   • The resolved target must be an existing directory.
    /// </summary>
    public static class GoogleDriveShortcutResolver
    {
        /// <summary>
        /// Cache of `path -> resolved folder target`. Populated lazily
        /// on first lookup so each `.lnk` is resolved only once.
        /// Keys are case-insensitive; entries are the resolved folder
        /// path OR the sentinel string "" to record "definitely not a
        /// folder shortcut" (avoids re-resolving obvious misses).
        /// </summary>
        private static readonly Dictionary<string, string> _cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object _cacheLock = new object();

        private const string NotAFolderSentinel = "";

        /// <summary>
        /// Returns true iff <paramref name="path"/> is a Google Drive
        /// `.lnk` file whose resolved target is an existing directory. On
        /// success, <paramref name="targetFolder"/> receives the resolved
        /// folder path.
        /// </summary>
        public static bool TryResolveFolderShortcut(string path, out string targetFolder)
        {
            targetFolder = null;
            // A null or empty path is a miss and is never cached.
            if (string.IsNullOrEmpty(path)) return false;

            // Cheap gate first: only `.lnk` files under a Google Drive path.
            if (!string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!GoogleDrivePathManager.IsGoogleDrivePath(path))
                return false;

            // Cache hit?
            lock (_cacheLock)
            {
                // The lock is released before resolving, so two threads missing on the same path
                // may both resolve it; the second write simply overwrites the first with an
                // equivalent outcome.
                if (_cache.TryGetValue(path, out string cached))
                {
                    // An empty string is stored for misses, so a cached empty value means "known
                    // not a folder shortcut", never a valid target.
                    if (cached == NotAFolderSentinel) return false;
                    targetFolder = cached;
                    return true;
                }
            }

            // Miss → resolve the shortcut and cache the outcome.
            string resolved = SafeResolve(path);
            // A target that resolves but is not an existing directory, such as a file shortcut or
            // a deleted folder, counts as a miss and is cached as one.
            bool isDir = !string.IsNullOrEmpty(resolved) && Directory.Exists(resolved);

            lock (_cacheLock)
            {
                // Misses are cached too, so a folder created later at the target stays unseen
                // until InvalidateCache is called for this path.
                _cache[path] = isDir ? resolved : NotAFolderSentinel;
            }

            if (!isDir) return false;
            targetFolder = resolved;
            return true;
        }

        /// <summary>
        /// Yes/no variant of <see cref="TryResolveFolderShortcut"/> for
        /// callers that don't need the resolved target.
        /// </summary>
        public static bool IsDriveFolderShortcut(string path)
            => TryResolveFolderShortcut(path, out _);

        /// <summary>
        /// Drop the cached result for one path so it gets resolved again
        /// on the next lookup.
        /// </summary>
        public static void InvalidateCache(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (_cacheLock)
            {
                _cache.Remove(path);
            }
        }

        // Any resolution failure is treated as "no target".
        private static string SafeResolve(string lnkPath)
        {
            try
            {
                // Any exception from the resolver, of any type, is swallowed here and becomes a
                // cached miss.
                return Welnofen.Utils.ShellLinkResolver.ResolveFolderTarget(lnkPath);
            }
            catch
            {
                return null;
            }
        }
    }
}
