using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO {
	/// <summary>
	/// Big files options, which help you to control how to handle big files.
	/// </summary>
	[Serializable]
	[DataContract]
	[KnownType(typeof(ObservableCollection<Wildcard>))]
	[KnownType(typeof(string[]))]
	[XmlRoot(ElementName="bigfile")]
	public class BigFileOptionsTO : AbstractDeepTO, IEquatable<BigFileOptionsTO> {
		public const string DEFAULT_CALC_CHECKSUM_FILES = "*.tc";
		public const string DEFAULT_SHRED_FILES = "*.hdd, *.iso, *.ost, *.pst, *.qed, *.qcow, *.qcow2, *.tc, *.vdi, *.vhd, *.vhdx, *.vmdk";
		public const long DEFAULT_PARTITION_FILE_SIZE = 500L * 1024L * 1024L;

		public static readonly PropertyDefinition CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY = PropertyDefinition.Register<ObservableCollection<Wildcard>,BigFileOptionsTO>("ChecksumOnlyFilesWildcard", ()=>new ObservableCollection<Wildcard>(), "IsChecksumOnlyFiles", "ChecksumOnlyFiles", "ChecksumOnlyFilesAsString");
		public static readonly PropertyDefinition PARTITION_FILES_WILDCARD_PROPERTY = PropertyDefinition.Register<ObservableCollection<Wildcard>,BigFileOptionsTO>("PartitionFilesWildcard", ()=>new ObservableCollection<Wildcard>(), "IsPartitionFiles", "PartitionFiles", "PartitionFilesAsString");
		public static readonly PropertyDefinition PARTITION_FILES_MIN_SIZE_PROPERTY = PropertyDefinition.Register<long,BigFileOptionsTO>("PartitionFilesMinSize", DEFAULT_PARTITION_FILE_SIZE);

		/// <summary>
		/// Constructor.
		/// </summary>
		public BigFileOptionsTO() {
		}
		protected override void OnPropertyChanged(string propertyName) {
			base.OnPropertyChanged(propertyName);
			if (propertyName.StartsWith(CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY.PropertyName)) {
				FireDependendPropertyChanged(CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY);
			}
			if (propertyName.StartsWith(PARTITION_FILES_WILDCARD_PROPERTY.PropertyName)) {
				FireDependendPropertyChanged(PARTITION_FILES_WILDCARD_PROPERTY);
			}
		}

		/// <summary>
		/// An array of wildcards containing files, which shall only be checksumed, and are not part of normal backup process.
		/// </summary>
		[XmlIgnore]
		public IList<Wildcard> ChecksumOnlyFilesWildcard {
			get { return this.GetPropertyValue<ObservableCollection<Wildcard>>(CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY); }
		}

		/// <summary>
		/// List of patterns, which wild cards are created from. For serialization used only.
		/// </summary>
		[DataMember]
		[XmlArray(ElementName="checksumOnlyFiles")]
		[XmlArrayItem(ElementName="pattern", Type=typeof(string))]
		public string[] ChecksumOnlyFiles {
			get {
				string[] ret = (from x in this.ChecksumOnlyFilesWildcard select x.ToString()).ToArray();
				Array.Sort(ret);
				return ret;
			}
			set {
				this.ChecksumOnlyFilesWildcard.Clear();
				foreach (string item in value) {
					this.ChecksumOnlyFilesWildcard.Add(new Wildcard(item, RegexOptions.IgnoreCase));
				}
			}
		}

		/// <summary>
		/// Access <see cref="ChecksumOnlyFiles"/> as comma seperated string.
		/// </summary>
		[XmlIgnore]
		public string ChecksumOnlyFilesAsString {
			get {
				if (this.ChecksumOnlyFilesWildcard.Count > 0) {
					var filesStr = new StringBuilder();
					foreach (var f in this.ChecksumOnlyFilesWildcard) {
						filesStr.Append(f.ToString());
						filesStr.Append(", ");
					}
					return filesStr.ToString(0, filesStr.Length - 2);
				}
				return string.Empty;
			}
			set {
				if (string.IsNullOrEmpty(value)) {
					this.ChecksumOnlyFilesWildcard.Clear();
				} else {
					this.ChecksumOnlyFilesWildcard.Clear();
					foreach (var ext in value.Split(',', ';')) {
						this.ChecksumOnlyFilesWildcard.Add(new Wildcard(ext.Trim(), RegexOptions.IgnoreCase));
					}
				}
			}
		}

		/// <summary>
		/// Helper, whether or not to handle files as partition files.
		/// </summary>
		[XmlIgnore]
		public bool IsPartitionFiles {
			get {
				return this.PartitionFilesWildcard.Count > 0;
			}
			set {
				if (value == this.IsPartitionFiles)
					return;
				if (value) {
					this.PartitionFilesAsString = DEFAULT_SHRED_FILES;
				} else {
					this.PartitionFilesWildcard.Clear();
				}
			}
		}

		/// <summary>
		/// Wildcards of files, which shall be handled as partition files.
		/// </summary>
		[XmlIgnore]
		public IList<Wildcard> PartitionFilesWildcard {
			get { return this.GetPropertyValue<ObservableCollection<Wildcard>>(PARTITION_FILES_WILDCARD_PROPERTY); }
		}

		/// <summary>
		/// Helper, whether or not to checksum only files.
		/// </summary>
		[XmlIgnore]
		public bool IsChecksumOnlyFiles {
			get {
				return this.ChecksumOnlyFilesWildcard.Count > 0;
			}
			set {
				if (value == this.IsChecksumOnlyFiles)
					return;
				if (value) {
					this.ChecksumOnlyFilesAsString = BigFileOptionsTO.DEFAULT_CALC_CHECKSUM_FILES;
				} else {
					this.ChecksumOnlyFilesWildcard.Clear();
				}
			}
		}

		/// <summary>
		/// Checks if a file is to be checksumed only.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		/// <returns>True if file shall be to be checksumed only, false otherwise.</returns>
		public bool CheckIfFile2Checksum(string filePath) {
			ArgumentChecker.CheckNotNull(filePath, "filePath");
			var fileName = PathUtilities.GetFileName(filePath, true);
			return this.ChecksumOnlyFilesWildcard.Any(x => x.IsMatch(fileName));
		}

		/// <summary>
		/// List of patterns, which wild cards are created from. For serialization used only.
		/// </summary>
		[DataMember]
		[XmlArray(ElementName="partitionFiles")]
		[XmlArrayItem(ElementName="pattern", Type=typeof(string))]
		public string[] PartitionFiles {
			get {
				string[] ret = (from x in this.PartitionFilesWildcard select x.ToString()).ToArray();
				Array.Sort(ret);
				return ret;
			}
			set {
				this.PartitionFilesWildcard.Clear();
				foreach (string item in value) {
					this.PartitionFilesWildcard.Add(new Wildcard(item, RegexOptions.IgnoreCase));
				}
			}
		}

		/// <summary>
		/// Access to partition files wildcards as comma seperated string.
		/// </summary>
		[XmlIgnore]
		public string PartitionFilesAsString {
			get {
				if (this.PartitionFilesWildcard.Count > 0) {
					var filesStr = new StringBuilder();
					foreach (var f in this.PartitionFilesWildcard) {
						filesStr.Append(f.ToString());
						filesStr.Append(", ");
					}
					return filesStr.ToString(0, filesStr.Length - 2);
				}
				return string.Empty;
			}
			set {
				if (string.IsNullOrEmpty(value)) {
					this.PartitionFilesWildcard.Clear();
				} else {
					this.PartitionFilesWildcard.Clear();
					foreach (var ext in value.Split(',', ';')) {
						this.PartitionFilesWildcard.Add(new Wildcard(ext.Trim(), RegexOptions.IgnoreCase));
					}
				}
			}
		}

		/// <summary>
		/// Minimum file size to be considered for partitions.
		/// </summary>
		[DataMember]
		[XmlAttribute("partitionFilesMinSize")]
		public long PartitionFilesMinSize {
			get { return this.GetPropertyValue<long>(PARTITION_FILES_MIN_SIZE_PROPERTY); }
			set { this.SetPropertyValue(PARTITION_FILES_MIN_SIZE_PROPERTY, value); }
		}

		/// <summary>
		/// A file path, which shall be checked against partition files wildcards.
		/// </summary>
		/// <param name="filePath">The file path to be checked.</param>
		/// <param name="fileSize">The file size. Must be bigger or equal to <see cref="PartitionFilesMinSize"/>.</param>
		/// <returns>True if file is considered a partition file, false otherwise.</returns>
		public bool CheckIfFile2Partition(string filePath, long fileSize) {
			ArgumentChecker.CheckNotNull(filePath, "filePath");
			var fileName = PathUtilities.GetFileName(filePath, true);
			return fileSize >= this.PartitionFilesMinSize && this.PartitionFilesWildcard.Any(x => x.IsMatch(fileName));
		}

		public bool Equals(BigFileOptionsTO other) {
			return base.Equals(other);
		}
	}
}
