/*
 * Wraps the first 512 bytes of a disk and reads the classic master boot record layout from them:
 * 440 bytes of boot code, a 4-byte disk signature at offset 440, and four 16-byte partition
 * entries starting at offset 446. Construction rejects buffers shorter than 512 bytes or without
 * the boot signature. Every getter reads the stored array on demand. Each Partition wraps a copied
 * 16-byte entry and decodes its status, type, CHS start and end, and little-endian LBA start and
 * length.
 */
#region Using Directives

using System;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

#endregion

namespace GardeNo.HardlinkBackup.Engine.IO.Raw
  {
  public class MBR
    {
    public const UInt16 MBR_SIGNATURE = 0xAA55;
    /// <summary>
    /// The caller's array is kept as given, not copied, so later changes to it show through every
    /// getter.
    /// </summary>
    private readonly Byte[] m_sector0;

    public MBR(Byte[] data)
      {
      ArgumentChecker.CheckNotNull(data, "data == null");
      ArgumentChecker.CheckTrue(data.Length >= 512, "data.Length >= 512", new object[] {});
      m_sector0 = data;

      // Runs after m_sector0 is assigned because MBRSignature reads from it.
      ArgumentChecker.CheckTrue(MBRSignature==MBR_SIGNATURE, "MBRSignature==MBR_SIGNATURE", new object[] {});
      }

    public Byte[] Bootloader
      {
      get
        {
        Byte[] bootloader = new Byte[440];
        // Returns a fresh copy, so callers cannot alter the stored sector through it.
        Array.Copy(m_sector0, 0, bootloader, 0, bootloader.Length);
        return bootloader;
        }
      }

    public Byte[] DiskSignature
      {
      get
        {
        Byte[] diskSignature = new Byte[4];
        Array.Copy(m_sector0, 440, diskSignature, 0, diskSignature.Length);
        return diskSignature;
        }
      }

    public UInt16 MBRSignature
      {
      // Little-endian read of bytes 510 and 511: byte 510 = 0x55 and byte 511 = 0xAA give 0xAA55.
      get {return (UInt16)((m_sector0[511] << 8) | m_sector0[510]);}
      }

    public Partition[] Partitions
      {
      get
        {
        // Always returns four entries, including unused slots, which decode as Empty when their
        // type byte is zero. Entries sit at offsets 446, 462, 478 and 494, and each gets its own
        // 16-byte copy.
        Partition[] partitions=new Partition[4];

        int offset = 446;
        byte[] buffer = new byte[16];

        Array.Copy(m_sector0, offset, buffer, 0, buffer.Length);
        partitions[0] = new Partition(buffer);

        offset+=16;
        buffer = new byte[16];
        Array.Copy(m_sector0, offset, buffer, 0, buffer.Length);
        partitions[1] = new Partition(buffer);

        offset+=16;
        buffer = new byte[16];
        Array.Copy(m_sector0, offset, buffer, 0, buffer.Length);
        partitions[2] = new Partition(buffer);

        offset+=16;
        buffer = new byte[16];
        Array.Copy(m_sector0, offset, buffer, 0, buffer.Length);
        partitions[3] = new Partition(buffer);

        return partitions;
        }
      }

    public override string ToString()
      {
      return string.Format(
        "{0}", Partitions.ToString(", ")
        );
      }

    public enum PartitionType:byte
      {
      Empty=0x00, //(000) Empty
      FAT12=0x01, //(001) FAT12
      FAT16=0x04, //(004) FAT16
      ExtendedPartition=0x05, //(005) Extended partition
      FAT16_32=0x06, //(006) FAT16 (32 M-2 Gigabyte) or (city? 2.0+ BIGFAT)
      NTFS=0x07, //(007) NTFS or HPFS (ifs: OS/2 High Performance File System)
      FAT32=0x0B, //(011) FAT32
      FAT32_LBA=0x0C, //(012) FAT32 with LBA
      FAT16_LBA=0x0E, //(014) FAT16 with LBA[7]
      ExtendedPartitionLBA=0x0F, //(015) Extended partition with LBA[7]
      OEM=0x12, //(018) OEM partition
      WindowsREHidden=0x27, //(039) Windows RE hidden partitions
      DynamicDisk=0x42, //(066) Dynamic disk storage
      LinuxSwap=0x82, //(130) Linux Swap
      LinuxNative=0x83, //(131) Linux Native Partition
      LinuxLVM=0x8E, //(142) Linux LVM Partition
      FreeBSD=0xA5, //(165) FreeBSD or BSD/386 os/vendor format.
      OpenBSD=0xA6, //(166) OpenBSD format.
      NetBSD=0xA9, //(169) NetBSD format.
      LegacyMBR=0xEE, //(238) Legacy MBR indicating that there is an EFI partition on the disk
      EFI=0xEF, //(239) EFI partition
      }

    public class Partition
      {
      /// <summary>
      /// Receives one 16-byte table entry, not a whole sector.
      /// </summary>
      internal Partition(byte[] entry)
        {
        Entry=entry;
        }
      private byte[] Entry {get; set;}

      public Boolean Bootable
        {
        get {return Entry[0]==0x80;}
        }


      public PartitionType PartitionType
        {
        // Type bytes not named in PartitionType still cast, giving an unnamed enum value.
        get {return (PartitionType)Entry[4];}
        }

      public Byte StartHeads
        {
        get {return Entry[1];}
        }

      public Byte StartSectors
        {
        get {return (Byte)(Entry[2] & 0x3F);}
        }

      public UInt16 StartCylinder
        {
        // The 10-bit cylinder takes its top two bits from bits 6-7 of byte 2. Example: byte 2 =
        // 0xC1 and byte 3 = 0x05 give StartSectors 1 and cylinder (0xC0 << 2) | 5 = 773.
        get {return (UInt16)((Entry[2] & 0xC0) << 2 | Entry[3]);}
        }

      public Byte EndHeads
        {
        get {return Entry[5];}
        }

      public Byte EndSectors
        {
        get {return (Byte)(Entry[6] & 0x3F);}
        }

      public UInt16 EndCylinder
        {
        get {return (UInt16)((Entry[6] & 0xC0) << 2 | Entry[7]);}
        }

      public UInt32 StartSector
        {
        // Little-endian 32-bit LBA. Example: bytes 00 08 00 00 give 2048.
        get {return (UInt32)(Entry[8] | (Entry[9] << 8) | (Entry[10] << 16) | (Entry[11] << 24));}
        }

      public UInt32 SectorLength
        {
        get {return (UInt32)(Entry[12] | (Entry[13] << 8) | (Entry[14] << 16) | (Entry[15] << 24));}
        }

      public override string ToString()
        {
        // Each CHS part is zero-padded to three digits, e.g. 000-032-033.
        string startPos=string.Format("{0:D3}-{1:D3}-{2:D3}", StartCylinder, StartHeads, StartSectors);
        string endPos=string.Format("{0:D3}-{1:D3}-{2:D3}", EndCylinder, EndHeads, EndSectors);
        return string.Format("[{0}]{1}{2}..{3},{5}s", this.PartitionType, Bootable?"#":string.Empty, startPos, endPos, StartSector, SectorLength);
        }
      }
    }
  }
