using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index
{
	/// <summary>
	/// Klasse erwingt für identische Dateien die gleiche Checksumme.
	/// </summary>
	public class ChecksumCache
	{
		/// <summary>
		/// Legt die maximale Anzahl verschiedener Quelldateien fest, deren Checksumme von GetChecksumFor zurückgegeben wird.
		/// </summary>
		private int m_maxCacheSize = 50000;

		/// <summary>
		/// Enthält die gecachetden Checksummen. 
		/// </summary>
		private readonly SortedDictionary<string, byte[]> m_checksumCache = new SortedDictionary<string, byte[]>();

		/// <summary>
		/// Returns the checksum and deletes it, so a second call with the same name and size
		/// returns null.
		/// </summary>
		public byte[] RemoveChecksumFor(string name, long fileSize)
		{
			lock (m_checksumCache)
			{
				string cached = GetCacheString(name, fileSize);

				byte[] checksum;
				if (m_checksumCache.TryGetValue(cached, out checksum))
				{
					m_checksumCache.Remove(cached);
					return checksum;
				}

				return null;
			}
		}

		public byte[] GetChecksumFor(string name, long fileSize)
		{
			lock (m_checksumCache)
			{
				string cached = GetCacheString(name, fileSize);

				byte[] checksum;
				if (m_checksumCache.TryGetValue(cached, out checksum))
				{
					return checksum;
				}

				return null;
			}
		}

		public void RegisterChecksumFor(string name, long fileSize, byte[] checksum)
		{
			ArgumentChecker.CheckNotNull(checksum, nameof(checksum));

			lock (m_checksumCache)
			{
				var key = GetCacheString(name, fileSize);

				// A duplicate key overwrites the earlier checksum instead of throwing.
				if (m_checksumCache.ContainsKey(key))
				{
					m_checksumCache[key] = checksum;
				}
				else
				{
					m_checksumCache.Add(key, checksum);
				}

				// Trimming runs after each insert, under the same lock.
				MaintainCache();
			}
		}

		private string GetCacheString(string filename, long size)
		{
			ArgumentChecker.CheckNotEmpty(filename, nameof(filename));
			// The size is part of the key, so the same name with another length misses. Example:
			// 1048576 and "a.txt" give "1048576:a.txt".
			return $"{size}:{filename}";
		}

		/// <summary>Legt die maximale Anzahl der gecachten Checksummen fest. (Standard: 50.000)</summary>
		public int MaxCacheSize
		{
			get { return m_maxCacheSize; }
			set { m_maxCacheSize = value; }
		}

		/// <summary>Löscht alle gecachten Checksummen.</summary>
		public void Clear()
		{
			lock (m_checksumCache)
			{
				m_checksumCache.Clear();
			}
		}

		/// <summary>Verwaltet den Inhalt des Cache, entfernt zuviel gecachte Einträge, usw. siehe <see cref="MaxCacheSize"/></summary>
		public void MaintainCache()
		{
			lock (m_checksumCache)
			{
				// Evicts the first key in the dictionary's sort order, not the oldest entry. A
				// MaxCacheSize of 0 or less empties the cache.
				while (m_checksumCache.Count > MaxCacheSize)
				{
					m_checksumCache.Remove(System.Linq.Enumerable.First(m_checksumCache).Key);
				}
			}
		}
	}
}
