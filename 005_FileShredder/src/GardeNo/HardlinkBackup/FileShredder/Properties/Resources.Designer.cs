namespace GardeNo.HardlinkBackup.FileShredder.Properties {
    
    /// <summary>
    ///   Texts of the window model (FileShredder.cs); they live in the same resources as MessageResources.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to TargetFeature_PREPARE_PLEASE_WAIT.
        /// </summary>
        internal static string TargetFeature_PREPARE_PLEASE_WAIT {
            get {
                return MessageResources.GetResourceManager().GetString("TargetFeature_PREPARE_PLEASE_WAIT", MessageResources.GetCulture());
            }
        }
    }
}
