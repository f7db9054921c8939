/// <summary>Strongly-typed resource class for the BackupProgressDeletePage texts (resource names stand as texts).</summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class BackupProgressDeletePageResources
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Globalization.CultureInfo Culture { get; set; }

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Resources.BackupProgressDeletePage.Resources", typeof(BackupProgressDeletePageResources).Assembly);
        }
        return resourceMan;
    }

    internal static string CurrentDeleteBackupSets()
    {
        return GetResourceManager().GetString("CurrentDeleteBackupSets", Culture);
    }

    internal static string CurrentDeleteDirectory()
    {
        return GetResourceManager().GetString("CurrentDeleteDirectory", Culture);
    }

    internal static string CurrentDeleteFile()
    {
        return GetResourceManager().GetString("CurrentDeleteFile", Culture);
    }
}
