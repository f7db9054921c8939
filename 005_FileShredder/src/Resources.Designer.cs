/// <summary>
///   A strongly-typed resource class for the error texts.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class ErrorResources
{

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal ErrorResources()
    {
    }

    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.FileShredder.ErrorResources", typeof(ErrorResources).Assembly);
        }
        return resourceMan;
    }

    internal static global::System.Globalization.CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(global::System.Globalization.CultureInfo culture)
    {
        resourceCulture = culture;
    }

    internal static string GetErrorText01()
    {
        return GetResourceManager().GetString("ErrorText01", resourceCulture);
    }

    internal static string GetErrorText02()
    {
        return GetResourceManager().GetString("ErrorText02", resourceCulture);
    }

    internal static string GetErrorText03()
    {
        return GetResourceManager().GetString("ErrorText03", resourceCulture);
    }

    /// <summary>
    ///   Caption shown if the command line arguments are invalid.
    /// </summary>
    internal static string GetErrorCaption()
    {
        return GetResourceManager().GetString("CommandLineArguments_INVALID", resourceCulture);
    }

    internal static string GetFileNotFoundText()
    {
        return GetResourceManager().GetString("CommandLineArguments_FILE_NOT_FOUND", resourceCulture);
    }

    internal static string GetTooManyFilesText()
    {
        return GetResourceManager().GetString("CommandLineArguments_TOO_MANY_FILES", resourceCulture);
    }

    internal static string GetUnknownOptionText()
    {
        return GetResourceManager().GetString("CommandLineArguments_UNKNOW_OPTION", resourceCulture);
    }

    internal static string GetErrorText07()
    {
        return GetResourceManager().GetString("ErrorText07", resourceCulture);
    }
}

/// <summary>
///   A strongly-typed resource class for common texts.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class CommonResources
{

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal CommonResources()
    {
    }

    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.FileShredder.CommonResources", typeof(CommonResources).Assembly);
        }
        return resourceMan;
    }

    internal static global::System.Globalization.CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(global::System.Globalization.CultureInfo culture)
    {
        resourceCulture = culture;
    }
}

/// <summary>
///   A strongly-typed resource class for the message texts.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
internal sealed class MessageResources
{

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal MessageResources()
    {
    }

    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.FileShredder.Resources", typeof(MessageResources).Assembly);
        }
        return resourceMan;
    }

    internal static global::System.Globalization.CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(global::System.Globalization.CultureInfo culture)
    {
        resourceCulture = culture;
    }

    internal static string GetMessageText01()
    {
        return GetResourceManager().GetString("MessageText01", resourceCulture);
    }

    internal static string GetMessageText02()
    {
        return GetResourceManager().GetString("MessageText02", resourceCulture);
    }

    internal static string GetMessageText03()
    {
        return GetResourceManager().GetString("MessageText03", resourceCulture);
    }

    /// <summary>
    ///   Header label in rebuild mode.
    /// </summary>
    internal static string GetRebuildHeaderText()
    {
        return GetResourceManager().GetString("TargetFeature_RebuildModeHeaderLabel", resourceCulture);
    }

    /// <summary>
    ///   Header label in shred mode.
    /// </summary>
    internal static string GetShredHeaderText()
    {
        return GetResourceManager().GetString("TargetFeature_ShredModeHeaderLabel", resourceCulture);
    }

    internal static string GetMessageText04()
    {
        return GetResourceManager().GetString("MessageText04", resourceCulture);
    }

    internal static string GetMessageText05()
    {
        return GetResourceManager().GetString("MessageText05", resourceCulture);
    }

    /// <summary>
    ///   Message format after a finished rebuild.
    /// </summary>
    internal static string GetRebuildCompletedFormat()
    {
        return GetResourceManager().GetString("TargetFeature_FinishedRebuildMessage", resourceCulture);
    }

    /// <summary>
    ///   Message format after a finished shred.
    /// </summary>
    internal static string GetShredCompletedFormat()
    {
        return GetResourceManager().GetString("TargetFeature_FinishedShredMessage", resourceCulture);
    }

    internal static string GetMessageText06()
    {
        return GetResourceManager().GetString("MessageText06", resourceCulture);
    }

    internal static string GetMessageText07()
    {
        return GetResourceManager().GetString("MessageText07", resourceCulture);
    }

    internal static string GetMessageText08()
    {
        return GetResourceManager().GetString("MessageText08", resourceCulture);
    }

    internal static string GetMessageText09()
    {
        return GetResourceManager().GetString("MessageText09", resourceCulture);
    }

    internal static string GetMessageText10()
    {
        return GetResourceManager().GetString("MessageText10", resourceCulture);
    }

    internal static string GetMessageText11()
    {
        return GetResourceManager().GetString("MessageText11", resourceCulture);
    }

    internal static string GetMessageText12()
    {
        return GetResourceManager().GetString("MessageText12", resourceCulture);
    }

    internal static string GetMessageText13()
    {
        return GetResourceManager().GetString("MessageText13", resourceCulture);
    }

    internal static string GetMessageText14()
    {
        return GetResourceManager().GetString("MessageText14", resourceCulture);
    }
}
