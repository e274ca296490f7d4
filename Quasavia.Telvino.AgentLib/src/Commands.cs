/*
 * Enumerations that name the modes for domain joining and machine preparation, and the commands
 * the agent can report as executed. Every enum here gives 0 to Unknown. The members carry explicit
 * numbers, so renumbering changes any value that is stored or exchanged as an integer.
 */
namespace Quasavia.Telvino.AgentLib
{
    public enum DomainerMode
    {
        Unknown = 0,
        JoinDomain = 1,
        JoinWorkgroup = 2,
        Custom = 3,
        SetComputerName = 4
    }
    public enum PreparerMode
    {
        Unknown = 0,
        SysPrep = 1,
        VdiPrep = 2,
        CustomPrep = 3
    }


    public enum CommandExecuted
    {
        Unknown=0,
        GetState = 1,
        Disconnect = 2,
        LogOff = 3,
        SysPrep = 4,
        VdiPrep = 5,
        JoinDomain = 6,
        JoinWorkgroup = 7,
        SetComputerName = 8,
        RunTests = 9,
        Execute = 10,
        ExecuteAndWait = 11,
        RestartSelf = 12,
        RestartService = 13,
        StopService = 14,
        StopInstalls = 15,
        Setup = 16,
        PutFile = 17,
        PutTextFile = 18,
        InstallReboot = 19,
        AboveMaxKnownValue = 20,
        Success = 21,
        GetAgentState = 22,
        /// <summary>
        /// Sits above the real commands, so that Agent.ContinueLastAfterReboot reports only
        /// values between Unknown and Reboot.
        /// </summary>
        Reboot = 23,
        /// <summary>
        /// Undefined stands apart at 1002, well outside the run from 0 to 23 that the other members
        /// use.
        /// </summary>
        Undefined = 1002,
    }
}
