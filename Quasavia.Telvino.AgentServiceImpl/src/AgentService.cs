/*
 * Implements the IAgentService WCF operations that a VDI manager calls on this machine. Apart from
 * Version and Ping, each operation first runs the session data through Auth.IsValidFromVdiManager
 * and returns that check's result, or a marker string, when it fails. Heavier work such as
 * sysprep, domain changes, renaming, restart and destroy is wrapped in a task object for
 * Helper.Queue, and the queue's result is returned. Execute instead runs its command on the thread
 * pool and answers at once. The other operations act directly on files, terminal sessions (through
 * Cassia), Windows services and registry settings, and most log a text form of the call with
 * passwords masked.
 */
using Cassia;
using Quasavia.Telvino.AgentLib;
using WebHelper = Quasavia.Telvino.AgentLib.WebHelper;
using Quasavia.Telvino.TelvinoAgent.Common;
using Quasavia.Telvino.ServiceContract;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using System.Threading;

namespace Quasavia.Telvino.AgentServiceImpl
{
  [ServiceBehavior(Namespace = "port.deskagent.telvino.quasavia.com", Name = "AgentServicePort")]
  [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
  public class AgentService : IAgentService
  {
    /// <summary>
    /// One Cassia manager shared by all service instances, used to enumerate sessions on the local
    /// server.
    /// </summary>
    private static readonly ITerminalServicesManager _manager = new TerminalServicesManager();
    /// <summary>
    /// Held only on the upgrade path of RestartSelf, so two upgrades in this process never download
    /// and run the installer together.
    /// </summary>
    private static readonly object syncRoot = new object();
    private static Log logger = Log.GetLogger("Agent.Service");

    public string Version()
    {
      return Helper.ProductVersion;
    }

    public bool Ping()
    {
      AgentService.logger.Info("Ping received");
      return true;
    }

    public string GetState(string sd, bool includeInstallationDetail)
    {
      CommandResult result;
      // This operation returns text, so a failed check yields a marker string instead of a
      // CommandResult.
      if (!Auth.IsValidFromVdiManager(sd, "GetState", out result))
        return "FailedAuthentication";
      string call = "GetState(" + includeInstallationDetail.ToString(CultureInfo.InvariantCulture) + ")";
      // Builds a fresh state object on each call and serializes it to XML.
      string stateXml = AgentHelper.GetFreshVdiAgentState(null, false).ToXml();
      // Line breaks are stripped so the XML logs as a single line.
      AgentService.logger.Info(call + "= " + stateXml.Replace(Environment.NewLine, string.Empty));
      return stateXml;
    }

    public string ExecuteAndWait(string sd, string command, string parameters, string workingDir, string stdIn, int maxRunTimeInSeconds)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "ExecuteAndWait", out result))
        return "FailedAuthentication";
      string call = "ExecuteAndWait(" + command.AsString() + ", " + parameters.AsString() + ", " + workingDir.AsString() + ", " + maxRunTimeInSeconds.AsString() + ")";
      // Seconds become milliseconds, and zero or less becomes -1: 30 gives 30000, 0 gives -1. The
      // caller waits for Helper.Run to return.
      AgentRunResult runResult = Helper.Run(command, parameters, workingDir, null, stdIn, new CLog(), maxRunTimeInSeconds > 0 ? maxRunTimeInSeconds * 1000 : -1);
      // A null run result is answered with the name of CommandResult.Failed.
      string answer = runResult != null ? runResult.ToXml() : CommandResult.Failed.ToString();
      AgentService.logger.Info(call + "=" + answer.Replace(Environment.NewLine, string.Empty));
      return answer;
    }

    public CommandResult PutFile(string sd, string filePath, byte[] contents)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "PutFile", out result))
        return result;
      // A bare file name goes into the application's base directory. A path with a folder part
      // gets that folder created if missing, and a relative one stays relative to the current
      // directory.
      string directoryName = Path.GetDirectoryName(filePath);
      if (string.IsNullOrEmpty(directoryName))                
        filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);                
      else if (!Directory.Exists(directoryName))                
        Directory.CreateDirectory(directoryName);
      // FileMode.Create replaces any existing file with the given bytes.
      using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
        fileStream.Write(contents, 0, contents.Length);
      return CommandResult.OK;
    }

                public CommandResult PutTextFile(string sd, string filePath, string contents, bool append)
                {
                    CommandResult result;
                    if (!Auth.IsValidFromVdiManager(sd, "PutTextFile", out result))
                        return result;
                    string directoryName = Path.GetDirectoryName(filePath);
                    if (string.IsNullOrEmpty(directoryName))
                        filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);
                    else if (!Directory.Exists(directoryName))
                        Directory.CreateDirectory(directoryName);

                    // append selects FileMode.Append, which also creates a missing file; otherwise
                    // the file is replaced.
                    using (FileStream fileStream = new FileStream(filePath, !append ? FileMode.Create : FileMode.Append))
                    using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Default))
                    {
                        AgentService.logger.Info("PutTextFile  {0} : {1} ", filePath, contents);

                        streamWriter.Write(contents);
                    }
                    return CommandResult.OK;
                }

    public CommandResult LogOffAllUsers(string sd)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "LogOffAllUsers", out result))
        return result;
      string call = "LogOffAllUsers( )";
      AgentService.logger.Info(call);
      // Sessions are read from the local server through the shared Cassia manager.
      ITerminalServer localServer = AgentService._manager.GetLocalServer();
      var sessions = localServer.GetSessions();
      AgentService.logger.Info("LogOff User .=======.. " + sessions);
      foreach (ITerminalServicesSession servicesSession in sessions)
      {
        AgentService.logger.Info("LogOff User .=======.. " + servicesSession);
        AgentService.logger.Info("session.ClientIPAddress=======.. " + servicesSession.ClientIPAddress);
        // Only sessions with a client address are logged off; sessions without one are left alone.
        if (servicesSession.ClientIPAddress != null)
        {
          AgentService.logger.Info("LogOff User .... " + servicesSession.UserAccount);
          // A failure on one session is logged and the loop moves on; the call returns OK whatever
          // the per-session outcome.
          try
          {
            servicesSession.Logoff();
          }
          catch (Exception ex)
          {
            AgentService.logger.Error(ex.Message);
          }
        }
      }
      return CommandResult.OK;
    }

    public CommandResult DisconnectAllUsers(string sd)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "DisconnectAllUsers", out result))
        return result;
      string call = "DisconnectAllUsers()";
      AgentService.logger.Info(call);
      foreach (ITerminalServicesSession servicesSession in AgentService._manager.GetLocalServer().GetSessions())
      {
        // Same filter as LogOffAllUsers: only sessions with a client address are disconnected, and
        // per-session errors are logged and skipped.
        if (servicesSession.ClientIPAddress != null)
        {
          AgentService.logger.Info("disconnect .... " + servicesSession.ClientIPAddress);
          try
          {
            servicesSession.Disconnect();
          }
          catch (Exception ex)
          {
            AgentService.logger.Error(ex.Message);
          }
        }
      }
      AgentService.logger.Info(call + "=" + CommandResult.OK);
      return CommandResult.OK;
    }

    public CommandResult RedirectUsb(string sd, bool enabled)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "RedirectUsb", out result))
        return result;
      return CommandResult.OK;
    }

    public CommandResult RedirectPrinter(string sd, bool enabled)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "RedirectPrinter", out result))
        return result;
      return CommandResult.OK;
    }

    public CommandResult SysPrep(string sd, bool copyProfile, string productKey)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "SysPrep", out result))
        return result;
      // The task is handed to Helper.Queue, and its CommandResult becomes this call's reply.
      CommandResult commandResult = Helper.Queue(new PrepareTask()
      {
        Mode = PreparerMode.SysPrep,
        CopyProfile = copyProfile,
        ProductKey = productKey
      });
      AgentService.logger.Info("SysPrep(" + copyProfile.ToString(CultureInfo.InvariantCulture) + ")=" + commandResult);
      return commandResult;
    }

    public CommandResult VdiPrep(string sd, string adminName, string password, string computerName, bool withPvd)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "VdiPrep", out result))
        return result;
      // Credentials arrive encrypted and the out parameter replaces them with plain text; a
      // decryption failure is reported as FailedAuthentication.
      if (!Auth.DecryptParameter(adminName, "VdiPrep", out adminName))
        return CommandResult.FailedAuthentication;
      if (!Auth.DecryptParameter(password, "VdiPrep", out password))
        return CommandResult.FailedAuthentication;
            // The password appears in the log only as asterisks or null.
            string call = "VdiPrep(" + adminName.AsString() + ", " + (password.NotEmpty() ? "*******" : "null") + "," + computerName.AsString() + "," + withPvd.ToString(CultureInfo.InvariantCulture) + ")";
      CommandResult commandResult = Helper.Queue(new PrepareTask()
      {
        Mode = PreparerMode.VdiPrep,
        AdminName = adminName,
        Password = password,
        ComputerName = computerName
      });
      AgentService.logger.Info(call + "=" + commandResult);
      return commandResult;
    }

    public CommandResult JoinDomain(string sd, string domainName, string orgUnit, string adminName, string password, bool enableFastRefresh)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "JoinDomain", out result))
        return result;
      AgentService.logger.Info("JoinDomain( ) ");
      // Domain and organizational unit are logged only when supplied.
      if (domainName != null)
        AgentService.logger.Info("domainName " + domainName);
      if (orgUnit != null)
        AgentService.logger.Info("orgUnit " + orgUnit);
      // Each decryption failure is logged separately, so the log shows which credential could not
      // be decrypted.
      if (!Auth.DecryptParameter(adminName, "JoinDomain", out adminName))
      {
            AgentService.logger.Info("DecryptParameter(adminName) = false");
        return CommandResult.FailedAuthentication;
      }
      if (!Auth.DecryptParameter(password, "JoinDomain", out password))
      {
            AgentService.logger.Info("DecryptParameter(password) = false");
        return CommandResult.FailedAuthentication;
      }
        string call = "JoinDomain(" + domainName.AsString() + ", " + orgUnit.AsString() + ", " + adminName.AsString() + ", " + (password.NotEmpty() ? "*******" : "null") + "," + enableFastRefresh.ToString(CultureInfo.InvariantCulture) + ")";
      AgentService.logger.Info("begin Helper.Queue " + call);
      CommandResult commandResult = Helper.Queue(new DomainerTask()
      {
        Mode = DomainerMode.JoinDomain,
        Name = domainName,
        OrgUnit = orgUnit,
        AdminName = adminName,
        Password = password,
        EnableFastRefresh = enableFastRefresh
      });
      AgentService.logger.Info(call + "=" + commandResult);
      return commandResult;
    }

    public CommandResult JoinWorkgroup(string sd, string workGroupName, bool enableFastRefresh)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "JoinWorkgroup", out result))
        return result;
            string call = "JoinWorkgroup(" + workGroupName.AsString() + ", " + enableFastRefresh.ToString(CultureInfo.InvariantCulture) + ")";
      // Only the workgroup name and fast-refresh flag go to the task; no credentials are passed.
      CommandResult commandResult = Helper.Queue(new DomainerTask()
      {
        Mode = DomainerMode.JoinWorkgroup,
        Name = workGroupName,
        EnableFastRefresh = enableFastRefresh
      });
      AgentService.logger.Info(call + "=" + commandResult);
      return commandResult;
    }

    public CommandResult Execute(string sd, string command, string parameters, string workingDir, string stdIn, int maxRunTimeInSeconds, string commandId)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "Execute", out result))
        return result;
      string call = "Execute(" + command.AsString() + ", " + parameters.AsString() + ", " + workingDir.AsString() + ", " + maxRunTimeInSeconds.AsString() + ", " + commandId.AsString() + ")";
      // The command runs on a thread-pool thread, so OK only means it was scheduled; the run's
      // outcome is not part of this reply.
      ThreadPool.QueueUserWorkItem(notUsed => Helper.Run(command, parameters, workingDir, null, stdIn, new CLog(), maxRunTimeInSeconds > 0 ? maxRunTimeInSeconds * 1000 : -1, commandId, null, true));
      AgentService.logger.Info(call + "=" + CommandResult.OK);
      return CommandResult.OK;
    }

    public CommandResult SetComputerName(string sd, string newComputerName, bool reArm, bool forceReboot)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "SetComputerName", out result))
        return result;
      string call = "SetComputerName(" + newComputerName.AsString() + ", " + reArm.ToString(CultureInfo.InvariantCulture) + ")";
      // forceReboot reaches the task but is left out of the logged call text.
      CommandResult commandResult = Helper.Queue(new DomainerTask()
      {
        Mode = DomainerMode.SetComputerName,
        Name = newComputerName,
        Rearm = reArm,
        ForceReboot = forceReboot
      });
      AgentService.logger.Info(call + "= " + commandResult);
      return commandResult;
    }

            public CommandResult RestartSelf(string sd, bool upgradeFirst)
            {
                AgentService.logger.Info("AgentService.RestartSelf");
                CommandResult result = CommandResult.Error;
                if (!Auth.IsValidFromVdiManager(sd, "RestartSelf", out result))
                    return result;
                string call = "RestartSelf(" + upgradeFirst.ToString(CultureInfo.InvariantCulture) + ")";
                if (!upgradeFirst)
                {
                    // Without an upgrade, a restart of the current process is queued by its name.
                    result = Helper.Queue(new RestarterTask()
                    {
                        ProcessName = Process.GetCurrentProcess().ProcessName
                    });
                    AgentService.logger.Info(call + "= " + result);
                    return result;
                }
                lock (AgentService.syncRoot)
                { 
                    // An upgrade needs both an instance id and a manager address; without them
                    // nothing is downloaded.
                    if (RegistrySettings.InstanceID.NotEmpty() && WebHelper.Manager.IP.NotEmpty())
                    {
                        // Stops any running DpAgent before its executable is downloaded and run.
                        Helper.TerminateProcess("DpAgent");
                        // Downloads over plain HTTP from the manager's /downloads path into
                        // %TEMP%.
                        string url = "http://" + WebHelper.Manager.IP + "/downloads/DpAgent.exe";
                        string destFileName = Environment.ExpandEnvironmentVariables("%TEMP%\\DpAgent.exe");
                        AgentService.logger.Info(url);
                        if (Helper.DownloadFile(url, destFileName))
                        {
                            string parameters = "--action=upgradeMonitor --silent";
                            // Runs with a -1 timeout; the temporary file is deleted afterwards
                            // whatever the exit code.
                            AgentRunResult agentRunResult = Helper.Run(destFileName, parameters, null, null, null, null, -1, null, null, false);
                            Helper.DeleteFile(destFileName);
                            // OK only when the installer ran and exited with 0; otherwise result
                            // keeps the value left by the authentication check.
                            if (agentRunResult != null && agentRunResult.exitCode == 0)
                                result = CommandResult.OK;
                        }
                        else
                            AgentService.logger.Info("DownloadFile({0},{1}) failed", url, destFileName);
                    }
                    AgentService.logger.Info(call + "=" + result);
                    return result;
                }
            }

            public CommandResult RestartService(string sd, string serviceName)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "RestartService", out result))
        return result;
            string call = "RestartService(" + serviceName.AsString() + ")";
      // Stop then start; success is judged only by whether the service is running afterwards.
      Helper.StopService(serviceName);
      Helper.StartService(serviceName);
      CommandResult commandResult = !Helper.IsServiceRunning(serviceName) ? CommandResult.Error : CommandResult.OK;
      AgentService.logger.Info(call + "=" + commandResult);
      return commandResult;
    }

    public CommandResult StopService(string sd, string serviceName)
    {
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "StopService", out result))
        return result;
            string call = "StopService(" + serviceName.AsString() + ")";
      Helper.StopService(serviceName);
      // Inverse of RestartService: OK means the service is no longer running.
      CommandResult commandResult = !Helper.IsServiceRunning(serviceName) ? CommandResult.OK : CommandResult.Error;
      AgentService.logger.Info(call + "=" + commandResult);
      return commandResult;
    }

    public CommandResult Destroy(string sd)
    {
      AgentService.logger.Info("Destroy received");
      CommandResult result;
      try
      {
        if (!Auth.IsValidFromVdiManager(sd, "Destroy", out result))
          return result;
      }
      catch (Exception ex)
      {
        AgentService.logger.Info(ex.Message);
      }
      string call = "Destroy()";
      // Queues the destroy task and returns the queue's result.
      CommandResult commandResult = Helper.Queue(new DestroyerTask());
      AgentService.logger.Info(call + "= " + commandResult);
      return commandResult;
    }

    public Stream GetFile(string sd, string filePath)
    {
            string call = "GetFile(" + filePath.AsString() + ")";
      AgentService.logger.Info(call);
      CommandResult result;
      if (!Auth.IsValidFromVdiManager(sd, "GetFile", out result))
      {
        // This operation returns a stream, so these two failures are raised as exceptions rather
        // than returned as codes.
        if (result == CommandResult.FailedAuthentication)
        {
          AgentService.logger.Info("JYAuthenticationException");
          throw new JYAuthenticationException();
        }
        if (result == CommandResult.MissingHypervisorTools)
        {
          AgentService.logger.Info("JYMissingHypervisorToolsException");
          throw new JYMissingHypervisorToolsException();
        }
      }
      Stream stream = null;
      // Environment variables such as %TEMP% are expanded before lookup. A missing file gives null
      // rather than an error, and an existing one is read fully into memory.
      filePath = Environment.ExpandEnvironmentVariables(filePath);
      if (File.Exists(filePath))
                stream = new MemoryStream(File.ReadAllBytes(filePath))
                {
                    Position = 0L
                };
      AgentService.logger.Info(call + "=" + (stream != null ? "stream" : "null"));
      return stream;
    }

    public CommandResult DisablePasswordChange(string sd, bool enabled)
    {
          CommandResult result;
          if (!Auth.IsValidFromVdiManager(sd, "DisablePasswordChange", out result))
              return result;
            string call = "DisablePasswordChange(" + enabled.ToString(CultureInfo.InvariantCulture) + ")";
          // Stored in the registry setting as 1 or 0.
          RegistrySettings.DisablePasswordChange = enabled ? 1 : 0;
          CommandResult commandResult = CommandResult.OK;
          AgentService.logger.Info(call + "=" + commandResult);
          return commandResult;
    }

          public CommandResult SetData(string sd,string instanceid,string serverIp,string type) 
     {
        CommandResult result;
        if (!Auth.IsValidFromVdiManager(sd, "SetData", out result))
          return result;
        string log = "SetData(" + instanceid + serverIp + type;
    	AgentService.logger.Info(log);
        // Manager address and instance id are written only when they differ, and each change is
        // logged with its old and new value.
        if (WebHelper.Manager.IP != serverIp)
        {
           AgentService.logger.Info("update serverId:from {0} to {1}", WebHelper.Manager.IP, serverIp);
           WebHelper.Manager.IP = serverIp;
         }
        String oldInstanceId = RegistrySettings.InstanceID;
        if (oldInstanceId != instanceid)
        {
        	                                AgentService.logger.Info("update InstanceID:from {0} to {1}",  oldInstanceId ,instanceid);
                                            RegistrySettings.InstanceID = instanceid;
      	}
          
        // VdiPrep is recorded as the last action before ContinueLastAfterReboot is called; any
        // message it returns is queued to the pinger.
        RegistrySettings.AgentLastAction = "VdiPrep";
      	AgentService.logger.Info("update AgentLastAction = VdiPrep");
      	
     	Message message = WebHelper.Agent.ContinueLastAfterReboot();
        if (message != null)
        {
          Helper.Queue(new PingerTask(message, true));
        }
        return CommandResult.OK;
    }
  }
}
