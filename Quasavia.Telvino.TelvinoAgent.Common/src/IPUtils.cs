/*
 * Applies a network configuration, sent as a JSON object of string values, to the first IP-enabled
 * adapter through WMI, and remembers the last JSON it was given. SetNetworkAdapter reads the keys
 * ip, subnetmask, gateway, dns, dns1 and mode. It then either switches the adapter to DHCP or sets
 * a static address, gateway and DNS servers. checkIPConfig compares a new JSON string with the
 * remembered one so a caller can tell whether it was already applied.
 */
using System;
using System.Collections.Generic;
using Quasavia.Telvino.AgentLib;
using System.Management;
using System.Web.Script.Serialization;

namespace Quasavia.Telvino.TelvinoAgent.Common
{
    public class IPUtils
    {
        public static Log logger = Log.GetLogger("Agent.IPUtils");

        /// <summary>
        /// Holds the last JSON passed to SetNetworkAdapter. It is stored before any validation, so
        /// it is recorded even when parsing or applying fails.
        /// </summary>
        private static string ipconfigJsonCache = null;

        /// <summary>
        /// Returns true once one adapter is configured; null or empty input returns false without
        /// touching any adapter. Missing keys read as empty strings, so a JSON without mode takes
        /// the static path. If an adapter throws, the error is logged and the next IP-enabled
        /// adapter is tried. With no IP-enabled adapter, or all of them failing, the result is
        /// false.
        /// </summary>
        public static bool SetNetworkAdapter(string ipconfigJson)
        {
            ipconfigJsonCache = ipconfigJson;
            if (string.IsNullOrEmpty(ipconfigJson))
            {
                return false;
            }

            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            // Every hyphen in the raw JSON becomes a comma before parsing, and the result must be
            // a flat object whose values are all strings.
            var ipConfig = jsonSerializer.Deserialize<Dictionary<string, string>>(ipconfigJson.Replace("-", ","));
            string ip = getKeyByIPconfig(ipConfig, "ip");
            string subnetmask = getKeyByIPconfig(ipConfig, "subnetmask");
            string gateway = getKeyByIPconfig(ipConfig, "gateway");
            string dns = getKeyByIPconfig(ipConfig, "dns");
            string dns1 = getKeyByIPconfig(ipConfig, "dns1");
            string mode = getKeyByIPconfig(ipConfig, "mode");
            logger.Info(string.Format("SetNetworkAdapter(ip : {0},subnetmask:{1},gateway:{2},dns:{3},dns1:{4},mode:{5}", ip, subnetmask, gateway, dns, dns1, mode));


            bool isSucceed = false;
            ManagementBaseObject methodParameters = null;
            //在WMI中，win32_NetworkAdapterConfiguration相当于网络适配器
            using (ManagementClass networkAdapConfig = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            using (ManagementObjectCollection networkAdapters = networkAdapConfig.GetInstances())
            foreach (ManagementObject networkAdapter in networkAdapters)
            {
                //启用IP的网卡
                using (networkAdapter)
                if ((bool)networkAdapter["IPEnabled"])
                {
                    try
                    {
                        // Mode must equal "AUTO" exactly; any other value, including empty, falls
                        // through to the static setup.
                        if (mode == "AUTO")//启用DHCP自动获取IP
                        {
                            networkAdapter.InvokeMethod("EnableDHCP", null);
                            // DNS servers are set only when dns is non-empty, and dns1 is added as
                            // the second server only alongside it.
                            if (!dns.Equals(string.Empty))
                            {
                                methodParameters = networkAdapter.GetMethodParameters("SetDNSServerSearchOrder");

                                if (dns1.Equals(string.Empty))
                                {
                                    methodParameters.SetPropertyValue("DNSServerSearchOrder", new String[] { dns });
                                }
                                else
                                {
                                    methodParameters.SetPropertyValue("DNSServerSearchOrder", new String[] { dns, dns1 });
                                }
                                networkAdapter.InvokeMethod("SetDNSServerSearchOrder", methodParameters, null);
                            }
                            isSucceed = true;
                            break;
                        }

                        // Address and mask are each sent as single-element arrays, so exactly one
                        // address is assigned.
                        methodParameters = networkAdapter.GetMethodParameters("EnableStatic");
                        methodParameters.SetPropertyValue("IPAddress", new String[] { ip });
                        methodParameters.SetPropertyValue("SubnetMask", new String[] { subnetmask });
                        ManagementBaseObject enableStatic = networkAdapter.InvokeMethod("EnableStatic", methodParameters, null);
                        // WMI answers 0 for success and 1 for success after a restart; any other
                        // code means the address or mask was refused.
                        if (Convert.ToUInt32(enableStatic["ReturnValue"]) > 1)
                        {
                            throw new System.Exception("EnableStatic returned " + enableStatic["ReturnValue"]);
                        }

                        //设置网关地址
                        if (gateway.Equals(string.Empty))
                        {
                            // An empty gateway invokes SetGateways with no parameter object.
                            networkAdapter.InvokeMethod("SetGateways", null);
                        }
                        else
                        {
                            methodParameters = networkAdapter.GetMethodParameters("SetGateways");
                            methodParameters.SetPropertyValue("DefaultIPGateway", new String[] { gateway });
                            networkAdapter.InvokeMethod("SetGateways", methodParameters, null);
                        }

                        //设置DNS地址
                        if (!dns.Equals(string.Empty))
                        {
                            methodParameters = networkAdapter.GetMethodParameters("SetDNSServerSearchOrder");

                            if (dns1.Equals(string.Empty))
                            {
                                methodParameters.SetPropertyValue("DNSServerSearchOrder", new String[] { dns });
                            }
                            else
                            {
                                methodParameters.SetPropertyValue("DNSServerSearchOrder", new String[] { dns, dns1 });
                            }
                            networkAdapter.InvokeMethod("SetDNSServerSearchOrder", methodParameters, null);
                        }
                        isSucceed = true;
                        break;


                    }
                    catch (System.Exception e)
                    {
                        // A failure leaves isSucceed false and lets the loop move on to the next
                        // adapter; settings already applied to this adapter are left as they are.
                        isSucceed = false;
                        logger.Error(e.Message);
                        logger.Error(e.StackTrace);
                    }
                }
            }
            logger.Info("SetNetworkAdapter The result:" + isSucceed);
            return isSucceed;
        }

        private static string getKeyByIPconfig(Dictionary<string, string> ipconfig, string key)
        {
            if (ipconfig.ContainsKey(key))
            {
                return ipconfig[key];
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns true when ipconfig is null or identical to the last JSON given to
        /// SetNetworkAdapter, and false otherwise; the comparison is ordinal and case-sensitive.
        /// </summary>
        public static bool checkIPConfig(String ipconfig)
        {
            if (ipconfig == null || ipconfig.Equals(ipconfigJsonCache))
            {
                return true;
            }

            return false;
        }
    }
}
