/*
 * Reports this agent's state to a manager's SOAP listener and checks that the listener answers.
 * The manager address comes lazily from the IP property, which tries the cached field, then the
 * VMEvent registry value, then the stored server IP. EndpointUri turns that IP into a URI, and
 * Endpoint builds a fresh address on each read. updateState and ping read Endpoint on every
 * attempt, so an address that appears during the retries is picked up. Both wait between attempts
 * with a delay argument that grows with the attempt number. updateState also counts good and
 * failed state pings and logs those counts sparingly.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.ServiceContract;


using Quasavia.Telvino.AgentListenerClient.ServiceReference;

using System.ServiceModel.Description;

namespace Quasavia.Telvino.AgentLib.WebHelper
{
    public class Manager
    {
        /// <summary>
        /// The first argument of each retry wait is this value times the attempt number: 2000,
        /// 4000, 6000 ms for attempts 1 to 3.
        /// </summary>
        public static int MinRetryTimeIncreaseInMilliseconds = 2000;
        /// <summary>
        /// Passed unchanged as the second argument of every retry wait.
        /// </summary>
        public static int RetryTimeRangeInMilliseconds = 70;
        /// <summary>
        /// Taken by PingFailed around the update of the failure count.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Counts updateState calls that reported GetState,Success. It is reset to 0 at
        /// long.MaxValue so the increment cannot overflow.
        /// </summary>
        static long _successfulPings = 0;
        static long _failedPings = 0;
        /// <summary>
        /// A success right after a failure is always logged, so a recovery shows up in the log.
        /// </summary>
        static bool _lastPingFailed = false;
        /// <summary>
        /// Holds the last logged AgentInfo description, so an identical report is not logged twice
        /// in a row.
        /// </summary>
        static string _lastAgentInfoDebugInfo = null;

        public const string NotAuthorizedResult = "NotAuthorizedResult";
        public const string AuthorizedResult = "AuthorizedResult";

        /// <summary>
        /// Each octet matches 0-9, 10-99, 100-199, 200-249 or 250-255. So an octet of 255 matches,
        /// while 256 or 07 does not. Callers anchor the pattern with ^ and $.
        /// </summary>
        private const string ValidIpAddressRegex =
            "(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])";

        private static string _endpointUri = null;
        private static string _ip = null;
        private static string _standardShareHttpLocation = null;
        private static Log logger = Log.GetLogger("Agent.Manager");

        /// <summary>
        /// Builds an address from a fixed host, port and path, independent of IP and EndpointUri.
        /// </summary>
        public static EndpointAddress getEndpointAddress()
        {
            string tempEndpoint = string.Format("http://{0}:{1}/{2}",  
                 "192.168.1.55",
                 "8020",
                 "axis2/services/AgentListenerImplService.AgentListenerImplServiceHttpSoap11Endpoint");
            
            return new EndpointAddress(tempEndpoint);
        }

        
        /// <summary>
        /// The getter tries, in order, the cached _ip, the VMEvent registry value and the ServerIp
        /// registry value.
        /// </summary>
        public static string IP
        {
            get
            {
                if (_ip.NotEmpty())
                {
                    return _ip;
                }

                if (string.IsNullOrEmpty(_ip))
                {
                    string val = RegistrySettings.VMEvent;

                    if (val.NotEmpty())
                    {
                        // Token 4 of VMEvent split on "/" is tried first. Only when that token is
                        // empty is the whole VMEvent value accepted, and then only if it is an
                        // IPv4 address or a resolvable name.
                        string sipaddr = Blender.Token(val, 4, "/");
                        if (sipaddr.NotEmpty())
                        {
                            // Assigning through the setter writes ServerIp to the registry and
                            // drops the cached URI.
                            IP = sipaddr;
                        }
                        else if (IsAnIpV4AddressOrResolvableDnsName(val))
                        {
                            IP = val;
                        }
                    }
                }

                if (string.IsNullOrEmpty(_ip))
                {
                    // The stored value is assigned to the field directly, so it is not written
                    // back and _endpointUri is not cleared.
                    _ip = RegistrySettings.ServerIp;
                }

                return _ip;
            }
            // Clearing _endpointUri makes the next EndpointUri read rebuild the URI from the new
            // IP.
            set   
            {
                _ip = value;
                RegistrySettings.ServerIp = _ip;
                _endpointUri = null;
            }
        }
        
        /// <summary>
        /// Built once from IP with a fixed port and path, then reused until IP is set or this
        /// property is assigned. It stays empty while IP is empty.
        /// </summary>
        public static string EndpointUri
        {
            get
            {
                if (string.IsNullOrEmpty(_endpointUri))
                {
                    if (IP.NotEmpty())
                    {
                        _endpointUri = string.Format("http://{0}:{1}/{2}", IP, 
                                                       "8020", "axis2/services/AgentListenerImplService.AgentListenerImplServiceHttpSoap11Endpoint");
                    }
                }

                return _endpointUri;
            }

            set
            {
                _endpointUri = value;
            }
                
        }
        /// <summary>
        /// Returns null when no URI can be built, which updateState and ping count as a missing
        /// endpoint. Otherwise it returns a new EndpointAddress on each read.
        /// </summary>
        public static EndpointAddress Endpoint
        {
            get
            {
                if (EndpointUri.NotEmpty())
                {
                    return new EndpointAddress(EndpointUri);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reports with the normal three attempts.
        /// </summary>
        public static bool updateState(AgentInfo agentStateToReport)
        {
            return updateState(agentStateToReport, 3);
        }

        /// <summary>
        /// Each try counts toward maxAttempts, also one that finds no endpoint known.
        /// </summary>
        public static bool updateState(AgentInfo agentStateToReport, int maxAttempts)
        {
            bool succeeded = false;

            AgentListenerImplServicePortTypeClient manager = null;

            // Reads Message before the try, so agentStateToReport and its Message must be
            // non-null. With a nonempty value, desc holds the XML. Otherwise it is
            // "updateState(action,status)", for example "updateState(GetState,Success)", the form
            // the ping counting below matches.
            string desc = "updateState(" + ((agentStateToReport.Message.value.NotEmpty()) ? agentStateToReport.ToXml() + ")" : agentStateToReport.Message.action.AsString() + "," + agentStateToReport.Message.status.AsString()) + ")";
            try
            {
                int attempt = 0;

                

                // A maxAttempts of 0 or less skips the loop and returns false. Unlike ping, this
                // method does not clamp maxAttempts.
                while (!succeeded && (attempt < maxAttempts))
                {
                    try
                    {
                    
                        EndpointAddress managerAddress = Endpoint;
               
                        if (managerAddress == null)
                        {
                            // The missing-endpoint error is logged on the first two attempts only,
                            // because attempt is checked before it is incremented.
                            if (attempt < 2)
                            {
                                logger.Error("Manager Endpoint missing");
                            }
                            attempt++;

                            // No wait follows the last attempt.
                            if (attempt < maxAttempts)
                            {
                                Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds*attempt,
                                                  RetryTimeRangeInMilliseconds);
                            }
                        }
                        else
                        {
                            // A new client is made for each attempt, and the attempt is counted as
                            // soon as the client exists, so the exception handlers see the current
                            // attempt number.
                            manager = getAgentListenerClient(managerAddress);
                            attempt++;

                            // Auth.GetSD supplies the first argument, and the state is sent as its
                            // XML text.
                            manager.updateState(Auth.GetSD("DTAgent", "updateState"), agentStateToReport.ToXml());

                            manager.Close();
                            logger.Info(" updateState manager.close");
                            // Nulling the client after Close tells the finally block that only a
                            // client which did not close needs Abort.
                            manager = null;

                        
                            succeeded = true;
                        }
                    }
                    catch (CommunicationException commEx)
                    {
                        // attempt was already incremented, so only the first attempt's failure is
                        // logged, and only the first line of the exception text.
                        if (attempt < 2)
                        {
                            logger.Error("updateState Exception " + Blender.Token(commEx.ToString(), 1, Environment.NewLine));
                        }

                        if (attempt < maxAttempts)
                        {
                            Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                        }
                    }
                    catch (Exception ex)
                    {

                        if (attempt < 2)
                        {
                            logger.Error("updateState Exception " + ex.ToString());
                        }

                        if (attempt < maxAttempts)
                        {
                            Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (manager != null)
                            {
                                logger.Info(" updateState manager.abort");
                                manager.Abort();
                                manager = null;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Logged once, on the iteration that uses up the last attempt.
                    if (!succeeded && attempt >= maxAttempts)
                    {
                        Helper.LogError("updateState", new Exception("Max attempts exceeded"));
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogError("updateState", ex);
            }

            // Only GetState reports with an empty value count as pings.
            // "updateState(GetState,Success)" with success counts as good; every other GetState
            // outcome goes to PingFailed.
            if (desc.StartsWith("updateState(GetState,"))
            {
              if (desc == "updateState(GetState,Success)" && succeeded)
              {
               
                  if (_successfulPings == long.MaxValue)
                  {
                      _successfulPings = 0;
                  }
                  _successfulPings++;

                  // Logs the first success, every 20th, and the first success after a failure. For
                  // example, counts 1, 20 and 40 log, while 21 does not unless the previous ping
                  // failed.
                  if (_lastPingFailed || _successfulPings == 1 || _successfulPings % 20 == 0)
                  {
                      logger.Info("Healthy pings. Good: " + _successfulPings + ", Bad: " + _failedPings);
                  }

                  _lastPingFailed = false;
              }
              else
              {
                  PingFailed();
              }

            }
            else if (desc.StartsWith("updateState(<AgentInfo>"))
            {
                // log all this xml once the first time we see it!

                if (desc != _lastAgentInfoDebugInfo)
             {

                 // Remembered before the text is reshaped, so the next comparison uses the raw
                 // description.
                 _lastAgentInfoDebugInfo = desc;

                 // Newlines are stripped to keep the XML on one log line, and "=True" or "=False"
                 // records the outcome.
                 desc = desc.Replace(Environment.NewLine, string.Empty) + "=" + succeeded.ToString(System.Globalization.CultureInfo.InvariantCulture);

                 string actionStatusValue = agentStateToReport.Message.action.AsString() + "," + agentStateToReport.Message.status.AsString() + "," + agentStateToReport.Message.value.AsString() + ")";

                 // Prefixes the XML with action, status and value, so the log line can be read
                 // without parsing the XML.
                 desc = desc.Replace("updateState(<AgentInfo>", "(" + actionStatusValue + " <AgentInfo>");

                 logger.Info(desc);
             }
            }
            else
            {
                // Every other report is logged on each call, together with its outcome.
                desc = desc + "=" + succeeded.ToString(System.Globalization.CultureInfo.InvariantCulture);
                logger.Info(desc);
            }

            return succeeded;
        }


        /// <summary>
        /// Counts a failed state ping under SyncRoot and logs the first failure and every 20th. The
        /// next success is then logged whatever its count.
        /// </summary>
        public static void PingFailed()
        {
            lock (SyncRoot)
            {
                if (_failedPings == long.MaxValue)
                {
                    _failedPings = 0;
                }
                _failedPings++;

                if (_failedPings == 1 || _failedPings % 20 == 0)
                {
                    logger.Info("Ping failed. Good: " + _successfulPings + ", Bad: " + _failedPings);
                }

                _lastPingFailed = true;
            }
        }

        /////////////////////////////////////////////////////////////////////
        /// <summary>
        /// IsAnIpV4AddressOrResolvableDnsName
        /// </summary>
        /// <param name="target">
        /// the target
        /// </param>
        /// <returns>
        /// true if it is an Ipv4 Address or a DNS Name that can be resolved
        /// </returns>
        /// <remarks>
        /// Validation if this is a hostname or IP address
        /// </remarks>
        public static bool IsAnIpV4AddressOrResolvableDnsName(string target)
        {
            // A dotted-quad match returns true with no lookup; anything else goes to DNS.
            Regex rex = new Regex("^" + ValidIpAddressRegex + "$");
            if (!rex.IsMatch(target))
            {

                try
                {
                    // Any lookup failure, including an unknown name, gives false rather than an
                    // exception.
                    IPAddress[] hostaddr = Dns.GetHostAddresses(target);
                    return hostaddr.NotEmpty();

                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a new client on each call, over plain HTTP with no message or transport security
        /// and no client credential.
        /// </summary>
        public static AgentListenerImplServicePortTypeClient getAgentListenerClient(EndpointAddress remoteAddress)
        {
            BasicHttpBinding binding =  new BasicHttpBinding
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

            return new AgentListenerImplServicePortTypeClient(
                                binding, remoteAddress);
        }


        /// <summary>
        /// Has the same retry shape as updateState, but clamps maxAttempts to 1..20 and runs each
        /// call with PingTimeout seconds for all four binding timeouts. The result is the
        /// listener's ping answer, and a false answer is retried like a failure.
        /// </summary>
        public static bool ping(int maxAttempts)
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
            int communicationFailures = 0;
            bool succeeded = false;
        

            while (!succeeded && (attempt < maxAttempts))
            {
                AgentListenerImplServicePortTypeClient manager = null;
                try
                {
                  EndpointAddress managerAddress = Endpoint;

                  if (managerAddress == null)
                        {
                            if (attempt < 2)
                            {
                                logger.Error("Manager Endpoint missing");
                            }
                            attempt++;

                            if (attempt < maxAttempts)
                            {
                                Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds*attempt,
                                                  RetryTimeRangeInMilliseconds);
                            }
                        }
                        else
                        {
                        // Endpoint is read again here and may differ from managerAddress if IP
                        // changed in between.
                        manager = getAgentListenerClient(Endpoint);

                        // Settings.Default.PingTimeout is read as whole seconds.
                        TimeSpan span = new TimeSpan(0, 0, Settings.Default.PingTimeout);

                        manager.Endpoint.Binding.SendTimeout = span;
                        manager.Endpoint.Binding.CloseTimeout = span;
                        manager.Endpoint.Binding.OpenTimeout = span;
                        manager.Endpoint.Binding.ReceiveTimeout = span;

                            // attempt is counted only after the client is built and configured.
                            attempt++;

                            succeeded = manager.ping();

                            logger.Info(" ping manager.close");
                            // Nulled after Close so that the finally block aborts only a client
                            // that did not close.
                            manager.Close();
                            manager = null;

                            if (!succeeded)
                            {
                                if (attempt < maxAttempts)
                                {
                                    Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                                }
                            }
                        }
                    
                }
                catch(CommunicationException)
                {
                    communicationFailures++;
                    logger.Info("ping   Communication Exception  DBG " + communicationFailures);

                    // Every communication failure is logged at Info, but the Error line appears
                    // only for the 1st, 11th, 21st failure and so on.
                    if ((communicationFailures % 10 == 1))
                    {
                        logger.Error("ping Communication Exception (" + communicationFailures + ")");
                    }

                    if (attempt < maxAttempts)
                        {
                            Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                        }
                }
                catch (Exception ex)
                {

                    // The general failure is logged only on the first attempt.
                    if (attempt < 2)
                    {
                        logger.Error("ping Exception " + ex.ToString());
                    }

                    if (attempt < maxAttempts)
                    {
                        Helper.TakeABreak(MinRetryTimeIncreaseInMilliseconds * attempt, RetryTimeRangeInMilliseconds);
                    }
                }
                finally
                {
                    try
                    {
                        if (manager != null)
                        {
                            manager.Abort();
                            logger.Info(" ping manager.abort");
                            manager = null;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return succeeded;
        }


        /////////////////////////////////////////////////////////////////////
        /// <summary>
        /// IsAnIpV4Address
        /// </summary>
        /// <param name="target">
        /// the target
        /// </param>
        /// <returns>
        /// true if it is an Ipv4 Address
        /// </returns>
        /// <remarks>
        /// Validation if this is a hostname or IP address
        /// </remarks>
        public static bool IsAnIpV4Address(string target)
        {
            // Uses the same anchored pattern as IsAnIpV4AddressOrResolvableDnsName, with no DNS
            // fallback.
            Regex rex = new Regex("^" + ValidIpAddressRegex + "$");
            return rex.IsMatch(target);
        }
    }
}
