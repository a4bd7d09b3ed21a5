/*
 * Builds a temporary folder tree and a separate index store file for each test, then checks the
 * whole file-search pipeline against it: walking the tree into records, persisting and reloading
 * them, querying through the service, applying live create and delete deltas, parsing queries,
 * ranking results and normalizing drive-root scopes. Each test creates or walks records, puts them
 * in a store, and starts a service with StartService, which waits for indexing to finish. Queries
 * go through Names, which returns display names sorted ordinally. FakeHelperClient stands in for
 * the helper service and keeps the delta callback so a test can push live changes itself.
 */
using Thyme.FileSearch.Contracts;
using Thyme.FileSearch.Service;
using ThymeApp;
using Xunit;

namespace Thyme.Tests;

public class FileSearchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own fresh tree and
    /// store folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("thyme-fs").FullName;
    /// <summary>
    /// The store file sits in its own temp folder, outside the walked tree, so the walk never
    /// indexes the store itself.
    /// </summary>
    private readonly string dbPath = Path.Combine(Directory.CreateTempSubdirectory("thyme-fsdb").FullName, "filesearch.db");
    private readonly DriveInfo drive;

    public FileSearchTests()
    {
        // The drive holding the temp tree, such as "C:\" or "/"; its Name is the scope and
        // VolumeOrAccountId the records are expected to carry.
        drive = new DriveInfo(Path.GetPathRoot(root));
        // Creating "docs/old" also creates "docs", so the tree has four folders: docs, docs/old,
        // projects and skip.
        foreach (var folder in new[] { "docs/old", "projects", "skip" })
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
        }
        // Six of the eight names contain "report" in different shapes (space, underscore, hyphen,
        // longer word), and two do not, so each query form can be told apart.
        foreach (var file in new[] { "docs/annual report.pdf", "docs/report_2023.docx", "docs/reporting.txt", "docs/notes.txt",
                                     "docs/old/annual-report-2019.pdf", "projects/report draft.txt", "projects/plan.md", "skip/report_hidden.pdf" })
        {
            File.WriteAllText(Path.Combine(root, file), "x");
        }
    }

    public void Dispose()
    {
        // Both temp folders are deleted recursively after every test.
        Directory.Delete(root, true);
        Directory.Delete(Path.GetDirectoryName(dbPath), true);
    }

    [Fact]
    public void WalkedTreeIsPersistedReloadedAndSearchedThroughTheService()
    {
        var records = LocalVolumeIndexer.Walk(root, drive, new string[0], FileSearchIgnoredPathSet.Empty, CancellationToken.None).SelectMany(batch => batch).ToList();
        // 12 is 4 folders plus 8 files; the walked root itself is not returned as a record.
        Assert.Equal(12, records.Count);
        Assert.All(records, r => Assert.Equal(FileSearchUtilities.CreateStableLocalId(r.FullPath), r.Id));
        Assert.All(records, r => Assert.Equal(drive.Name, r.VolumeOrAccountId));
        var report = records.Single(r => r.DisplayName == "report_2023.docx");
        // The name "report_2023.docx" is split at the underscore and the dot, giving three
        // pipe-joined tokens.
        Assert.Equal(("docx", FileSearchItemType.File, "report|2023|docx"), (report.Extension, report.ItemType, report.Tokens));
        Assert.Equal(FileSearchItemType.Folder, records.Single(r => r.DisplayName == "docs").ItemType);

        // Stored the way a rebuild stores a drive's chunks, then read back by a new store.
        var store = new FileSearchIndexStore(dbPath);
        Assert.True(store.IsAvailable);
        // Begin, append, then complete is the order a scope rebuild uses; the reload below reads
        // what that sequence committed.
        store.BeginScopeReplace(FileSearchSource.LocalFixed, drive.Name);
        store.AppendScopeChunk(FileSearchSource.LocalFixed, drive.Name, records);
        store.CompleteScopeReplace(FileSearchSource.LocalFixed, drive.Name);
        // A second store over the same file shows the records were written to disk and not only
        // held in memory.
        var reloaded = new FileSearchIndexStore(dbPath);
        // Both sides are ordered by Id, so the test does not rely on load order.
        Assert.Equal(records.Select(r => r.Id).OrderBy(id => id), reloaded.LoadAll().Select(r => r.Id).OrderBy(id => id));

        var service = StartService(reloaded, new FakeHelperClient());
        // Matches on names only, so the folders are absent and the file under skip is found
        // because no ignore rule is set; "annual report.pdf" sorts before "annual-report-2019.pdf"
        // because a space comes before '-' in ordinal order.
        Assert.Equal(new[] { "annual report.pdf", "annual-report-2019.pdf", "report draft.txt", "report_2023.docx", "report_hidden.pdf", "reporting.txt" }, Names(service, "report"));
        Assert.Equal(new[] { "annual report.pdf", "annual-report-2019.pdf" }, Names(service, "annual report"));
        Assert.Equal(new[] { "annual report.pdf", "annual-report-2019.pdf", "report_hidden.pdf" }, Names(service, "ext:pdf"));
        // The folder filter keeps only the folder named docs, not the files inside it.
        Assert.Equal(new[] { "docs" }, Names(service, "folder:docs"));
        Assert.DoesNotContain("reporting.txt", Names(service, "report", q => q.SearchWholeWords = true));
        // The alias "proj" limits the search to the projects folder, so only one of the six report
        // files is left.
        Assert.Equal(new[] { "report draft.txt" }, Names(service, "proj report", q => q.CustomPaths.Add(new CustomPathData("proj", Path.Combine(root, "projects")))));
        // A custom path takes no sibling that only shares the start of its name ("docs" for "doc").
        Assert.Empty(Names(service, "doc report", q => q.CustomPaths.Add(new CustomPathData("doc", Path.Combine(root, "doc")))));
        // Alt+Right into a folder lists what lies below it.
        Assert.Equal(new[] { "annual report.pdf", "annual-report-2019.pdf", "notes.txt", "old", "report_2023.docx", "reporting.txt" }, Names(service, ReactionFileExplorer.FolderQuery(Path.Combine(root, "docs"))));

        // Ignore rules accept drive-letter and UNC paths only, so off Windows none applies.
        string skip = Path.Combine(root, "skip");
        if (OperatingSystem.IsWindows())
        {
            Assert.DoesNotContain("report_hidden.pdf", Names(service, "report", q => q.IgnoredPaths.Add(skip)));
            // The same ignore rule also makes the indexer reject a path under skip.
            Assert.False(LocalVolumeIndexer.IsIndexableLocalPath(Path.Combine(skip, "report_hidden.pdf"), drive, new string[0], new[] { skip }));
        }
        else
        {
            // Here the only rule given is a non-Windows path, so the set ends up empty.
            Assert.True(new FileSearchIgnoredPathSet(new[] { skip }).IsEmpty);
        }
    }

    [Fact]
    public void LiveCreateAndDeleteReachTheResults()
    {
        var store = new FileSearchIndexStore(dbPath);
        store.UpsertBatch(LocalVolumeIndexer.Walk(root, drive, new string[0], FileSearchIgnoredPathSet.Empty, CancellationToken.None).SelectMany(batch => batch));
        // Makes the fake report that it can enumerate the drive; the service then goes on to
        // subscribe through the helper.
        var helper = new FakeHelperClient { CanEnumerateDrives = true };
        var service = StartService(store, helper);
        // Hydration subscribes the drive's top-level folders through the helper.
        Assert.True(SpinWait.SpinUntil(() => helper.DeltaCallback != null, TimeSpan.FromSeconds(10)));

        string created = Path.Combine(root, "projects", "budget.xlsx");
        File.WriteAllText(created, "x");
        // The record is built from the real file, so its Id matches the Id a walk would give for
        // this path.
        var record = LocalVolumeIndexer.CreateRecord(created, false, drive);
        helper.DeltaCallback(new JournalDeltaDto
        {
            Kind = JournalDeltaKind.Upsert,
            Record = new FileSearchRecordDto { Id = record.Id, FullPath = record.FullPath, DisplayName = record.DisplayName, Extension = record.Extension, NormalizedName = record.NormalizedName, Tokens = record.Tokens, ItemType = 0, Source = 0, IsAvailable = true, ModifiedUtc = record.ModifiedUtc, VolumeOrAccountId = drive.Name }
        });
        // Deltas are applied asynchronously, so the test polls for up to ten seconds instead of
        // asserting at once.
        Assert.True(SpinWait.SpinUntil(() => Names(service, "budget").Contains("budget.xlsx"), TimeSpan.FromSeconds(10)));

        File.Delete(created);
        // A delete carries only the Id, which CreateStableLocalId derives from the path, the same
        // way the walked records get theirs.
        helper.DeltaCallback(new JournalDeltaDto { Kind = JournalDeltaKind.Delete, RecordId = FileSearchUtilities.CreateStableLocalId(created) });
        Assert.True(SpinWait.SpinUntil(() => Names(service, "budget").Length == 0, TimeSpan.FromSeconds(10)));

        // A rebuild of the scope that holds the live-deleted Id again brings it back.
        var index = new FileSearchIndex();
        index.ReplaceScope(record.Source, drive.Name, new[] { record });
        index.ApplyChanges(new[] { record.Id }, null);
        index.ReplaceScope(record.Source, drive.Name, new[] { record });
        // The second ReplaceScope brings back the same instance, so the earlier live removal no
        // longer hides the record.
        Assert.Same(record, index.ResolveLiveRecord(record));
    }

    [Fact]
    public void ParserFieldsAndRankerOrder()
    {
        var parser = new FileSearchQueryParser();
        var folder = parser.Parse("folder:docs", false);
        // "folder:" sets FolderOnly and leaves "docs" as a plain text term with no field.
        Assert.True(folder.FolderOnly);
        Assert.Equal(("docs", FileSearchTermKind.Text, (string)null), (folder.Terms.Single().NormalizedValue, folder.Terms.Single().Kind, folder.Terms.Single().Field));
        var ext = parser.Parse("ext:.PDF", false);
        // The dot is stripped and the value lowercased; no text term remains, so the intent is
        // extension-only.
        Assert.Equal(("pdf", FileSearchIntent.ExtensionOnly, 0), (ext.ExtensionFilter, ext.Intent, ext.Terms.Count));
        Assert.Equal(FileSearchSource.DriveLocalMirror, parser.Parse("source:drive", false).SourceFilter);
        var drivePath = parser.Parse(@"C:\Users\docs", false);
        Assert.Equal((@"c:\users\docs", FileSearchTermKind.Text, FileSearchIntent.PathFragment), (drivePath.Terms.Single().NormalizedValue, drivePath.Terms.Single().Kind, drivePath.Intent));
        // Yields six terms: the name field, "tmp" negated by '-', the quoted phrase, "a", then "b"
        // joined by OR, and the regex. The OR word marks the next term's operator and is not a
        // term itself.
        var mixed = parser.Parse("name:rep -tmp \"annual report\" a OR b /^x$/", false);
        Assert.Equal("rep", mixed.NameFilter);
        Assert.Equal(new[] { FileSearchTermKind.Field, FileSearchTermKind.Text, FileSearchTermKind.Phrase, FileSearchTermKind.Text, FileSearchTermKind.Text, FileSearchTermKind.Regex }, mixed.Terms.Select(t => t.Kind));
        Assert.Equal(new[] { FileSearchBooleanOperator.And, FileSearchBooleanOperator.Not, FileSearchBooleanOperator.And, FileSearchBooleanOperator.And, FileSearchBooleanOperator.Or, FileSearchBooleanOperator.And }, mixed.Terms.Select(t => t.Operator));

        // Exact name, name prefix, word prefix, inside the name, then only in the path.
        var candidates = new[] { "report/x.txt", "myreports.txt", "annual report.pdf", "report", "report_2023.docx" }
            .Select(path => Record(Path.Combine(root, path)));
        // Record treats "report" as a folder because it has no extension, and "report/x.txt"
        // matches only through its path.
        var ranked = new FileSearchRanker().Rank(candidates, parser.Parse("report", false), new FileSearchQuery { Text = "report" });
        Assert.Equal(new[] { "report", "report_2023.docx", "annual report.pdf", "myreports.txt", "x.txt" }, ranked.Select(r => r.DisplayName));
    }

    [Fact]
    public void DriveRootScopeMatchesTheServiceAndAnUnreachableHelperSkipsTheRoot()
    {
        string docs = Path.Combine(root, "docs");
        string serviceScope = new PrivilegedGoogleDriveRootIndexer().EnumerateRecords(docs + Path.DirectorySeparatorChar, CancellationToken.None).First().VolumeOrAccountId;
        // With or without a trailing separator, the folder normalizes to the scope the indexer
        // stamps on its records, and a drive name passes through unchanged.
        Assert.Equal(serviceScope, PrivilegedFileSearchClient.NormalizeDriveRoot(docs + Path.DirectorySeparatorChar));
        Assert.Equal(serviceScope, PrivilegedFileSearchClient.NormalizeDriveRoot(docs));
        Assert.Equal(drive.Name, PrivilegedFileSearchClient.NormalizeDriveRoot(drive.Name));

        // No helper listens on the pipe: the root yields nothing and its status says why.
        var store = new FileSearchIndexStore(dbPath);
        // Stores a single folder record before the service starts.
        store.UpsertBatch(new[] { Record(Path.Combine(root, "projects")) });
        var service = StartService(store, new PrivilegedFileSearchClient());
        Assert.Empty(service.EnumerateGoogleDriveRootChunksViaService(docs, CancellationToken.None, FileSearchIgnoredPathSet.Empty).ToList());
        // The source status is keyed by the root path, and its message states that the root was
        // skipped.
        Assert.Contains("skipped", service.GetStatus().Sources.Single(s => s.Name == docs).Message);
    }

    /// <summary>
    /// The service starts indexing on construction; this waits up to thirty seconds for that to
    /// finish, and fails the test otherwise.
    /// </summary>
    private static FileSearchService StartService(FileSearchIndexStore store, IPrivilegedFileSearchClient helper)
    {
        var service = new FileSearchService(store, helper);
        Assert.True(SpinWait.SpinUntil(() => !service.GetStatus().IsIndexing, TimeSpan.FromSeconds(30)));
        return service;
    }

    /// <summary>
    /// Sorting ordinally makes the assertions independent of ranking and culture; configure can add
    /// options before the search runs.
    /// </summary>
    private static string[] Names(FileSearchService service, string text, Action<FileSearchQuery> configure = null)
    {
        var query = new FileSearchQuery { Text = text };
        configure?.Invoke(query);
        return service.Search(query).Select(r => r.DisplayName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Builds a record without touching disk; a path with no extension becomes a folder, and tokens
    /// are pipe-joined like the walker's.
    /// </summary>
    private static FileSearchRecord Record(string path)
    {
        string name = Path.GetFileName(path);
        return new FileSearchRecord
        {
            Id = FileSearchUtilities.CreateStableLocalId(path),
            FullPath = path,
            DisplayName = name,
            Extension = Path.GetExtension(path).TrimStart('.'),
            NormalizedName = FileSearchUtilities.NormalizeForSearch(name),
            Tokens = string.Join("|", FileSearchUtilities.Tokenize(name)),
            ItemType = Path.HasExtension(path) ? FileSearchItemType.File : FileSearchItemType.Folder,
            IsAvailable = true
        };
    }

    /// <summary>
    /// A helper service that is present but lists nothing; it hands its live-update callback to
    /// the test.
    /// </summary>
    private sealed class FakeHelperClient : IPrivilegedFileSearchClient
    {
        /// <summary>
        /// Off by default, so CanEnumerate reports false unless a test turns it on.
        /// </summary>
        public bool CanEnumerateDrives;
        public Action<JournalDeltaDto> DeltaCallback;

        public bool CanEnumerate(DriveInfo drive, bool includeRemovableDrives) => CanEnumerateDrives;
        public IEnumerable<FileSearchRecord> EnumerateVolume(DriveInfo drive, bool includeRemovableDrives, Action<FileSearchSourceStatus> statusCallback, CancellationToken token, IEnumerable<string> ignoredPaths = null) => [];
        public IEnumerable<FileSearchRecordChunk> EnumerateVolumeChunks(DriveInfo drive, bool includeRemovableDrives, Action<FileSearchSourceStatus> statusCallback, CancellationToken token, IEnumerable<string> ignoredPaths = null) => [];
        public IEnumerable<FileSearchRecord> EnumerateGoogleDriveRoot(string rootPath, Action<FileSearchSourceStatus> statusCallback, CancellationToken token, IEnumerable<string> ignoredPaths = null) => [];
        public IEnumerable<FileSearchRecordChunk> EnumerateGoogleDriveRootChunks(string rootPath, Action<FileSearchSourceStatus> statusCallback, CancellationToken token, IEnumerable<string> ignoredPaths = null) => [];
        public bool TryGetStatus(out ServiceStatusDto status) { status = null; return false; }
        /// <summary>
        /// USN subscription is refused, so the only live-update path the fake accepts is the path
        /// subscription below.
        /// </summary>
        public bool TrySubscribeUsnDeltas(DriveInfo drive, long lastUsn, Action<JournalDeltaDto> deltaCallback, CancellationToken token, IEnumerable<string> ignoredPaths = null) => false;

        /// <summary>
        /// Keeps the service's callback and reports success, so the test can inject Upsert and
        /// Delete deltas directly.
        /// </summary>
        public bool TrySubscribePathDeltas(IEnumerable<string> rootPaths, FileSearchSource source, Action<JournalDeltaDto> deltaCallback, CancellationToken token, IEnumerable<string> ignoredPaths = null)
        {
            DeltaCallback = deltaCallback;
            return true;
        }

        /// <summary>
        /// Journal reads always fail with a reason and hand back the checkpoint unchanged.
        /// </summary>
        public bool TryReadJournalChanges(DriveInfo drive, bool includeRemovable, FileSearchJournalCheckpoint checkpoint, Action<JournalDeltaDto> apply, CancellationToken token, IEnumerable<string> ignoredPaths, out FileSearchJournalCheckpoint next, out string reason)
        {
            next = checkpoint;
            reason = "helper_unavailable";
            return false;
        }
    }
}
