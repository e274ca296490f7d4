/*
 * An exception type with no data; RegistrySettings.InstanceID catches it and retries.
 */
using System;

namespace Quasavia.Telvino.AgentLib
{
    internal class MissingHypervisorToolsException : Exception
    {
        public MissingHypervisorToolsException()
        { }
    }

}
