/*
 * Hosts AgentService as a WCF service and feeds the pinger queue while that host is up. Start
 * opens the ServiceHost and sets IsStarted, Stop clears it and closes the host, and the Tick
 * methods queue PingerTask work only while it is true. AgentStartTick keeps retrying, with pauses
 * in between, until the agent endpoint answers a ping on the machine's address or localhost. It
 * then resumes any action left over from before a reboot. IsStarted is the flag they all share, so
 * Start must succeed before any tick does work, and Stop also ends the wait loop.
 */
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
    /// <summary>
    /// Used only by the first Tick overload, so that reasonless ticks arriving together do not each
    /// queue a ping.
    /// </summary>
    private static object _syncRoot = new object();
    public static ServiceHost agentServiceHost;
    private static Log logger = Log.GetLogger("Agent.Host");
    /// <summary>
    /// Set once the host is open and cleared before it closes; both Tick paths and the start-up
    /// wait loop check it.
    /// </summary>
    public static bool IsStarted;

    public static void Start()
    {
      try
      {
        AgentHost.agentServiceHost = new ServiceHost(typeof (AgentService));
        AgentHost.agentServiceHost.Open();
        // Set only after Open succeeds, so a failed start leaves every tick disabled.
        AgentHost.IsStarted = true;
        // Records this process id in the registry settings once the service is reachable.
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
        // Makes Stop a no-op when Start never succeeded or Stop already ran.
        if (AgentHost.agentServiceHost == null)
          return;
        try
        {
          // Cleared before closing so ticks arriving during shutdown queue nothing.
          AgentHost.IsStarted = false;
          AgentHost.agentServiceHost.Close();
        }
        catch (Exception ex)
        {
          Helper.LogError("Executer.Host.Close Failed", ex);
          // Abort tears the host down without waiting when a graceful Close throws; the host is
          // nulled either way.
          AgentHost.agentServiceHost.Abort();
          AgentHost.logger.Info("Telvino Agent Service Close");
        }
        AgentHost.agentServiceHost = null;
      }
      catch (Exception ex)
      {
        // Errors escaping the inner handler, such as from Abort, are logged and rethrown.
        Helper.LogError("Executer.Host.Stop", ex);
        throw;
      }
    }

    /// <summary>
    /// TryEnter without a timeout never blocks. A tick with no reason is dropped while another
    /// caller holds the lock; a tick with a reason is still queued without the lock, and the lock
    /// is released only if it was taken.
    /// </summary>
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
                  Helper.Queue(new PingerTask(action, result, reason, false));
              }
              finally
              {
                  if (lockTaken)
                      Monitor.Exit(AgentHost._syncRoot);
              }
    }

    /// <summary>
    /// Takes no lock, so concurrent calls each queue a task, always reporting Success and OK.
    /// </summary>
    public static void Tick(string reason = null)
    {
      if (!AgentHost.IsStarted)
        return;
      Helper.Queue(new PingerTask(CommandExecuted.Success, CommandResult.OK, reason, reason.NotEmpty()));
    }

    public static void TickCallback(string reason)
    {
      AgentHost.Tick(reason);
    }

                /// <summary>
                /// The argument is ignored; the object parameter fits a thread-pool or timer
                /// callback.
                /// </summary>
                public static void AgentStartTick(object notUsed)
                {
                    try
                    {
                        RegistrySettings.DisconnectSession = 0;

                        bool listening = false;
                        int attempts = 0;
                        string ip = null;

                        do
                        {
                            if (!AgentHost.IsStarted)
                                return;
                            ++attempts;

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
                                    // Fallback port when no channel dispatcher's URI ends in
                                    // /TelvinoAgent; only the first match is read.
                                    int port = 9876;

                                using (var dispatchers = (from channelDispatcher in AgentHost.agentServiceHost.ChannelDispatchers
                                                where channelDispatcher.Listener.Uri.AbsoluteUri.EndsWith("/TelvinoAgent")
                                                select channelDispatcher).GetEnumerator())
                                    {
                                        if (dispatchers.MoveNext())
                                        {
                                            ChannelDispatcherBase current = dispatchers.Current;
                                            port = current.Listener.Uri.Port;
                                            AgentHost.logger.Info("TelvinoAgent Port: " + port);
                                            AgentHost.logger.Info("TelvinoAgent URI: " + current.Listener.Uri.AbsoluteUri);
                                        }
                                    }

                                    port = Math.Abs(port);

                                    // Pings the machine address first, then localhost; any
                                    // exception counts as not listening.
                                    listening = WebHelper.Agent.Ping(5, WebHelper.Agent.EndpointUri(ip, port));
                                    if (!listening)
                            listening = WebHelper.Agent.Ping(5, WebHelper.Agent.EndpointUri("localhost", port));
                                }
                                catch
                                {
                                    // ignore
                                }
                            }

                            // Logs on attempts 1, 11, 21 and so on, keeping the log short during a
                            // long wait.
                            if (!listening && attempts % 10 == 1)
                                AgentHost.logger.Info("TelvinoAgent port is not yet listening. Waiting until it does. Attempts: " + attempts);
                            // The pause cycles every five attempts in 1500 ms steps: attempt 1
                            // waits 3000, attempt 4 waits 7500, attempt 5 waits 1500.
                            if (!listening)
                            Helper.TakeABreak(1500 * (attempts % 5 + 1), 500);
                        }
                        while (!listening);

                        if (listening)
                    AgentHost.logger.Info("TelvinoAgent port is listening. Attempts: " + attempts);

                        // Only after the port answers is a pending pre-reboot action fetched and
                        // handed to the pinger queue.
                        Message message = WebHelper.Agent.ContinueLastAfterReboot();
                        if (message != null)
                    Helper.Queue(new PingerTask(message, true));
                    }
                    catch (Exception ex)
                    {
                        Helper.LogError("AgentHost.AgentTickStart", ex);
                    }
                }
  }
}
