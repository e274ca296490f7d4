using System.ServiceProcess;
using System.Threading;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentServiceImpl;

namespace Quasavia.Telvino.TelvinoAgent
{
    /// <summary>
    /// The agent's Windows service, vdiAgent: it hosts AgentService and reports to the manager at
    /// its start, at every update interval and at each session change.
    /// </summary>
    public class TelvinoAgentService : ServiceBase
    {
        private Timer ticker;

        public TelvinoAgentService()
        {
            ServiceName = "vdiAgent";
            CanHandleSessionChangeEvent = true;
        }

        public static void Main()
        {
            Run(new TelvinoAgentService());
        }

        protected override void OnStart(string[] args)
        {
            AgentHost.Start();
            ThreadPool.QueueUserWorkItem(AgentHost.AgentStartTick);
            long interval = RegistrySettings.GetUpdateInterval(60000);
            ticker = new Timer(notUsed => AgentHost.Tick(), null, interval, interval);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            AgentHost.TickCallback(changeDescription.Reason.ToString());
        }

        protected override void OnStop()
        {
            ticker.Dispose();
            AgentHost.Stop();
        }
    }
}
