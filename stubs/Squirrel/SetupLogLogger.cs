// Stand-in for Squirrel.SetupLogLogger (Squirrel is served by no package registry): a Splat logger that
// appends the update manager's messages at or above Level to SquirrelSetup.log beside the app (or in the
// temp folder when that is not writable). verbose sets the starting Level to Debug, else Info;
// after Dispose it drops what it is given.
using System;
using System.IO;
using Splat;

namespace Squirrel
{
    public class SetupLogLogger : ILogger, IDisposable
    {
        private readonly object gate = new object();
        private TextWriter inner;

        public LogLevel Level { get; set; }

        public SetupLogLogger(bool verbose)
        {
            Level = verbose ? LogLevel.Debug : LogLevel.Info;
            try
            {
                inner = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "SquirrelSetup.log"), true) { AutoFlush = true };
            }
            catch (Exception)
            {
                inner = new StreamWriter(Path.Combine(Path.GetTempPath(), "SquirrelSetup.log"), true) { AutoFlush = true };
            }
        }

        public void Write(string message, LogLevel logLevel)
        {
            if (logLevel < Level) return;
            lock (gate) inner?.WriteLine($"[{DateTime.Now:dd/MM/yy HH:mm:ss}] {logLevel.ToString().ToLowerInvariant()}: {message}");
        }

        public void Write(Exception exception, string message, LogLevel logLevel)
        {
            Write(message + ": " + exception, logLevel);
        }

        public void Write(string message, Type type, LogLevel logLevel)
        {
            Write(type.Name + ": " + message, logLevel);
        }

        public void Write(Exception exception, string message, Type type, LogLevel logLevel)
        {
            Write(type.Name + ": " + message + ": " + exception, logLevel);
        }

        public void Dispose()
        {
            lock (gate)
            {
                inner?.Dispose();
                inner = null;
            }
        }
    }
}
