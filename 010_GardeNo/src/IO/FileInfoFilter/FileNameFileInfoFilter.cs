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
  /// Defines a file name filter.
  /// </summary>
  [XmlRoot(ElementName=XML_ROOT_NAME, Namespace=XML_NAME_SPACE)]
  public class FileNameFileInfoFilter:
    AbstractPatternFileInfoFilter,
    IXmlSerializable
  {

    /// <summary>
    /// The XML root element name.
    /// </summary>
    private const string XML_ROOT_NAME = "filenamefilter";

    #region Constructors, Init and Termination

    /// <summary>
    /// Class constructor.
    /// </summary>
    static FileNameFileInfoFilter()
    {
      // Registers this class under its XML root name; FileInfoFilterManager forces this
      // constructor so stored "filenamefilter" files can be read back.
      AddXmlKnowType<FileNameFileInfoFilter>(XML_ROOT_NAME);
    } // Static Constructor

    /// <summary>
    /// Initializes a new instance. This instance is the root of all filters.
    /// </summary>
    private FileNameFileInfoFilter():
      base(null, FileType.File, String.Empty, PatternType.Regex)
    {
    } // Constructor

    /// <summary>
    /// Constructor.
    /// </summary>
    private FileNameFileInfoFilter(string description, string fileNamePattern, PatternType patternType):
      base(description, FileType.File|FileType.FileHardlink|FileType.FileSymbolicLink, fileNamePattern, patternType)
    {
    } // Constructor

    #endregion


    #region Create Methods

    /// <summary>
    /// Creates a <see cref="FileNameFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FileNameFileInfoFilter CreateFileWildcardFilter(string wildcardPattern)
    {
      string pattern = PathUtilities.GetCleanPathName(wildcardPattern);
      // The cleaned wildcard must still be a valid file name, with wildcards allowed, or
      // ArgumentException is thrown.
      ArgumentChecker.CheckTrue(PathUtilities.IsValidFilename(pattern, true), "The file name '{0}' is invalid!", wildcardPattern);
      return new FileNameFileInfoFilter(null, WildcardToRegex(pattern), PatternType.Wildcard);
    } // CreateFileWildcardFilter

    /// <summary>
    /// Creates a <see cref="FileNameFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentException">A file name is invalid.</exception>
    public static FileNameFileInfoFilter CreateFileRegExFilter(string regExPattern)
    {
      // A trailing backslash is set aside before cleaning and put back afterwards, so a regex
      // ending in an escape keeps it.
      string sdp = regExPattern.EndsWith(@"\") ? @"\" : String.Empty;
      regExPattern = PathUtilities.GetCleanPathName(regExPattern.Substring(0, regExPattern.Length - sdp.Length)) + sdp;
      return new FileNameFileInfoFilter(null, regExPattern, PatternType.Regex);
    } // CreateFileRegExFilter

    /// <summary>
    /// Creates a <see cref="FileNameFileInfoFilter"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">A parameter is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">The format of the given string is invalid.</exception>
    internal new static FileNameFileInfoFilter Parse(string filterString, bool asPart, ICreateFileInfoFilter context) => IfiCreateFileNameFilter(filterString, asPart, context);

    internal static FileNameFileInfoFilter IfiCreateFileNameFilter(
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
      if (parameters == null || position == null)
        return null;
      string regexPattern = WildcardToRegex(position.Text);
      // WildcardToRegex returns the text unchanged when it is taken to be a regex already, so
      // equality tells regex input from wildcard input.
      bool isRegex = regexPattern.Equals(position.Text);
      if (!isRegex && !PathUtilities.IsValidFilename(position.Text, true))
       return null;
      PatternType patternType = isRegex ? PatternType.Regex : PatternType.Wildcard;
      // retrieve parts...
      FileNameFileInfoFilter fnf = new FileNameFileInfoFilter(description, regexPattern, patternType);
      foreach (ParsePosition parameter in parameters)
      {
        // Nested parameters that fail to parse are dropped silently.
        var ff = context.Parse(parameter, true);
        if (ff != null)
          fnf.Add(ff);
      } // foreach...
      // ready...
      return fnf;

    } // IfiCreateFileNameFilter

    #endregion


    #region Public Methods

    /// <see cref="AbstractPatternFileInfoFilter.Applies(IFileInfo,string)"/>
    public override bool Applies(IFileInfo fileInfo, string fullName = null)
    {
      // Applies depends only on the entry type; the name pattern is tested later in DoFilter.
      return IsFileType(fileInfo.FileType);
    } // Applies

    /// <see cref="AbstractPatternFileInfoFilter.DoFilter(IFileInfo,string,FileInfoFilterHitlist)"/>
    protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null)
    {
      // Only the last path part is matched, so a name pattern never sees folder names.
      string fileName = PathUtilities.GetFileName(PathUtilities.GetCleanPathName(fileInfo.FilePath), true);
      if (Regex.IsMatch(fileName) && IsFileType(fileInfo.FileType))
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
      // Reads must consume the closing element too, or the outer reader in ReadFileFilter is left
      // in the wrong place.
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

  } // FileNameFileInfoFilter

} // GardeNo.IO.FileInfoFilter...
