using Thyme.FileSearch.Service;
using Xunit;

namespace Thyme.Tests;

public class ServiceTests
{
    [Fact]
    public void DriveRootIndexerYieldsEveryFolderAndFileOnceWithDriveSourceAndRootScope()
    {
        var root = Directory.CreateTempSubdirectory("thyme-drive").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "docs", "old"));
            File.WriteAllText(Path.Combine(root, "docs", "report.pdf"), "x");
            File.WriteAllText(Path.Combine(root, "docs", "old", "notes.txt"), "x");

            var indexer = new PrivilegedGoogleDriveRootIndexer();
            // The root is passed with a trailing separator; every record must still report it
            // without one.
            var records = indexer.EnumerateRecords(root + Path.DirectorySeparatorChar, CancellationToken.None).ToList();

            // Five records: the root itself, two subfolders and two files.
            Assert.Equal(5, records.Count);
            Assert.Equal(records.Count, records.Select(r => r.FullPath).Distinct().Count());
            Assert.All(records, r => Assert.Equal(2, r.Source));
            Assert.All(records, r => Assert.Equal(root, r.VolumeOrAccountId));
            // Two items, which matches the file count, not the three folders.
            Assert.Equal(2, records.Count(r => r.ItemType == 0));
            Assert.Equal(0, indexer.InaccessibleDirectories);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void StableLocalIdIsSameForSamePathAndDiffersOtherwise()
    {
        // Casing differs in drive, folder and file name, yet the id must match.
        Assert.Equal(FileSearchMetadataUtilities.CreateStableLocalId(@"C:\a\b.txt"), FileSearchMetadataUtilities.CreateStableLocalId(@"c:\A\B.txt"));
        Assert.NotEqual(FileSearchMetadataUtilities.CreateStableLocalId(@"C:\a\b.txt"), FileSearchMetadataUtilities.CreateStableLocalId(@"C:\a\c.txt"));
    }
}
