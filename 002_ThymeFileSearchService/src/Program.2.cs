/*
 * Starts the search service either under the Windows service controller or, with --console, as an
 * interactive console host, and defines the installer that registers it as an automatic
 * LocalSystem service.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;

namespace Thyme.FileSearch.Service
{
    /// <summary>
    /// Main entry point for the Thyme File Search Service executable.
    /// Supports running as a Windows service or as a console host with --console flag.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The flag may appear anywhere in the arguments and is matched case-insensitively, so
            // "--CONSOLE" also works.
            var console = args != null && args.Any(a => string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase));

            // The using block disposes the service after either RunConsole or ServiceBase.Run
            // returns.
            using (var service = new ThymeFileSearchService())
            {
                if (console)
                {
                    service.RunConsole();
                    return;
                }

                // Blocks until the service controller stops the service.
                ServiceBase.Run(service);
            }
        }
    }

    /// <summary>
    /// Lets installer tools find and run this class when registering the service.
    /// </summary>
    [RunInstaller(true)]
    public class ServiceProjectInstaller : System.Configuration.Install.Installer
    {
        public ServiceProjectInstaller()
        {
            var processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            var serviceInstaller = new ServiceInstaller
            {
                ServiceName = "ThymeFileSearchService",
                DisplayName = "Thyme File Search Service",
                Description = "Provides privileged NTFS metadata indexing for Thyme without elevating the desktop app.",
                StartType = ServiceStartMode.Automatic
            };

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
