using System.Xml.Serialization;

namespace Quasavia.Telvino.AgentLib
{
    /// <summary>
    /// Ends the named process, which may be the host of this very code.
    /// </summary>
    public class RestarterTask : WorkTask
    {
          public bool UpgradeFirst;

          public string ProcessName;


          public override void Go(object me)
            {
                  Helper.TakeABreath(1);

                  // Success is set before the termination so that it stands if the process ends
                  // here; a process of that name still running after it means it did not end.
                  GoResult = WorkTaskStatus.Success;

                  Helper.TerminateProcess(ProcessName);

                  if (System.Diagnostics.Process.GetProcessesByName(ProcessName).Length > 0)
                        GoResult = WorkTaskStatus.Failure;
            }

            public override bool WillRun()
            {
                  return ProcessName.NotEmpty();
            }

    }
}
