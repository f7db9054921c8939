/*
 * Holds the metadata of one archived file or directory version on top of its FileVersionKey:
 * attributes, creation time, SDDL, storage format and a list of tagged strings. Each tagged string
 * starts with one letter, 'T', 'L', 'M' or 'S', followed by a target path or a stream name. The
 * public constructor builds this list from separate targets and stream names; the internal one
 * splits the '?'-joined string that GetPersistableTargetPathsAsString produces, which is how
 * DataStoreIndex stores and restores it. Properties filter the list by tag. A separate, changeable
 * bit set records which indexes are used and can round-trip through Base64.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.DS
{
  /// <summary>
  /// Immutable store object which contains all version informations of an archived file or directory.
  /// </summary>
  public class FileVersionInfo : FileVersionKey
  {
    private readonly FileAttributes _fileAttributes;
    private readonly DateTime _creationTime;
    private readonly string _sddl;
    /// <summary>
    /// Tagged entries: the first character is the tag and the rest is the path or name.
    /// </summary>
    private readonly string[] _targetPaths;
    private readonly StorageFormat _storageFormat;

    /// <summary>
    /// Bit flags of archived file or directory.
    /// </summary>
    public FileAttributes FileAttributes { get { return _fileAttributes; } }

    /// <summary>
    /// Original ntfs file creation time.
    /// </summary>
    public DateTime CreationTime { get { return _creationTime; } }

    /// <summary>
    /// Original ntfs file or directory ACL permissions.
    /// </summary>
    public string Sddl { get { return _sddl; } }

    /// <summary>
    /// Names of the alternative data streams of the archived file.
    /// </summary>
    public string[] AlternativeDataStreamNames
    {
      get
      {
        // Keeps only 'S' entries and drops the tag, so "Sdata" becomes "data".
        return _targetPaths.Where(e => e[0] == 'S').Select(e => e.Substring(1)).ToArray();
      }
    }

    /// <summary>
    /// List of other archive file or directory paths which are linked to this instance.
    /// </summary>
    public string[] TargetPaths
    {
      get
      {
        // Every entry that is not a stream, whether 'T', 'L' or 'M', without its tag.
        return _targetPaths.Where(e => e[0] != 'S').Select(e => e.Substring(1)).ToArray();
      }
    }

    public string TargetPath
    {
      get
      {
        // The first non-stream entry, or null when there is none.
        return _targetPaths.Where(e => e[0] != 'S').Select(e => e.Substring(1)).FirstOrDefault();
      }
    }

    /// <summary>
    /// Returns the tagged array itself, not a copy.
    /// </summary>
    internal string[] GetTargetPaths()
    {
      return _targetPaths;
    }

    /// <summary>
    /// Returns null when empty; otherwise joins with '?', so ["Ta", "Sb"] becomes "Ta?Sb", which
    /// the internal constructor splits again.
    /// </summary>
    internal string GetPersistableTargetPathsAsString()
    {
      if (_targetPaths.Length == 0)
        return null;

      StringBuilder sb = new StringBuilder();
      foreach (var targetPath in _targetPaths)
      {
        sb.Append(targetPath);
        sb.Append("?");
      }
      sb.Length = sb.Length - 1;
      return sb.ToString();
    }

    /// <summary>
    /// Storage format of archived file.
    /// </summary>
    public StorageFormat StorageFormat { get { return _storageFormat; } }

    /// <summary>
    /// <see langword="true"/> if archived entry is a directory without <see cref="FileAttributes.ReparsePoint"/> attribute.
    /// </summary>
    public bool IsRegularDirectory { get { return IsDirectory && !IsReparsePoint; } }

    public bool IsReparsePoint { get { return (_fileAttributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint; } }

    /// <summary>
    /// An 'M' entry is added only for reparse-point directories built with mountPoint true, and the
    /// attribute checks are also required here.
    /// </summary>
    public bool IsMountPoint { get { return ((_fileAttributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) && ((_fileAttributes & FileAttributes.Directory) == FileAttributes.Directory) && _targetPaths.Any(e => e[0] == 'M'); } }
    /// <summary>
    /// Plain directories also get 'L' entries, so the reparse-point check is what separates links
    /// from them.
    /// </summary>
    public bool IsSymbolicLink { get { return ((_fileAttributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) && _targetPaths.Any(e => e[0] == 'L'); } }

    public FileVersionInfo(FileVersionKey key, FileAttributes fileAttributes, DateTime creationTime, string[] targets, string[] streamNames, string sddl, StorageFormat storageFormat = StorageFormat.Normal, bool mountPoint = false)
      : base(((fileAttributes & FileAttributes.Directory) == FileAttributes.Directory) ? PathUtilities.GetSuffixedPathName(key.FullName) : PathUtilities.GetCleanPathName(key.FullName), key.FileLength, key.ModificationTime, key.Checksum)
    {
      _fileAttributes = fileAttributes;
      _creationTime = creationTime;
      _sddl = sddl;
      _storageFormat = storageFormat;
      // IsDirectory comes from the base class, which is already constructed at this point.
      _targetPaths = CalcTargetsAndStreamNames(IsDirectory, (_fileAttributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint, targets, streamNames, mountPoint);
    }

    internal FileVersionInfo(FileVersionKey key, FileAttributes fileAttributes, DateTime creationTime, string targetsAndStreamNames, string sddl, StorageFormat storageFormat = StorageFormat.Normal)
      : base(((fileAttributes & FileAttributes.Directory) == FileAttributes.Directory) ? PathUtilities.GetSuffixedPathName(key.FullName) : PathUtilities.GetCleanPathName(key.FullName), key.FileLength, key.ModificationTime, key.Checksum)
    {
      _fileAttributes = fileAttributes;
      _creationTime = creationTime;
      _sddl = sddl;
      _storageFormat = storageFormat;
      // A null or empty string gives an empty list, so every tag filter returns nothing.
      _targetPaths = string.IsNullOrEmpty(targetsAndStreamNames) ? new string[0] : targetsAndStreamNames.Split('?');
    }

    /// <summary>
    /// Starts with length zero and grows only when a bit is set.
    /// </summary>
    private readonly BitArray _indexUsage = new BitArray(0);

    public bool IsIndexUsed(int index)
    {
      ArgumentChecker.CheckRange(index, 0, int.MaxValue, "index");

      // Indexes past the end count as unused.
      if (index >= _indexUsage.Length)
        return false;
      return _indexUsage[index];
    }

    public void SetIndexUsed(int index, bool used)
    {
      ArgumentChecker.CheckRange(index, 0, int.MaxValue, "index");

      // Clearing a bit past the end does nothing; setting one grows the array to index + 1, so
      // setting index 9 on an empty set gives length 10.
      if (_indexUsage.Length <= index)
      {
        if (used)
          _indexUsage.Length = index + 1;
        else
          return;
      }
      _indexUsage[index] = used;
      // Clearing the last bit trims trailing false bits, so the length stays one past the highest
      // set bit, or 0.
      if (!used && _indexUsage.Length - 1 == index)
        ShrinkIndexUsage();
    }

    public string IndexUsageAsString
    {
      get
      {
        if (_indexUsage.Length <= 0)
          return null;

        // One byte per eight bits, rounded up: length 10 gives 2 bytes.
        var data = new byte[_indexUsage.Length > 0 ? (_indexUsage.Length - 1) / 8 + 1 : 0];
        _indexUsage.CopyTo(data, 0);
        return Convert.ToBase64String(data);
      }
      set
      {
        if (string.IsNullOrEmpty(value))
        {
          _indexUsage.Length = 0;
          return;
        }

        // Every decoded byte gives eight bits, so 2 bytes give 16 bits; the shrink below trims
        // them to the highest set bit.
        var indexUsage = new BitArray(Convert.FromBase64String(value));
        _indexUsage.Length = indexUsage.Length;
        // BitArray.Or requires equal lengths, so the readonly field is resized and cleared, then
        // combined.
        _indexUsage.SetAll(false);
        _indexUsage.Or(indexUsage);

        ShrinkIndexUsage();
      }
    }

    private void ShrinkIndexUsage()
    {
      int indexExclusive = _indexUsage.Length - 1;
      // Scans down to the highest set bit; if all bits are false, the length becomes 0.
      for (; indexExclusive >= 0 && !_indexUsage[indexExclusive]; indexExclusive--) ;
      _indexUsage.Length = indexExclusive + 1;
    }

    private static string[] CalcTargetsAndStreamNames(bool isDirectory, bool isReparsePoint, string[] targets, string[] streamNames, bool mountPoint)
    {
      // The HashSet drops duplicate tagged entries; null and empty inputs are skipped.
      HashSet<string> res = new HashSet<string>();
      if (targets != null)
      {
        foreach (var targetPath in targets)
        {
          if (!string.IsNullOrEmpty(targetPath))
          {
            // Directories get 'M' only as reparse points with mountPoint set and 'L' otherwise,
            // reparse-point files get 'L', and plain files get 'T'; every path first goes through
            // FilterOut with the same fixed string.
            if (isDirectory)
            {
              if (isReparsePoint)
              {
                if (mountPoint)
                  res.Add("M" + targetPath.FilterOut("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\"));
                else
                  res.Add("L" + targetPath.FilterOut("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\"));
              }
              else
              {
                res.Add("L" + targetPath.FilterOut("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\"));
              }
            }
            else if (isReparsePoint)
            {
              res.Add("L" + targetPath.FilterOut("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\"));
            }
            else
            {
              res.Add("T" + targetPath.FilterOut("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\"));
            }
          }
        }
      }
      if (streamNames != null)
      {
        foreach (var streamName in streamNames)
        {
          if (!string.IsNullOrEmpty(streamName))
            res.Add("S" + PathUtilities.GetFileName(streamName.FilterOut("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\"), true));
        }
      }
      return res.ToArray();
    }

    public override string ToString()
    {
      return ToString(null);
    }

    public string ToString(string format)
    {
      var checksumAsString = ChecksumString;
      // Three tab-separated fields in braces: the length, or "-" when negative; the modification
      // time as yyyy-MM-dd_HHmmss, or "-" for MinValue; and the checksum, or nothing. Length 42
      // with MinValue and no checksum gives "{42\t-\t}".
      var valueAsString = string.Format("{{{0}\t{1}\t{2}}}", (FileLength < 0 ? (object)"-" : FileLength), (ModificationTime.Equals(DateTime.MinValue) ? (object)"-" : ModificationTime.ToString("yyyy-MM-dd_HHmmss")), (checksumAsString == null ? string.Empty : checksumAsString));

      // "K" gives just the bracketed values; "S" pads the name to 64 columns and adds the storage
      // format; "T" adds the creation time; any other format, null included, gives the name and
      // the values.
      switch (format)
      {
        case "K":
          return string.Format("[{0}]", valueAsString);
        case "S":
          return string.Format("{0,-64}:{1}/[{2}]", FullName, valueAsString, StorageFormat);
        case "T":
          return string.Format("{0,-64}:{1}#{2}]", FullName, valueAsString, CreationTime.ToString("yyyy-MM-dd_HHmmss"));
        default:
          return string.Format("{0,-64}{1}]", FullName, valueAsString);
      }
    }
  }
}
