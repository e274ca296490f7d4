using System.IO;
using System.ServiceModel;

namespace Quasavia.Telvino.ServiceContract
{
    /// <summary>
    /// The agent's SOAP service, which the manager calls. Every command but Version and Ping
    /// carries the manager's sd.
    /// </summary>
    [ServiceContract(Namespace = "port.deskagent.telvino.quasavia.com")]
    public interface IAgentService
    {
        /// <summary>
        /// Version and Ping take no sd, so they answer any caller.
        /// </summary>
        [OperationContract]
        string Version();

        [OperationContract]
        bool Ping();

        [OperationContract]
        string GetState(string sd, bool includeInstallationDetail);

        /// <summary>
        /// Returns the run result as XML, or "FailedAuthentication" or "Failed" as plain strings.
        /// </summary>
        [OperationContract]
        string ExecuteAndWait(string sd, string command, string parameters, string workingDir, string stdIn, int maxRunTimeInSeconds);

        /// <summary>
        /// Returns as soon as the run is queued on a worker thread. The command's outcome is not
        /// part of the answer.
        /// </summary>
        [OperationContract]
        CommandResult Execute(string sd, string command, string parameters, string workingDir, string stdIn, int maxRunTimeInSeconds, string commandId);

        [OperationContract]
        CommandResult PutFile(string sd, string filePath, byte[] contents);

        [OperationContract]
        CommandResult PutTextFile(string sd, string filePath, string contents, bool append);

        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        [OperationContract]
        Stream GetFile(string sd, string filePath);

        [OperationContract]
        CommandResult LogOffAllUsers(string sd);

        [OperationContract]
        CommandResult DisconnectAllUsers(string sd);

        [OperationContract]
        CommandResult RedirectUsb(string sd, bool enabled);

        [OperationContract]
        CommandResult RedirectPrinter(string sd, bool enabled);

        [OperationContract]
        CommandResult SysPrep(string sd, bool copyProfile, string productKey);

        /// <summary>
        /// adminName and password arrive encrypted and are decrypted by the agent. A failed
        /// decryption answers FailedAuthentication.
        /// </summary>
        [OperationContract]
        CommandResult VdiPrep(string sd, string adminName, string password, string computerName, bool withPvd);

        [OperationContract]
        CommandResult JoinDomain(string sd, string domainName, string orgUnit, string adminName, string password, bool enableFastRefresh);

        [OperationContract]
        CommandResult JoinWorkgroup(string sd, string workGroupName, bool enableFastRefresh);

        [OperationContract]
        CommandResult SetComputerName(string sd, string newComputerName, bool reArm, bool forceReboot);

        [OperationContract]
        CommandResult RestartSelf(string sd, bool upgradeFirst);

        [OperationContract]
        CommandResult RestartService(string sd, string serviceName);

        [OperationContract]
        CommandResult StopService(string sd, string serviceName);

        [OperationContract]
        CommandResult Destroy(string sd);

        [OperationContract]
        CommandResult DisablePasswordChange(string sd, bool enabled);

        [OperationContract]
        CommandResult SetData(string sd, string instanceid, string serverIp, string type);
    }
}
