/// <summary>Strongly-typed resource class for the BackupOverviewPage texts (resource names stand as texts).</summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class BackupOverviewPageResources
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Globalization.CultureInfo Culture { get; set; }

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Resources.BackupOverviewPage.Resources", typeof(BackupOverviewPageResources).Assembly);
        }
        return resourceMan;
    }

    internal static string RefreshRunning()
    {
        return GetResourceManager().GetString("RefreshRunning", Culture);
    }

    internal static string SourceDirectoryControlDirectoryFilterLabel()
    {
        return GetResourceManager().GetString("SourceDirectoryControlDirectoryFilterLabel", Culture);
    }

    internal static string SourceDirectoryControlDirectoryFilterNo()
    {
        return GetResourceManager().GetString("SourceDirectoryControlDirectoryFilterNo", Culture);
    }

    internal static string SourceDirectoryControlFileFilterLabel()
    {
        return GetResourceManager().GetString("SourceDirectoryControlFileFilterLabel", Culture);
    }

    internal static string SourceDirectoryControlFileFilterNo()
    {
        return GetResourceManager().GetString("SourceDirectoryControlFileFilterNo", Culture);
    }

    internal static string SourceDirectoryControlTitle()
    {
        return GetResourceManager().GetString("SourceDirectoryControlTitle", Culture);
    }

    internal static string SourceDirectoriesLabel()
    {
        return GetResourceManager().GetString("SourceDirectoriesLabel", Culture);
    }

    internal static string AddSourceDirectoryButton()
    {
        return GetResourceManager().GetString("AddSourceDirectoryButton", Culture);
    }

    internal static string TargetDirectoryLabel()
    {
        return GetResourceManager().GetString("TargetDirectoryLabel", Culture);
    }

    internal static string TargetDirectory2Label()
    {
        return GetResourceManager().GetString("TargetDirectory2Label", Culture);
    }

    internal static string ChooseButton()
    {
        return GetResourceManager().GetString("ChooseButton", Culture);
    }

    internal static string ExistingBackupSetsLabel()
    {
        return GetResourceManager().GetString("ExistingBackupSetsLabel", Culture);
    }

    internal static string BackupModeLink()
    {
        return GetResourceManager().GetString("BackupModeLink", Culture);
    }

    internal static string BackupOptionsLink()
    {
        return GetResourceManager().GetString("BackupOptionsLink", Culture);
    }

    internal static string SchedulingLink()
    {
        return GetResourceManager().GetString("SchedulingLink", Culture);
    }

    internal static string NotificationLink()
    {
        return GetResourceManager().GetString("NotificationLink", Culture);
    }

    internal static string CleanUpLink()
    {
        return GetResourceManager().GetString("CleanUpLink", Culture);
    }
}
