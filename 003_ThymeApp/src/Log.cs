using System;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace ThymeApp
{
    #region Log system
    /// <summary>
    /// Info, Warning and Error go to System.Diagnostics.Trace listeners. Only ToFile and
    /// LogNewSession write the log file.
    /// </summary>
    public static class Log
    {
        enum LogType
        {
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// 5 MiB (5 × 1024 × 1024). Above this size the file is cut back to MIN_LOG_BYTES, which is
        /// 2 MiB.
        /// </summary>
        const int MAX_LOG_BYTES = 5242880;
        const int MIN_LOG_BYTES = 2097152;

        public static void Info(string log)
        {
            LogSomething(log, LogType.Info);
        }

        public static void Warning(string error)
        {
            LogSomething(error, LogType.Warning);
        }

        public static void Error(string error)
        {
            LogSomething(error, LogType.Error);
        }

        public static void Exception(Exception e, string devNotes = "")
        {
            // Only the exception message reaches the trace output. The stack trace is not logged.
            Error(e.Message);
        }

        public static void ToFile(string message, bool printDateTime = true)
        {
            using (StreamWriter writer = GetStreamWriter())
            {
                if (printDateTime)
                {
                    writer.WriteLine(string.Format("### Time: {0}", DateTime.Now));
                    writer.WriteLine(message);
                }
                else
                {
                    writer.WriteLine("### " + message);
                }
                writer.Close();
            }

            // Truncation runs after the writer is disposed, since it reopens the same file for
            // read and write.
            TruncateLogIfTooBig();
        }

        public static void ScreenTrace(string message)
        {
        }

        public static void ScreenTraceClear()
        {
        }

        public static void LogNewSession()
        {
            using (StreamWriter writer = GetStreamWriter())
            {
                writer.WriteLine(string.Format("****************************************** NEW SESSION - {0} ******************************************", DateTime.Now));
                writer.Close();
            }

            TruncateLogIfTooBig();
        }

        // Write to the log
        private static void LogSomething(string log, LogType type)
        {
            if (type == LogType.Info)
            {
                System.Diagnostics.Trace.TraceInformation(log);
            }
            else if (type == LogType.Warning)
            {
                System.Diagnostics.Trace.TraceWarning(log);
            }
            else if (type == LogType.Error)
            {
                System.Diagnostics.Trace.TraceError(log);
            }
        }

        /// <summary>
        /// Creates or obtains an appropriate stream writer
        /// </summary>
        /// <returns></returns>
        private static StreamWriter GetStreamWriter()
        {
            StreamWriter writer;

            // The first write creates the folder and the file, and later writes append.
            if (!File.Exists(Globals.DefaultLogFilePath))
            {
                Directory.CreateDirectory(Directory.GetParent(Globals.DefaultLogFilePath).FullName);
                writer = new StreamWriter(Globals.DefaultLogFilePath);
            }
            else
            {
                writer = File.AppendText(Globals.DefaultLogFilePath);
            }

            return writer;
        }

        /// <summary>
        /// Truncates the log down to MIN_LOG_SIZE if the log file exceeds the maximum size in bytes
        /// Uses https://stackoverflow.com/questions/3033771/file-io-with-streams-best-memory-buffer-size
        /// </summary>
        private static void TruncateLogIfTooBig()
        {
            try
            {
                // When the file exceeds 5 MiB, its last 2,097,152 bytes are moved to the start and
                // the rest is cut off. The cut can fall mid-line, so the first kept line may be
                // partial. Any I/O error is swallowed and not reported.
                if (File.Exists(Globals.DefaultLogFilePath) && new FileInfo(Globals.DefaultLogFilePath).Length > MAX_LOG_BYTES)
                {
                    using (FileStream fsSource = new FileStream(Globals.DefaultLogFilePath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // if the memory stream is goign to grow anyway by the write operation, prealloc the buffer
                        using (MemoryStream memoryStream = new MemoryStream(MIN_LOG_BYTES))
                        {
                            // Got memorystream idea from: https://stackoverflow.com/questions/6487304/how-to-overwrite-the-start-of-a-text-file-in-c-sharp-without-copying-to-memory

                            fsSource.Seek(-MIN_LOG_BYTES, SeekOrigin.End);
                            // The tail must be read into memory before SetLength, which discards
                            // those bytes from their old position.
                            fsSource.CopyTo(memoryStream);

                            fsSource.SetLength(MIN_LOG_BYTES);
                            fsSource.Position = 0;

                            memoryStream.Position = 0;
                            memoryStream.CopyTo(fsSource);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
    #endregion


    // Extension methods
    public static class ExceptionHelper
    {
        // Gets the line number of an exception: Log.Error(list[1].Weight.ToString() + ex.LineNumber());
        public static int LineNumber(this Exception e)
        {
            // Returns the number after the last ":line" in the trace, for example "...A.cs:line
            // 42" gives 42. That is the frame nearest the catch. It returns 0 when there is no
            // line info, no trace, or the parse fails.
            int lineNumber = 0;
            try
            {
                lineNumber = Convert.ToInt32(e.StackTrace.Substring(e.StackTrace.LastIndexOf(":line") + 5));
            }
            catch
            {
            }
            return lineNumber;
        }
    }

    #region Misc classes

    // https://stackoverflow.com/questions/9491529/monitor-changes-of-the-data-inside-a-generic-collection-asynchronously
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }

        #region Debugging Aides
        /// <summary>
        /// Warns the developer if this object does not have
        /// a public property with the specified name. Calls to this
        /// method are only compiled in a Debug build.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerStepThrough]
        public virtual void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;

                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
            }
        }

        /// <summary>
        /// Returns whether an exception is thrown
        /// when an invalid property name is passed to the VerifyPropertyName method.
        /// The default value is false, but subclasses used by this template
        /// that want stricter checking can override this property.
        /// </summary>
        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }
        #endregion // Debugging Aides
        #endregion // INotifyPropertyChanged Members
    }
    #endregion
}
