namespace GardeNo.IO.FileInfoFilter
{
    /// <summary>
    /// Parses the parts of a filter string into filters. The factory hands itself to each filter
    /// type's static Parse, which uses it for its sub-filter parts (also as a
    /// <see cref="AbstractFileInfoFilter.FilterParseMethod" />).
    /// </summary>
    internal interface ICreateFileInfoFilter
    {
        IFileInfoFilter Parse(ParsePosition text, bool asPart = false);
    }
}
