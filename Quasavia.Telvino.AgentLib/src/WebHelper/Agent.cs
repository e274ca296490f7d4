/*
 * Helpers the agent uses for its own lifecycle and its own SOAP service. A static started flag,
 * paired with a ManualResetEventSlim, gates callers. WaitUntilAgentStarted blocks until
 * MarkAgentStarted runs, and ContinueLastAfterReboot calls MarkAgentStarted after reading back the
 * action that SurviveUntilReboot saved in the registry. The Ping overloads call the agent's own
 * service, either through the default client configuration or an explicit endpoint, and retry with
 * waits that grow with the attempt number.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentLib.SoapClients;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.AgentLib.WebHelper
{
    public class Agent
    {
        /// <summary>
        /// Set only by MarkAgentStarted and never cleared in this class. It is read without a lock
        /// as a fast path before the event.
        /// </summary>
        public static bool AgentStarted = false;
        /// <summary>
        /// Signalled once by MarkAgentStarted and then stays set, so later waits return at once.
        /// </summary>
        public static ManualResetEventSlim AgentStartedMRE = new ManualResetEventSlim();
        private static Log logger = Log.GetLogger("AgentLib.Agent");
        /// <summary>
        /// The first argument of each retry wait is this value times the attempt number: 2000,
        /// 4000, 6000 ms for attempts 1 to 3.
        /// </summary>
        public static int MinRetryTimeIncreaseInMilliseconds = 2000;
        public static int RetryTimeRangeInMilliseconds = 70;

        public static void WaitUntilAgentStarted()
        {
            if (!AgentStarted)
            {
                logger.Info("WaitUntilAgentStarted");
                // Waits at most 51 seconds, then carries on whether or not the agent has started.
                AgentStartedMRE.Wait(new TimeSpan(0, 0, 0, 51));
                logger.Info("AgentStarted");
            }
        }

        /// <summary>
        /// Waits for the agent to start, then stores the action name in the registry so that
        /// ContinueLastAfterReboot can read it after a restart.
        /// </summary>
        public static void SurviveUntilReboot(CommandExecuted action)
        {
            logger.Info("SurviveUntilReboot(" + action + ")");
            WaitUntilAgentStarted();
            RegistrySettings.AgentLastAction = action.ToString();
        }

        public static CommandExecuted getLastAction()
        {
            String val = RegistrySettings.AgentLastAction;
            CommandExecuted retVal = CommandExecuted.Undefined;

            // Parses the stored name case-insensitively.
            Enum.TryParse<CommandExecuted>(val, true, out retVal);
            
            logger.Info("getLastAction = " + retVal.ToString());
            
            return retVal;
        }

        public static void CleanupLastAction()
        {
            try
            {
                // The stored action is cleared only when Helper.FinalActionState is Nothing. Any
                // exception is swallowed and leaves the value in place.
                if (Helper.FinalActionState == WaitingState.Nothing)
                {
                    logger.Info("CleanupLastAction is done!");
                    RegistrySettings.AgentLastAction = "";
                }
                else
                {
                    logger.Info("CleanupLastAction is ignored!");
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a report that carries only the explorer identity and a message; State is null and
        /// reason becomes the message value.
        /// </summary>
        public static AgentInfo GetEmptyVdiAgentState(CommandExecuted action, CommandResult status, string reason = null)
        {
            Identity id = Identity.GetExplorerIdentity();

            Message msg = new Message()
            {
                action = action.ToString(),
                status = status.ToString(),
                value = reason
            };

            return new AgentInfo() { Message = msg, Identity = id, State = null };
        }

        /// <summary>
        /// Returns null for an empty ip. Otherwise it returns an http URI built from ip, port and
        /// the /TelvinoAgent path.
        /// </summary>
        public static EndpointAddress EndpointUri(string ip, int port)
        {
            if (!ip.NotEmpty())
            {
                return null;
            }
            else
            {
                return new EndpointAddress("http://" + ip + ":" + port + "/TelvinoAgent");
            }
        }

        /// <summary>
        /// Uses the client's default configuration and clamps maxAttempts to 1..20. A false answer
        /// waits before the next try, while an exception only aborts the client and retries at
        /// once.
        /// </summary>
        public static bool Ping(int maxAttempts)
        {
            if (maxAttempts < 1)
            {
                maxAttempts = 1;
            }

            if (maxAttempts > 20)
            {
                maxAttempts = 20;
            }

            int attempt = 0;
            bool succeeded = false;

            while (!succeeded && (attempt < maxAttempts))
            {
                AgentClient ws = null;
                try
                {
                    attempt++;

                    ws = new AgentClient();
                    succeeded = ws.Ping();

                    try
                    {
                        // Close is tried only on a channel that is not faulted. If Close throws,
                        // Abort releases the channel instead.
                        if (ws.State != CommunicationState.Faulted)
                        {
                            ws.Close();
                        }
                    }
                    catch (Exception)
                    {
                        ws.Abort();
                    }

                    if (!succeeded)
                    {
                        Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                    }
                }
                catch
                {
                    if (ws != null) ws.Abort();
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Uses no message or transport security and no client credential, the same settings as
        /// Manager.getAgentListenerClient.
        /// </summary>
        public static BasicHttpBinding getBinding()
        {
            return new BasicHttpBinding
            {
                Security =
                                    {
                                        Mode = BasicHttpSecurityMode.None, Transport =
                                                                               {
                                                                                   ClientCredentialType =
                                                                                       HttpClientCredentialType.None
                                                                               }
                                    }
            };
        }

        /// <summary>
        /// A null endpoint falls back to the configured overload. Unlike that overload, this one
        /// also waits after an exception.
        /// </summary>
        public static bool Ping(int maxAttempts, EndpointAddress endpoint)
        {
            if (endpoint == null)
            {
                return Ping(maxAttempts);
            }

            if (maxAttempts < 1)
            {
                maxAttempts = 1;
            }

            if (maxAttempts > 20)
            {
                maxAttempts = 20;
            }

            int attempt = 0;
            bool succeeded = false;

            while (!succeeded && (attempt < maxAttempts))
            {
                AgentClient ws = null;
                try
                {
                    attempt++;

                    ws = new AgentClient(getBinding(), endpoint);
                    succeeded = ws.Ping();

                    try
                    {
                        if (ws.State != CommunicationState.Faulted)
                        {
                            ws.Close();
                        }
                    }
                    catch (Exception)
                    {
                        ws.Abort();
                    }

                    if (!succeeded)
                    {
                        Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                    }
                }
                catch
                {
                    if (ws != null) ws.Abort();
                    // attempt was counted at the top of the try, so this wait grows in the same
                    // way as the wait after a false answer.
                    Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Reports GetState/AgentStart unless a stored action between Unknown and Reboot is
        /// found; in that case the stored action is reported instead. It always marks the agent
        /// started, which releases the waiters.
        /// </summary>
        public static Message ContinueLastAfterReboot()
        {
            logger.Info("ContinueLastAfterReboot()");

            Message message = new Message() 
            { 
                action = CommandExecuted.GetState.ToString(), 
                status = CommandResult.Success.ToString(), 
                value = "AgentStart" 
            };

            // Reads the action that SurviveUntilReboot saved; CleanupLastAction clears it.
            CommandExecuted lastAct = getLastAction();

            // Only enum values strictly between Unknown and Reboot are reported, so this depends
            // on the order of CommandExecuted.
            if (lastAct > CommandExecuted.Unknown && lastAct < CommandExecuted.Reboot)
            {
                message.action = lastAct.ToString();
                switch (lastAct)
                {
                    case CommandExecuted.SysPrep:
                    case CommandExecuted.VdiPrep:
                        break;
                    case CommandExecuted.JoinDomain:
                    case CommandExecuted.JoinWorkgroup:
                    case CommandExecuted.SetComputerName:
                        break;
                }
                
            }
            else
            {
                logger.Info("No ContinueLastAfterReboot Action found");
            }
            
            // Reached on every path, so waiters are released even when no stored action applies.
            MarkAgentStarted();

            return message;
        }

        public static void MarkAgentStarted()
        {
            // Only the first call logs and sets the event; later calls do nothing.
            if (!AgentStarted)
            {
                logger.Info("Agent Marked Started");
                AgentStarted = true;
                AgentStartedMRE.Set();
            }
        }
    }
}
