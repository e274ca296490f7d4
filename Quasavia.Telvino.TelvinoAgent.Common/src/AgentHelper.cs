/*
 * Gathers a snapshot of this Windows machine for the agent's state report and holds the lookups
 * that build it. GetFreshVdiAgentState runs every query again. GetUpdatedVdiAgentState runs again
 * only the ones whose results change (identity, idle time, domain, client address, settings) and
 * copies the rest from an earlier AgentInfo. Disk sizes in megabytes live in four static fields
 * that both builders use. Totals are computed once, lazily, through the TotalDisk properties. Free
 * space is refreshed on each fresh snapshot and reused from the starting point on updates. Domain
 * membership and idle time come from the Netapi32 and user32 calls declared here.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.TelvinoAgent;
using System.IO;
using Quasavia.Telvino.ServiceContract;
using Microsoft.Win32;
using System.Globalization;

namespace Quasavia.Telvino.TelvinoAgent.Common
{
    public class AgentHelper {

        public static Log logger = Log.GetLogger("Agent.Helper");

        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// Layout passed to GetLastInputInfo: cbSize must hold the struct's own size before the
        /// call, and dwTime receives the tick count of the last input event.
        /// </summary>
        struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint cbSize;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwTime;

            private static readonly Int32 SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }


        /// <summary>
        /// The four disk fields hold megabytes, Disk1 for the system drive and Disk2 for another
        /// fixed drive; long.MinValue marks "not yet computed", -1 a failed read, and 0 that no
        /// matching fixed drive was found.
        /// </summary>
        private static long _totalDisk1 = long.MinValue;
        private static long _totalDisk2 = long.MinValue;
        private static long _freeDisk1 = long.MinValue;
        private static long _freeDisk2 = long.MinValue;

        /// <summary>
        /// Builds a complete report, running every query including the slower WMI rearm check, and
        /// echoes reason back in Message.value. With waitAwhileForLoggedInUser the identity lookup
        /// waits up to 10 seconds for explorer to appear, plus a 5-second desktop delay, so a
        /// caller right after logon can still capture the user.
        /// </summary>
        public static AgentInfo GetFreshVdiAgentState(string reason, bool waitAwhileForLoggedInUser)
        {
            logger.Info("GetFreshVdiAgentState({0},{1}) start", reason, waitAwhileForLoggedInUser);

            Identity identity = waitAwhileForLoggedInUser
                                    ? Identity.GetExplorerIdentity(waitingForExplorerFirstAppearSeconds: 10, createDesktopDelaySeconds: 5)
                                    : Identity.GetExplorerIdentity();

            string domainname = GetJoinedDomain();
            string clientip = WTSHelper.GetClientAddress();
            // Free space is refreshed here and read straight from the fields below, whereas the
            // totals go through the properties and are computed only once.
            UpdateDiskFreeSpace();
            logger.Info("GetFreshVdiAgentState({0},{1}) exited", reason, waitAwhileForLoggedInUser);

            return new AgentInfo
            {
                Message = new Message
                {
                    action = CommandExecuted.GetAgentState.ToString(),
                    status = CommandResult.Success.ToString(),
                    value = reason
                },
                Identity = identity,
                State = new State
                {
                    adminUsername = Helper.GetAdminName(),
                    build = Helper.BuildInfo(Settings.Default.Build),
                    isSessionConnected = Extenders.NotEmpty(identity.username) && WTSHelper.IsRdpConnected(),
                    remoting = "rdp",
                    version = Settings.Default.Version,
                    manualBuild = Helper.ManualBuild(Settings.Default.ManualBuild),
                    domainJoinErrorOnWin7 = Helper.FileMatches(@"%WINDIR%\panther\UnattendGC\setupact.log", "Error.*DJOIN\\.EXE"),
                    idleTime = GetLastInputTime(),
                    timeZone = TimeZoneInfo.Local.DisplayName,
                    domainName = domainname,
                    orgUnit = GetOuPath(domainname),
                    isDomainTrustActive = true,
                    dateTime = DateTime.Now,
                    is64BitOS = Environment.Is64BitOperatingSystem,
                    windowsVersion = Environment.OSVersion.VersionString,
                    languagePack = CultureInfo.CurrentCulture.Name,
                    rearmCountWarning = GetRearmCountWarning(),
                    installerVersion = Helper.InstallerInfo("installerVersion"),
                    updateInterval = Settings.Default.UpdateInterval,
                    clientAddress = clientip,
                    hypervisorTools = HypervisorTools.Hypervisor,
                    windowsProductName = RegistrySettings.MicrosoftWindowsNtCurrentVersion_Get("ProductName"),
                    totalDisk1 = TotalDisk1,
                    totalDisk2 = TotalDisk2,
                    freeDisk1 = _freeDisk1,
                    freeDisk2 = _freeDisk2
                }
            };
        }

        /// <summary>
        /// Returns true when the machine should be flagged with the rearm warning, and false on
        /// versions below 6.1. Otherwise the first SoftwareLicensingService row with a parsable
        /// rearm count decides: a count above 0 gives false, and 0 or less gives true. An empty
        /// result gives true. If rows exist but none parses, the decision falls through to the
        /// product query.
        /// </summary>
        public static bool GetRearmCountWarning()
        {
            if (Environment.OSVersion.Version.Major < 6 ||
                Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 1)
            {
                return false;
            }

            using (var serviceSearcher = new ManagementObjectSearcher(
                "SELECT RemainingWindowsReArmCount " +
                "FROM SoftwareLicensingService"))
            {
                using (var result = serviceSearcher.Get())
                {
                    var got = false;
                    foreach (ManagementBaseObject service in result)
                    {
                        got = true;
                        if (service["RemainingWindowsReArmCount"] != null)
                        {
                            int rearmCount = 0;
                            if (int.TryParse(service["RemainingWindowsReArmCount"].AsString(), out rearmCount))
                            {
                                if (rearmCount > 0)
                                {
                                    return false;
                                }
                                return true;
                            }
                        }
                    }

                    // Reached only when no row held a parsable count; an empty result ends here,
                    // while non-empty rows go on to the product check.
                    if (!got)
                        return true;  // couldn't find anything
                }
            }

            // Fallback: any matching product whose LicenseStatus is "1" and whose Description
            // contains VOLUME_KMS clears the warning; without one the method returns true.
            using (
                var productSearcher =
                    new ManagementObjectSearcher(
                        "SELECT ID, ApplicationId, PartialProductKey, LicenseIsAddon, Description, " +
                        "Name, LicenseStatus, LicenseStatusReason " +
                        "FROM SoftwareLicensingProduct " +
                        "WHERE ApplicationId = '55c92734-d682-4d71-983e-d6ec3f16059f' " +
                        "AND PartialProductKey IS NOT NULL " +
                        @"AND PartialProductKey != '' " +
                        "AND LicenseIsAddon = false"))
            {
                using (ManagementObjectCollection result = productSearcher.Get())
                {
                    foreach (ManagementBaseObject product in result)
                    {
                        if (product["LicenseStatus"].AsString() == "1" && product["Description"].AsString().Contains("VOLUME_KMS"))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a report from startingPoint, so startingPoint.State must be non-null. It copies
        /// the values that stay fixed within a run (admin name, version, OS details, rearm warning,
        /// product name) and the free-disk figures. It queries identity, idle time, domain, client
        /// address and settings again. A reason of exactly "SessionLogon" waits up to 10 seconds
        /// for explorer, with a 2-second desktop delay.
        /// </summary>
        public static AgentInfo GetUpdatedVdiAgentState(AgentInfo startingPoint, string reason)
        {
            Identity identity = reason == "SessionLogon"
                                    ? Identity.GetExplorerIdentity(waitingForExplorerFirstAppearSeconds: 10, createDesktopDelaySeconds: 2)
                                    : Identity.GetExplorerIdentity();

            string domainname = GetJoinedDomain();
            string clientip = WTSHelper.GetClientAddress();

            return new AgentInfo
            {
                Message = new Message
                {
                    action = CommandExecuted.GetAgentState.ToString(),
                    status = CommandResult.Success.ToString(),
                    value = reason
                },
                Identity = identity,
                State = new State
                {
                    adminUsername = startingPoint.State.adminUsername,
                    build = Helper.BuildInfo(Settings.Default.Build),
                    isSessionConnected = Extenders.NotEmpty(identity.username) && WTSHelper.IsRdpConnected(),
                    remoting = "rdp",
                    version = startingPoint.State.version,
                    manualBuild = Helper.ManualBuild(Settings.Default.ManualBuild),
                    domainJoinErrorOnWin7 = startingPoint.State.domainJoinErrorOnWin7,
                    idleTime = GetLastInputTime(),
                    timeZone = TimeZoneInfo.Local.DisplayName,
                    domainName = domainname,
                    orgUnit = GetOuPath(domainname),
                    isDomainTrustActive = true,
                    dateTime = DateTime.Now,
                    is64BitOS = startingPoint.State.is64BitOS,
                    windowsVersion = startingPoint.State.windowsVersion,
                    languagePack = startingPoint.State.languagePack,
                    rearmCountWarning = startingPoint.State.rearmCountWarning,
                    installerVersion = Helper.InstallerInfo("installerVersion"),
                    updateInterval = Settings.Default.UpdateInterval,
                    clientAddress = clientip,
                    hypervisorTools = HypervisorTools.Hypervisor,
                    windowsProductName = startingPoint.State.windowsProductName,
                    totalDisk1 = TotalDisk1,
                    totalDisk2 = TotalDisk2,
                    freeDisk1 = startingPoint.State.freeDisk1,
                    freeDisk2 = startingPoint.State.freeDisk2
                }
            };
        }

        public static string GetOuPath(string domainName)
        {
            return null;
        }

        /// <summary>
        /// Returns whole seconds since the last keyboard or mouse input. Environment.TickCount and
        /// dwTime are both millisecond tick counts, so their difference is the idle time: 125000 -
        /// 5000 = 120000 ms gives 120. A failed call or a non-positive difference yields 0.
        /// </summary>
        public static int GetLastInputTime()
        {
            var idleTime = 0;
            var lastInputInfo = new LASTINPUTINFO();
            // GetLastInputInfo requires cbSize to be set to the struct size before the call.
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            lastInputInfo.dwTime = 0;

            var envTicks = Environment.TickCount;

            if (GetLastInputInfo(ref lastInputInfo))
            {
                // Casting to int puts dwTime in the same signed range as Environment.TickCount, so
                // the unchecked subtraction still gives the elapsed ticks after the counter wraps.
                var lastInputTick = (int)lastInputInfo.dwTime;

                idleTime = envTicks - lastInputTick;
            }

            return (idleTime > 0) ? (idleTime / 1000) : 0;
        }

        /// <summary>
        /// Returns the domain name this machine is joined to. A workgroup or unjoined machine, or a
        /// failed call, gives an empty string, so callers never receive null.
        /// </summary>
        public static string GetJoinedDomain()
        {
            string result = null;
            IntPtr domainPtr = IntPtr.Zero;
            try
            {
                NetJoinStatus status;
                int returnCode = NetGetJoinInformation(null, out domainPtr, out status);
                if ((returnCode == Constant.NERR_Success) && (status == NetJoinStatus.NetSetupDomainName))
                {
                    result = Marshal.PtrToStringAuto(domainPtr);
                }
            }
            finally
            {
                // NetGetJoinInformation allocates the name buffer, which must be released with
                // NetApiBufferFree even when the status is not a domain.
                if (domainPtr != IntPtr.Zero)
                {
                    NetApiBufferFree(domainPtr);
                }
            }
            if (result == null)
            {
                result = String.Empty;
            }
            return result;
        }

        /// <summary>
        /// Only a domain join status returns true; unlike GetJoinedDomain, a failed lookup throws
        /// instead of reporting false.
        /// </summary>
        public static bool IsInDomain()
        {
            IntPtr lpNameBuffer;
            NetJoinStatus joinStatus;

            int returnCode = NetGetJoinInformation(null, out lpNameBuffer, out joinStatus);

            // The buffer is released right away because only the status is read.
            if (lpNameBuffer != IntPtr.Zero) NetApiBufferFree(lpNameBuffer);

            if (returnCode == Constant.NERR_Success)
            {
                return joinStatus == NetJoinStatus.NetSetupDomainName;
            }
            throw new Exception("Domain Info Get Failed");
        }

        [DllImport("Netapi32.dll", EntryPoint = "NetGetJoinInformation", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Marshalled as an int, so the members must keep this order for 0 to 3 to match the status
        /// codes NetGetJoinInformation returns.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }


        /// <summary>
        /// Computes both totals on first access. A stored -1 failure is also below zero, so each
        /// later read tries again.
        /// </summary>
        public static long TotalDisk2
        {
            get
            {
                if (_totalDisk2 < 0)
                {
                    UpdateDiskTotals();
                }
                return _totalDisk2;
            }
        }
        public static long TotalDisk1
        {
            get
            {
                if (_totalDisk1 < 0)
                {
                    UpdateDiskTotals();
                }
                return _totalDisk1;
            }
        }

        /// <summary>
        /// Like the totals, free space is computed on demand here, and a stored -1 makes each read
        /// retry.
        /// </summary>
        public static long FreeDisk2
        {
            get
            {
                if (_freeDisk2 < 0)
                {
                    UpdateDiskFreeSpace();
                }
                return _freeDisk2;
            }
        }
        public static long FreeDisk1
        {
            get
            {
                if (_freeDisk1 < 0)
                {
                    UpdateDiskFreeSpace();
                }
                return _freeDisk1;
            }
        }

        /// <summary>
        /// Recomputes free space in megabytes. Both values start at 0. A fixed drive whose first
        /// letter matches %SystemDrive% writes Disk1, and any other fixed drive writes Disk2. The
        /// loop stops once both are non-zero, with -1 counting as non-zero. For example,
        /// 53687091200 free bytes / 1024 / 1024 gives 51200. A machine with a single fixed drive
        /// leaves Disk2 at 0.
        /// </summary>
        public static void UpdateDiskFreeSpace()
        {
            try
            {
                var visibleDrives = DriveInfo.GetDrives();
                _freeDisk1 = 0;
                _freeDisk2 = 0;
                // Only the first character is compared, lower-cased, so "C:" and a drive name
                // "c:\" both give 'c'.
                var systemDriveLetter = Environment.ExpandEnvironmentVariables("%SystemDrive%").ToLower()[0];
                foreach (var visibleDrive in visibleDrives.Where(x =>
                {
                    return x.DriveType == DriveType.Fixed;
                }))
                {
                    // A drive whose name can't be read is skipped silently, keeping values already
                    // set.
                    try
                    {
                        var driveLetter = visibleDrive.Name.AsString().ToLower()[0];
                        if (driveLetter == systemDriveLetter)
                        {
                            try
                            {
                                // AvailableFreeSpace can throw for a drive that isn't ready; -1
                                // then records the failure for that slot.
                                _freeDisk1 = visibleDrive.AvailableFreeSpace / 1024 / 1024;
                            }
                            catch (Exception)
                            {
                                _freeDisk1 = -1;
                            }
                        }
                        else
                        {
                            try
                            {
                                _freeDisk2 = visibleDrive.AvailableFreeSpace / 1024 / 1024;
                            }
                            catch (Exception)
                            {
                                _freeDisk2 = -1;
                            }
                        }
                        if (_freeDisk1 != 0 && _freeDisk2 != 0)
                        {
                            break;
                        }
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception)
            {
                // If listing the drives fails, both values become -1, so the properties retry on
                // the next read.
                _freeDisk1 = -1;
                _freeDisk2 = -1;
            }
        }

        /// <summary>
        /// Mirrors UpdateDiskFreeSpace with TotalSize in place of free space: the same megabyte
        /// conversion, drive selection, stopping rule and -1 failure marking apply.
        /// </summary>
        public static void UpdateDiskTotals()
        {
            try
            {
                var visibleDrives = DriveInfo.GetDrives();
                _totalDisk1 = 0;
                _totalDisk2 = 0;
                var systemDriveLetter = Environment.ExpandEnvironmentVariables("%SystemDrive%").ToLower()[0];
                foreach (var visibleDrive in visibleDrives.Where(x =>
                {
                    return x.DriveType == DriveType.Fixed;
                }))
                {
                    try
                    {
                        var driveLetter = visibleDrive.Name.AsString().ToLower()[0];
                        if (driveLetter == systemDriveLetter)
                        {
                            try
                            {
                                _totalDisk1 = visibleDrive.TotalSize / 1024 / 1024;
                            }
                            catch (Exception)
                            {
                                _totalDisk1 = -1;
                            }
                        }
                        else
                        {
                            try
                            {
                                _totalDisk2 = visibleDrive.TotalSize / 1024 / 1024;
                            }
                            catch (Exception)
                            {
                                _totalDisk2 = -1;
                            }
                        }
                        if (_totalDisk1 != 0 && _totalDisk2 != 0)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                _totalDisk1 = -1;
                _totalDisk2 = -1;
            }
        }

        public static bool isParam()
        {
            return true;
        }

    }
}
