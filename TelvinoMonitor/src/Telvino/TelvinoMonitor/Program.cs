using System;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.ServiceProcess;
using System.Diagnostics;

namespace Quasavia.Telvino.TelvinoMonitor
{
    static class TelvinoMonitorProgram
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Ensure relative paths resolve from the install folder
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // Start logging
            Trace.Listeners.Add(new TextWriterTraceListener(@"..\Logs\monitor.log"));
            // The log is flushed on every write so entries survive a crash or a forced reboot.
            Trace.AutoFlush = true;
            Trace.TraceInformation("LogStartID= " + Guid.NewGuid());
            Trace.TraceInformation("Main");

            System.Net.ServicePointManager.Expect100Continue = true;
            // Sets the TLS protocol for the whole process before any network use.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Run from a console, or given switches, this handles the command-line switches;
            // started by the service host, it runs as a service.
            if (Environment.UserInteractive || args.Length > 0)
            {
                ConfigureService(args);
            }
            else
            {
                StartService();
            }
        }

        private static void ConfigureService(string[] args)
        {
            // Show the version unless exactly one argument is given
            if (args.Length != 1)
            {
                // With zero arguments, or with two or more, the version is printed before the
                // switches are processed.
                OnShowVersion();
            }

            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Switches may start with '-' or '/' and are matched case-insensitively. Arguments
                // without a prefix are ignored.
                if (arg.Length > 0 && (arg[0] == '-' || arg[0] == '/'))
                {
                    Trace.TraceInformation("TelvinoMonitorProgram.ConfigureService Processing argument '{0}'...", arg);
                    switch (arg.Substring(1).ToLowerInvariant())
                    {
                        case "install":
                            OnInstall();
                            break;
                        case "uninstall":
                            OnUninstall();
                            break;
                        case "version":
                            OnShowVersion();
                            break;
                        case "debug":
                            // Debug service from the command line
                            var service = new TelvinoMonitorService();
                            try
                            {
                                Console.WriteLine("Starting Telvino Monitor in debug mode.");
                                // Marks the service as simulated, so it skips
                                // RequestAdditionalTime and stops through SimulateStop.
                                service.SimulateStart();
                                Console.WriteLine("Started. Hit any key to exit.");
                                Console.ReadKey();
                                service.SimulateStop();
                            }
                            catch (Exception ex)
                            {
                                TelvinoMonitorHelper.LogError("Monitor.Program.Configure", ex);
                                service.Dispose();
                            }
                            service = null;
                            break;
                        default:
                            //HALT: Unknown
                            throw new ArgumentException("Unrecognized argument: " + arg);
                    }
                }
            }
        }

        private static void OnInstall()
        {
            // Unused at present; custom install path

        }

        private static void OnUninstall()
        {
            // Unused at present; custom uninstall path
        }

        private static void StartService()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new TelvinoMonitorService()
            });
        }

        private static void OnShowVersion()
        {
            Console.WriteLine(string.Format(CultureInfo.CurrentUICulture, "{0}:{1}", TelvinoMonitorHelper.AssemblyTitle, TelvinoMonitorHelper.ProductVersion));
        }
    }
}
