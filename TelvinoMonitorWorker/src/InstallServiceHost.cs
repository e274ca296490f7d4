/*
 * Hosts InstallService as a WCF ServiceHost. Start opens the host, then hands the shared exit
 * event from Program to AgentMonitor to continue the last action after a reboot; failures in
 * either step are logged and rethrown. Stop closes the host and drops the reference, so a second
 * Stop does nothing.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentLib.WebHelper;

namespace Quasavia.Telvino.MonitorWorker
{
    public class InstallServiceHost
    {
        public ServiceHost InstallHost;
        public bool IsStarted;

        public void Start()
        {
            try
            {
                InstallHost = new System.ServiceModel.ServiceHost(typeof(InstallService));
                InstallHost.Open();
                // Set only after Open succeeds, so a failed open leaves IsStarted false.
                IsStarted = true;
                Trace.TraceInformation("Worker Started");
            }
            catch (Exception ex)
            {
                Helper.LogError("InstallServiceHost.Start", ex);
                throw;
            }

            try
            {
                // Program must create ExitWorkerResetEvent before calling Start, since it is
                // passed in here.
                AgentMonitor.ContinueLastAfterReboot(Program.ExitWorkerResetEvent);
            }
            catch (Exception e)
            {
                Helper.LogError("InstallServiceHost.Start", e);
                throw;
            }
        }

        public void Stop()
        {
            try
            {
                // Cleared first, so the flag reads false even if closing fails.
                IsStarted = false;
                if (InstallHost != null)
                {
                    try
                    {
                        InstallHost.Close();
                        Trace.TraceInformation("Worker Stopped");
                    }
                    catch (Exception ex)
                    {
                        // A failed Close is only logged, so the reference below is still cleared.
                        Helper.LogError("vmoHost.Close Failed", ex);
                    }

                    InstallHost = null;
                }

            }
            catch (Exception ex)
            {
                Helper.LogError("InstallServiceHost.Stop", ex);
                throw;
            }
        }
    }
}
