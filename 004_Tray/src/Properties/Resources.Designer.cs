namespace GardeNo.HardlinkBackup.UI.Properties {
    
    /// <summary>
    ///   A strongly-typed resource class for the tray's command line (StartupArguments.cs).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture { get; set; }
        
        /// <summary>
        ///   Looks up a localized string similar to portable (the option the main program starts the tray with).
        /// </summary>
        internal static string OPTION {
            get {
                return ResourceManager.GetString("OPTION", Culture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GardeNo_HardlinkBackup_Options_COMMAND_LINE_ARGS_META_INFO.
        /// </summary>
        internal static string GardeNo_HardlinkBackup_Options_COMMAND_LINE_ARGS_META_INFO {
            get {
                return ResourceManager.GetString("GardeNo_HardlinkBackup_Options_COMMAND_LINE_ARGS_META_INFO", Culture);
            }
        }
    }
}
