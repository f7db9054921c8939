/*
 * Exposes the service's application-scoped settings through one shared Settings.Default instance,
 * and each property casts its stored value to its type. The defaults below apply when the
 * configuration file does not set a value. HardlinkBackupService reads all five settings, and its
 * constructor writes into the communication settings object it gets back.
 */
namespace GardeNo.HardlinkBackup.Service.Properties {
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that access to setting values is locked. The instance
        /// is created once, when the class is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Defaults to False, so StartService installs no file log adapter unless the configuration
        /// turns this on.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsDescriptionAttribute("Flag is logging should additionally log to file (for testing purposes)")]
        public bool LogToLogFile {
            get {
                return ((bool)(this["LogToLogFile"]));
            }
        }
        
        /// <summary>
        /// Defaults: service use on, TCP on port 47686, and a communication timeout of one minute
        /// and half a second. The constructor reads UseTcp from here to choose between TCP and
        /// named pipes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("\r\n                    <serviceSettings xmlns:xsi=\"http://www.w3.org/2001" +
            "/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n         " +
            "               <UseService>true</UseService>\r\n                        <U" +
            "seTcp>true</UseTcp>\r\n                        <TcpPort>47686</TcpPort>\r" +
            "\n                        <CommunicationTimeout>00:01:00.5000000</Commu" +
            "nicationTimeout>\r\n                    </serviceSettings>\r\n            " +
            "    ")]
        [global::System.Configuration.SettingsDescriptionAttribute("Stores the WCF communication settings")]
        public global::GardeNo.HardlinkBackup.Engine.Service.ServiceCommunicationSettingsTO ServiceCommSettings {
            get {
                return ((global::GardeNo.HardlinkBackup.Engine.Service.ServiceCommunicationSettingsTO)(this["ServiceCommSettings"]));
            }
        }
        
        /// <summary>
        /// Empty by default. A blank or whitespace value makes StartService fall back to a folder
        /// under the common application data path.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LogDirectory {
            get {
                return ((string)(this["LogDirectory"]));
            }
        }
        
        /// <summary>
        /// Defaults for the object that StartService installs as the engine-wide
        /// ScanBackupSettingsTO instance: size 100000, min 0.05, max 2, and separate distance
        /// values for main and secondary.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<scanBackupSettings xmlns:xsi=\"http://www.w3.org/2001" +
            "/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" size=\"1" +
            "00000\" min=\"0.05\" max=\"2\">\r\n   <main LeaderStartDistance=\"0.5\" Start" +
            "Distance=\"0.75\" StopDistance=\"0.005\" />\r\n  <secondary LeaderStartDistanc" +
            "e=\"0.75\" StartDistance=\"0.005\" StopDistance=\"0.0001\" />\r\n</scanBackupS" +
            "ettings>\r\n                ")]
        public global::GardeNo.HardlinkBackup.Engine.Options.ScanBackupSettingsTO ScanBackupSettings {
            get {
                return ((global::GardeNo.HardlinkBackup.Engine.Options.ScanBackupSettingsTO)(this["ScanBackupSettings"]));
            }
        }
        
        /// <summary>
        /// The default filter passes INFO, MESSAGE, WARNING, ERROR and FATAL but not DEBUG or
        /// TIMING, with empty include and exclude lists for every level. StartService sets it as
        /// the global LogManager filter. The event-log adapter's own levels additionally drop
        /// MESSAGE.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<LogFilter xmlns:xsi=\"http://www.w" +
            "3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"" +
            ">\r\n  <loglevel>INFO    | MESSAGE | WARNING | ERROR   | FATAL</loglevel>\r" +
            "\n  <debug.include />\r\n  <debug.exclude />\r\n  <timing.include />\r\n  <timing" +
            ".exclude />\r\n  <info.include />\r\n  <info.exclude />\r\n  <message.include " +
            "/>\r\n  <message.exclude />\r\n  <warn.include />\r\n  <warn.exclude />\r\n  <error" +
            ".include />\r\n  <error.exclude />\r\n  <fatal.include />\r\n  <fatal.excl" +
            "ude />\r\n</LogFilter>")]
        [global::System.Configuration.SettingsDescriptionAttribute("INFO    | MESSAGE | WARNING | ERROR   | FATAL")]
        public global::GardeNo.Logging.LogFilter LogFilter {
            get {
                return ((global::GardeNo.Logging.LogFilter)(this["LogFilter"]));
            }
        }
    }
}
