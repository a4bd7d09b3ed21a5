/*
 * Runs the search service under the Windows service control manager, or in the foreground until
 * Enter when any argument equals --console, ignoring case.
 */
using System.ServiceProcess;

namespace Thyme.FileSearch.Service;

internal static class Program
{
    private static void Main(string[] args)
    {
        var runInConsole = args is not null && args.Any(a => string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase));
        using var service = new ThymeFileSearchService();
        if (runInConsole)
        {
            service.RunConsole();
        }
        else
        {
            ServiceBase.Run(service);
        }
    }
}
