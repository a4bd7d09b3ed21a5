/*
 * Hosts a PrivilegedPipeServer either as a stoppable Windows service or as a console run that
 * stops on Enter. Starting creates the server once, and stopping clears the field before
 * disposing, so a later start can create a new one.
 */
using System.ServiceProcess;

namespace Thyme.FileSearch.Service;

public class ThymeFileSearchService : ServiceBase
{
    private PrivilegedPipeServer? pipeServer;

    public ThymeFileSearchService()
    {
        ServiceName = "ThymeFileSearchService";
        CanStop = true;
        CanPauseAndContinue = false;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        StartServer();
    }

    protected override void OnStop()
    {
        StopServer();
    }

    public void RunConsole()
    {
        StartServer();
        Console.WriteLine("Thyme File Search Service is running. Press Enter to stop.");
        Console.ReadLine();
        StopServer();
    }

    private void StartServer()
    {
        // A second start while a server exists does nothing.
        if (pipeServer is not null)
        {
            return;
        }

        ServiceLog.Info("Starting Thyme File Search Service.");
        pipeServer = new PrivilegedPipeServer();
        pipeServer.Start();
    }

    private void StopServer()
    {
        // The atomic swap means two overlapping stops dispose the server at most once.
        var server = Interlocked.Exchange(ref pipeServer, null);
        if (server is null)
        {
            return;
        }

        ServiceLog.Info("Stopping Thyme File Search Service.");
        server.Dispose();
    }
}
