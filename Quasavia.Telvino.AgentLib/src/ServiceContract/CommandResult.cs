namespace Quasavia.Telvino.ServiceContract
{
    /// <summary>
    /// The answer of a command. Success and Failed keep the numbers 3 and 4 that the manager knows.
    /// </summary>
    public enum CommandResult
    {
        Unknown = 0,
        OK = 1,
        Running = 2,
        Success = 3,
        Failed = 4,
        Error = 5,
        MissingHypervisorTools = 6,
        /// <summary>
        /// Auth answers a bad sd with Failed; both names mean that answer.
        /// </summary>
        FailedAuthentication = Failed,
        UninstalledHypervisor = MissingHypervisorTools
    }
}
