/*
 * Exposes the agent's application settings as typed read-only properties on one shared instance.
 * Each getter reads its value by name through the ApplicationSettingsBase indexer and casts it to
 * the property type. When the configuration file does not supply a value, the default in the
 * DefaultSettingValue attribute is used instead.
 */
namespace Quasavia.Telvino.AgentLib {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the instance so that access to it from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application-scoped settings have no setter here, so this class cannot change them at
        /// runtime.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2.4.0")]
        public string Version {
            get {
                // The indexer returns object, so each getter casts to its own declared type.
                return ((string)(this["Version"]));
            }
        }
        
        /// <summary>
        /// The default is 0; the unit is not given here.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public long UpdateInterval {
            get {
                return ((long)(this["UpdateInterval"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string ManualBuild {
            get {
                return ((string)(this["ManualBuild"]));
            }
        }
        
        /// <summary>
        /// The default is an empty string rather than null.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Build {
            get {
                return ((string)(this["Build"]));
            }
        }
        
        /// <summary>
        /// The default is 5; the unit is not given here.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int PingTimeout {
            get {
                return ((int)(this["PingTimeout"]));
            }
        }
    }
}
