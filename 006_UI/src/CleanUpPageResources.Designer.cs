using System.Globalization;

[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
internal sealed class CleanUpPageResources
{

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal CleanUpPageResources()
    {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if ((resourceMan == null))
        {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Resources.CleanUpPage.Resources", typeof(CleanUpPageResources).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static void SetCulture(global::System.Globalization.CultureInfo value)
    {
        resourceCulture = value;
    }

    internal static string AnnualBackupLabelContent()
    {
        return GetResourceManager().GetString("AnnualBackupLabel_Content", resourceCulture);
    }

    internal static string AnnualBackupLabel2Content()
    {
        return GetResourceManager().GetString("AnnualBackupLabel2_Content", resourceCulture);
    }

    internal static string AnnualPerLabel2Content()
    {
        return GetResourceManager().GetString("AnnualPerLabel2_Content", resourceCulture);
    }

    internal static string CleanUpOptionsDescription()
    {
        return GetResourceManager().GetString("CleanUpOptionsDescription", resourceCulture);
    }

    internal static string DailyBackupLabelContent()
    {
        return GetResourceManager().GetString("DailyBackupLabel_Content", resourceCulture);
    }

    internal static string DailyBackupLabel2Content()
    {
        return GetResourceManager().GetString("DailyBackupLabel2_Content", resourceCulture);
    }

    internal static string DailyPerLabel2Content()
    {
        return GetResourceManager().GetString("DailyPerLabel2_Content", resourceCulture);
    }

    internal static string HourlyBackupLabelContent()
    {
        return GetResourceManager().GetString("HourlyBackupLabel_Content", resourceCulture);
    }

    internal static string HourlyBackupLabel2Content()
    {
        return GetResourceManager().GetString("HourlyBackupLabel2_Content", resourceCulture);
    }

    internal static string HourlyPerLabel2Content()
    {
        return GetResourceManager().GetString("HourlyPerLabel2_Content", resourceCulture);
    }

    internal static string KeepBackupSetsLabel()
    {
        return GetResourceManager().GetString("KeepBackupSetsLabel", resourceCulture);
    }

    internal static string KeepLabel()
    {
        return GetResourceManager().GetString("KeepLabel", resourceCulture);
    }

    internal static string LastBackupsLabelContent()
    {
        return GetResourceManager().GetString("LastBackupsLabel_Content", resourceCulture);
    }

    internal static string LastBackupsRuleLabel1Content()
    {
        return GetResourceManager().GetString("LastBackupsRuleLabel1_Content", resourceCulture);
    }

    internal static string LastBackupsRuleLabel2Content()
    {
        return GetResourceManager().GetString("LastBackupsRuleLabel2_Content", resourceCulture);
    }

    internal static string MonthlyBackupLabelContent()
    {
        return GetResourceManager().GetString("MonthlyBackupLabel_Content", resourceCulture);
    }

    internal static string MonthlyBackupLabel2Content()
    {
        return GetResourceManager().GetString("MonthlyBackupLabel2_Content", resourceCulture);
    }

    internal static string MonthlyPerLabel2Content()
    {
        return GetResourceManager().GetString("MonthlyPerLabel2_Content", resourceCulture);
    }

    internal static string OlderTimeRange()
    {
        return GetResourceManager().GetString("OlderTimeRange", resourceCulture);
    }

    internal static string RemoveOldBackupsIfNoSpaceLabelContent()
    {
        return GetResourceManager().GetString("RemoveOldBackupsIfNoSpaceLabel_Content", resourceCulture);
    }

    internal static string RemoveOldBackupsIfNoSpaceLabel1Content()
    {
        return GetResourceManager().GetString("RemoveOldBackupsIfNoSpaceLabel1_Content", resourceCulture);
    }

    internal static string RemoveOlderBackupsLabelContent()
    {
        return GetResourceManager().GetString("RemoveOlderBackupsLabel_Content", resourceCulture);
    }

    internal static string RemoveOlderBackupsLabel1Content()
    {
        return GetResourceManager().GetString("RemoveOlderBackupsLabel1_Content", resourceCulture);
    }

    internal static string RuleCheckedFalse()
    {
        return GetResourceManager().GetString("RuleChecked_false", resourceCulture);
    }

    internal static string RuleCheckedTrue()
    {
        return GetResourceManager().GetString("RuleChecked_true", resourceCulture);
    }

    internal static string ShortDateTimeFormat()
    {
        return GetResourceManager().GetString("ShortDateTimeFormat", resourceCulture);
    }

    internal static string WeeklyBackupLabelContent()
    {
        return GetResourceManager().GetString("WeeklyBackupLabel_Content", resourceCulture);
    }

    internal static string WeeklyBackupLabel2Content()
    {
        return GetResourceManager().GetString("WeeklyBackupLabel2_Content", resourceCulture);
    }

    internal static string WeeklyPerLabel2Content()
    {
        return GetResourceManager().GetString("WeeklyPerLabel2_Content", resourceCulture);
    }
}
