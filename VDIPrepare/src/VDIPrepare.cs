/*
 * Prepares a Windows machine for virtual desktop use through static helpers: joining or leaving a
 * domain or workgroup, renaming, licence rearm and activation, Netlogon and RDP registry settings,
 * restart or shutdown, and policy refresh. Domain join and rename pick a path by the OS string
 * from Sysprep.getOSType. For win7, win8 and win81 they use native netapi32 or kernel32 calls, and
 * for any other value they use WMI methods through Util.callWMIMethod. Many helpers catch
 * exceptions, log them through Util.logMessageToFile and return a sentinel such as -1, so callers
 * must check return codes rather than expect exceptions. The class keeps no state between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;

namespace Selvidex.Telvino.VDIPrepare
{
    internal class VDIPrepare
    {
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa392154(v=vs.85).aspx
        private const int JOIN_WORKGROUP = 0;
        /// <summary>
        /// JOIN_DOMAIN and ACCT_CREATE are OR-ed into the WMI join option, and JOIN_WORKGROUP alone
        /// (0) selects a workgroup join.
        /// </summary>
        private const int JOIN_DOMAIN = 1;
        private const int ACCT_CREATE = 2; /// if this flag is not set along with JOIN_DOMAIN flag, you must create the account
        private const int ACCT_DELETE = 4;
        private const int WIN9X_UPGRADE = 16;
        private const int DOMAIN_JOIN_IF_JOINED = 32;
        private const int JOIN_UNSECURE = 64; // this is an insecure join, i.e. we do not have a password
        private const int MACHINE_PASSWORD_PASSED = 128;
        private const int DEFERRED_SPN_SET = 256;
        private const int INSTALL_INVOCATION = 262144;

        /// <summary>
        /// Bit flags passed straight to NetJoinDomain; joinDomainWin7 combines JOIN_DOMAIN,
        /// ACCT_CREATE and JOIN_WITH_NEW_NAME, giving 0x1 | 0x2 | 0x400 = 0x403.
        /// </summary>
        [Flags]
        private enum JoinOptions
        {
            NETSETUP_JOIN_DOMAIN = 0x00000001,   // Machine is joining a domain.
            NETSETUP_ACCT_CREATE = 0x00000002,   // Create the domain account.    
            NETSETUP_ACCT_DELETE = 0x00000004,   // Delete the domain account.    
            NETSETUP_WIN9X_UPGRADE = 0x00000010,   // WARNING: value changed from Beta 3. On Win9x, complete a previously-initiated upgrade
            NETSETUP_DOMAIN_JOIN_IF_JOINED = 0x00000020,   // Allow a join, even if the machine is already joined.
            NETSETUP_JOIN_UNSECURE = 0x00000040,   // Performs an unsecure join.
            NETSETUP_MACHINE_PWD_PASSED = 0x00000080,   // Password param contains the machine password
            NETSETUP_DEFER_SPN_SET = 0x10000000,   // Do not write the SPN and DNS hostname attribute
            NETSETUP_JOIN_WITH_NEW_NAME = 0x00000400   // not supported on XP
        };

        /// <summary>
        /// Selects which name SetComputerNameEx changes; the members take implicit values from 0
        /// and the native call receives that integer, so their order must not change.
        /// </summary>
        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified
        }


        /// <summary>
        /// Native domain join; the unsigned status it returns is 0 on success and is passed back to
        /// callers as is.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint NetJoinDomain(string lpServer, string lpDomain, string lpAccountOU, string lpAccount, string lpPassword, JoinOptions NameType);

        /// <summary>
        /// Returns false when the native call fails; CharSet.Auto selects the Unicode entry point
        /// on current Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, String lpBuffer);

        /// <summary>
        /// Joins the local machine to the domain through NetJoinDomain, first asking it to create
        /// the computer account. If that yields 2224, it retries once without ACCT_CREATE. It
        /// returns the last native status, or 10 if an exception is thrown before the first call
        /// returns.
        /// </summary>
        public static uint joinDomainWin7(string domain, string username, string password, string OU)
        {
            uint ret = 10;
            try {

                // An empty OU becomes null, so NetJoinDomain receives no OU argument rather than
                // an empty one.
                if (string.IsNullOrEmpty(OU))
                {
                    OU = null;
                }
                Util.logMessageToFile("OU: " + OU);
                // The machine's own name is passed as the server argument, so the join is carried
                // out on the local computer.
                ret = NetJoinDomain(Environment.MachineName, domain, OU, username, password, JoinOptions.NETSETUP_JOIN_DOMAIN | JoinOptions.NETSETUP_ACCT_CREATE | JoinOptions.NETSETUP_JOIN_WITH_NEW_NAME);
                Util.logMessageToFile("joindomain return value: " + ret);
                // Only status 2224 triggers the retry; any other code from the first call, success
                // (0) included, is returned unchanged.
                if (ret == 2224)
                {
                    //Computer account already exists if the domain join never occurred. Any stale records should be deleted.
                    Util.logMessageToFile("Re-try without account creation");
                    // The result of this second call replaces the first one, so a failure here is
                    // what the caller sees.
                    ret = NetJoinDomain(Environment.MachineName, domain, OU, username, password, JoinOptions.NETSETUP_JOIN_DOMAIN| JoinOptions.NETSETUP_JOIN_WITH_NEW_NAME);
                    Util.logMessageToFile("joindomain return value: " + ret);
                }

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return ret;
        }


        

        

        /// <summary>
        /// WMI path used for OS types other than win7, win8 and win81. It calls
        /// JoinDomainOrWorkgroup with options JOIN_DOMAIN | ACCT_CREATE = 1 | 2 = 3 and returns its
        /// result, or -1 if the call throws.
        /// </summary>
        public static int joinDomainWinxp(string domain, string username, string password, string OU)
        {
            int ret = -1;
            Util.logMessageToFile("OU " + OU);

            // Options
            int i_JoinDomainOrWorkGroupOption = JOIN_DOMAIN | ACCT_CREATE;
            object[] methodArgs = new object[5];

            
                // The slots follow the parameter order of JoinDomainOrWorkgroup: name, password,
                // user name, OU, options. Swapping two of them would send, for example, the
                // password as the user name.
                methodArgs[0] = domain;
                methodArgs[1] = password;
                methodArgs[2] = username;
                methodArgs[3] = OU;
                methodArgs[4] = i_JoinDomainOrWorkGroupOption;
            

            
            try
            {
                ret = Util.callWMIMethod("JoinDomainOrWorkgroup", methodArgs);
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return ret;
        }

        /// <summary>
        /// Dispatches on the OS string, compared case-insensitively: win7, win8 and win81 go
        /// through NetJoinDomain, and every other value, null included, goes to the WMI path.
        /// </summary>
        public static int joinDomain(string domain, string username, string password, string OU)
        {
            int ret = -1;
            string sOs = Sysprep.getOSType();

            // add in Windows 7 join domain
            if (string.Equals(sOs, "win7", StringComparison.OrdinalIgnoreCase) || string.Equals(sOs, "win8", StringComparison.OrdinalIgnoreCase) || string.Equals(sOs, "win81", StringComparison.OrdinalIgnoreCase))
            {
                uint retW7 = joinDomainWin7(domain, username, password, OU);
                try
                {
                    // The unsigned status is narrowed to int; in an unchecked context a value
                    // above int.MaxValue wraps to a negative number, e.g. 4294967295 becomes -1.
                    ret = (int)retW7;
                }
                catch (Exception ex)
                {
                    Util.logMessageToFile(ex.Message);
                    Util.logMessageToFile(ex.StackTrace);
                    ret = (int)retW7;
                }
                
            }
            else
            {
                ret = joinDomainWinxp(domain, username, password, OU);
            }
            
            return ret;
        }

        /// <summary>
        /// Calls JoinDomainOrWorkgroup with option JOIN_WORKGROUP (0). Only the name and options
        /// slots are filled, so password, user name and OU are passed as null. Returns the WMI
        /// result, or -1 if the call throws.
        /// </summary>
        public static int joinWorkgroup(string workgroupName)
        {
            int ret = -1;
            // Options
            int i_JoinDomainOrWorkGroupOption = JOIN_WORKGROUP;
            object[] methodArgs = new object[5];

            
                methodArgs[0] = workgroupName;
                methodArgs[4] = i_JoinDomainOrWorkGroupOption;
            
            try
            {
                ret = Util.callWMIMethod("JoinDomainOrWorkgroup", methodArgs);
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return ret;
        }

        /// <summary>
        /// Calls UnjoinDomainOrWorkgroup with password, user name and options in that order;
        /// options 0 sets no flag bits. Returns the WMI result, or -1 if the call throws.
        /// </summary>
        public static int unjoinDomain(string username, string password)
        {
            int ret = -1;
            // Options
            int i_JoinDomainOrWorkGroupOption = 0;
            object[] methodArgs = new object[3];

            
                methodArgs[0] = password;
                methodArgs[1] = username;
                methodArgs[2] = i_JoinDomainOrWorkGroupOption;
                
                
            try
            {
                ret = Util.callWMIMethod("UnjoinDomainOrWorkgroup", methodArgs);
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }

            return ret;
        }

        /// <summary>
        /// Renames only when newName is non-empty and differs case-insensitively from the current
        /// name. Results: -1 for an empty name or a failed no-restart rename, 0 when the name
        /// already matches, 5009 when the no-restart rename succeeds, otherwise the WMI Rename
        /// result. forceReboot is checked before the OS type, so even win7 takes the WMI path when
        /// it is true.
        /// </summary>
        public static int renameComputer(string username, string password, string newName, bool forceReboot)
        {
            Util.logMessageToFile("Requested set computer name " + newName);
            int ret = -1;
            if (!string.IsNullOrEmpty(newName))
            {
                // If any newName is provide we will call rename, if existing computer name
                // is different
                if (!Environment.MachineName.Equals(newName, StringComparison.OrdinalIgnoreCase))
                {

                    Util.logMessageToFile("Renaming to " + newName);

                    string sOs = Sysprep.getOSType();
                    if (forceReboot)
                    {
                        // renaming with restart
                        ret = renameRestart(username, password, newName);

                    }
                    else if (string.Equals(sOs, "win7", StringComparison.OrdinalIgnoreCase) || string.Equals(sOs, "win8", StringComparison.OrdinalIgnoreCase) || string.Equals(sOs, "win81", StringComparison.OrdinalIgnoreCase))
                    {
                        // renaming win7, win8, win8.1 without restart
                        bool bResult = renameNoRestart(newName);
                        // A false result leaves ret at -1, which callers see as failure.
                        if (bResult)
                        {
                            ret = 5009;
                        }
                    }
                    else
                    {
                        // renaming, all other operating systems will restart
                        ret = renameRestart(username, password, newName);
                    }

                }
                else
                {
                    ret = 0;

                    Util.logMessageToFile("Rename computer not required " + Environment.MachineName.ToLower());
                }

            }
            else
            {
                Util.logMessageToFile("Requested computername is null or empty");
            }
            Util.logMessageToFile("Rename computer return code: " + ret);
            return ret;
        }


        /// <summary>
        /// Calls WMI Rename with new name, password and user name in that parameter order. Returns
        /// its result, or -1 if the call throws. Unlike renameComputer, it does no empty-name or
        /// same-name check.
        /// </summary>
        public static int renameRestart(string username, string password, string newName)
        {
            Util.logMessageToFile("Rename and restart");
            Util.logMessageToFile("Requested computer name: " + newName);
            int ret = -1;
            try
            {
                object[] methodArgs = new object[3];

                methodArgs[0] = newName;
                methodArgs[1] = password;
                methodArgs[2] = username;                

                ret = Util.callWMIMethod("Rename", methodArgs);

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return ret;
        }

        /// <summary>
        /// Changes the physical DNS host name through SetComputerNameEx and returns its success
        /// flag. It returns false for an empty or unchanged name as well, so false alone does not
        /// tell those cases apart from a failed native call.
        /// </summary>
        public static bool renameNoRestart(string newName)
        {
            Util.logMessageToFile("Rename and don't restart");
            Util.logMessageToFile("Requested computer name: " + newName);
            bool bResult = false;
            try
            {
                if (!string.IsNullOrEmpty(newName))
                {

                    if (!Environment.MachineName.Equals(newName, StringComparison.OrdinalIgnoreCase))
                    {
                        bResult = SetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, newName);
                        Util.logMessageToFile("Set computer name: " + bResult);
                    }
                    else
                    {
                        Util.logMessageToFile("Rename not required. Existing computer name and requested computer name are equal");
                    }
                }
                else
                {
                    Util.logMessageToFile("Requested computer name is null or empty");
                }

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }

            return bResult;
        }


        /// <summary>
        /// Rearm windows. Rearm windows for 30 days to have more time to activate windows
        /// </summary>
        /// <returns></returns>
        public static int rearm()
        {
            // Result is 1 if the script output contains a colon and 0 if it has output without
            // one. It stays -1 when windir is null, the output is null or empty, or an exception
            // occurs.
            int result = -1;
            try
            {

                string winDir = Util.getEnvironmentVariable("windir");
                if (winDir != null)
                {
                    string exeName = "cscript ";
                    string param = winDir + "\\system32\\slmgr.vbs /rearm";

                    Util.logMessageToFile("Rearm requested ");
                    CRunResult runResult = Util.Run(exeName, param, "");

                    Util.logMessageToFile(runResult.Output());

                    // Output is read again after logging; null or empty output skips the parsing
                    // and leaves -1.
                    string sOutput = runResult.Output();
                    if (sOutput != null && sOutput.Length > 0)
                    {
                        // Splitting on colons treats any colon as an error marker. For example,
                        // "Error: abc" gives ["Error", " abc"], logs " abc" and sets 1, while
                        // output without a colon yields one element and sets 0.
                        string[] sArray = System.Text.RegularExpressions.Regex.Split(sOutput, @"\:");
                        if (sArray != null && sArray.Length > 1)
                        {
                            Util.logMessageToFile("Rearm error code: " + sArray[1]);
                            result = 1;
                        }
                        else
                        {
                            Util.logMessageToFile("No rearm erros");
                            result = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            Util.logMessageToFile("Rearm return code " + result);
            return result;
        }

        /// <summary>
        /// Run slmgr /ato command to activate windows
        /// </summary>
        /// <returns></returns>
        public static int activate()
        {
            // This reports the script's exit code; its output is only logged.
            int nResult = -1;
            try
            {

                string winDir = Util.getEnvironmentVariable("windir");
                // Unlike rearm, the output is not parsed; a null windir leaves -1.
                if (winDir != null)
                {
                    string exeName = "cscript ";
                    string param = winDir + "\\system32\\slmgr.vbs /ato";

                    Util.logMessageToFile("Activate requested ");
                    CRunResult runResult = Util.Run(exeName, param, "");

                    Util.logMessageToFile(runResult.Output());

                    nResult = runResult.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            Util.logMessageToFile("Activate return code " + nResult);
            return nResult;
        }

        /// <summary>
        /// Runs directRDP.vbs from the folder given by Util.getDirectRDPFolderPath and returns the
        /// cscript exit code. It returns -1 when the folder path is null or empty or an exception
        /// occurs.
        /// </summary>
        public static int directRDP()
        {
            int nResult = -1;
            try
            {

                string sFolderPath = Util.getDirectRDPFolderPath();
                
                if (!string.IsNullOrEmpty(sFolderPath))
                {
                  
                    string exeName = "cscript";
                    // The folder is joined to the file name without a separator, so it must end
                    // with a backslash: C:\Tools\ gives C:\Tools\directRDP.vbs. The quotes keep
                    // paths with spaces intact, and //b runs cscript in batch mode.
                    string param = " //b \"" + sFolderPath + "directRDP.vbs\" " ;

                    Util.logMessageToFile(exeName + " " + param);

                    CRunResult runResult = Util.Run(exeName, param, "");

                    nResult = runResult.ExitCode;
                }
                else
                {
                    Util.logMessageToFile("Direct RDP script path is empty or null");
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return nResult;
        }

        /// <summary>
        /// Sets the Netlogon DisablePasswordChange value to 1. Returns 0 once the write returns and
        /// -1 if it throws.
        /// </summary>
        public static int disablePasswordChange()
        {
            int nResult = -1;
            string sRegKey = "SYSTEM\\CurrentControlSet\\Services\\NetLogon\\Parameters";
            string sRegValue = "DisablePasswordChange";
            try
            {
                Util.updateRegistryDWord(sRegKey, sRegValue, 1);
                nResult = 0;
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return nResult;
        }

        /// <summary>
        /// Reverses disablePasswordChange by writing 0, but only when the stored value reads as
        /// "1". Returns 0 whenever a non-empty value was read, changed or not. Returns -1 when the
        /// read gives null or empty or an exception occurs.
        /// </summary>
        public static int enablePasswordChange()
        {
            int nResult = -1;
            // Key and value name must match those in disablePasswordChange so the two methods act
            // on the same setting.
            string sRegKey = "SYSTEM\\CurrentControlSet\\Services\\NetLogon\\Parameters";
            string sRegValue = "DisablePasswordChange";
            try
            {
                string sPasswordChange = Util.readRegistry(sRegKey, sRegValue);
                if (!string.IsNullOrEmpty(sPasswordChange))
                {
                    if (string.Equals(sPasswordChange, "1", StringComparison.OrdinalIgnoreCase))
                    {
                        Util.updateRegistryDWord(sRegKey, sRegValue, 0);
                    }
                    nResult = 0;
                }

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return nResult;
        }


        /// <summary>
        /// Update VDIPrepare status
        /// </summary>
        /// <param name="status">VDIPrepare status new VDIPrepare registry</param>
        /// <returns></returns>
        public static bool updatePrepareStatus(string status)
        {
            // readPrepareStatus reads the same path and value name, so changing one requires
            // changing the other.
            string registryPath = "Software\\Quasavia\\VDI";
            string registryKey = "status";

            return Util.createRegistry(registryPath, registryKey, status);
        }

        /// <summary>
        /// Reads VDIPrepare registry
        /// </summary>
        /// <returns></returns>
        public static string readPrepareStatus()
        {
            string registryPath = "Software\\Quasavia\\VDI";
            string registryKey = "status";

            return Util.readRegistry(registryPath, registryKey);
        }
        
        public static void restartComputer()
        {

            // -r restarts, -f closes applications without warning, -t 0 removes the delay and -d
            // records a planned reason code.
            Util.createProcess("shutdown", " -r -f -t 0 -d p:2:4");
        }

        public static void shutdownComputer()
        {

            // Same switches as restartComputer, except that -s powers off instead of restarting.
            Util.createProcess("shutdown", " -s -f -t 0 -d p:2:4");
        }


        public static void enableRDP()
        {
            // Writing fDenyTSConnections = 0 through reg.exe allows Remote Desktop connections; /f
            // overwrites an existing value without a prompt.
            Util.createProcess("reg", " add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t REG_DWORD /d 0 /f");
        }

        public static void disableRDP()
        {
            // Writes 1 to the same value, which denies Remote Desktop connections.
            Util.createProcess("reg", " add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t REG_DWORD /d 1 /f");
        }

        // generate new computer name VDIPREP- + 7 char
        public static string computername()
        {
            // Fallback returned unchanged if building the random name throws.
            string sComputerName = "VDIPREP-XXXXXXX";
            System.Text.StringBuilder sbCompName = new System.Text.StringBuilder();

            try
            {
                // There are 36 symbols, so rand.Next(36) returns 0 to 35 and can pick each one: 0
                // gives A, 25 gives Z and 35 gives 9.
                string sCharacter = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

                // The seed comes from a new GUID, so machines that name themselves at the same
                // moment still get different names. With 8 + 7 = 15 characters, the result fits
                // the NetBIOS limit.
                Random rand = new Random(Guid.NewGuid().GetHashCode());
                
                sbCompName.Append("VDIPREP-");
                	for (var i = 0; i < 7; i ++) {
		        	// pick the next letter randomly
                    var randValue = rand.Next(36);
                     // ElementAt indexes the string's characters through LINQ, so randValue
                     // selects exactly one character.
                     sbCompName.Append(sCharacter.ElementAt(randValue));
	            }
                sComputerName = sbCompName.ToString();
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }

            return sComputerName;
        }

        /// <summary>
        /// Update computer group policies
        /// </summary>
        public static void updatePolicies()
        {
            string sWindir = Util.getEnvironmentVariable("windir");

            Util.logMessageToFile("Update computer group policies gpupdate /target:computer /force ");
            
            // With /target:computer /force, gpupdate reapplies computer policy settings, unchanged
            // ones included. The result is only logged, so callers cannot see a failure.
            CRunResult runResult = Util.Run("gpupdate ", "/target:computer /force", "");
            

            Util.logMessageToFile("Refresh results: " + runResult.Output());
        }


        /// <summary>
        /// Checks whether windows gpupdate is enabled, i.e. whether the registry value
        /// Software\Quasavia\Telvino\gpupdate is equal to yes
        /// </summary>
        public static bool startGpupdate()
        {
            bool bResult = false;
            try
            {

                string registryPath = "Software\\Quasavia\\Telvino";
                string registryKey = "gpupdate";

                string sActivateGpupdate = Util.readRegistry(registryPath, registryKey);
                // The comparison ignores case, so YES or Yes also turn it on; a null or empty
                // value leaves false.
                if (!string.IsNullOrEmpty(sActivateGpupdate) && sActivateGpupdate.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    bResult = true;
                }
            }
            catch (Exception)
            {
                // nothing detected.
            }
            // An exception while reading the registry also yields false.
            return bResult;
        }
    }
}
