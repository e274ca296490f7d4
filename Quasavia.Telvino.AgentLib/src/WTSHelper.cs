/*
 * Reads the local terminal-services sessions through Cassia to find a client address and to learn
 * whether a remote desktop user is connected. Both methods swallow errors from session enumeration
 * and return a default instead.
 */
using Cassia;
using Cassia.Impl;
using System;
using System.Collections.Generic;

namespace Quasavia.Telvino.AgentLib
{
      public class WTSHelper
      {
            /// <summary>
            /// One manager is shared by both methods, and each call asks it for the local server
            /// anew.
            /// </summary>
            static readonly ITerminalServicesManager _manager = new TerminalServicesManager();

           
            public static string GetClientAddress()
            {

                  ITerminalServer server = _manager.GetLocalServer();

                  string ret = null;
                  try
                  {
                        IList<ITerminalServicesSession> sessions = server.GetSessions();
                        // Every session with a client address overwrites ret, so the last such
                        // session in the enumeration wins.
                        foreach (ITerminalServicesSession session in sessions)
                        {
                              if (session.ClientIPAddress != null)
                              {
                                    ret = session.ClientIPAddress.ToString();
                              }
                        }
                  }
                  catch
                  {

                  }

                  // Falls back to the stored View client address when no session had one or when
                  // enumeration failed.
                  if(string.IsNullOrEmpty(ret))
                  {
                        ret =  RegistrySettings.ViewClientIPAddress;
                  }
                  return ret;
                  
            }

            public static bool IsRdpConnected()
            {

                  ITerminalServer server = _manager.GetLocalServer();

                  bool ret = false;
                  try
                  {
                        IList<ITerminalServicesSession> sessions = server.GetSessions();
                        foreach (ITerminalServicesSession session in sessions)
                        {
                              // Counts only sessions that have a user name and a client address
                              // and whose state is Active or Shadowing. Any one such session makes
                              // the result true.
                              if ((session.UserName.NotEmpty() && session.ClientIPAddress != null))
                              {
                                    if( ConnectionState.Active.Equals(session.ConnectionState)
                                        || ConnectionState.Shadowing.Equals(session.ConnectionState))
                                    {
                                            ret = true;
                                    }
                              }
                        }
                  }
                  catch
                  {

                  }

                  return ret;
                  
            }
      }
}
