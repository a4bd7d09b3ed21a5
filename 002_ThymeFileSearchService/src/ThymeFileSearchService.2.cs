using System;
using System.ServiceProcess;
using System.Threading;

namespace Thyme.FileSearch.Service
{
    /// <summary>
    /// Background Windows service that exposes privileged local file-search scanning and query
    /// over a named pipe.
    /// </summary>
    public class ThymeFileSearchService : ServiceBase
    {
        private PrivilegedPipeServer pipeServer;

        /// <summary>
        /// Initializes the service with its registered name, stop/pause capabilities, and logging behavior.
        /// </summary>
        public ThymeFileSearchService()
        {
            ServiceName = "ThymeFileSearchService";
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        /// <summary>
        /// Starts the privileged named-pipe server when the service enters <see cref="ServiceBase.OnStart"/>.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartServer();
        }

        /// <summary>
        /// Stops the named-pipe server when the service enters <see cref="ServiceBase.OnStop"/>.
        /// </summary>
        protected override void OnStop()
        {
            StopServer();
        }

        /// <summary>
        /// Starts the service server and blocks until the user presses Enter so developers can run
        /// the service interactively via <c>--console</c>.
        /// </summary>
        public void RunConsole()
        {
            StartServer();
            Console.WriteLine("Thyme File Search Service is running. Press Enter to stop.");
            // Blocks until Enter or end of input; with redirected empty input it returns at once
            // and the server stops immediately.
            Console.ReadLine();
            StopServer();
        }

        private void StartServer()
        {
            // A second start, from the console and service paths or a repeated call, leaves the
            // running server in place.
            if (pipeServer != null)
            {
                return;
            }

            ServiceLog.Info("Starting Thyme File Search Service.");
            pipeServer = new PrivilegedPipeServer();
            pipeServer.Start();
        }

        private void StopServer()
        {
            // Exchange clears the field atomically, so concurrent or repeated stops dispose the
            // server at most once.
            var current = Interlocked.Exchange(ref pipeServer, null);
            if (current == null)
            {
                return;
            }

            ServiceLog.Info("Stopping Thyme File Search Service.");
            current.Dispose();
        }
    }
}
