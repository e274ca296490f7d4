/*
 * Raised by AgentService.GetFile when the authentication check returns MissingHypervisorTools.
 */
using System;

namespace Quasavia.Telvino.AgentServiceImpl
{
  internal class JYMissingHypervisorToolsException : Exception
  {
    public JYMissingHypervisorToolsException()
    {
    }
  }
}
