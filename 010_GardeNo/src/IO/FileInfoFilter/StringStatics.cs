namespace GardeNo.IO.FileInfoFilter
{
    /// <summary>
    /// Tokens of the filter string syntax and names used in filter XML.
    /// A filter string looks like <c>{=name:local=(child;child)}</c>: braces around the whole (only
    /// when not written as part of a parent), an optional name ended by ':', the filter's own
    /// condition, and its sub-filters between "=(" and ")" separated by ';'. A group without a
    /// condition lists its sub-filters directly: <c>{=child;child}</c>.
    /// </summary>
    internal static class StringStatics
    {
        internal const string STRING_FILTER_CURLY_BRACE_OPEN = "{=";
        internal const string STRING_FILTER_CURLY_BRACE_CLOSE = "}";
        internal const string STRING_FILTER_GROUP_NAME_SEPERATOR = ":";
        internal const string STRING_FILTER_SUB_DIVIDER = ";";
        internal const string STRING_FILTER_LOCAL_DIVIDER = "=(";
        internal const string STRING_FILTER_OR_DIVIDER = ")";

        /// <summary>A doubled divider inside a part stands for a literal ';' (the parser puts ';' back).</summary>
        internal const string STRING_FILTER_ESCAPED_CURLY_BRACE_OPEN = ";;";
        /// <summary>An escaped doubled divider, kept as it is in the part.</summary>
        internal const string STRING_FILTER_ESCAPED_DOUBLE_DIVIDER = "\\;;";
        internal const string STRING_CURLY_BRACE_OPEN_PLACEHOLDER = "\u0001";
        internal const string STRING_DOUBLE_DIVIDER_PLACEHOLDER = "\u0002";

        /// <summary>Braces skipped when splitting a filter string: nested braced filter strings and sub-filter lists.</summary>
        internal static readonly string[] FILTER_STRING_LOCAL_DIVIDER_OFFSET = { STRING_FILTER_LOCAL_DIVIDER, STRING_FILTER_CURLY_BRACE_OPEN };
        internal static readonly string[] FILTER_STRING_CURLY_BRACE_CLOSE_OFFSET = { STRING_FILTER_OR_DIVIDER, STRING_FILTER_CURLY_BRACE_CLOSE };
        internal static readonly string[] FILTER_STRING_SINGLE_UNESCAPED_OFFSET = FILTER_STRING_LOCAL_DIVIDER_OFFSET;
        internal static readonly string[] FILTER_STRING_SINGLE_ESCAPED_OFFSET = FILTER_STRING_CURLY_BRACE_CLOSE_OFFSET;

        /// <summary>Characters removed from filter names so a name cannot break the filter string.</summary>
        internal const string STRING_RESERVED_CHARACTER = "{}();:=";

        internal const string STRING_FILTER = "filter";
        internal const string STRING_INDEX = "index";
        internal const string STRING_XML_ROOT = "xmlRoot";

        internal const string XML_ATTRIBUTE_NAME = "filtername";
        internal const string XML_ELEMENT_SUBFILTERS = "subfilters";
    }
}
