/*
 * Runs the Destroy.cmd script through Helper.Run and sets GoResult to Success only when a result
 * comes back with exit code 0.
 */
using System.Xml.Serialization;

namespace Quasavia.Telvino.AgentLib
{
      public class DestroyerTask: WorkTask
      {

            public override void Go(object me)
            {
                  Helper.TakeABreath(1);

                  CLog clog = new CLog();

                  AgentRunResult retVal = Helper.Run(Helper.getTelvinoScriptFile("Destroy.cmd"), null, null, null, null,
                                          clog, -1, null, null, false);

                  // A null result and a nonzero exit code both end as Failure and log the same
                  // line.
                  if (retVal != null && retVal.exitCode == 0)
                  {
                        GoResult = WorkTaskStatus.Success;
                        return;
                  }
                  GoResult = WorkTaskStatus.Failure;
                  WorkTask.logger.Info("Unable to launch Destroy.cmd Script ");

            }

            /// <summary>
            /// Always runs, with no precondition.
            /// </summary>
            public override bool WillRun()
            {
                  return true;
            }
      }
}
