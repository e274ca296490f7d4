/*
 * Raised by AgentService.GetFile when the authentication check returns FailedAuthentication.
 */
using System;

namespace Quasavia.Telvino.AgentServiceImpl
{
  internal class JYAuthenticationException : Exception
  {
    public JYAuthenticationException()
    {
    }
  }
}
