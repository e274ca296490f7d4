/*
 * Signals MRE after a short Helper.TakeABreath pause, releasing any thread waiting on it; the task
 * runs only when MRE is set.
 */
using System.Threading;

namespace Quasavia.Telvino.AgentLib
{
    public class ManualResetEventSetter : WorkTask
    {
        public ManualResetEventSlim MRE;

        public override void Go(object me)
        {
            Helper.TakeABreath(1);
            MRE.Set();
            GoResult = WorkTaskStatus.Success;
        }

        public override bool WillRun()
        {
            return MRE != null;
        }
    }
}
