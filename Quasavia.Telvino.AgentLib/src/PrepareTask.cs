using System;
using System.Text;
using Quasavia.Telvino.ServiceContract;
using Quasavia.Telvino.AgentLib.WebHelper;

namespace Quasavia.Telvino.AgentLib
{
    /// <summary>
    /// Prepares the desktop image through VDIPrepare, as DomainerTask joins it: a failure is
    /// reported to the manager, a success is kept for after the reboot, which VdiPrep asks for
    /// and a SysPrep leaves to the shutdown of the sealed image.
    /// </summary>
    public class PrepareTask : WorkTask
    {
        /// <summary>
        /// Each field feeds only the options of its own mode: VdiPrep uses AdminName, Password and
        /// ComputerName; SysPrep uses CopyProfile and ProductKey.
        /// </summary>
        public PreparerMode Mode;
        public string AdminName;
        public string Password;
        public string ComputerName;
        public bool CopyProfile;
        public string ProductKey;

        /// <summary>
        /// Each value goes in double quotes with inner quotes doubled, so a name of a"b is passed
        /// as "a""b". Any mode but the two below gives an empty string.
        /// </summary>
        public string Options
        {
            get
            {
                StringBuilder options = new StringBuilder();

                switch (this.Mode)
                {
                    case PreparerMode.VdiPrep:
                        options.Append("--action VDIPrepare");
                        if (this.AdminName.NotEmpty()) options.Append(" --admin \"" + this.AdminName.Replace("\"", "\"\"") + "\"");
                        if (this.Password.NotEmpty()) options.Append(" --password \"" + this.Password.Replace("\"", "\"\"") + "\"");
                        if (this.ComputerName.NotEmpty()) options.Append(" --computername \"" + this.ComputerName.Replace("\"", "\"\"") + "\"");
                        break;
                    case PreparerMode.SysPrep:
                        options.Append("--action SysPrep");
                        if (this.CopyProfile) options.Append(" --copyprofile");
                        if (this.ProductKey.NotEmpty()) options.Append(" --key \"" + this.ProductKey.Replace("\"", "\"\"") + "\"");
                        break;
                }
                return options.ToString();
            }
        }

        private CommandExecuted Command
        {
            // Any mode other than SysPrep is reported as VdiPrep.
            get { return Mode == PreparerMode.SysPrep ? CommandExecuted.SysPrep : CommandExecuted.VdiPrep; }
        }

        public override void Go(object me)
        {
            try
            {
                var redactLog = new CLog();

                // The password goes to CLog.ToScrub before the run, so it is registered before Run
                // sees the command line that carries it.
                if (Password.NotEmpty())
                {
                    CLog.ToScrub(Password);
                }

                Helper.TakeABreath(1);

                var prepareRunRes = Helper.Run(Helper.VDIPrepareFilePath, Options, null, null, null, redactLog);
                // A null result means the tool never ran to an exit code. It is reported with that
                // reason rather than with output.
                if (prepareRunRes == null)
                {
                    GoResult = WorkTaskStatus.Failure;
                    Manager.updateState(Agent.GetEmptyVdiAgentState(Command, CommandResult.Failed, "Command did not run or was stopped by a Pre Command script"));
                }
                else if (prepareRunRes.exitCode == 0)
                {
                    // Success is not reported now. It is kept until after the reboot, and only
                    // VdiPrep restarts the machine itself.
                    GoResult = WorkTaskStatus.SurviveReboot;
                    Agent.SurviveUntilReboot(Command);
                    if (Mode == PreparerMode.VdiPrep)
                    {
                        Helper.RestartComputer(true);
                    }
                }
                else
                {
                    GoResult = WorkTaskStatus.Failure;
                    Manager.updateState(Agent.GetEmptyVdiAgentState(Command, CommandResult.Failed, prepareRunRes.Output()));
                }
            }
            catch (Exception ex)
            {
                GoResult = WorkTaskStatus.Exception;
                Helper.LogError("PrepareTask", ex);
                // The report can fail as well. It is swallowed so the task still ends with the
                // Exception status.
                try
                {
                    Manager.updateState(Agent.GetEmptyVdiAgentState(Command, CommandResult.Failed, ex.Message + Environment.NewLine + ex.StackTrace));
                }
                catch
                {
                }
            }
        }

        public override bool WillRun()
        {
            // Only the two prepare modes are run.
            return Mode == PreparerMode.VdiPrep || Mode == PreparerMode.SysPrep;
        }
    }
}
