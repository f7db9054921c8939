namespace GardeNo.HardlinkBackup.FileShredder.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        public Settings() {
        }
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(
@"<?xml version=""1.0"" encoding=""utf-16""?>
<LogFilter xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <loglevel>ALL</loglevel>
  <debug.include />
  <debug.exclude />
  <timing.include />
  <timing.exclude />
  <info.include />
  <info.exclude />
  <message.include />
  <message.exclude />
  <warn.include />
  <warn.exclude />
  <error.include />
  <error.exclude />
  <fatal.include />
  <fatal.exclude />
</LogFilter>")]
        public global::GardeNo.Logging.LogFilter LogFilter {
            get {
                return ((global::GardeNo.Logging.LogFilter)(this["LogFilter"]));
            }
            set {
                this["LogFilter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CallUpgradeSettings {
            get {
                return ((bool)(this["CallUpgradeSettings"]));
            }
            set {
                this["CallUpgradeSettings"] = value;
            }
        }
    }
}
