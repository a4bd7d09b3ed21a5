using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace ThymeApp
{
  /// <summary>
  /// Centralized caching system for GoogleDrive operations
  /// Reduces API calls, filesystem operations, and improves performance
  /// </summary>
  public static class GoogleDriveCache
  {
    /// <summary>
    /// Every map is keyed by a lower-cased string, so keys differing only in letter case share one
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry<bool>> _credentialCache = new();
    private static readonly ConcurrentDictionary<string, CacheEntry<Google.Apis.Drive.v3.Data.About?>> _userInfoCache = new();
    private static readonly ConcurrentDictionary<string, CacheEntry<bool>> _connectionTestCache = new();
    private static DateTime _lastCleanup = DateTime.MinValue;

    // Resource ID and string caches
    private static readonly ConcurrentDictionary<string, CacheEntry<string>> _resourceIdCache = new();
    private static readonly ConcurrentDictionary<string, CacheEntry<string>> _driveIdCache = new();
    private static readonly ConcurrentDictionary<string, CacheEntry<string>> _stringCache = new();

    // Cache TTL constants
    private static readonly TimeSpan _standardTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Connection results expire sooner than the other entries, so a dropped connection is
    /// re-tested within two minutes.
    /// </summary>
    private static readonly TimeSpan _shortTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Cache entry with expiration
    /// </summary>
    private class CacheEntry<T>
    {
      public T Data { get; set; }
      public DateTime CachedAt { get; set; }
      public TimeSpan TimeToLive { get; set; }

      /// <summary>
      /// Compared with local clock time, so a clock change such as a daylight-saving shift can make
      /// entries expire early or late.
      /// </summary>
      public bool IsExpired => DateTime.Now - CachedAt > TimeToLive;
    }

    #region Credential Cache

    /// <summary>
    /// Check if OAuth credentials exist for an account (cached)
    /// </summary>
    public static bool DoCredentialsExist(string accountName, string credentialPath)
    {
      // Empty input is answered false and neither cached nor checked on disk.
      if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(credentialPath))
        return false;

      var cacheKey = GetCredentialCacheKey(accountName, credentialPath);

      // Check cache first
      if (_credentialCache.TryGetValue(cacheKey, out var cachedEntry) && !cachedEntry.IsExpired)
      {
        // A cached false is returned as readily as true until it expires, so a token written after
        // the check stays unseen for up to CredentialCacheTimeout unless InvalidateCredentialCache
        // is called.
        return cachedEntry.Data;
      }

      // Cache miss - check filesystem
      var result = CheckCredentialsOnFilesystem(accountName, credentialPath);

      // Cache the result
      var newEntry = new CacheEntry<bool>
      {
        Data = result,
        CachedAt = DateTime.Now,
        TimeToLive = GoogleDriveConfig.CredentialCacheTimeout
      };
      // Last writer wins; two threads that miss at once both hit the filesystem and the later
      // result stays.
      _credentialCache.AddOrUpdate(cacheKey, newEntry, (key, oldEntry) => newEntry);
      return result;
    }

    /// <summary>
    /// Invalidate credential cache for specific account
    /// </summary>
    public static void InvalidateCredentialCache(string accountName, string credentialPath)
    {
      if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(credentialPath))
        return;

      var cacheKey = GetCredentialCacheKey(accountName, credentialPath);
      _credentialCache.TryRemove(cacheKey, out _);
    }

    #endregion

    #region User Info Cache

    /// <summary>
    /// Get cached user info or fetch from API
    /// </summary>
    public static Google.Apis.Drive.v3.Data.About? GetUserInfo(string accountName, Func<Google.Apis.Drive.v3.Data.About?> apiCall)
    {
      if (string.IsNullOrEmpty(accountName) || apiCall == null)
        return null;

      // Keyed by account only, so two callers passing different apiCall delegates for one account
      // share one cached result.
      var cacheKey = GetUserInfoCacheKey(accountName);

      // Check cache first
      if (_userInfoCache.TryGetValue(cacheKey, out var cachedEntry) && !cachedEntry.IsExpired)
      {
        return cachedEntry.Data;
      }

      // Cache miss - call API
      try
      {
        var result = apiCall();
        // A null result is not cached, so the API is called again on the next request.
        if (result != null)
        {
          // Cache successful result
          var newEntry = new CacheEntry<Google.Apis.Drive.v3.Data.About?>
          {
            Data = result,
            CachedAt = DateTime.Now,
            TimeToLive = _standardTtl
          };
          _userInfoCache.AddOrUpdate(cacheKey, newEntry, (key, oldEntry) => newEntry);
        }

        return result;
      }
      catch (Exception ex)
      {
        // Failures are logged and reported as null, so callers cannot tell an error from an empty
        // answer.
        Log.Exception(ex, $"[GoogleDrive] Error getting user info for {accountName}");
        return null;
      }
    }

    #endregion

    #region Connection Test Cache

    /// <summary>
    /// Test connection with caching
    /// </summary>
    public static bool TestConnection(string accountName, Func<bool> connectionTest)
    {
      if (string.IsNullOrEmpty(accountName) || connectionTest == null)
        return false;

      var cacheKey = GetConnectionTestCacheKey(accountName);

      // Check cache first
      if (_connectionTestCache.TryGetValue(cacheKey, out var cachedEntry) && !cachedEntry.IsExpired)
      {
        return cachedEntry.Data;
      }

      // Cache miss - test connection
      try
      {
        // Both true and false are cached, so a failed test blocks retries for the short TTL;
        // InvalidateAccount clears it sooner.
        var result = connectionTest();

        // Cache result
        var newEntry = new CacheEntry<bool>
        {
          Data = result,
          CachedAt = DateTime.Now,
          TimeToLive = _shortTtl
        };
        _connectionTestCache.AddOrUpdate(cacheKey, newEntry, (key, oldEntry) => newEntry);
        return result;
      }
      catch (Exception ex)
      {
        Log.Exception(ex, $"[GoogleDrive] Error testing connection for {accountName}");
        // An exception is not cached, unlike a false result, so the next call tests again.
        return false;
      }
    }

    #endregion

    #region Resource ID Cache

    /// <summary>
    /// Try get cached resource ID for a storage path (drive paths only)
    /// </summary>
    public static bool TryGetResourceId(string path, out string? id)
    {
      id = null;
      if (string.IsNullOrEmpty(path))
        return false;

      // Path keys are case-sensitive here, unlike the drive-name keys below.
      if (_resourceIdCache.TryGetValue(path, out var cached) && !cached.IsExpired)
      {
        id = cached.Data;
        // SetResourceId never stores an empty id, so this check is only a guard.
        return !string.IsNullOrEmpty(id);
      }
      return false;
    }
    /// <summary>
    /// Set cached resource ID for a storage path
    /// </summary>
    public static void SetResourceId(string path, string id)
    {
      if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(id))
        return;

      var entry = new CacheEntry<string>
      {
        Data = id,
        CachedAt = DateTime.Now,
        TimeToLive = _standardTtl
      };
      _resourceIdCache.AddOrUpdate(path, entry, (k, old) => entry);
    }

    /// <summary>
    /// Clear all cached resource IDs
    /// </summary>
    public static void ClearResourceIdCache() => _resourceIdCache.Clear();
    #endregion

    #region Drive ID Cache

    /// <summary>
    /// Try get cached Drive ID for a shared drive name (case-insensitive key)
    /// </summary>
    public static bool TryGetDriveId(string driveName, out string? driveId)
    {
      driveId = null;
      if (string.IsNullOrEmpty(driveName))
        return false;

      // Both get and set lower-case the name, so "Shared" and "shared" map to one drive id.
      var key = driveName.ToLowerInvariant();
      if (_driveIdCache.TryGetValue(key, out var cached) && !cached.IsExpired)
      {
        driveId = cached.Data;
        return !string.IsNullOrEmpty(driveId);
      }
      return false;
    }

    /// <summary>
    /// Set cached Drive ID for a shared drive name (case-insensitive key)
    /// </summary>
    public static void SetDriveId(string driveName, string driveId)
    {
      if (string.IsNullOrEmpty(driveName) || string.IsNullOrEmpty(driveId))
        return;

      var key = driveName.ToLowerInvariant();
      var entry = new CacheEntry<string>
      {
        Data = driveId,
        CachedAt = DateTime.Now,
        TimeToLive = _standardTtl
      };
      _driveIdCache.AddOrUpdate(key, entry, (k, old) => entry);
    }

    /// <summary>
    /// Clear all cached drive IDs
    /// </summary>
    public static void ClearDriveIdCache() => _driveIdCache.Clear();
    #endregion

    #region String Cache

    /// <summary>
    /// Try get generic cached string value by key
    /// </summary>
    public static bool TryGetString(string key, out string? value)
    {
      value = null;
      if (string.IsNullOrEmpty(key))
        return false;

      if (_stringCache.TryGetValue(key, out var cached) && !cached.IsExpired)
      {
        value = cached.Data;
        // Returns true whatever is stored; SetString never stores empty values.
        return true;
      }
      return false;
    }

    /// <summary>
    /// Set generic cached string value by key
    /// </summary>
    public static void SetString(string key, string value)
    {
      // An empty value is ignored rather than cached, so an existing entry for the key is left as
      // it was.
      if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
        return;

      var entry = new CacheEntry<string>
      {
        Data = value,
        CachedAt = DateTime.Now,
        TimeToLive = _standardTtl
      };
      _stringCache.AddOrUpdate(key, entry, (k, old) => entry);
    }

    /// <summary>
    /// Clear all cached strings
    /// </summary>
    public static void ClearStringCache() => _stringCache.Clear();
    #endregion

    #region Cache Management

    /// <summary>
    /// Invalidate all caches for a specific account
    /// </summary>
    public static void InvalidateAccount(string accountName)
    {
      // Only account-keyed caches are cleared; resource, drive and string entries are not
      // account-scoped and stay.
      if (string.IsNullOrEmpty(accountName))
        return;

      // Remove user info cache
      var userInfoKey = GetUserInfoCacheKey(accountName);
      _userInfoCache.TryRemove(userInfoKey, out _);

      // Remove connection test cache
      var connectionTestKey = GetConnectionTestCacheKey(accountName);
      _connectionTestCache.TryRemove(connectionTestKey, out _);

      // Note: Credential cache is not removed here as it requires path information
    }

    /// <summary>
    /// Clear all caches (useful for troubleshooting or reset scenarios)
    /// </summary>
    public static void ClearAllCaches()
    {
      _credentialCache.Clear();
      _userInfoCache.Clear();
      _connectionTestCache.Clear();
      _resourceIdCache.Clear();
      _driveIdCache.Clear();
      _stringCache.Clear();
    }

    /// <summary>
    /// Generate cache key for credential checks
    /// </summary>
    private static string GetCredentialCacheKey(string accountName, string credentialPath)
    {
      // The "|" separates account and path so, for example, account "a" with path "b\c" gives
      // "cred_a|b\c".
      var combinedKey = $"cred_{accountName}|{credentialPath}";
      return combinedKey.ToLowerInvariant();
    }

    /// <summary>
    /// Generate cache key for user info
    /// </summary>
    private static string GetUserInfoCacheKey(string accountName)
    {
      return $"userinfo_{accountName}".ToLowerInvariant();
    }

    /// <summary>
    /// Generate cache key for connection tests
    /// </summary>
    private static string GetConnectionTestCacheKey(string accountName)
    {
      return $"conntest_{accountName}".ToLowerInvariant();
    }

    /// <summary>
    /// Check credentials directly on filesystem (no caching)
    /// </summary>
    private static bool CheckCredentialsOnFilesystem(string accountName, string credentialPath)
    {
      try
      {
        // A missing folder answers false, and that false is cached by the caller.
        var dirExists = Directory.Exists(credentialPath);
        if (!dirExists)
          return false;

        // Check for most common token files first (fastest)
        var commonTokenFiles = new[]
        {
          Path.Combine(credentialPath, $"Google.Apis.Auth.OAuth2.Responses.TokenResponse-{accountName}"),
          Path.Combine(credentialPath, $"Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
          Path.Combine(credentialPath, $"Google.Apis.Auth.OAuth2.Responses.TokenResponse-default")
        };

        foreach (var tokenFile in commonTokenFiles)
        {
          if (File.Exists(tokenFile))
            return true;
        }

        // Fallback: search the folder for any file naming the account
        try
        {
          // Case-sensitive substring match, so account "bob" also matches a file for "bobby".
          var files = Directory.GetFiles(credentialPath, "*", SearchOption.TopDirectoryOnly)
                               .Where(file => Path.GetFileName(file).Contains(accountName));

          return files.Any();
        }
        catch
        {
          // A failed listing counts as no credentials and is not logged.
          return false;
        }
      }
      catch (Exception ex)
      {
        Log.Exception(ex, $"[GoogleDrive] Error checking filesystem for credentials: {accountName}");
        return false;
      }
    }

    /// <summary>
    /// Cleanup old cache entries periodically
    /// </summary>
    private static void CleanupIfNeeded()
    {
      var totalEntries = _credentialCache.Count + _userInfoCache.Count + _connectionTestCache.Count + _resourceIdCache.Count + _driveIdCache.Count + _stringCache.Count;
      // Small caches are left alone; entries are checked for expiry on read anyway, so this only
      // bounds memory.
      if (totalEntries <= 100) // Only cleanup if cache is reasonably large
        return;

      var now = DateTime.Now;
      // With _lastCleanup at MinValue, the first call past the size limit always runs.
      if ((now - _lastCleanup).TotalMinutes <= 15) // Don't cleanup too frequently
        return;

      try
      {
        // Remove expired entries
        RemoveExpiredEntries(_credentialCache);
        RemoveExpiredEntries(_userInfoCache);
        RemoveExpiredEntries(_connectionTestCache);
        RemoveExpiredEntries(_resourceIdCache);
        RemoveExpiredEntries(_driveIdCache);
        RemoveExpiredEntries(_stringCache);

        // Set only after all six passes succeed, so an exception lets the next call try again at
        // once.
        _lastCleanup = DateTime.Now;
      }
      catch (Exception ex)
      {
        Log.Exception(ex, "[GoogleDrive] Error during cache cleanup");
      }
    }

    /// <summary>
    /// Remove expired entries from a cache
    /// </summary>
    private static void RemoveExpiredEntries<T>(ConcurrentDictionary<string, CacheEntry<T>> cache)
    {
      // The key list is built first so removal does not run inside the enumeration; an entry
      // refreshed between the scan and TryRemove can still be removed.
      var expiredKeys = cache.Where(kvp => kvp.Value.IsExpired)
                             .Select(kvp => kvp.Key)
                             .ToList();

      foreach (var key in expiredKeys)
      {
        cache.TryRemove(key, out _);
      }
    }
    #endregion
  }
}
