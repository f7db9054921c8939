/*
 * Defines byte size units numbered upward from Byte at zero, one step per unit, and the first,
 * middle and last positions in a range.
 */
namespace GardeNo.Utilities {
    /// <summary>Units for byte sizes.</summary>
    public enum ByteUnit {
        Byte = 0,
        Kilobyte = 1,
        Megabyte = 2,
        Gigabyte = 3,
        Terabyte = 4,
        Petabyte = 5,
        Exabyte = 6,
        Zettabyte = 7,
        Yottabyte = 8,
    }

    /// <summary>Position within a range.</summary>
    public enum ForRange {
        First = 0,
        Mid = 1,
        Last = 2,
    }
}
