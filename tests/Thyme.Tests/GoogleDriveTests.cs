using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ThymeApp;
using Xunit;

// The Drive path test sets process-wide environment variables that the file search tests would
// otherwise read in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Thyme.Tests;

public class GoogleDriveTests
{
    private static readonly string[] EnvVars = { "GOOGLE_DRIVE_PATH", "GDRIVE_PATH", "GOOGLEDRIVE_PATH" };

    [Fact]
    public void PathManagerFindsEnvironmentRootsAndAnswersForPathsInsideAndOutside()
    {
        string rootA = Directory.CreateTempSubdirectory("thyme-gdrive-a").FullName;
        string rootB = Directory.CreateTempSubdirectory("thyme-gdrive-b").FullName;
        string outside = Directory.CreateTempSubdirectory("thyme-outside").FullName;
        string missing = Path.Combine(outside, "missing");
        var saved = EnvVars.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_PATH", rootA);
            Environment.SetEnvironmentVariable("GDRIVE_PATH", rootB);
            Environment.SetEnvironmentVariable("GOOGLEDRIVE_PATH", missing);
            GoogleDrivePathManager.ClearPathCache();

            var paths = GoogleDrivePathManager.GetAllGoogleDrivePaths();
            Assert.Contains(rootA, paths);
            Assert.Contains(rootB, paths);
            Assert.DoesNotContain(missing, paths);

            string inside = Path.Combine(rootA, "docs", "plan.txt");
            Assert.True(GoogleDrivePathManager.IsGoogleDrivePath(inside));
            Assert.False(GoogleDrivePathManager.IsGoogleDrivePath(Path.Combine(outside, "plan.txt")));
            Assert.Equal("docs/plan.txt", GoogleDrivePathManager.GetRelativeGoogleDrivePath(inside));
            Assert.Equal("", GoogleDrivePathManager.GetRelativeGoogleDrivePath(rootB));
            Assert.Null(GoogleDrivePathManager.GetRelativeGoogleDrivePath(Path.Combine(outside, "plan.txt")));
            string sibling = Path.Combine(rootA + "-old", "plan.txt");
            Assert.False(GoogleDrivePathManager.IsGoogleDrivePath(sibling));
            Assert.Null(GoogleDrivePathManager.GetRelativeGoogleDrivePath(sibling));
        }
        finally
        {
            foreach (var pair in saved)
            {
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
            GoogleDrivePathManager.ClearPathCache();
            foreach (var folder in new[] { rootA, rootB, outside })
            {
                Directory.Delete(folder, true);
            }
        }
    }

    [Fact]
    public void DiscoveryFindsATokenFileWrittenByFileDataStore()
    {
        string store = Path.Combine(GoogleUtils.GooglePath, "Drive");
        // The folder the test creates, if any, is removed afterwards.
        string created = new[] { Globals.DefaultDataPath, GoogleUtils.GooglePath, store }.FirstOrDefault(folder => !Directory.Exists(folder));
        string key = $"thyme-test-{Guid.NewGuid():N}@example.com";
        var dataStore = new FileDataStore(store, true);
        try
        {
            dataStore.StoreAsync(key, new TokenResponse { AccessToken = "a", RefreshToken = "r" }).Wait();

            Assert.Contains(key, GoogleDriveAuthenticationService.DiscoverAccountsFromFileDataStore());
        }
        finally
        {
            dataStore.DeleteAsync<TokenResponse>(key).Wait();
            if (created != null)
            {
                Directory.Delete(created, true);
            }
        }
    }
}
