using System.Diagnostics;

namespace Thyme.FileSearch.Service;

/// <summary>
/// File log of the privileged service, next to Trace output. The file is moved to a single backup
/// once it passes the size bound.
/// </summary>
internal static class ServiceLog
{
    /// <summary>
    /// One backup is kept, so disk use stays at about twice this, 10 MiB.
    /// </summary>
    private const long MaxLogBytes = 5 * 1024 * 1024;
    private static readonly object WriteLock = new();
    private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filesearch-service.log");

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Warning(string message)
    {
        Write("WARN", message);
    }

    public static void Exception(Exception exception, string message)
    {
        Write("ERROR", message, exception);
    }

    private static void Write(string level, string message, Exception? exception = null)
    {
        // Written as UTC in round-trip format so lines from different zones sort in order.
        var line = DateTime.UtcNow.ToString("O") + " [" + level + "] " + message;
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        Trace.WriteLine(line);
        // The lock keeps whole lines together and stops two writers from racing on the rotation
        // move.
        lock (WriteLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                RotateIfOver(LogPath, MaxLogBytes);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Logging must never take down the service.
            }
        }
    }

    internal static void RotateIfOver(string path, long maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Exists && info.Length > maxBytes)
            {
                // Overwriting drops the previous backup; a failed move leaves the current file to
                // keep growing.
                File.Move(path, path + ".1", overwrite: true);
            }
        }
        catch
        {
            // Best effort.
        }
    }
}
