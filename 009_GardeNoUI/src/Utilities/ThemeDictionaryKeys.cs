using GardeNo.Runtime;

namespace GardeNo.UI.Utilities
{
    /// <summary>Resource keys of the theme dictionary (brushes an application's theme defines).</summary>
    public static class ThemeDictionaryKeys
    {
        public const string FULLWINDOW_HEADER_TEXT_FOREGROUND_KEY = "FullWindowHeaderTextForeground";
        public const string FULLWINDOW_TEXT_FOREGROUND_KEY = "FullWindowTextForeground";
        public const string FULLWINDOW_LIGHT_BORDER_BACKGROUND_KEY = "FullWindowLightBorderBackground";
    }

    /// <summary>Delimiters of the variables in texts shown by the UI (as the runtime's global context uses them).</summary>
    public static class BuiltInVariables
    {
        public const string VARIABLE_START = GlobalContext.VARIABLE_START_PATTERN;
        public const string VARIABLE_END = GlobalContext.VARIABLE_END_PATTERN;
    }

    /// <summary>Kinds of image or media references in a flow document text.</summary>
    public static class ImageOrMediaEntry
    {
        public const string TYPE_CANVAS_ELEMENT = "canvas";
    }

    /// <summary>Categories of the theme's images.</summary>
    public static class ThemeImageResource
    {
        public const string CATEGORY_LUPI_ICONS = "icons";
    }
}
