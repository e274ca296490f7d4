using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Quasavia.Telvino.ServiceContract;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentLib.WebHelper;
using System.Net;

namespace Quasavia.Telvino.MonitorWorker
{
    public class Program
    {
        public static ManualResetEventSlim ExitWorkerResetEvent;

        public static void Main(string[] args)
        {

            //Set the current dir ASAP before any other functions
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

#if TRACE
            Trace.Listeners.Add(new TextWriterTraceListener(@"..\installservice.log"));
            Trace.AutoFlush = true;
            Trace.TraceInformation(@"**********************************");
            Trace.TraceInformation("Monitor Starting at  " + DateTime.Now.ToString());
            Trace.TraceInformation("Monitor(Installer) version: " + Helper.InstallerInfo("installerVersion"));
            Trace.TraceInformation("LogStartID= " + System.Guid.NewGuid());
            Trace.TraceInformation("Main");
#endif

            //http level1
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


            // Exit codes:
            //  1 - begining
            //  2 - after worker is started, before this process waits for exit signal
            //  3 - after service host has started
            //  4 - after this process stops waiting for exit signal (may be incremented elsewhere as well)
            //  5 - before service host has stopped
            //  6 - after service host has stopped
            Environment.ExitCode = 1;

            InstallServiceHost installServiceHost = null;
            try
            {
                ExitWorkerResetEvent = new ManualResetEventSlim();

                installServiceHost = new InstallServiceHost();
                installServiceHost.Start();

                Environment.ExitCode = 2;
                AppDomain.CurrentDomain.DomainUnload += (_, l) =>
                {
                    if (ExitWorkerResetEvent != null)
                    {
                        ExitWorkerResetEvent.Set();
                    }
                };


                if (Environment.ExitCode < 3)
                {
                    Environment.ExitCode = 3;
                }
                ThreadPool.QueueUserWorkItem((e) =>
                {
                    try
                    {
                        if (ExitWorkerResetEvent != null && !ExitWorkerResetEvent.IsSet)
                        {

                            //If the service is not running, then try re-starting it after thirty seconds
                            if (Helper.IsServiceInstalled("vdiAgent") && !Helper.IsServiceRunning("vdiAgent"))
                            {
                                Helper.TakeABreak(30000, 500);
                                if (ExitWorkerResetEvent != null && !ExitWorkerResetEvent.IsSet && Helper.IsServiceInstalled("vdiAgent") && !Helper.IsServiceRunning("vdiAgent"))
                                {
                                    Trace.TraceInformation("vdiAgent is not running. Attempting to start it now.");
                                    Helper.StartService("vdiAgent");
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                });


                ExitWorkerResetEvent.Wait();

                if (ExitWorkerResetEvent != null)
                {
                    ExitWorkerResetEvent.Dispose();
                }
                if (Environment.ExitCode < 4)
                {
                    Environment.ExitCode = 4;
                }
            }
            catch
            {
            }
            finally
            {
                if (installServiceHost != null)
                {
                    if (Environment.ExitCode < 5)
                    {
                        Environment.ExitCode = 5;
                    }
                    installServiceHost.Stop();
                    if (Environment.ExitCode < 6)
                    {
                        Environment.ExitCode = 6;
                    }
                }
            }



        }
    }
}
