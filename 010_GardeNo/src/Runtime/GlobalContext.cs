namespace GardeNo.Runtime
{
    /// <summary>
    /// Patterns of the text variables in work task messages (those of TextVariableReplacer: "${name:arg,arg}").
    /// </summary>
    public static class GlobalContext
    {
        public const string VARIABLE_START_PATTERN = "${";
        public const string VARIABLE_END_PATTERN = "}";
        public const string BEGIN_ESCAPE_PATTERN = ":";
        public const string END_ESCAPE_PATTERN = ",";
    }
}
