using System;

namespace Quasavia.Telvino.AgentLib
{
    [Serializable]
    public enum HyperviserType
    {
        Unknown = 0,
        HyperV = 1,
        XenLegacy = 2,
        Xen6 = 3,
        VMWare = 4,
        OpenStack = 5,
        Aliyun = 6,
        Qcloud = 7,
        PVE = 8,
        Missing = 9
    }
    [Serializable]
    public enum WorkTaskStatus
    {
        Unknown = 0,
        GoCalled = 1,
        Success = 2,
        /// <summary>
        /// Marks a task whose work continues across a reboot instead of being finished or failed.
        /// </summary>
        SurviveReboot = 3,
        WillTryAgain = 4,
        Skipped = 5,    
        Failure = 6,   
        UnhandledException = 7,    
        Exception = 8,
        Completed = 9,
        Failed = 10,
        Queued = 11,
        Aborted = 12,
        MaxAttempts = 13
    }
    /// <summary>
    /// The final action a task asked for: a restart or shutdown that is still on its way.
    /// </summary>
    public enum WaitingState
    {
        Nothing = 0,
        Restart = 1,
        Shutdown = 2
    }

}
