using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Xunit;

namespace Thyme.Tests;

public class DriveClientTests
{
    [Fact]
    public void FilesListPutsEverySetterInTheUriAndFileListReadsShortcutTargets()
    {
        using var service = new DriveService(new BaseClientService.Initializer { ApplicationName = "Thyme.Tests" });
        var request = service.Files.List();
        request.Q = "name = 'a'";
        request.Fields = "files(id, name)";
        request.PageSize = 10;
        request.SupportsAllDrives = true;
        request.IncludeItemsFromAllDrives = true;
        request.Corpora = "drive";
        request.DriveId = "D1";

        Assert.Equal("https://www.googleapis.com/drive/v3/files?corpora=drive&driveId=D1&includeItemsFromAllDrives=true"
            + "&pageSize=10&q=name%20%3D%20%27a%27&supportsAllDrives=true&fields=files%28id%2C%20name%29",
            request.CreateRequest().RequestUri.AbsoluteUri);

        FileList list = service.Serializer.Deserialize<FileList>(
            "{\"files\":[{\"id\":\"1\",\"name\":\"a\",\"shortcutDetails\":{\"targetId\":\"T\"}}]}");
        Assert.Equal("a", list.Files[0].Name);
        Assert.Equal("T", list.Files[0].ShortcutDetails.TargetId);
    }
}
