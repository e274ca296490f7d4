/*
 * Static accessors for agent settings held in the Windows registry or read through
 * HypervisorTools. Most members wrap one value in a try/catch that logs through Helper.LogError
 * and returns null or 0 instead of throwing. The InstanceID getter, which rethrows after retries,
 * and UsbRedirectFilePath, which has no try/catch, are the exceptions. Agent-owned values go
 * through TelvinoAgent_Get and TelvinoAgent_Set under SOFTWARE\Telvino\Agent, and many properties
 * share those two methods. Some values, such as InstanceID and ServerIp, are read through
 * HypervisorTools.Get but written to that agent key. Apart from the registry, the only state is
 * the in-memory SysPrepDomainJoin.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;
using Trace = System.Diagnostics.Trace;

namespace Quasavia.Telvino.AgentLib
{
    /// <summary>
    /// Apart from getClassName every member is static, so callers can read and write settings
    /// without creating an instance.
    /// </summary>
    public class RegistrySettings :AgentBaseClass
    {
        /// <summary>
        /// Reads go through HypervisorTools under the name jieyuninstanceid, while writes land
        /// under that name in the agent registry key.
        /// </summary>
        public static string InstanceID
        {
            get
            {
                string s = null;
                int attempts = 1;
                // Each MissingHypervisorToolsException raises attempts and waits 2500 ms times
                // attempts: 5000, 7500, 10000 and then 12500 ms after the first four failures. The
                // fifth failure makes attempts 6 and rethrows, so at most five reads are tried.
                while (true)
                {
                    try
                    {
                        s = HypervisorTools.Get("jieyuninstanceid", true);
                    }
                    catch (MissingHypervisorToolsException)
                    {
                        ++attempts;
                        if (attempts > 5)
                        {
                            Trace.TraceError("InstanceID could not be read after 5 attempts due to missing hypervisor tools.");
                            // A bare throw passes the original exception on with its stack, so the
                            // caller sees the failure from the hypervisor tools itself.
                            throw;
                        }
                        else
                        {
                            Trace.TraceError("InstanceID could not be read due to missing (or not started) hypervisor tools. Waiting to try again...");
                            Helper.TakeABreak(2500 * attempts, 1000);
                        }
                        // continue skips the break below, so the read is tried again after the
                        // wait.
                        continue;
                    }
                    catch (Exception e)
                    {
                        Helper.LogError("RegistrySettings.InstanceID get", e);
                    }
                    // Reached after a successful read or after a logged failure, and both end the
                    // loop.
                    break;
                }
                return s;
            }
            set
            {
                try
                {
                    // Known values are cleared before the write, and a failure in either step is
                    // only logged, so this setter never throws.
                    HypervisorTools.ClearKnownValues(); 
                    TelvinoAgent_Set("jieyuninstanceid", value); 
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.InstanceID set", e);
                }
            }
        }


        /// <summary>
        /// Netlogon's machine account password setting as an int, where 1 stops the machine from
        /// changing its domain account password; a missing value, a failed read or text that does
        /// not parse all read as 0.
        /// </summary>
        public static int DisablePasswordChange
        {
            get
            {
                int ret = 0;
                try
                {
                    // The empty-string default is returned when the value name is absent, which
                    // NotEmpty then turns away.
                    string s = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NetLogon\Parameters", "DisablePasswordChange", string.Empty).AsString();
                    if (s.NotEmpty())
                    {
                        // When the text is not an integer, TryParse leaves ret at 0.
                        int.TryParse(s, out ret);
                    }
                }
                catch (Exception e) //fail quietly if reading this fails, or unavailable
                {
                    Helper.LogError("RegistrySettings.DisablePasswordChange get", e);
                }
                return ret;
            }
            set
            {
                try
                {
                    // Netlogon reads this value as a DWORD.
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NetLogon\Parameters", "DisablePasswordChange", value, RegistryValueKind.DWord); //fail quietly if writing to this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.DisablePasswordChange set", e);
                }
            }
        }

        /// <summary>
        /// MethodBase.GetCurrentMethod().DeclaringType is the class that declares this method, so
        /// the result is "RegistrySettings" whatever the runtime type of the instance.
        /// </summary>
        public override string getClassName()
        {
            System.Reflection.MethodBase methodBase = System.Reflection.MethodBase.GetCurrentMethod();
            return methodBase.DeclaringType.Name;
        }

        /// <summary>
        /// Held only in process memory and never written to the registry, so it is lost when the
        /// process ends.
        /// </summary>
        public static string SysPrepDomainJoin { get; set; }

        /// <summary>
        /// Reads one named value from the Virtual Machine\Auto key; a read that throws is logged
        /// and gives null, while a missing value falls back to the empty-string default.
        /// </summary>
        public static string MicrosoftVirtualMachineAuto_Get(string key)
        {
            string ret = null;
            try
            {
                ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Virtual Machine\Auto", key, string.Empty).AsString(); //fail quietly if reading this fails, or unavailable
            }
            catch (Exception e)
            {
                Helper.LogError("MicrosoftVirtualMachineAuto get " + key, e);
            }
            return ret;
        }


        /// <summary>
        /// The install folder of the Halsign tools. A failed read gives null, and a failed write is
        /// only logged.
        /// </summary>
        public static string HalsignToolsInstallDir
        {
            get
            {
                string ret = null;
                try
                {
                    ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Halsign\Tools", "Install_Dir", string.Empty).AsString(); //fail quietly if reading this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.HalsignToolsInstallDir get", e);
                }
                return ret;
            }
            set
            {
                try
                {
                    // Registry.SetValue creates the key path if it is missing and stores a string
                    // as REG_SZ; a failure such as lacking rights to HKLM is only logged.
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Halsign\Tools", "Install_Dir", value); //fail quietly if writing to this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.HalsignToolsInstallDir set", e);
                }
            }
        }


        /// <summary>
        /// Same pattern as HalsignToolsInstallDir, but read from and written to the Citrix XenTools
        /// key.
        /// </summary>
        public static string XenToolsInstallDir
        {
            get
            {
                string ret = null;
                try
                {
                    ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\XenTools", "Install_Dir", string.Empty).AsString(); //fail quietly if reading this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.XenToolsInstallDir get", e);
                }
                return ret;
            }
            set
            {
                try
                {
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\XenTools", "Install_Dir", value); //fail quietly if writing to this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.XenToolsInstallDir set", e);
                }
            }
        }




        /// <summary>
        /// Same as MicrosoftVirtualMachineAuto_Get, but reads from the External key.
        /// </summary>
        public static string MicrosoftVirtualMachineExternal_Get(string key)
        {
            string ret = null;
            try
            {
                ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Virtual Machine\External", key, string.Empty).AsString(); //fail quietly if reading this fails, or unavailable
            }
            catch (Exception e)
            {
                Helper.LogError("MicrosoftVirtualMachineExternal get " + key, e);
            }
            return ret;
        }

        /// <summary>
        /// Central reader for the agent's own key, used by most properties below; a thrown error is
        /// logged and gives null, so callers must handle null as well as empty text.
        /// </summary>
        public static string TelvinoAgent_Get(string key)
        {
            string ret = null;
            try
            {
                ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Telvino\Agent", key, string.Empty).AsString(); //fail quietly if key missing
            }
            catch (Exception e)
            {
                Helper.LogError("TelvinoAgent_Get " + key, e);
            }
            return ret;
        }
        /// <summary>
        /// Central writer for the agent key; it creates the key when absent and swallows and logs
        /// any failure.
        /// </summary>
        public static void TelvinoAgent_Set(string key, string value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Telvino\Agent", key, value); //fail quietly if writing to this fails, or unavailable
            }
            catch (Exception e)
            {
                Helper.LogError("TelvinoAgent_Set " + key, e);
            }
        }



        /// <summary>
        /// Reads through HypervisorTools under jieyunvmevent, while the setter writes the agent key
        /// value VMEvent; either failure is logged.
        /// </summary>
        public static string  VMEvent
        {
            get
            {
                string s = null;
                try
                {
                    s = HypervisorTools.Get("jieyunvmevent", true);
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.VMEvent get", e);
                }
                return s;
            }
            set
            {
                try
                {
                    TelvinoAgent_Set("VMEvent", value);
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.VMEvent set", e);
                }
            }
        }

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE, and any error, including a refused open,
        /// ends in false.
        /// </summary>
        public static bool DoesLocalMachineKeyExist(string path)
        {
            try
            {
                // Because the key is opened writable, a key that exists but cannot be opened for
                // writing by this process throws, and the empty catch turns that into false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key != null)
                    {
                        return true;
                    }

                }
            }
            catch
            {

            }
            return false;
        }
        /// <summary>
        /// Read through the hypervisor tools and written to the agent key as "serverip", the name
        /// that is read.
        /// </summary>
        public static string ServerIp
        {
            // Reads "serverip" through HypervisorTools; any exception is logged and gives null.
            get
            {
                string res = null;
                try
                {
                    res = HypervisorTools.Get("serverip", true);
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.ServerIP get", e);
                }
                return res; 
            }
            set 
            {
                try
                {
                    TelvinoAgent_Set("serverip", value); 
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.ServerIP set", e);
                }
            }
        }
        /// <summary>
        /// Stored as invariant-culture text, so process 4312 is written as "4312". A missing value
        /// or unparsable text reads as 0.
        /// </summary>
        public static int AgentProcessId
        {
            get
            {
                int res = 0;
                string ret = TelvinoAgent_Get("AgentProcessId");
                if (ret.NotEmpty())
                {
                    int.TryParse(ret, out res);
                }
                return res;
            }
            set { TelvinoAgent_Set("AgentProcessId", value.ToString(CultureInfo.InvariantCulture)); }
        }
        /// <summary>
        /// Returns the value in ms, clamped to between 10000 and 9900000. For example "1500" gives
        /// 10000, "60000" stays 60000, "20000000" gives 9900000, and empty or "abc" gives
        /// defaultValue.
        /// </summary>
        public static long GetUpdateInterval(long defaultValue)
        {
            long res = defaultValue;   //the time in ms to update the client about its status - use default if cannot get this from reg (PS default should always be correctly passed in as a parameter)
            try
            {
                string ret = TelvinoAgent_Get("UpdateInterval");
                // TryParse overwrites res with 0 on a failed parse, so defaultValue is put back then.
                if (ret.NotEmpty() && long.TryParse(ret, out res))
                {
                    // The clamps apply only to a parsed registry value and never to defaultValue,
                    // which is returned as passed.
                    if (res < 10000) //keep an eye on the basic sanity of not restricting it to fast
                    {
                        res = 10000;
                    }
                    if (res > 9900000) //keep an eye on the basic sanity of not making it too slow: 9.9M = 2.75 hours
                    {
                        res = 9900000;
                    }
                }
                else
                {
                    res = defaultValue;
                }
            }
            catch (Exception e)
            {
                Helper.LogError("RegistrySettings.UpdateInterval get", e);
            }
            return res;
        }

        /// <summary>
        /// On a 64-bit system the path is under WOW6432Node, the 32-bit view, and the subkey is
        /// "agent", not "Agent", so this can differ from the key TelvinoAgent_Get uses.
        /// </summary>
        public static int DisconnectSession
        {
            // A failure to read is logged, and the parse below then sees null and keeps 0.
            get
            {
                int ret = 0;
                // The path depends on the bitness of the OS, not of the process. The setter builds
                // the same string, so the two must change together.
                string path = (Environment.Is64BitOperatingSystem ? @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Telvino" : @"HKEY_LOCAL_MACHINE\SOFTWARE\Telvino") + @"\agent";
                string sRet = null;
                try
                {
                    sRet = Microsoft.Win32.Registry.GetValue(path, "disconnectSession", string.Empty).AsString(); 
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.DisconnectSession get", e);
                }
                if (sRet.NotEmpty())
                {
                    int.TryParse(sRet, out ret);
                }
                return ret;
            }
            set
            {
                string path = (Environment.Is64BitOperatingSystem ? @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Telvino" : @"HKEY_LOCAL_MACHINE\SOFTWARE\Telvino") + @"\agent";

                try
                {
                    // An int passed to Registry.SetValue is stored as REG_DWORD.
                    Microsoft.Win32.Registry.SetValue(path, "disconnectSession", value); //fail quietly if writing to this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.DisconnectSession set", e);
                }
            }
        }

        /// <summary>
        /// Reads one value, for example ProductName, from the Windows NT CurrentVersion key;
        /// failure is logged and gives null.
        /// </summary>
        public static string MicrosoftWindowsNtCurrentVersion_Get(string key)
        {
            string ret = null;
            try
            {
                ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", key, string.Empty).AsString(); //fail quietly if reading this fails, or unavailable
            }
            catch (Exception e)
            {
                Helper.LogError("MicrosoftWindowsNtCurrentVersion get " + key, e);
            }
            return ret;
        }

        /// <summary>
        /// These wrapper properties pass straight to TelvinoAgent_Get and TelvinoAgent_Set, so they
        /// share their rules: failures are logged, and a failed read gives null.
        /// </summary>
        public static string LastUpdateBuildInfo
        {
            get { return RegistrySettings.TelvinoAgent_Get("LastUpdateBuildInfo"); }
            set { RegistrySettings.TelvinoAgent_Set("LastUpdateBuildInfo", value); }
        }

        public static string LastUpdateManualBuild
        {
            get { return RegistrySettings.TelvinoAgent_Get("LastUpdateManualBuild"); }
            set { RegistrySettings.TelvinoAgent_Set("LastUpdateManualBuild", value); }
        }


        public static string LocalAdminName
        {
            get { return RegistrySettings.TelvinoAgent_Get("LocalAdminName"); }
            set { RegistrySettings.TelvinoAgent_Set("LocalAdminName", value); }
        }
        public static string AgentLastAction 
        {
            get { return TelvinoAgent_Get("AgentLastAction"); }
            set { TelvinoAgent_Set("AgentLastAction", value); }
        }
        public static string CurrentPhase
        {
            get { return TelvinoAgent_Get("CurrentPhase"); }
            set { TelvinoAgent_Set("CurrentPhase", value); }
        }

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE, because it is used with Registry.LocalMachine rather
        /// than with the full-path Registry.GetValue form.
        /// </summary>
        static string SPECIALACCOUNT_USERLIST = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";

        /// <summary>
        /// Windows hides an account listed here with the value 0 from the sign-in screen. Adding
        /// the same name again simply overwrites its value.
        /// </summary>
        public static void SpecialAccountsUserList_Add(string userName)
        {
            try
            {
                // Creation is separate because the check opens the key writable.
                if (!DoesLocalMachineKeyExist(SPECIALACCOUNT_USERLIST))
                {
                    // CreateSubKey returns an open key that is disposed at once; the key is
                    // reopened for writing just below.
                    Registry.LocalMachine.CreateSubKey(SPECIALACCOUNT_USERLIST).Dispose();
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SPECIALACCOUNT_USERLIST, true))
                {
                    if (key != null)
                    {
                        key.SetValue(userName, 0, RegistryValueKind.DWord);
                    }
                }

            }
            catch (Exception e) //fail quietly if missing
            {
                Helper.LogError("SpecialAccountsUserList_Add " + userName, e);
            }
        }
        /// <summary>
        /// If the name is not present, DeleteValue throws ArgumentException, which is logged like
        /// any other failure.
        /// </summary>
        public static void SpecialAccountsUserList_Del(string userName)
        {
            try
            {
                // When the UserList key does not exist, OpenSubKey returns null and nothing is
                // deleted.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SPECIALACCOUNT_USERLIST, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(userName);
                    }

                }

            }
            catch (Exception e) //fail quietly if missing
            {
                Helper.LogError("SpecialAccountsUserList_Del " + userName, e);
            }
        }

        public static string AgentMonitorLastAction
        {
            get { return TelvinoAgent_Get("MonitorLastAction"); }
            set { TelvinoAgent_Set("MonitorLastAction", value); }
        }
        public static string AgentDebug
        {
            get { return TelvinoAgent_Get("AgentDebug"); }
            set { TelvinoAgent_Set("AgentDebug", value); }
        }


        /// <summary>
        /// The service's ImagePath. Unlike the other accessors this has no try/catch, so registry
        /// errors reach the caller.
        /// </summary>
        public static string UsbRedirectFilePath
        {
            get { return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\agentService2", "ImagePath", "").AsString(); }
            set { Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\agentService2", "ImagePath", value); }
        }

        /// <summary>
        /// The install path of VMware Tools. A failed read gives null, and a failed write is only
        /// logged.
        /// </summary>
        public static string VMwareToolsInstallPath
        {
            get
            {
                string ret = null;
                try
                {
                    ret = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VMware, Inc.\VMware Tools", "InstallPath", string.Empty).AsString(); //fail quietly if reading this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.VMwareToolsInstallPath get", e);
                }
                return ret;
            }
            set
            {
                try
                {
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VMware, Inc.\VMware Tools", "InstallPath", value); //fail quietly if writing to this fails, or unavailable
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.VMwareToolsInstallPath set", e);
                }
            }
        }


        /// <summary>
        /// 读取 认证设备IP地址
        /// </summary>
        public static string ViewClientIPAddress
        {
            // Walks every session subkey and overwrites ret each time, so the value from the last
            // enumerated session is returned. With no sessions it returns null.
            get
            {
                string ret = null;
                try
                {
                    // If SessionData is absent, OpenSubKey returns null and the call on it below
                    // throws; that exception is logged and null is returned.
                    using (RegistryKey sessionDataKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VMware, Inc.\VMware VDM\SessionData"))
                    {
                        String[] sessionNames = sessionDataKey.GetSubKeyNames();
                        foreach (String key in sessionNames)
                        {
                            using (RegistryKey sessionKey = sessionDataKey.OpenSubKey(key))
                                ret =  sessionKey.GetValue("ViewClient_IP_Address", string.Empty).AsString();
                        }
                    }
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.ViewClientIPAddress get ", e);

                }
               return ret;

            }
        }



        /// <summary>
        /// Traces every value under Volatile Environment in the current-user hive of the account
        /// the process runs as, at error level. It returns null, so its only effect is the trace
        /// output.
        /// </summary>
        public static string EnumCurrentRegistryNames
        {
            get
            {
                string ret=null;
                try
                {
                    using (RegistryKey environmentKey = Registry.CurrentUser.OpenSubKey("Volatile Environment"))
                    {
                        if (environmentKey != null)
                        {
                            var valueNames = environmentKey.GetValueNames();
                            foreach (var key in valueNames)
                            {
                                Trace.TraceError("EnumRegistryNames  values " + environmentKey.GetValue(key, string.Empty).AsString());
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.ViewClientIPAddress get ", e);

                }
                return ret;

            }
        }


        /// <summary>
        /// Traces each session subkey name under the VMware VDM SessionData key and returns null. A
        /// missing key throws, and that exception is logged.
        /// </summary>
        public static string EnumRegistryNames
        {
            get
            {
                string ret = null;
                try
                {
                    using (RegistryKey sessionDataKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VMware, Inc.\VMware VDM\SessionData"))
                    {
                        String[] sessionNames = sessionDataKey.GetSubKeyNames();
                        foreach (String key in sessionNames)
                        {
                            Trace.TraceError("EnumRegistryNames reg subkey : " + (key));
                        }
                    }
                }
                catch (Exception e)
                {
                    Helper.LogError("RegistrySettings.ViewClientIPAddress get ", e);

                }
                return ret;

            }
        }

    }
}
