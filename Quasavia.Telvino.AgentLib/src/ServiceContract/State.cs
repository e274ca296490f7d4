using System;
using System.Xml.Serialization;
using Quasavia.Telvino.AgentLib;

namespace Quasavia.Telvino.ServiceContract
{
    /// <summary>
    /// The desktop's state as the agent reports it to the manager.
    /// </summary>
    [Serializable]
    public class State
    {
        /// <summary>
        /// Each field is written as an XML attribute under its own name, so renaming a field
        /// changes what the manager receives.
        /// </summary>
        [XmlAttribute] public string adminUsername;
        [XmlAttribute] public string build;
        [XmlAttribute] public bool isSessionConnected;
        [XmlAttribute] public string remoting;
        [XmlAttribute] public string version;
        [XmlAttribute] public string manualBuild;
        [XmlAttribute] public bool domainJoinErrorOnWin7;
        [XmlAttribute] public int idleTime;
        [XmlAttribute] public string timeZone;
        [XmlAttribute] public string domainName;
        [XmlAttribute] public string orgUnit;
        [XmlAttribute] public bool isDomainTrustActive;
        /// <summary>
        /// dateTime, idleTime, freeDisk1 and freeDisk2 are reported but not compared in
        /// IsDifferent.
        /// </summary>
        [XmlAttribute] public DateTime dateTime;
        [XmlAttribute] public bool is64BitOS;
        [XmlAttribute] public string windowsVersion;
        [XmlAttribute] public string languagePack;
        [XmlAttribute] public bool rearmCountWarning;
        [XmlAttribute] public string installerVersion;
        [XmlAttribute] public long updateInterval;
        [XmlAttribute] public string clientAddress;
        [XmlAttribute] public HyperviserType hypervisorTools;
        [XmlAttribute] public string windowsProductName;
        [XmlAttribute] public long totalDisk1;
        [XmlAttribute] public long totalDisk2;
        [XmlAttribute] public long freeDisk1;
        [XmlAttribute] public long freeDisk2;

        /// <summary>
        /// Compares what describes the desktop; the time, the idle time and the free space change
        /// with every reading and are left out.
        /// </summary>
        public bool IsDifferent(State other)
        {
            // A null other counts as different, so the first reading is always different. A new
            // field belongs here too unless it changes with every reading.
            return other == null
                || adminUsername != other.adminUsername || build != other.build
                || isSessionConnected != other.isSessionConnected || remoting != other.remoting
                || version != other.version || manualBuild != other.manualBuild
                || domainJoinErrorOnWin7 != other.domainJoinErrorOnWin7 || timeZone != other.timeZone
                || domainName != other.domainName || orgUnit != other.orgUnit
                || isDomainTrustActive != other.isDomainTrustActive || is64BitOS != other.is64BitOS
                || windowsVersion != other.windowsVersion || languagePack != other.languagePack
                || rearmCountWarning != other.rearmCountWarning || installerVersion != other.installerVersion
                || updateInterval != other.updateInterval || clientAddress != other.clientAddress
                || hypervisorTools != other.hypervisorTools || windowsProductName != other.windowsProductName
                || totalDisk1 != other.totalDisk1 || totalDisk2 != other.totalDisk2;
        }
    }
}
