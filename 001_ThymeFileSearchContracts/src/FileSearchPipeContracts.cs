/*
 * Defines the messages exchanged over a named pipe between a file-search client and service,
 * together with the framing that carries them. A FileSearchPipeRequest names a command and has
 * optional payload objects. A FileSearchPipeResponse can carry service status, record batches,
 * journal deltas or a journal position. FileSearchPipeSerializer frames every message as a 4-byte
 * length followed by UTF-8 JSON, and it reads messages back the same way. Both ends therefore have
 * to use it for every message in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Thyme.FileSearch.Contracts;

public enum FileSearchPipeCommand
{
    Ping,
    GetStatus,
    EnumerateVolume,
    CancelEnumeration,
    SubscribeUsnDeltas,
    EnumerateGoogleDriveRoot,
    SubscribePathDeltas,
    ReadJournalChanges
}

public static class FileSearchPipeConstants
{
    /// <summary>
    /// Each new request and response gets this value from its constructor.
    /// </summary>
    public const int ProtocolVersion = 1;
    public const string PipeName = "Thyme.FileSearch.Service.v1";
    public const string ServiceName = "ThymeFileSearchService";
    public const string ServiceDisplayName = "Thyme File Search Service";
    /// <summary>
    /// Used as the starting BatchSize for volume enumeration requests and Google Drive root
    /// enumeration requests.
    /// </summary>
    public const int DefaultBatchSize = 512;
    /// <summary>
    /// This is 8,388,608 bytes. The serializer enforces it on the UTF-8 JSON body when writing and
    /// when reading; the 4-byte length prefix is not counted.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024 * 1024;
}

public class FileSearchPipeRequest
{
    public FileSearchPipeRequest()
    {
        ProtocolVersion = FileSearchPipeConstants.ProtocolVersion;
        // The "N" format gives 32 hex digits without hyphens. Null properties are omitted on the
        // wire, so a request sent with a null RequestId arrives with a freshly generated ID from
        // this constructor.
        RequestId = Guid.NewGuid().ToString("N");
    }

    public int ProtocolVersion { get; set; }

    public string RequestId { get; set; }

    public FileSearchPipeCommand Command { get; set; }

    /// <summary>
    /// Only five of the eight commands have a payload property here; Ping, GetStatus and
    /// CancelEnumeration have none.
    /// </summary>
    public EnumerateVolumeRequest EnumerateVolume { get; set; }

    public SubscribeUsnDeltasRequest SubscribeUsnDeltas { get; set; }

    public EnumerateGoogleDriveRootRequest EnumerateGoogleDriveRoot { get; set; }

    public SubscribePathDeltasRequest SubscribePathDeltas { get; set; }

    public ReadJournalChangesRequest ReadJournalChanges { get; set; }
}

public class EnumerateVolumeRequest
{
    public EnumerateVolumeRequest()
    {
        BatchSize = FileSearchPipeConstants.DefaultBatchSize;
        // IgnoredPaths starts as an empty list in each request type that has it, and nulls are
        // skipped on read. A freshly built or deserialized request therefore keeps a non-null list
        // unless code sets it to null.
        IgnoredPaths = new List<string>();
    }

    public string VolumeRoot { get; set; }

    public bool IncludeRemovable { get; set; }

    public int BatchSize { get; set; }

    public IList<string> IgnoredPaths { get; set; }
}

public class SubscribeUsnDeltasRequest
{
    public SubscribeUsnDeltasRequest()
    {
        IgnoredPaths = new List<string>();
    }

    public string VolumeRoot { get; set; }

    public long LastUsn { get; set; }

    public IList<string> IgnoredPaths { get; set; }
}

public class ReadJournalChangesRequest
{
    public ReadJournalChangesRequest()
    {
        IgnoredPaths = new List<string>();
    }

    public string VolumeRoot { get; set; }

    public bool IncludeRemovable { get; set; }

    public bool PositionOnly { get; set; }

    public long JournalId { get; set; }

    public long StartUsn { get; set; }

    public IList<string> IgnoredPaths { get; set; }
}

public class JournalPositionDto
{
    public long JournalId { get; set; }

    public long NextUsn { get; set; }
}

public class EnumerateGoogleDriveRootRequest
{
    public EnumerateGoogleDriveRootRequest()
    {
        BatchSize = FileSearchPipeConstants.DefaultBatchSize;
        IgnoredPaths = new List<string>();
    }

    public string RootPath { get; set; }

    public int BatchSize { get; set; }

    public IList<string> IgnoredPaths { get; set; }
}

public class SubscribePathDeltasRequest
{
    public SubscribePathDeltasRequest()
    {
        RootPaths = new List<string>();
        IgnoredPaths = new List<string>();
    }

    public IList<string> RootPaths { get; set; }

    public int Source { get; set; }

    public IList<string> IgnoredPaths { get; set; }
}

public class FileSearchPipeResponse
{
    public FileSearchPipeResponse()
    {
        ProtocolVersion = FileSearchPipeConstants.ProtocolVersion;
        // Success starts as true, so an error response must set it to false explicitly. Records
        // and Deltas start as empty lists rather than null.
        Success = true;
        Records = new List<FileSearchRecordDto>();
        Deltas = new List<JournalDeltaDto>();
    }

    public int ProtocolVersion { get; set; }

    public string RequestId { get; set; }

    public bool Success { get; set; }

    public bool Completed { get; set; }

    public string Message { get; set; }

    public string ErrorCode { get; set; }

    public ServiceStatusDto Status { get; set; }

    public IList<FileSearchRecordDto> Records { get; set; }

    public IList<JournalDeltaDto> Deltas { get; set; }

    public JournalPositionDto Journal { get; set; }
}

public class FileSearchRecordDto
{
    public string Id { get; set; }

    public string FullPath { get; set; }

    public string DisplayName { get; set; }

    public string ParentPath { get; set; }

    public string Extension { get; set; }

    public string NormalizedName { get; set; }

    public string NormalizedPath { get; set; }

    public string Tokens { get; set; }

    public int ItemType { get; set; }

    public int Source { get; set; }

    public bool IsAvailable { get; set; }

    public long SizeBytes { get; set; }

    public DateTime ModifiedUtc { get; set; }

    public DateTime CreatedUtc { get; set; }

    public string VolumeOrAccountId { get; set; }

    public string DriveResourceId { get; set; }
}

public class ServiceStatusDto
{
    public ServiceStatusDto()
    {
        IsAvailable = true;
        Message = "Ready";
        Sources = new List<SourceStatusDto>();
    }

    public bool IsAvailable { get; set; }

    public bool IsIndexing { get; set; }

    public string ServiceVersion { get; set; }

    public string ServiceAccount { get; set; }

    public string Message { get; set; }

    public IList<SourceStatusDto> Sources { get; set; }
}

public class SourceStatusDto
{
    public string Name { get; set; }

    public string Capability { get; set; }

    public int IndexedItems { get; set; }

    public DateTime LastUpdatedUtc { get; set; }

    public bool IsIndexing { get; set; }

    public string Message { get; set; }
}

public enum JournalDeltaKind
{
    Upsert,
    Delete
}

public class JournalDeltaDto
{
    public JournalDeltaKind Kind { get; set; }

    public FileSearchRecordDto Record { get; set; }

    public string RecordId { get; set; }

    public long Usn { get; set; }
}

public static class FileSearchPipeSerializer
{
    /// <summary>
    /// With NullValueHandling.Ignore, null properties are left out on write and null values are
    /// skipped on read, so lists set up by constructors stay in place. DateTimeZoneHandling.Utc
    /// makes DateTime values travel as UTC.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        DateParseHandling = DateParseHandling.DateTime,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        NullValueHandling = NullValueHandling.Ignore
    };

    public static void WriteMessage<T>(Stream stream, T value)
    {
        if (stream == null)
        {
            throw new ArgumentNullException("stream");
        }

        var json = JsonConvert.SerializeObject(value, Settings);
        var bytes = Encoding.UTF8.GetBytes(json);
        // The size check runs before anything is written, so an oversized message throws without
        // leaving a partial frame on the stream.
        if (bytes.Length > FileSearchPipeConstants.MaxMessageBytes)
        {
            throw new InvalidOperationException("Pipe message is too large.");
        }

        // BitConverter uses the machine's byte order, so both ends must share it. On little-endian
        // hardware a 300-byte body gets the prefix 2C 01 00 00.
        var length = BitConverter.GetBytes(bytes.Length);
        stream.Write(length, 0, length.Length);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    public static T ReadMessage<T>(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException("stream");
        }

        var lengthBytes = ReadExactly(stream, 4);
        var length = BitConverter.ToInt32(lengthBytes, 0);
        // Zero, negative and oversized lengths are rejected before the buffer is allocated, so a
        // bad prefix can never cause an allocation larger than MaxMessageBytes.
        if (length <= 0 || length > FileSearchPipeConstants.MaxMessageBytes)
        {
            throw new InvalidDataException("Pipe message length is invalid.");
        }

        var messageBytes = ReadExactly(stream, length);
        var json = Encoding.UTF8.GetString(messageBytes);
        // If the body is the JSON literal null, this returns default(T).
        return JsonConvert.DeserializeObject<T>(json, Settings);
    }

    private static byte[] ReadExactly(Stream stream, int length)
    {
        var buffer = new byte[length];
        var offset = 0;

        // Stream.Read can return fewer bytes than requested, so this loops until the full count
        // has arrived. A return of 0 means the peer closed the stream partway through a frame.
        while (offset < length)
        {
            var read = stream.Read(buffer, offset, length - offset);
            if (read == 0)
            {
                throw new EndOfStreamException("Pipe peer disconnected before the message was complete.");
            }

            offset += read;
        }

        return buffer;
    }
}
