using System.ServiceModel;
using System.ServiceModel.Channels;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.AgentLib.SoapClients
{
    /// <summary>
    /// A client of the agent's own SOAP service.
    /// </summary>
    public class AgentClient : ClientBase<IAgentService>
    {
        /// <summary>
        /// Takes its endpoint from the client section of the .config.
        /// </summary>
        public AgentClient()
        {
        }

        public AgentClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public bool Ping()
        {
            return Channel.Ping();
        }
    }
}
