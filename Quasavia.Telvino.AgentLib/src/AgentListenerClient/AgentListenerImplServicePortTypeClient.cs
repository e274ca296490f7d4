using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Quasavia.Telvino.AgentListenerClient.ServiceReference
{
    /// <summary>
    /// The manager's SOAP listener, which takes the agents' reports.
    /// </summary>
    [ServiceContract(Namespace = "http://listener.manager.telvino.quasavia.com")]
    public interface AgentListenerImplServicePortType
    {
        [OperationContract]
        void updateState(string sd, string xml);

        [OperationContract]
        bool ping();
    }

    /// <summary>
    /// Every call goes through the WCF channel that ClientBase opens from the binding and address
    /// passed to the constructor. The caller chooses both, and nothing here retries or catches
    /// faults.
    /// </summary>
    public class AgentListenerImplServicePortTypeClient : ClientBase<AgentListenerImplServicePortType>, AgentListenerImplServicePortType
    {
        public AgentListenerImplServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public void updateState(string sd, string xml)
        {
            Channel.updateState(sd, xml);
        }

        public bool ping()
        {
            return Channel.ping();
        }
    }
}
