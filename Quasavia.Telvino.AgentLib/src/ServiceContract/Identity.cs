using System;
using System.Management;
using System.Threading;
using System.Xml.Serialization;

namespace Quasavia.Telvino.ServiceContract
{
    /// <summary>
    /// The user of the desktop: the owner of explorer.exe, or no user when explorer is not running.
    /// </summary>
    [Serializable]
    public class Identity
    {
        [XmlAttribute]
        public string username;

        public bool IsDifferent(Identity other)
        {
            return other == null || !string.Equals(username, other.username, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Waits up to the first number of seconds for explorer to appear and, when it appears in
        /// that time, the second number of seconds for its desktop to be created.
        /// </summary>
        public static Identity GetExplorerIdentity(int waitingForExplorerFirstAppearSeconds = 0, int createDesktopDelaySeconds = 0)
        {
            var identity = new Identity { username = GetExplorerOwner() };
            for (var waited = 0; identity.username == null && waited < waitingForExplorerFirstAppearSeconds; waited++)
            {
                Thread.Sleep(1000);
                identity.username = GetExplorerOwner();
                if (identity.username != null)
                {
                    Thread.Sleep(createDesktopDelaySeconds * 1000);
                }
            }
            return identity;
        }

        private static string GetExplorerOwner()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'"))
            {
                foreach (ManagementObject process in searcher.Get())
                {
                    var owner = new object[2];
                    if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0 && owner[0] != null)
                    {
                        return owner[0].ToString();
                    }
                }
            }
            return null;
        }
    }
}
