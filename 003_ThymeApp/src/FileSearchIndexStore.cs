/*
 * Keeps file-search records in a local SQLite database and drops to a no-database mode once any
 * database step fails. Construction finds or copies the native SQLite runtime, then creates the
 * meta, records and record_staging tables. Any exception sets isAvailable to false for the rest of
 * the object's life. After that, loads return empty lists, writes are skipped, and metadata moves
 * to an in-process dictionary. Each write takes writeLock, opens its own connection, and most run
 * in one transaction that also stamps last_updated_utc. A scope (a source plus a
 * volume_or_account_id) can be replaced all at once with ReplaceScope, or in stages:
 * BeginScopeReplace, then AppendScopeChunk calls, then CompleteScopeReplace or AbortScopeReplace.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace ThymeApp
{
    public class FileSearchIndexStore
    {
        /// <summary>
        /// Written to meta under schema_version each time the store initializes; nothing in this
        /// class reads it back.
        /// </summary>
        private const int SchemaVersion = 1;
        private readonly string dbPath;
        /// <summary>
        /// Once this turns false it never becomes true again for this instance, because
        /// DisablePersistence is the only code that writes the backing field.
        /// </summary>
        public bool IsAvailable => isAvailable;

        /// <summary>
        /// Lets only one write at a time run within this instance. Load methods and GetMetadata do
        /// not take it; the WAL journal mode lets SQLite readers see the last committed state while
        /// a writer is active.
        /// </summary>
        private readonly object writeLock = new object();
        /// <summary>
        /// Used only after persistence has been disabled, and locked on itself rather than on
        /// writeLock. Values that were stored in SQLite before the switch are not carried over, so
        /// after a failure an earlier key reads as null until it is set again.
        /// </summary>
        private readonly Dictionary<string, string> fallbackMetadata = new Dictionary<string, string>();
        private bool isAvailable = true;

        /// <summary>
        /// Places the database at LocalApplicationData\Thyme\filesearch.db and creates that folder
        /// first, so opening the connection never fails for lack of a directory.
        /// </summary>
        public FileSearchIndexStore()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Thyme");
            Directory.CreateDirectory(root);
            dbPath = Path.Combine(root, "filesearch.db");
            InitializeStore();
        }

        /// <summary>
        /// Rejects a null, empty or whitespace path up front. Any other path has its parent
        /// directory created before InitializeStore runs.
        /// </summary>
        public FileSearchIndexStore(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Database path is required.", nameof(databasePath));

            Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
            dbPath = databasePath;
            InitializeStore();
        }

        /// <summary>
        /// Never throws. A missing native runtime or any schema error only disables persistence, so
        /// the constructor always returns an object that callers can use; it just has no database
        /// behind it.
        /// </summary>
        private void InitializeStore()
        {
            try
            {
                if (!EnsureNativeSQLiteRuntime())
                {
                    DisablePersistence(new FileNotFoundException("Native SQLite runtime e_sqlite3.dll was not found beside Thyme.exe."));
                    return;
                }

                Initialize();
            }
            catch (Exception ex)
            {
                DisablePersistence(ex);
            }
        }

        private string ConnectionString => "Data Source=" + dbPath + ";Version=3;Journal Mode=WAL;Synchronous=NORMAL;";

        /// <summary>
        /// Returns true when a native runtime already sits in one of the accepted locations under
        /// the app base directory. Otherwise it searches package folders, copies the first match
        /// into place (overwriting any existing file), and returns true. It returns false when
        /// nothing is found or the copy throws; the copy failure is logged here, so the caller only
        /// sees false.
        /// </summary>
        private static bool EnsureNativeSQLiteRuntime()
        {
            string appRoot = AppDomain.CurrentDomain.BaseDirectory;
            if (HasNativeSQLiteRuntime(appRoot))
                return true;

            string packagedRuntime = FindPackagedSQLiteRuntime(appRoot);
            if (string.IsNullOrEmpty(packagedRuntime))
                return false;

            try
            {
                var fileName = Path.GetFileName(packagedRuntime);
                // The target depends on which file was found. In a 64-bit process a found
                // SQLite.Interop.dll goes to appRoot\x64\SQLite.Interop.dll; a found e_sqlite3.dll
                // always goes straight into appRoot, which is the first location
                // HasNativeSQLiteRuntime checks.
                var targetPath = fileName.Equals("SQLite.Interop.dll", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(appRoot, Environment.Is64BitProcess ? "x64" : "x86", "SQLite.Interop.dll")
                    : Path.Combine(appRoot, "e_sqlite3.dll");

                // The x64 or x86 subfolder may not exist yet; File.Copy would fail without it.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Copy(packagedRuntime, targetPath, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Could not copy native SQLite runtime from " + packagedRuntime + ": " + ex.Message);
                return false;
            }
        }

        private static bool HasNativeSQLiteRuntime(string root)
        {
            // Any one of four locations is enough: e_sqlite3.dll in the root, in the x64/x86
            // subfolder, or under runtimes\win-x64 (or win-x86)\native, or SQLite.Interop.dll in
            // the x64/x86 subfolder. The bitness of the running process picks the architecture
            // folder.
            return File.Exists(Path.Combine(root, "e_sqlite3.dll")) ||
                   File.Exists(Path.Combine(root, Environment.Is64BitProcess ? "x64" : "x86", "e_sqlite3.dll")) ||
                   File.Exists(Path.Combine(root, "runtimes", Environment.Is64BitProcess ? "win-x64" : "win-x86", "native", "e_sqlite3.dll")) ||
                   File.Exists(Path.Combine(root, Environment.Is64BitProcess ? "x64" : "x86", "SQLite.Interop.dll"));
        }

        /// <summary>
        /// Search order: for each candidate root, walking upward from appRoot, it checks the
        /// packages folder for the e_sqlite3.dll layout first and then the SQLite.Interop.dll stub
        /// layout. Only after all roots fail does it try the same two layouts in the per-user
        /// .nuget packages cache. It returns null when every probe misses.
        /// </summary>
        private static string FindPackagedSQLiteRuntime(string appRoot)
        {
            var runtimeId = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            var currentRelative = Path.Combine("System.Data.SQLite.2.0.2", "runtimes", runtimeId, "native", "e_sqlite3.dll");
            var stubArch = Environment.Is64BitProcess ? "x64" : "x86";
            var stubRelative = Path.Combine("Stub.System.Data.SQLite.Core.NetFramework.1.0.119.0", "build", "net46", stubArch, "SQLite.Interop.dll");

            foreach (var candidateRoot in CandidatePackageRoots(appRoot))
            {
                var current = Path.Combine(candidateRoot, "packages", currentRelative);
                if (File.Exists(current))
                    return current;

                var stub = Path.Combine(candidateRoot, "packages", stubRelative);
                if (File.Exists(stub))
                    return stub;
            }

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var nugetCurrent = Path.Combine(userProfile, ".nuget", "packages", "system.data.sqlite", "2.0.2", "runtimes", runtimeId, "native", "e_sqlite3.dll");
            if (File.Exists(nugetCurrent))
                return nugetCurrent;

            var nugetStub = Path.Combine(userProfile, ".nuget", "packages", "stub.system.data.sqlite.core.netframework", "1.0.119", "build", "net46", stubArch, "SQLite.Interop.dll");
            return File.Exists(nugetStub) ? nugetStub : null;
        }

        /// <summary>
        /// Yields appRoot and then its ancestors, at most eight directories in total, stopping
        /// early at the file-system root where Parent is null. For example, C:\a\b\bin yields
        /// C:\a\b\bin, C:\a\b, C:\a and C:\, which is four entries.
        /// </summary>
        private static IEnumerable<string> CandidatePackageRoots(string appRoot)
        {
            var directory = new DirectoryInfo(appRoot);
            for (int i = 0; directory != null && i < 8; i++)
            {
                yield return directory.FullName;
                directory = directory.Parent;
            }
        }

        /// <summary>
        /// Safe to run against an existing database, because every CREATE uses IF NOT EXISTS; only
        /// the schema_version row is rewritten. Exceptions are not caught here; InitializeStore
        /// turns them into disabled persistence.
        /// </summary>
        private void Initialize()
        {
            using (var connection = new SQLiteConnection(ConnectionString))
            {
                connection.Open();
                ExecuteNonQuery(connection, "PRAGMA journal_mode=WAL;");
                ExecuteNonQuery(connection, "PRAGMA synchronous=NORMAL;");
                ExecuteNonQuery(connection, "PRAGMA temp_store=MEMORY;");
                ExecuteNonQuery(connection, "CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);");
                ExecuteNonQuery(connection, @"
CREATE TABLE IF NOT EXISTS records (
    id TEXT PRIMARY KEY,
    full_path TEXT NOT NULL,
    display_name TEXT NOT NULL,
    parent_path TEXT,
    extension TEXT,
    normalized_name TEXT NOT NULL,
    normalized_path TEXT NOT NULL,
    tokens TEXT,
    item_type INTEGER NOT NULL,
    source INTEGER NOT NULL,
    is_available INTEGER NOT NULL,
    size_bytes INTEGER NOT NULL,
    modified_utc TEXT,
    created_utc TEXT,
    volume_or_account_id TEXT,
    drive_resource_id TEXT
);");
                // Mirrors the records columns one for one, in the same order. CompleteScopeReplace
                // copies rows across with INSERT ... SELECT and depends on that match.
                ExecuteNonQuery(connection, @"
CREATE TABLE IF NOT EXISTS record_staging (
    id TEXT PRIMARY KEY,
    full_path TEXT NOT NULL,
    display_name TEXT NOT NULL,
    parent_path TEXT,
    extension TEXT,
    normalized_name TEXT NOT NULL,
    normalized_path TEXT NOT NULL,
    tokens TEXT,
    item_type INTEGER NOT NULL,
    source INTEGER NOT NULL,
    is_available INTEGER NOT NULL,
    size_bytes INTEGER NOT NULL,
    modified_utc TEXT,
    created_utc TEXT,
    volume_or_account_id TEXT,
    drive_resource_id TEXT
);");
                ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_records_name ON records(normalized_name);");
                ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_records_ext ON records(extension);");
                ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_records_source ON records(source, is_available);");
                // Supports the staging filters, which always select by source plus
                // volume_or_account_id in DeleteScope and CompleteScopeReplace.
                ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_record_staging_scope ON record_staging(source, volume_or_account_id);");
                SetMeta(connection, "schema_version", SchemaVersion.ToString());
            }
        }

        /// <summary>
        /// Returns every stored record: available ones first, then by ascending item type, then
        /// newest modified_utc first. Dates are stored as round-trip ISO text, so sorting the text
        /// descending follows time order. SQLite treats NULL as the smallest value, so rows with no
        /// date come last within their group. If reading fails partway through, persistence is
        /// disabled and the rows already read are still returned.
        /// </summary>
        public IList<FileSearchRecord> LoadAll()
        {
            var results = new List<FileSearchRecord>();
            if (!isAvailable)
                return results;

            try
            {
                using (var connection = new SQLiteConnection(ConnectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    // The column order here must match the ordinals ReadRecord uses, 0 through 15.
                    command.CommandText = @"
SELECT id, full_path, display_name, parent_path, extension, normalized_name, normalized_path, tokens, item_type, source,
       is_available, size_bytes, modified_utc, created_utc, volume_or_account_id, drive_resource_id
FROM records
ORDER BY is_available DESC, item_type ASC, modified_utc DESC;";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            results.Add(ReadRecord(reader));
                    }
                }
            }
            catch (Exception ex)
            {
                DisablePersistence(ex);
            }

            return results;
        }

        /// <summary>
        /// Same ordering as LoadAll, limited to one source and scope. A null or empty scopeId is
        /// bound as NULL and matches only rows whose volume_or_account_id is NULL. Any other value
        /// needs an exact match, so a row stored with an empty-string scope is not returned for an
        /// empty scopeId.
        /// </summary>
        public IList<FileSearchRecord> LoadScope(FileSearchSource source, string scopeId)
        {
            var results = new List<FileSearchRecord>();
            if (!isAvailable)
                return results;

            try
            {
                using (var connection = new SQLiteConnection(ConnectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = SelectRecordColumns("records") + @"
WHERE source = @source AND ((@scope_id IS NULL AND volume_or_account_id IS NULL) OR volume_or_account_id = @scope_id)
ORDER BY is_available DESC, item_type ASC, modified_utc DESC;";
                    command.Parameters.AddWithValue("@source", (int)source);
                    command.Parameters.AddWithValue("@scope_id", string.IsNullOrEmpty(scopeId) ? (object)DBNull.Value : scopeId);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            results.Add(ReadRecord(reader));
                    }
                }
            }
            catch (Exception ex)
            {
                DisablePersistence(ex);
            }

            return results;
        }

        /// <summary>
        /// Writes the whole batch in one transaction. INSERT OR REPLACE keys on id, so an existing
        /// row with the same id is replaced entirely. Any exception means Commit is never reached:
        /// disposing the transaction rolls back the entire batch, and persistence is then disabled.
        /// </summary>
        public void UpsertBatch(IEnumerable<FileSearchRecord> records)
        {
            if (records == null) return;
            if (!isAvailable) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT OR REPLACE INTO records
(id, full_path, display_name, parent_path, extension, normalized_name, normalized_path, tokens, item_type, source, is_available, size_bytes, modified_utc, created_utc, volume_or_account_id, drive_resource_id)
VALUES (@id, @full_path, @display_name, @parent_path, @extension, @normalized_name, @normalized_path, @tokens, @item_type, @source, @is_available, @size_bytes, @modified_utc, @created_utc, @volume_or_account_id, @drive_resource_id);";
                            // Creates the sixteen parameters once. BindRecord then overwrites only
                            // their values for each record, so a single command is reused for the
                            // whole loop.
                            AddParameters(command);

                            foreach (var record in records)
                            {
                                BindRecord(command, record);
                                command.ExecuteNonQuery();
                            }

                            // Stamped inside the same transaction, so the timestamp commits only
                            // if the data commits.
                            SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Null or empty ids are skipped, and ids with no matching row delete nothing. All deletes
        /// plus the timestamp commit together or not at all.
        /// </summary>
        public void DeleteBatch(IEnumerable<string> ids)
        {
            if (ids == null) return;
            if (!isAvailable) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "DELETE FROM records WHERE id = @id;";
                            command.Parameters.Add(new SQLiteParameter("@id"));
                            foreach (var id in ids)
                            {
                                if (string.IsNullOrEmpty(id)) continue;
                                command.Parameters["@id"].Value = id;
                                command.ExecuteNonQuery();
                            }

                            SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Null records are filtered out and the input is materialized before the lock is taken.
        /// Deleting the old scope and inserting the new rows share one transaction, so readers see
        /// either the old scope or the new one. Inserted rows keep their own Source and
        /// VolumeOrAccountId. A record whose fields differ from the arguments therefore lands in
        /// another scope, and the delete step does not cover it.
        /// </summary>
        public void ReplaceScope(FileSearchSource source, string scopeId, IEnumerable<FileSearchRecord> records)
        {
            if (!isAvailable) return;
            var recordList = records == null ? new List<FileSearchRecord>() : records.Where(record => record != null).ToList();
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        {
                            DeleteScope(connection, tx, "records", source, scopeId);
                            InsertRecords(connection, tx, "records", recordList);
                            SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Clears staged rows for this scope that are left over from an earlier replace that was
        /// never completed or aborted. This keeps chunks appended now from mixing with stale ones.
        /// </summary>
        public void BeginScopeReplace(FileSearchSource source, string scopeId)
        {
            DeleteStagedScope(source, scopeId);
        }

        /// <summary>
        /// Each chunk commits on its own into record_staging, together with a last_staged_utc
        /// stamp. The live records table is untouched until CompleteScopeReplace. Rows are staged
        /// under each record's own Source and VolumeOrAccountId, which is exactly what
        /// CompleteScopeReplace filters on.
        /// </summary>
        public void AppendScopeChunk(FileSearchSource source, string scopeId, IEnumerable<FileSearchRecord> records)
        {
            if (!isAvailable || records == null) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        {
                            InsertRecords(connection, tx, "record_staging", records.Where(record => record != null));
                            SetMeta(connection, "last_staged_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// In one transaction it deletes the live scope, copies that scope's staged rows into
        /// records, then empties the scope from staging. For example, a scope holding 500 live rows
        /// with 1200 rows staged across three chunks ends with exactly those 1200 rows. If nothing
        /// was staged, the scope ends up empty.
        /// </summary>
        public void CompleteScopeReplace(FileSearchSource source, string scopeId)
        {
            if (!isAvailable) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        {
                            DeleteScope(connection, tx, "records", source, scopeId);
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                // INSERT OR REPLACE keys on id across the whole table, so a staged
                                // id that already exists under another scope overwrites that row
                                // as well.
                                command.CommandText = @"
INSERT OR REPLACE INTO records
    (id, full_path, display_name, parent_path, extension, normalized_name, normalized_path, tokens, item_type, source,
     is_available, size_bytes, modified_utc, created_utc, volume_or_account_id, drive_resource_id)
SELECT id, full_path, display_name, parent_path, extension, normalized_name, normalized_path, tokens, item_type, source,
       is_available, size_bytes, modified_utc, created_utc, volume_or_account_id, drive_resource_id
FROM record_staging
WHERE source = @source AND ((@scope_id IS NULL AND volume_or_account_id IS NULL) OR volume_or_account_id = @scope_id);";
                                command.Parameters.AddWithValue("@source", (int)source);
                                command.Parameters.AddWithValue("@scope_id", string.IsNullOrEmpty(scopeId) ? (object)DBNull.Value : scopeId);
                                command.ExecuteNonQuery();
                            }

                            // Runs after the copy, so the staged rows are still there to read;
                            // then it leaves staging empty for the next BeginScopeReplace.
                            DeleteScope(connection, tx, "record_staging", source, scopeId);
                            SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Discards only the staged rows for this scope; the live records are left exactly as they
        /// were.
        /// </summary>
        public void AbortScopeReplace(FileSearchSource source, string scopeId)
        {
            DeleteStagedScope(source, scopeId);
        }

        /// <summary>
        /// Removes every scope of the source, including rows with a NULL volume_or_account_id.
        /// </summary>
        public void DeleteSource(FileSearchSource source)
        {
            if (!isAvailable) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "DELETE FROM records WHERE source = @source;";
                            command.Parameters.AddWithValue("@source", (int)source);
                            command.ExecuteNonQuery();
                            SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Keeps only rows whose volume_or_account_id is in the retained list; rows with a NULL
        /// scope are always deleted. Null or empty ids are dropped, and the rest are de-duplicated
        /// ignoring case. An empty or null list deletes the whole source.
        /// </summary>
        public void DeleteSourceScopesExcept(FileSearchSource source, IEnumerable<string> retainedScopeIds)
        {
            if (!isAvailable) return;
            var retained = (retainedScopeIds ?? Enumerable.Empty<string>())
                .Where(scope => !string.IsNullOrEmpty(scope))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.Parameters.AddWithValue("@source", (int)source);
                            if (retained.Count == 0)
                            {
                                command.CommandText = "DELETE FROM records WHERE source = @source;";
                            }
                            else
                            {
                                // Builds one numbered parameter per retained id. For example,
                                // ["A","B"] produces NOT IN (@scope0,@scope1), so the values are
                                // bound rather than pasted into the SQL.
                                var parameters = new List<string>();
                                for (int i = 0; i < retained.Count; i++)
                                {
                                    var parameter = "@scope" + i;
                                    parameters.Add(parameter);
                                    command.Parameters.AddWithValue(parameter, retained[i]);
                                }

                                command.CommandText = "DELETE FROM records WHERE source = @source AND (volume_or_account_id IS NULL OR volume_or_account_id NOT IN (" + string.Join(",", parameters) + "));";
                            }

                            command.ExecuteNonQuery();
                            SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"), tx);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Empties records only; record_staging and meta stay. The delete and the timestamp run as
        /// two separate autocommit statements, not as one transaction.
        /// </summary>
        public void Clear()
        {
            if (!isAvailable) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        ExecuteNonQuery(connection, "DELETE FROM records;");
                        SetMeta(connection, "last_updated_utc", DateTime.UtcNow.ToString("O"));
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// Shared by BeginScopeReplace and AbortScopeReplace. It touches only record_staging and
        /// writes no timestamp.
        /// </summary>
        private void DeleteStagedScope(FileSearchSource source, string scopeId)
        {
            if (!isAvailable) return;
            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        using (var tx = connection.BeginTransaction())
                        {
                            DeleteScope(connection, tx, "record_staging", source, scopeId);
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                }
            }
        }

        /// <summary>
        /// A null or empty key is ignored, and a null value is stored as an empty string. If the
        /// database write fails, the value goes into fallbackMetadata after persistence is
        /// disabled, so later GetMetadata calls in this process still see it.
        /// </summary>
        public void SetMetadata(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (!isAvailable)
            {
                lock (fallbackMetadata)
                    fallbackMetadata[key] = value ?? string.Empty;
                return;
            }

            lock (writeLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(ConnectionString))
                    {
                        connection.Open();
                        SetMeta(connection, key, value ?? string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    DisablePersistence(ex);
                    lock (fallbackMetadata)
                        fallbackMetadata[key] = value ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty key, a missing key, or a failed read. After persistence is
        /// disabled it reads only from fallbackMetadata.
        /// </summary>
        public string GetMetadata(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (!isAvailable)
            {
                lock (fallbackMetadata)
                    return fallbackMetadata.TryGetValue(key, out var fallbackValue) ? fallbackValue : null;
            }

            try
            {
                using (var connection = new SQLiteConnection(ConnectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "SELECT value FROM meta WHERE key = @key;";
                    command.Parameters.AddWithValue("@key", key);
                    var value = command.ExecuteScalar();
                    return value == null || value == DBNull.Value ? null : Convert.ToString(value);
                }
            }
            catch (Exception ex)
            {
                DisablePersistence(ex);
                return null;
            }
        }

        /// <summary>
        /// Logs only on the first call that disables persistence; later calls return at once, so
        /// repeated failures produce a single warning.
        /// </summary>
        private void DisablePersistence(Exception ex)
        {
            if (!isAvailable) return;
            isAvailable = false;
            Log.Warning("[FileSearch] SQLite persistence disabled; search will continue in memory only. " + ex.GetType().Name + ": " + ex.Message);
        }

        private static void AddParameters(SQLiteCommand command)
        {
            // The order here does not matter, because BindRecord looks up each parameter by name.
            foreach (var name in new[] {
                "@id", "@full_path", "@display_name", "@parent_path", "@extension", "@normalized_name", "@normalized_path",
                "@tokens", "@item_type", "@source", "@is_available", "@size_bytes", "@modified_utc", "@created_utc",
                "@volume_or_account_id", "@drive_resource_id"})
            {
                command.Parameters.Add(new SQLiteParameter(name));
            }
        }

        private static void DeleteScope(SQLiteConnection connection, SQLiteTransaction tx, FileSearchSource source, string scopeId)
        {
            DeleteScope(connection, tx, "records", source, scopeId);
        }

        /// <summary>
        /// The table name is concatenated into the SQL, so callers pass only the fixed names
        /// records or record_staging. The scope matching is the same NULL-aware rule used by
        /// LoadScope.
        /// </summary>
        private static void DeleteScope(SQLiteConnection connection, SQLiteTransaction tx, string tableName, FileSearchSource source, string scopeId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "DELETE FROM " + tableName + " WHERE source = @source AND ((@scope_id IS NULL AND volume_or_account_id IS NULL) OR volume_or_account_id = @scope_id);";
                command.Parameters.AddWithValue("@source", (int)source);
                command.Parameters.AddWithValue("@scope_id", string.IsNullOrEmpty(scopeId) ? (object)DBNull.Value : scopeId);
                command.ExecuteNonQuery();
            }
        }

        private static void InsertRecords(SQLiteConnection connection, SQLiteTransaction tx, IEnumerable<FileSearchRecord> records)
        {
            InsertRecords(connection, tx, "records", records);
        }

        /// <summary>
        /// The enumerable is read lazily inside the caller's transaction. The same command and
        /// parameters are reused for every record.
        /// </summary>
        private static void InsertRecords(SQLiteConnection connection, SQLiteTransaction tx, string tableName, IEnumerable<FileSearchRecord> records)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT OR REPLACE INTO " + tableName + @"
    (id, full_path, display_name, parent_path, extension, normalized_name, normalized_path, tokens, item_type, source,
     is_available, size_bytes, modified_utc, created_utc, volume_or_account_id, drive_resource_id)
VALUES (@id, @full_path, @display_name, @parent_path, @extension, @normalized_name, @normalized_path, @tokens, @item_type, @source,
        @is_available, @size_bytes, @modified_utc, @created_utc, @volume_or_account_id, @drive_resource_id);";
                AddParameters(command);
                foreach (var record in records)
                {
                    BindRecord(command, record);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Required text columns get an empty string when the value is null, and optional columns
        /// get NULL. parent_path falls back to the directory of FullPath, and normalized_path falls
        /// back to a normalized FullPath.
        /// </summary>
        private static void BindRecord(SQLiteCommand command, FileSearchRecord record)
        {
            command.Parameters["@id"].Value = record.Id ?? string.Empty;
            command.Parameters["@full_path"].Value = record.FullPath ?? string.Empty;
            command.Parameters["@display_name"].Value = record.DisplayName ?? string.Empty;
            // For example, a null ParentPath with FullPath C:\docs\a.txt stores C:\docs. A root
            // such as C:\ has no directory, so GetDirectoryName returns null and the column gets
            // NULL.
            command.Parameters["@parent_path"].Value = record.ParentPath ?? GetParentPath(record.FullPath) ?? (object)DBNull.Value;
            command.Parameters["@extension"].Value = record.Extension ?? (object)DBNull.Value;
            command.Parameters["@normalized_name"].Value = record.NormalizedName ?? string.Empty;
            command.Parameters["@normalized_path"].Value = GetNormalizedPath(record);
            command.Parameters["@tokens"].Value = record.Tokens ?? (object)DBNull.Value;
            command.Parameters["@item_type"].Value = (int)record.ItemType;
            command.Parameters["@source"].Value = (int)record.Source;
            command.Parameters["@is_available"].Value = record.IsAvailable ? 1 : 0;
            command.Parameters["@size_bytes"].Value = record.SizeBytes;
            // DateTime.MinValue stands for an unknown date and is stored as NULL; ReadDate turns
            // NULL back into MinValue. Other dates are written in the "O" round-trip format.
            command.Parameters["@modified_utc"].Value = record.ModifiedUtc == DateTime.MinValue ? (object)DBNull.Value : record.ModifiedUtc.ToString("O");
            command.Parameters["@created_utc"].Value = record.CreatedUtc == DateTime.MinValue ? (object)DBNull.Value : record.CreatedUtc.ToString("O");
            command.Parameters["@volume_or_account_id"].Value = record.VolumeOrAccountId ?? (object)DBNull.Value;
            command.Parameters["@drive_resource_id"].Value = record.DriveResourceId ?? (object)DBNull.Value;
        }

        /// <summary>
        /// For the LocalFixed, LocalRemovable and DriveLocalMirror sources, Id is rebuilt from the
        /// full path with CreateStableLocalId, and ParentPath and NormalizedPath are left null.
        /// Only other sources get the stored id and path columns back. The ordinals assume the
        /// column order of the SELECTs above.
        /// </summary>
        private static FileSearchRecord ReadRecord(SQLiteDataReader reader)
        {
            var fullPath = reader.GetString(1);
            var source = (FileSearchSource)reader.GetInt32(9);
            bool compactLocalIdentity = source == FileSearchSource.LocalFixed ||
                                        source == FileSearchSource.LocalRemovable ||
                                        source == FileSearchSource.DriveLocalMirror;
            return new FileSearchRecord
            {
                Id = compactLocalIdentity ? FileSearchUtilities.CreateStableLocalId(fullPath) : reader.GetString(0),
                FullPath = fullPath,
                DisplayName = reader.GetString(2),
                ParentPath = compactLocalIdentity || reader.IsDBNull(3) ? null : reader.GetString(3),
                Extension = reader.IsDBNull(4) ? null : reader.GetString(4),
                NormalizedName = reader.GetString(5),
                NormalizedPath = compactLocalIdentity ? null : reader.GetString(6),
                Tokens = reader.IsDBNull(7) ? null : reader.GetString(7),
                ItemType = (FileSearchItemType)reader.GetInt32(8),
                Source = source,
                IsAvailable = reader.GetInt32(10) != 0,
                SizeBytes = reader.GetInt64(11),
                ModifiedUtc = ReadDate(reader, 12),
                CreatedUtc = ReadDate(reader, 13),
                VolumeOrAccountId = reader.IsDBNull(14) ? null : reader.GetString(14),
                DriveResourceId = reader.IsDBNull(15) ? null : reader.GetString(15)
            };
        }

        /// <summary>
        /// Produces the same column list and order as LoadAll's inline SELECT, so ReadRecord's
        /// ordinals fit either query.
        /// </summary>
        private static string SelectRecordColumns(string tableName)
        {
            return @"SELECT id, full_path, display_name, parent_path, extension, normalized_name, normalized_path, tokens, item_type, source,
       is_available, size_bytes, modified_utc, created_utc, volume_or_account_id, drive_resource_id FROM " + tableName;
        }

        /// <summary>
        /// Returns null for a null or empty path, and also when Path.GetDirectoryName throws, for
        /// example on illegal path characters.
        /// </summary>
        private static string GetParentPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                return null;

            try
            {
                return Path.GetDirectoryName(fullPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A stored NormalizedPath is used as is unless it is null or empty; only then is it
        /// computed from FullPath.
        /// </summary>
        private static string GetNormalizedPath(FileSearchRecord record)
        {
            return string.IsNullOrEmpty(record.NormalizedPath)
                ? FileSearchUtilities.NormalizeForSearch(record.FullPath ?? string.Empty)
                : record.NormalizedPath;
        }

        /// <summary>
        /// NULL or unparsable text yields DateTime.MinValue. RoundtripKind keeps the Kind written
        /// by "O", so text ending in Z parses back as a UTC value.
        /// </summary>
        private static DateTime ReadDate(SQLiteDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
                return DateTime.MinValue;

            return DateTime.TryParse(reader.GetString(index), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime value)
                ? value
                : DateTime.MinValue;
        }

        private static void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts by key. Passing tx puts the write inside the caller's transaction; without it
        /// the write autocommits. A null value is stored as an empty string because the value
        /// column is NOT NULL.
        /// </summary>
        private static void SetMeta(SQLiteConnection connection, string key, string value, SQLiteTransaction tx = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES (@key, @value);";
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }
    }
}
