using Quasavia.Telvino.AgentLib;
using WebHelper = Quasavia.Telvino.AgentLib.WebHelper;
using Quasavia.Telvino.ServiceContract;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Quasavia.Telvino.AgentServiceImpl
{
  public class AgentHost
  {
    private static object _syncRoot = new object();
    public static ServiceHost agentServiceHost;
    private static Log logger = Log.GetLogger("Agent.Host");
    public static bool IsStarted;

    public static void Start()
    {
      try
      {
        AgentHost.agentServiceHost = new ServiceHost(typeof (AgentService));
        AgentHost.agentServiceHost.Open();
        AgentHost.IsStarted = true;
        RegistrySettings.AgentProcessId = Process.GetCurrentProcess().Id;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      AgentHost.logger.Info("Telvino Agent Service started!");
    }

    public static void Stop()
    {
      try
      {
        if (AgentHost.agentServiceHost == null)
          return;
        try
        {
          AgentHost.IsStarted = false;
          AgentHost.agentServiceHost.Close();
        }
        catch (Exception ex)
        {
          Helper.LogError("Executer.Host.Close Failed", ex);
          AgentHost.agentServiceHost.Abort();
          AgentHost.logger.Info("Telvino Agent Service Close");
        }
        AgentHost.agentServiceHost = (ServiceHost) null;
      }
      catch (Exception ex)
      {
        Helper.LogError("Executer.Host.Stop", ex);
        throw;
      }
    }

    public static void Tick(CommandExecuted action, CommandResult result, string reason = null)
    {
      bool lockTaken = false;
      Monitor.TryEnter(AgentHost._syncRoot, ref lockTaken);
      if (!reason.NotEmpty() && !lockTaken)
        return;
              try
              {
                  if (!AgentHost.IsStarted)
                      return;
                  Helper.Queue((WorkTask)new PingerTask(action, result, reason, false));
              }
              finally
              {
                  if (lockTaken)
                      Monitor.Exit(AgentHost._syncRoot);
              }
    }

    public static void Tick(string reason = null)
    {
      if (!AgentHost.IsStarted)
        return;
      Helper.Queue((WorkTask) new PingerTask(CommandExecuted.Success, CommandResult.OK, reason, reason.NotEmpty()));
    }

    public static void TickCallback(string reason)
    {
      AgentHost.Tick(reason);
    }

                public static void AgentStartTick(object notUsed)
                {
                    try
                    {
                        RegistrySettings.DisconnectSession = 0;

                        bool flag1 = false;
                        int num1 = 0;
                        string ip = null;

                        do
                        {
                            if (!AgentHost.IsStarted)
                                return;
                            ++num1;

                            try
                            {
                                ip = Helper.GetIP();
                                if (ip.NotEmpty() && ip != "0.0.0.0" && !ip.StartsWith("169.254."))
                                AgentHost.logger.Info("My IP: " + ip);
                                else
                                ip = null;
                            }
                            catch
                            {
                                // ignore
                            }

                            if (ip.NotEmpty())
                            {
                                try
                                {
                                    int port = 9876;

                                using (var e = (from channelDispatcher in AgentHost.agentServiceHost.ChannelDispatchers
                                                where channelDispatcher.Listener.Uri.AbsoluteUri.EndsWith("/TelvinoAgent")
                                                select channelDispatcher).GetEnumerator())
                                    {
                                        if (e.MoveNext())
                                        {
                                            ChannelDispatcherBase current = e.Current;
                                            port = current.Listener.Uri.Port;
                                            AgentHost.logger.Info("TelvinoAgent Port: " + port);
                                            AgentHost.logger.Info("TelvinoAgent URI: " + current.Listener.Uri.AbsoluteUri);
                                        }
                                    }

                                    port = Math.Abs(port);

                                    flag1 = WebHelper.Agent.Ping(5, WebHelper.Agent.EndpointUri(ip, port));
                                    if (!flag1)
                            flag1 = WebHelper.Agent.Ping(5, WebHelper.Agent.EndpointUri("localhost", port));
                                }
                                catch
                                {
                                    // ignore
                                }
                            }

                            if (!flag1 && num1 % 10 == 1)
                                AgentHost.logger.Info("TelvinoAgent port is not yet listening. Waiting until it does. Attempts: " + (object)num1);
                            if (!flag1)
                            Helper.TakeABreak(1500 * (num1 % 5 + 1), 500);
                        }
                        while (!flag1);

                        if (flag1)
                    AgentHost.logger.Info("TelvinoAgent port is listening. Attempts: " + (object)num1);

                        Message message = WebHelper.Agent.ContinueLastAfterReboot();
                        if (message != null)
                    Helper.Queue((WorkTask)new PingerTask(message, true));
                    }
                    catch (Exception ex)
                    {
                        Helper.LogError("AgentHost.AgentTickStart", ex);
                    }
                }
  }
}
