/*
 * Gives free and total space of a drive in bytes and clusters, along with the sector and cluster
 * geometry that relates the two.
 */
namespace GardeNo.HardlinkBackup.Engine.IO
{
    public interface IDiskSpaceInfo
    {
        long ClusterSize { get; }
        string DriveName { get; }
        long FreeBytesAvailable { get; }
        long TotalNumberOfBytes { get; }
        long TotalNumberOfFreeBytes { get; }
        int BytesPerSector { get; }
        int NumberOfFreeClusters { get; }
        int SectorsPerCluster { get; }
        long TotalNumberOfClusters { get; }
    }
}
