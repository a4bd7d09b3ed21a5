using Thyme.FileSearch.Contracts;
using Xunit;

namespace Thyme.Tests;

public class ContractsTests
{
    [Fact]
    public void PipeSerializerRoundTripsRequestAndResponseWithRecords()
    {
        var stream = new MemoryStream();
        var request = new FileSearchPipeRequest
        {
            Command = FileSearchPipeCommand.EnumerateGoogleDriveRoot,
            EnumerateGoogleDriveRoot = new EnumerateGoogleDriveRootRequest { RootPath = @"G:\My Drive", BatchSize = 64 }
        };
        var response = new FileSearchPipeResponse
        {
            RequestId = request.RequestId,
            Success = true,
            Completed = true,
            Records = new List<FileSearchRecordDto>
            {
                new FileSearchRecordDto { Id = "local|1|a", FullPath = @"G:\My Drive\report.pdf", ItemType = 0, Source = 2, SizeBytes = 42 }
            }
        };

        FileSearchPipeSerializer.WriteMessage(stream, request);
        FileSearchPipeSerializer.WriteMessage(stream, response);
        stream.Position = 0;
        var readRequest = FileSearchPipeSerializer.ReadMessage<FileSearchPipeRequest>(stream);
        var readResponse = FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(stream);

        Assert.Equal(request.RequestId, readRequest.RequestId);
        Assert.Equal(FileSearchPipeCommand.EnumerateGoogleDriveRoot, readRequest.Command);
        Assert.Equal(@"G:\My Drive", readRequest.EnumerateGoogleDriveRoot.RootPath);
        Assert.True(readResponse.Completed);
        var record = Assert.Single(readResponse.Records);
        Assert.Equal(@"G:\My Drive\report.pdf", record.FullPath);
        Assert.Equal(2, record.Source);
        Assert.Equal(42, record.SizeBytes);
    }

    [Fact]
    public void PipeSerializerRefusesOversizedLengthPrefix()
    {
        var stream = new MemoryStream(BitConverter.GetBytes(FileSearchPipeConstants.MaxMessageBytes + 1));
        Assert.Throws<InvalidDataException>(() => FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(stream));
    }
}
