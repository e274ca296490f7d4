/*
 * A work task that runs the VDIPrepare tool to join a domain, join a workgroup or rename the
 * computer, with its command line built by Options. Go registers the password for scrubbing, runs
 * the tool and reports the outcome. If the tool exits with 0, the task marks itself SurviveReboot,
 * records the command through Agent.SurviveUntilReboot and restarts the machine. A null run result
 * or any other exit code is reported to Manager.updateState as Failed, except that SetComputerName
 * treats exit code 5009 as success. Any exception is turned into a Failed state that carries the
 * message and stack trace. WillRun decides which field combinations are enough for a run.
 */
using System;
using System.Management;
using Quasavia.Telvino.ServiceContract;

using Quasavia.Telvino.AgentLib.WebHelper;
using System.Text;

namespace Quasavia.Telvino.AgentLib
{
	public class DomainerTask : WorkTask
	{
        public DomainerMode Mode;
        public string Name;
        public string OrgUnit;

        public string AdminName;

        public string Password;

        public bool Rearm;

        public bool ForceReboot;
        public bool EnableFastRefresh;

        /// <summary>
        /// Each value is wrapped in double quotes with embedded quotes doubled, so Name a"b becomes
        /// --domain "a""b". An unrecognised Mode yields an empty string.
        /// </summary>
        public string Options
        {
            get
            {
                StringBuilder options = new StringBuilder();

                switch (this.Mode)
                {
                    case DomainerMode.JoinDomain:
                        options.Append("--action JoinDomain");
                        if (this.Name.NotEmpty()) options.Append(" --domain \"" + this.Name.Replace("\"", "\"\"") + "\"");
                        if (this.AdminName.NotEmpty()) options.Append(" --admin \"" + this.AdminName.Replace("\"", "\"\"") + "\"");
                        if (this.Password.NotEmpty()) options.Append(" --password \"" + this.Password.Replace("\"", "\"\"") + "\"");
                        // JoinDomain always passes --orgunit and uses empty quotes when no OU is
                        // set.
                        if (this.OrgUnit.NotEmpty()) 
                            options.Append(" --orgunit \"" + this.OrgUnit.Replace("\"", "\"\"") + "\"");
                        else
                            options.Append(" --orgunit \"\" ");
                        if (this.EnableFastRefresh)
                        {
                            options.Append(" --FastRefresh");
                        }
                        break;
                    case DomainerMode.JoinWorkgroup:
                        options.Append("--action JoinWorkgroup");
                        if (this.Name.NotEmpty()) options.Append(" --workgroupname \"" + this.Name.Replace("\"", "\"\"") + "\"");
                        if (this.AdminName.NotEmpty()) options.Append(" --admin \"" + this.AdminName.Replace("\"", "\"\"") + "\"");
                        if (this.Password.NotEmpty()) options.Append(" --password \"" + this.Password.Replace("\"", "\"\"") + "\"");
                        if (this.EnableFastRefresh)
                        {
                            options.Append(" --FastRefresh");
                        }
                        break;
                    case DomainerMode.SetComputerName:
                        options.Append("--action SetComputerName");
                        if (this.Name.NotEmpty()) options.Append(" --computername \"" + this.Name.Replace("\"", "\"\"") + "\"");
                        // SetComputerName passes the literal word null for the admin and password.
                        options.Append(" --admin null");
                        options.Append(" --password null");
                        if (this.Rearm) options.Append(" --rearm");
                        if (this.ForceReboot) options.Append(" --forcereboot");
                        break;
                }
                return options.ToString();
            }
        }

		public override void Go(object me)
		{
            try
            {
                var redactLog = new CLog();

                // The password is registered with CLog, as GetPassword does for generated
                // passwords, before the tool runs, so it can be scrubbed from output.
                if (Password.NotEmpty())
                {
                    CLog.ToScrub(Password);
                }

                Helper.TakeABreath(1);

                switch (Mode)
                {
                    case DomainerMode.JoinDomain:
                        // redactLog is passed to every Helper.Run call in this method.
                        var joinDomainRunRes = Helper.Run(Helper.VDIPrepareFilePath, Options, null, null, null, redactLog);
                        if (joinDomainRunRes == null) // This might have been stopped by a PersistChanges Script
                        {
                            GoResult = WorkTaskStatus.Failure;
                            Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.JoinDomain, CommandResult.Failed, "Command did not run or was stopped by a Pre Command script"));
                        }
                        else if (joinDomainRunRes.exitCode == 0)
                        {
                            // SurviveUntilReboot is called before RestartComputer, so the record
                            // of the command exists before the machine goes down.
                            GoResult = WorkTaskStatus.SurviveReboot;
                            Agent.SurviveUntilReboot(CommandExecuted.JoinDomain);
                            Helper.RestartComputer(true);
                        }
                        else
                        {
                            GoResult = WorkTaskStatus.Failure;
                            Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.JoinDomain, CommandResult.Failed, joinDomainRunRes.Output()));
                        }
                        break;
                    case DomainerMode.JoinWorkgroup:
                        var joinWorkgroupRunRes = Helper.Run(Helper.VDIPrepareFilePath, Options, null, null, null, redactLog);
                        if (joinWorkgroupRunRes == null) // This might have been stopped by a PersistChanges Script
                        {
                            GoResult = WorkTaskStatus.Failure;
                            Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.JoinWorkgroup, CommandResult.Failed, "Command did not run or was stopped by a Pre Command script"));
                        }
                        else if (joinWorkgroupRunRes.exitCode == 0)
                        {
                            GoResult = WorkTaskStatus.SurviveReboot;
                            Agent.SurviveUntilReboot(CommandExecuted.JoinWorkgroup);
                            Helper.RestartComputer(true);
                        }
                        else
                        {
                            GoResult = WorkTaskStatus.Failure;
                            Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.JoinWorkgroup, CommandResult.Failed, joinWorkgroupRunRes.Output()));
                        }
                        break;
                    case DomainerMode.SetComputerName:
                        // When SysPrepDomainJoin is exactly "1", the tool is not run and Running
                        // is reported straight away.
                        if (RegistrySettings.SysPrepDomainJoin == "1")
                        {
                            // Hardpool OSD Image so nothing to do
                            GoResult = WorkTaskStatus.Success;
                            Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Running));
                        }
                        else if (Environment.MachineName.AsString().ToLower() == Name.AsString().ToLower() && Rearm)
                        {
                            var setComputerNameRunRes = Helper.Run(Helper.VDIPrepareFilePath, Options, null, null, null, redactLog); // This might have been stopped by a PersistChanges Script
                            if (setComputerNameRunRes == null)
                            {
                                GoResult = WorkTaskStatus.Failure;
                                Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Failed, "Command did not run or was stopped by a Pre Command script"));
                            }
                            else if (setComputerNameRunRes.exitCode == 0)
                            {
                                GoResult = WorkTaskStatus.SurviveReboot;
                                Agent.SurviveUntilReboot(CommandExecuted.SetComputerName);
                                Helper.RestartComputer(true);
                            }
                            else if (setComputerNameRunRes.exitCode == 5009) // Already Rearmed
                            {
                                GoResult = WorkTaskStatus.Success;
                                Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Running, setComputerNameRunRes.Output())); 
                            }
                            else
                            {
                                GoResult = WorkTaskStatus.Failure;
                                Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Failed, setComputerNameRunRes.Output()));
                            }
                        }
                        else
                        {
                            var setComputerNameRunRes = Helper.Run(Helper.VDIPrepareFilePath, Options, null, null, null, redactLog);// This might have been stopped by a PersistChanges Script
                            if (setComputerNameRunRes == null)
                            {
                                GoResult = WorkTaskStatus.Failure;
                                Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Failed, "Command did not run or was stopped by a Pre Command script"));
                            }
                            else if (setComputerNameRunRes.exitCode == 0)
                            {
                                GoResult = WorkTaskStatus.SurviveReboot;
                                Agent.SurviveUntilReboot(CommandExecuted.SetComputerName);
                                Helper.RestartComputer(true);
                            }
                            else if (setComputerNameRunRes.exitCode == 5009) // Already Rearmed
                            {
                                GoResult = WorkTaskStatus.Success;
                                Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Running, setComputerNameRunRes.Output())); 
                            }
                            else
                            {
                                GoResult = WorkTaskStatus.Failure;
                                Manager.updateState(Agent.GetEmptyVdiAgentState(CommandExecuted.SetComputerName, CommandResult.Failed, setComputerNameRunRes.Output())); 
                            }
                        }
                        break;
                    default:
                        // The Failure set here is overwritten with Exception by the catch below,
                        // which then reports the command as Unknown.
                        GoResult = WorkTaskStatus.Failure;
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                GoResult = WorkTaskStatus.Exception;
                Helper.LogError("WindowsDomainer", ex);
                // Failures while reporting the state are swallowed, so Go itself never throws.
                try
                {
                    var command = CommandExecuted.Unknown;
                    switch (Mode)
                    {
                        case DomainerMode.JoinDomain:
                            command = CommandExecuted.JoinDomain;
                            break;
                        case DomainerMode.JoinWorkgroup:
                            command = CommandExecuted.JoinWorkgroup;
                            break;
                        case DomainerMode.SetComputerName:
                            command = CommandExecuted.SetComputerName;
                            break;
                    }
                    Manager.updateState(Agent.GetEmptyVdiAgentState(command, CommandResult.Failed, ex.Message + Environment.NewLine + ex.StackTrace));
                }
                catch
                {
                }
            }
        }

		/// <summary>
		/// A workgroup join or a rename needs only Name. A domain join also needs AdminName and
		/// Password. A run is refused in any other mode.
		/// </summary>
		public override bool WillRun()
		{
            return (Mode == DomainerMode.JoinWorkgroup && Name.NotEmpty()) 
                || (Mode == DomainerMode.JoinDomain && Name.NotEmpty() && AdminName.NotEmpty() && Password.NotEmpty())
                || Mode == DomainerMode.SetComputerName && Name.NotEmpty();
		}
	}
}
