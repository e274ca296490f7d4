using System.Management;

namespace Quasavia.Telvino.XenStoreAPI
{
    /// <summary>
    /// The XenStore that Xen's guest tools offer through WMI, in the root\wmi namespace.
    /// </summary>
    public class WmiBase
    {
        internal const string Scope = "root\\wmi";

        /// <summary>
        /// The base object of the tools' XenStore, or null without the tools.
        /// </summary>
        internal static ManagementObject GetBase()
        {
            using (var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM CitrixXenStoreBase"))
            {
                foreach (ManagementObject xenStoreBase in searcher.Get())
                {
                    return xenStoreBase;
                }
            }
            return null;
        }

        public static bool Check()
        {
            try
            {
                return GetBase() != null;
            }
            catch (ManagementException)
            {
                return false;
            }
        }
    }
}
