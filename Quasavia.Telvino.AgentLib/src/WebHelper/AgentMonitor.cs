using System;
using System.Threading;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.AgentLib.WebHelper
{
    /// <summary>
    /// The monitor's counterpart of Agent for the last action that must survive a reboot, kept in
    /// RegistrySettings.AgentMonitorLastAction.
    /// </summary>
    public class AgentMonitor
    {
        private static Log logger = Log.GetLogger("AgentLib.AgentMonitor");

        /// <summary>
        /// The stored action is kept while a final action is still pending.
        /// </summary>
        public static void CleanupLastAction()
        {
            if (Helper.FinalActionState == WaitingState.Nothing)
            {
                logger.Info("AgentMonitor.CleanupLastAction is done!");
                RegistrySettings.AgentMonitorLastAction = "";
            }
        }

        /// <summary>
        /// Reports a stored action to the manager on the thread pool and clears it once reported.
        /// Nothing is reported once the worker's exit event is set.
        /// </summary>
        public static void ContinueLastAfterReboot(ManualResetEventSlim exitWorkerEvent)
        {
            CommandExecuted lastAct;
            if (!Enum.TryParse(RegistrySettings.AgentMonitorLastAction, true, out lastAct) || lastAct == CommandExecuted.Unknown)
            {
                return;
            }
            logger.Info("AgentMonitor.ContinueLastAfterReboot(" + lastAct + ")");
            ThreadPool.QueueUserWorkItem(notUsed =>
            {
                if (!exitWorkerEvent.IsSet && Manager.updateState(Agent.GetEmptyVdiAgentState(lastAct, CommandResult.Success, "MonitorStart")))
                {
                    CleanupLastAction();
                }
            });
        }
    }
}
