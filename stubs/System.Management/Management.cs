// Stand-in for Windows' WMI (System.Management): Mono throws NotImplementedException for all of it.
// It holds one WMI object, the IP-enabled network adapter that GetInstances of
// Win32_NetworkAdapterConfiguration answers; queries and other classes find none. An invoked
// method answers 0, WMI's success, and is appended with its arguments to the file that WMI_LOG
// names, when it names one. Only the members that the Telvino parts call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public enum AuthenticationLevel { Default = 0, None = 1, Connect = 2, Call = 3, Packet = 4, PacketIntegrity = 5, PacketPrivacy = 6, Unchanged = -1 }

    public enum ImpersonationLevel { Default = 0, Anonymous = 1, Identify = 2, Impersonate = 3, Delegate = 4 }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope() { Options = new ConnectionOptions(); }
        public ConnectionOptions Options { get; set; }
    }

    public class PropertyData
    {
        private readonly IDictionary<string, object> values;

        internal PropertyData(IDictionary<string, object> values, string name)
        {
            this.values = values;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            // A property never set reads as null here; WMI throws ManagementException for a name
            // the class does not have.
            get { object value; return values.TryGetValue(Name, out value) ? value : null; }
            set { values[Name] = value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly IDictionary<string, object> values;

        internal PropertyDataCollection(IDictionary<string, object> values) { this.values = values; }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(values, propertyName); }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(values); }
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        /// <summary>The properties set, as name=value, arrays' items joined by commas.</summary>
        internal IEnumerable<string> Arguments()
        {
            return values.Select(pair => pair.Key + "=" + ManagementObject.Text(pair.Value));
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Properties[propertyName].Value = propertyValue;
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject() { Scope = new ManagementScope(); }

        /// <summary>
        /// The path is ignored, so the object starts with no properties, where WMI loads those of
        /// the object the path names.
        /// </summary>
        public ManagementObject(string path) : this() { }

        public ManagementScope Scope { get; set; }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>Every method succeeds: WMI methods answer 0 for success.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            Record(methodName, (args ?? new object[0]).Select(Text));
            return 0;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            Record(methodName, inParameters.Arguments());
            var outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = 0;
            return outParameters;
        }

        private static void Record(string methodName, IEnumerable<string> arguments)
        {
            var log = Environment.GetEnvironmentVariable("WMI_LOG");
            if (!string.IsNullOrEmpty(log))
            {
                File.AppendAllText(log, methodName + string.Concat(arguments.Select(a => " " + a)) + Environment.NewLine);
            }
        }

        internal static string Text(object value)
        {
            var items = value as Array;
            return items != null ? string.Join(",", items.Cast<object>()) : Convert.ToString(value);
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string path;

        public ManagementClass(string path) : base(path) { this.path = path; }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new ManagementObjectCollection();
            if (path == "Win32_NetworkAdapterConfiguration")
            {
                var adapter = new ManagementObject();
                adapter["IPEnabled"] = true;
                instances.Items.Add(adapter);
            }
            return instances;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal readonly List<ManagementBaseObject> Items = new List<ManagementBaseObject>();

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) { }

        public ManagementObjectSearcher(string scope, string queryString) { }

        /// <summary>This host has no WMI objects, so every query finds none.</summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection();
        }

        public void Dispose() { }
    }
}
