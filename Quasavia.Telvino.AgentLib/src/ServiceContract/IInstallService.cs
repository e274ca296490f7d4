using System.ServiceModel;

namespace Quasavia.Telvino.ServiceContract
{
    /// <summary>
    /// The monitor's worker's SOAP service, which installs and restarts the agent.
    /// </summary>
    [ServiceContract(Namespace = "port.deskmonitor.telvino.quasavia.com")]
    public interface IInstallService
    {
        /// <summary>
        /// Ping and Version take no sd. Every other operation carries the manager's sd.
        /// </summary>
        [OperationContract]
        bool Ping();

        [OperationContract]
        string Version();

        [OperationContract]
        CommandResult Setup(string sd, string options);

        [OperationContract]
        CommandResult RestartSelf(string sd, bool upgradeFirst);

        [OperationContract]
        CommandResult RestartService(string sd, string serviceName);

        [OperationContract]
        CommandResult StopService(string sd, string serviceName);

        [OperationContract]
        CommandResult StopInstalls(string sd);
    }
}
