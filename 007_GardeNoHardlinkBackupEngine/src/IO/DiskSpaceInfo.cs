/*
 * An immutable, serializable snapshot of one drive's space and cluster figures, passed in by the
 * constructor. ToString gives the drive name, and ClusterSize is derived from the two sector
 * figures.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.IO
{
	[Serializable]
	public sealed class DiskSpaceInfo : IDiskSpaceInfo
	{
		public DiskSpaceInfo(string drivePath, long freeBytesAvailable, long totalNumberOfBytes, long totalNumberOfFreeBytes, int sectorsPerCluster, int bytesPerSector, int numberOfFreeClusters, long totalNumberOfClusters)
		{
			ArgumentChecker.CheckNotNull(drivePath, "drivePath");
			// The field named driveName holds the drivePath argument, which must not be null.
			this.driveName = drivePath;
			this.freeBytesAvailable = freeBytesAvailable;
			this.totalNumberOfBytes = totalNumberOfBytes;
			this.totalNumberOfFreeBytes = totalNumberOfFreeBytes;
			this.sectorsPerCluster = sectorsPerCluster;
			this.bytesPerSector = bytesPerSector;
			this.numberOfFreeClusters = numberOfFreeClusters;
			this.totalNumberOfClusters = totalNumberOfClusters;
		}

		public override string ToString()
		{
			return this.DriveName;
		}

		/// <summary>
		/// The product is computed in int and then widened to long. For example, 8 sectors × 512
		/// bytes gives 4096.
		/// </summary>
		public long ClusterSize
		{
			get
			{
				return this.SectorsPerCluster*this.BytesPerSector;
			}
		}

		public string DriveName
		{
			get
			{
				return this.driveName;
			}
		}

		public long FreeBytesAvailable
		{
			get
			{
				return this.freeBytesAvailable;
			}
		}

		public long TotalNumberOfBytes
		{
			get
			{
				return this.totalNumberOfBytes;
			}
		}

		public long TotalNumberOfFreeBytes
		{
			get
			{
				return this.totalNumberOfFreeBytes;
			}
		}

		public int BytesPerSector
		{
			get
			{
				return this.bytesPerSector;
			}
		}

		public int NumberOfFreeClusters
		{
			get
			{
				return this.numberOfFreeClusters;
			}
		}

		public int SectorsPerCluster
		{
			get
			{
				return this.sectorsPerCluster;
			}
		}

		public long TotalNumberOfClusters
		{
			get
			{
				return this.totalNumberOfClusters;
			}
		}

		private readonly string driveName;
		private readonly long freeBytesAvailable;
		private readonly long totalNumberOfBytes;
		private readonly long totalNumberOfFreeBytes;
		private readonly int bytesPerSector;
		private readonly int numberOfFreeClusters;
		private readonly int sectorsPerCluster;
		private readonly long totalNumberOfClusters;
	}
}
