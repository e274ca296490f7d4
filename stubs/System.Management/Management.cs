// Stand-in for Windows' WMI (System.Management): Mono throws NotImplementedException for all of it.
// It holds no WMI objects: queries and GetInstances find none, and an invoked method answers 0,
// WMI's success. Only the members that the Telvino parts call are here.
using System;
using System.Collections;
using System.Collections.Generic;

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

        public ManagementObject(string path) : this() { }

        public ManagementScope Scope { get; set; }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>Every method succeeds: WMI methods answer 0 for success.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return 0;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = 0;
            return outParameters;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items = new List<ManagementBaseObject>();

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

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
