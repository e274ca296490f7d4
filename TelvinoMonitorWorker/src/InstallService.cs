using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Quasavia.Telvino.ServiceContract;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentLib.WebHelper;
using System.Globalization;

namespace Quasavia.Telvino.MonitorWorker
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(Namespace = "port.deskmonitor.telvino.quasavia.com", Name = "InstallServicePort")]
    public class InstallService : IInstallService
    {
        /// <summary>
        /// Always returns true.
        /// </summary>
        /// <returns></returns>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Just returns a version number
        /// </summary>
        /// <returns></returns>
        public string Version()
        {
            return Helper.InstallerInfo("installerVersion");
        }

        /// <summary>
        /// 3= Success.  New Agent started but the result of the Agent start is unknown/not checked
        /// 4= Failed. Just meaning "Worker" failed, check logs for error info
        /// </summary>
        /// <param name="sd"></param>
        /// <param name="options">command line options passed to the downloaded agent setup</param>
        /// <returns></returns>
        public CommandResult Setup(string sd, string options)
        {
            CommandResult fail;
            if (!Auth.IsValidFromVdiManager(sd, "Setup", out fail))
            {
                return fail;
            }

            var call = "Setup(" + options.ToString(CultureInfo.InvariantCulture) + ")";
            var result = CommandResult.Failed;
            if (Extenders.NotEmpty(RegistrySettings.InstanceID) && Extenders.NotEmpty(Manager.IP))
            {

                Helper.TerminateProcess("DpAgent");

                var url = "http://" + Manager.IP + "/downloads/DpAgent.exe";
                var localpath = Environment.ExpandEnvironmentVariables(@"%TEMP%\DpAgent.exe");
                Trace.TraceInformation(url);
                if (Helper.DownloadFile(url, localpath))
                {
                    AgentRunResult runResult = Helper.Run(localpath, options, null);

                    Helper.DeleteFile(localpath);

                    //0= Success.  TRICKY! THIS is not a full reliable indicator of whether the new Agent is running or not
                    if (runResult != null && runResult.exitCode == 0)
                    {
                        result = CommandResult.Success;
                    }
                }
            }
            Trace.TraceInformation(call + "=" + result);
            return result;
        }

        /// <summary>
        /// Queues a signal that ends this worker; success of the restart is not checked for this call
        /// </summary>
        /// <param name="sd"></param>
        /// <returns></returns>
        public CommandResult RestartSelf(string sd, bool upgradeFirst)
        {
            CommandResult fail;
            if (!Auth.IsValidFromVdiManager(sd, "RestartSelf", out fail))
            {
                return fail;
            }

            var call = "RestartSelf(" + upgradeFirst.ToString(CultureInfo.InvariantCulture) + ")";
            var result = Helper.Queue(new ManualResetEventSetter() { MRE = Program.ExitWorkerResetEvent });
            Trace.TraceInformation(call + "=" + result);
            return result;

        }

        /// <summary>
        /// 3= Success. 
        /// 4= Service Restart Failed.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public CommandResult RestartService(string sd, string serviceName)
        {
            CommandResult fail;
            if (!Auth.IsValidFromVdiManager(sd, "RestartService", out fail))
            {
                return fail;
            }

            var call = "RestartService(" + serviceName + ")";

            var result = CommandResult.Success;

            Helper.StopService(serviceName);
            Helper.StartService(serviceName);

            if (!Helper.IsServiceRunning(serviceName))
            {
                result = CommandResult.Failed;
            }
            Trace.TraceInformation(call + "=" + result);
            return result;
        }

        /// <summary>
        /// 3= Success. 
        /// 4= Service Stop Failed.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public CommandResult StopService(string sd, string serviceName)
        {
            CommandResult fail;
            if (!Auth.IsValidFromVdiManager(sd, "StopService", out fail))
            {
                return fail;
            }


            Helper.StopService(serviceName);

            if (Helper.IsServiceRunning(serviceName))
            {
                return CommandResult.Failed;
            }

            return CommandResult.Success;


        }

        /// <summary>
        /// 3= Success.  Any running DpAgent setup is forcibly terminated.
        /// 4= Failed. Just meaning "Worker" failed, check logs for error info
        /// </summary>
        /// <param name="sd"></param>
        /// <returns></returns>
        public CommandResult StopInstalls(string sd)
        {
            CommandResult fail;
            if (!Auth.IsValidFromVdiManager(sd, "StopInstalls", out fail))
            {
                return fail;
            }

            var call = "StopInstalls()";
            Helper.TerminateProcess("DpAgent");
            Agent.CleanupLastAction();
            AgentMonitor.CleanupLastAction();

            //"Success" status is just whether agentexe terminated or not - we're NOT testing anything about the NEW agent)
            var result = Helper.IsProcessRunning("DpAgent") ? CommandResult.Failed : CommandResult.Success;
            Trace.TraceInformation(call + "=" + result);
            return result;
        }


    }
}
