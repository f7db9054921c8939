using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Serialization;


namespace GardeNo.IO.FileInfoFilter
{

  /// <summary>
  /// Defines a file path filter.
  /// </summary>
  [XmlRoot(ElementName=XML_ROOT_NAME, Namespace=XML_NAME_SPACE)]
  public class FilePathFileInfoFilter:
    AbstractPatternFileInfoFilter,
    IXmlSerializable
  {

    /// <summary>
    /// The XML root element name.
    /// </summary>
    private const string XML_ROOT_NAME = "filepathfilter";

    #region Constructors, Init and Termination

    /// <summary>
    /// Class constructor.
    /// </summary>
    static FilePathFileInfoFilter()
    {
      // Registers "filepathfilter" so the manager can resolve stored files of this type.
      AddXmlKnowType<FilePathFileInfoFilter>(XML_ROOT_NAME);
    } // Static Constructor

    /// <summary>
    /// Initializes a new instance. This instance is the root of all filters.
    /// </summary>
    private FilePathFileInfoFilter():
      base(null, FileType.File, String.Empty, PatternType.Regex)
    {
    } // Constructor

    /// <summary>
    /// Constructor.
    /// </summary>
    private FilePathFileInfoFilter(string description, FileType fileType, string pathPattern, PatternType fileNamePattern):
      base(description, fileType, pathPattern, fileNamePattern)
    {
    } // Constructor

    #endregion


    #region Create Methods

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FilePathFileInfoFilter CreateDirectoryWildcardFilter(string wildcardPattern)
    {
      return new FilePathFileInfoFilter(
        null,
        FileType.Directory|FileType.DirectoryJunction|FileType.DirectorySymbolicLink,
        WildcardToRegex(PathUtilities.GetSuffixedPathName(wildcardPattern)),
        PatternType.Wildcard
      );
    } // CreateDirectoryWildcardFilter

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FilePathFileInfoFilter CreateJunctionWildcardFilter(string wildcardPattern)
    {
      return new FilePathFileInfoFilter(
        null,
        FileType.DirectoryJunction,
        WildcardToRegex(PathUtilities.GetSuffixedPathName(wildcardPattern)),
        PatternType.Wildcard
      );
    } // CreateJunctionWildcardFilter

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FilePathFileInfoFilter CreateDirectorySmlinkWildcardFilter(string wildcardPattern)
    {
      return new FilePathFileInfoFilter(
        null,
        FileType.DirectorySymbolicLink,
        WildcardToRegex(PathUtilities.GetSuffixedPathName(wildcardPattern)),
        PatternType.Wildcard
      );
    } // CreateDirectorySmlinkWildcardFilter

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FilePathFileInfoFilter CreateFileWildcardFilter(string wildcardPattern)
    {
      return new FilePathFileInfoFilter(
        null,
        FileType.File|FileType.FileHardlink|FileType.FileSymbolicLink,
        WildcardToRegex(PathUtilities.GetCleanPathName(wildcardPattern)),
        PatternType.Wildcard
      );
    } // CreateFileWildcardFilter

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FilePathFileInfoFilter CreateDirectoryRegExFilter(string regExPattern)
    {
      // A trailing backslash is kept outside the path normalisation and appended again, so a regex
      // escape at the end survives.
      string sdp = regExPattern.EndsWith(@"\") ? @"\" : String.Empty;
      regExPattern = PathUtilities.GetSuffixedPathName(regExPattern.Substring(0, regExPattern.Length - sdp.Length)) + sdp;
      return new FilePathFileInfoFilter(
        null,
        FileType.Directory|FileType.DirectoryJunction|FileType.DirectorySymbolicLink,
        regExPattern,
        PatternType.Regex
      );
    } // CreateDirectoryRegExFilter

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FilePathFileInfoFilter CreateFileRegExFilter(string regExPattern)
    {
      string sdp = regExPattern.EndsWith(@"\") ? @"\" : String.Empty;
      regExPattern = PathUtilities.GetCleanPathName(regExPattern.Substring(0, regExPattern.Length - sdp.Length)) + sdp;
      return new FilePathFileInfoFilter(
        null,
        FileType.File|FileType.FileHardlink|FileType.FileSymbolicLink,
        regExPattern,
        PatternType.Regex
      );
    } // CreateFileRegExFilter

    /// <summary>
    /// Creates a <see cref="FilePathFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">A parameter is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">The format of the given string is invalid.</exception>
    internal new static FilePathFileInfoFilter Parse(string filterString, bool asPart, ICreateFileInfoFilter context) => IfiCreateFilePathFilter(filterString, asPart, context);

    internal static FilePathFileInfoFilter IfiCreateFilePathFilter(
      string expression,
      bool isPattern,
      ICreateFileInfoFilter context
    )
    {

      // expectations...
      ArgumentChecker.CheckNotNull(expression, "expression");
      ArgumentChecker.CheckNotNull(context, "context");
      // parse...
      string description;
      ParsePosition position;
      IList<ParsePosition> parameters = PrepareParsing(expression, isPattern, true, out description, out position);
      // Path expressions must be absolute; relative ones are rejected by returning null, not by
      // throwing.
      if (parameters == null || position == null || !PathUtilities.IsAbsolute(position.Text))
        return null;
      // A trailing separator, or a separator followed by a backslash as in a regex, marks the
      // expression as a directory filter; it then selects directory kinds instead of file kinds.
      bool isDirectory = position.Text.EndsWith(PathUtilities.DIRECTORY_SEPARATOR) || position.Text.EndsWith(PathUtilities.DIRECTORY_SEPARATOR + @"\");
      string regexPattern = WildcardToRegex(position.Text);
      bool isRegex = regexPattern.Equals(position.Text);
      PatternType patternType = isRegex ? PatternType.Regex : PatternType.Wildcard;
      // Only wildcard text is checked as a path, since valid regex syntax need not be a valid
      // path.
      if (!isRegex && !PathUtilities.IsValidPathName(position.Text, false, true, true, -1))
       return null;
      // retrieve parts...
      FilePathFileInfoFilter fpf = new FilePathFileInfoFilter(description, isDirectory ? FileType.Directory|FileType.DirectoryJunction|FileType.DirectorySymbolicLink : FileType.File|FileType.FileHardlink|FileType.FileSymbolicLink, regexPattern, patternType);
      foreach (ParsePosition parameter in parameters)
      {
        var ff = context.Parse(parameter, true);
        if (ff != null)
          fpf.Add(ff);
      } // foreach...
      // ready...
      return fpf;

    } // IfiCreateFilePathFilter

    #endregion


    #region Public Methods

    /// <see cref="AbstractPatternFileInfoFilter.Applies(IFileInfo,string)"/>
    public override bool Applies(IFileInfo fileInfo, string fullName = null)
    {
      return IsFileType(fileInfo.FileType);
    } // Applies

    /// <see cref="AbstractPatternFileInfoFilter.DoFilter(IFileInfo,string,FileInfoFilterHitlist)"/>
    protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null)
    {
      // The path form must match the pattern form: suffixed for directory patterns and clean for
      // file patterns, or an otherwise matching directory would fail on its trailing separator.
      string path =
        IsDirectoryPattern ?
          PathUtilities.GetSuffixedPathName(fileInfo.FilePath) :
          PathUtilities.GetCleanPathName(fileInfo.FilePath);
      if (Regex.IsMatch(path) && IsFileType(fileInfo.FileType))
        return base.DoFilter(fileInfo, fullName, hitlist);
      else
      {
        if (hitlist != null)
          hitlist.AddExclude(this);
        return null;
      } // else...
    } // DoFilter

    #endregion


    #region IXmlSerializable Implementation

    /// <see cref="IXmlSerializable.GetSchema"/>
    XmlSchema IXmlSerializable.GetSchema()
    {
      return null;
    } // GetSchema

    /// <see cref="IXmlSerializable.ReadXml"/>
    void IXmlSerializable.ReadXml(XmlReader reader)
    {
      // The root element is checked before base.ReadXml, and the end element is consumed
      // afterwards so the caller's reader stays aligned.
      reader.CheckOnStartElement(XML_ROOT_NAME);
      base.ReadXml(reader);
      reader.ReadEndElement(XML_ROOT_NAME);
    } // ReadXml

    /// <see cref="IXmlSerializable.WriteXml"/>
    void IXmlSerializable.WriteXml(XmlWriter writer)
    {
      base.WriteXml(writer);
    } // WriteXml

    #endregion

  } // FilePathFileInfoFilter

} // GardeNo.IO.FileInfoFilter...
