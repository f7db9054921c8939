/*
 * Keeps the index of archived file versions in a Sop ObjectServer file, index.bin, inside the data
 * store directory, using two sorted stores. One store maps a file's full name to a '|'-joined list
 * of raw version keys. The other maps each raw key to an IndexFileVersionInfo record holding
 * attributes, creation time, SDDL, targets and storage format. The FileVersionKey indexer updates
 * both stores together, and the string indexer reads them back as FileVersions, so the path list
 * matches the records as long as writes go through that indexer. Dispose commits before closing
 * the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using GardeNo.Utilities;
using Sop;
using Sop.Persistence;

namespace GardeNo.HardlinkBackup.Engine.DS
{
  /// <summary>
  /// Index database which stores all file version informations.
  /// </summary>
  public class DataStoreIndex : IDisposable
  {
    public const string DEFAULT_INDEX_FILENAME = "index.bin";

    private readonly ObjectServer _os;
    /// <summary>
    /// Each value holds raw version keys joined by '|', such as "k1|k2".
    /// </summary>
    private readonly ISortedDictionary<string /*absolute file path*/, string /*file versions*/> _normalizedFilePathToFileVersionKeysMap;
    private readonly ISortedDictionary<string /*file version key*/, IndexFileVersionInfo> _fileVersionKeyToIndexFileVersionInfoMap;

    public DataStoreIndex(string dataStoreDirPath)
    {
      ArgumentChecker.CheckNotNull(dataStoreDirPath, "dataStoreDirPath");

      _os = new ObjectServer(PathUtilities.CombinePaths(dataStoreDirPath, DEFAULT_INDEX_FILENAME), false);
      // The store names select which stored data is read, so an existing index needs the same
      // names.
      _normalizedFilePathToFileVersionKeysMap = _os.StoreNavigator.GetStore<string, string>("dsigp");
      _fileVersionKeyToIndexFileVersionInfoMap = _os.StoreNavigator.GetStore<string, IndexFileVersionInfo>("dsiv");
    }

    public void Dispose()
    {
      _os.Commit();
      _os.Close();
      _os.Dispose();
    }

    private static readonly FileVersionKey[] EMPTY_VERSION_KEYS = new FileVersionKey[0];

    public IEnumerable<FileVersionKey> GetFileVersionKeys(string fullName)
    {
      ArgumentChecker.CheckNotNull(fullName, "fullName");

      // An empty name returns an empty set without a lookup.
      if (string.IsNullOrEmpty(fullName))
        return EMPTY_VERSION_KEYS;

      string fileVersionKeysAsString = _normalizedFilePathToFileVersionKeysMap[fullName];
      // A missing path counts as having no versions.
      if (fileVersionKeysAsString == null)
        return EMPTY_VERSION_KEYS;

      // "k1|k2" gives two keys, each paired with fullName; the Select runs only when the result is
      // enumerated.
      return fileVersionKeysAsString.Split('|').Select(e => FileVersionKey.FromRawVersionKey(fullName, e));
    }

    /// <summary>
    /// Replaces the whole stored key list for fullName; when the list is empty, the path entry is
    /// removed.
    /// </summary>
    private void SetFileVersionKeys(string fullName, IEnumerable<FileVersionKey> keys)
    {
      ArgumentChecker.CheckTrue(!string.IsNullOrEmpty(fullName), "fullName");
      ArgumentChecker.CheckNotNull(keys, "keys");

      StringBuilder result = new StringBuilder();
      foreach (FileVersionKey key in keys)
      {
        ArgumentChecker.CheckTrue(key.FullName.Equals(fullName), "full name of all keys must be the same as given full name");
        result.Append(key.RawVersionKey);
        result.Append('|');
      }

      // Drops the trailing '|'; Max keeps the length at 0 when no key was appended.
      result.Length = Math.Max(0, result.Length - 1);
      if (result.Length > 0)
      {
        string existingResult;
        if (_normalizedFilePathToFileVersionKeysMap.TryGetValue(fullName, out existingResult))
          _normalizedFilePathToFileVersionKeysMap[fullName] = result.ToString();
        else
          _normalizedFilePathToFileVersionKeysMap.Add(fullName, result.ToString());
      }
      else
      {
        _normalizedFilePathToFileVersionKeysMap.Remove(fullName, true);
      }
    }

    /// <summary>
    /// Appends keys to any existing list instead of replacing it; null keys change nothing.
    /// </summary>
    private void AddFileVersionKeys(string fullName, FileVersionKey[] keys)
    {
      ArgumentChecker.CheckTrue(!string.IsNullOrEmpty(fullName), "fullName");

      if (keys != null)
      {
        StringBuilder result = new StringBuilder();
        foreach (FileVersionKey key in keys)
        {
          ArgumentChecker.CheckTrue(key.FullName.Equals(fullName), "full name of all keys must be the same as given full name");
          result.Append(key.RawVersionKey);
          result.Append('|');
        }

        result.Length = Math.Max(0, result.Length - 1);
        string existingResult;
        // With "k1" already stored, adding k2 stores "k1|k2".
        if (_normalizedFilePathToFileVersionKeysMap.TryGetValue(fullName, out existingResult))
          _normalizedFilePathToFileVersionKeysMap[fullName] = existingResult + "|" + result.ToString();
        else
          _normalizedFilePathToFileVersionKeysMap.Add(fullName, result.ToString());
      }
    }

    public FileVersionInfo this[FileVersionKey key]
    {
      get
      {

        IndexFileVersionInfo indexFileVersionInfo;
        // Builds a new FileVersionInfo from the stored record, using the internal constructor that
        // splits the '?'-joined targets; an unknown key yields null.
        if (_fileVersionKeyToIndexFileVersionInfoMap.TryGetValue(key.RawKey, out indexFileVersionInfo))
          return new FileVersionInfo(key, indexFileVersionInfo.FileAttributes, indexFileVersionInfo.CreationTime, indexFileVersionInfo.Targets, indexFileVersionInfo.Sddl, indexFileVersionInfo.StorageFormat);
        return null;
      }
      set
      {
        // Assigning null deletes the record and removes the key from its path's list; if no keys
        // remain, SetFileVersionKeys removes the path entry.
        if (value == null)
        {
          _fileVersionKeyToIndexFileVersionInfoMap.Remove(key.RawKey, true);
          SetFileVersionKeys(key.FullName, GetFileVersionKeys(key.FullName).Where(e => !e.Equals(key)));
        }
        else
        {
          // Targets and stream names are flattened into one '?'-joined string.
          var entry = new IndexFileVersionInfo { FileAttributes = value.FileAttributes, CreationTime = value.CreationTime, Sddl = value.Sddl, Targets = value.GetPersistableTargetPathsAsString(), StorageFormat = value.StorageFormat };
          string rawArchiveVersionName = key.RawKey;
          // A known key only gets its record replaced, which keeps the path list free of duplicate
          // raw keys; a new key is also appended to the list.
          if (_fileVersionKeyToIndexFileVersionInfoMap.ContainsKey(rawArchiveVersionName))
            _fileVersionKeyToIndexFileVersionInfoMap[rawArchiveVersionName] = entry;
          else
          {
            _fileVersionKeyToIndexFileVersionInfoMap.Add(rawArchiveVersionName, entry);
            AddFileVersionKeys(key.FullName, new[] { key });
          }
        }
      }
    }

    public FileVersions this[string fullName]
    {
      get
      {
        if (!_normalizedFilePathToFileVersionKeysMap.ContainsKey(fullName))
          return null;
        // Returns null for an unknown path; keys whose record is missing are skipped.
        return new FileVersions(fullName, GetFileVersionKeys(fullName).Select(e => this[e]).Where(e => e != null));
      }
    }

    public void Add(FileVersionInfo fileVersionInfo)
    {
      ArgumentChecker.CheckNotNull(fileVersionInfo, "key");

      // FileVersionInfo is itself a FileVersionKey, so the info is stored under its own key.
      this[fileVersionInfo] = fileVersionInfo;
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(GetType().Name);
      sb.AppendLine(" [");
      // Walks the path store in sorted order with its cursor, and each entry is rendered through
      // the string indexer.
      bool cursorExists = _normalizedFilePathToFileVersionKeysMap.MoveFirst();
      while (cursorExists)
      {
        string normalizedFilePath = _normalizedFilePathToFileVersionKeysMap.CurrentKey;
        sb.Append("\t");
        sb.Append(this[normalizedFilePath].ToString());
        sb.AppendLine("}");
        cursorExists = _normalizedFilePathToFileVersionKeysMap.MoveNext();
      }
      sb.Append("]");
      return sb.ToString();
    }
  }
}
