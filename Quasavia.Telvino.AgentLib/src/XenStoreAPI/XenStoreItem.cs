using System.Management;
using Quasavia.Telvino.AgentLib;

namespace Quasavia.Telvino.XenStoreAPI
{
    public class XenStoreItem
    {
        /// <summary>
        /// Reads a XenStore value in a session of the component's name; empty when there is none.
        /// </summary>
        public static string Read(string componentName, string name)
        {
            // Without the WMI base there is no XenStore to read, and the result is empty.
            var xenStoreBase = WmiBase.GetBase();
            if (xenStoreBase == null)
            {
                return string.Empty;
            }
            var sessionParameters = xenStoreBase.GetMethodParameters("AddSession");
            sessionParameters["Id"] = componentName;
            var sessionId = xenStoreBase.InvokeMethod("AddSession", sessionParameters, null)["SessionId"];
            // The query matches the SessionId that AddSession just returned.
            using (var searcher = new ManagementObjectSearcher(WmiBase.Scope, "SELECT * FROM CitrixXenStoreSession WHERE SessionId=" + sessionId))
            {
                foreach (ManagementObject session in searcher.Get())
                {
                    var valueParameters = session.GetMethodParameters("GetValue");
                    valueParameters["PathName"] = name;
                    var value = session.InvokeMethod("GetValue", valueParameters, null)["value"];
                    // The session is ended before the value is returned. Only the first matching
                    // session is read.
                    session.InvokeMethod("EndSession", null);
                    return value.AsString();
                }
            }
            return string.Empty;
        }
    }
}
