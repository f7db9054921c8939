namespace GardeNo.Utilities.Extensions
{
  /// <summary>
  /// Provides extensions to the base system number type classes.
  /// </summary>
  public static class IntExtension
  {
    /// <summary>
    /// Performs a rotation of the bits in the specified ulong.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="bits"></param>
    /// <returns></returns>
    public static ulong RotateLeft(this ulong original, int bits)
    {
      // C# masks shift counts to 0..63, so bits of 0 shifts right by 0 and returns the original.
      // Rotating 0x8000000000000001 left by 1 gives 0x3.
      return (original << bits) | (original >> (64 - bits));
    }

    /// <summary>
    /// Performs a rotation of the bits in the specified ulong.
    /// </summary>
    public static ulong RotateRight(this ulong original, int bits)
    {
      return (original >> bits) | (original << (64 - bits));
    }

    /// <summary>
    /// Reads 4 subsequent bytes from the byte array, starting at the passed position index, in little endian order and returns them
    /// as an ulong.
    /// </summary>
    /// <param name="bb"></param>
    /// <param name="pos"></param>
    /// <returns></returns>
    public static ulong GetUInt64(this byte[] bb, int pos)
    {
      // Only four bytes are read, so the result never exceeds uint.MaxValue, and pos through pos+3
      // must be in range. {1,0,0,0} at 0 gives 1.
      return (((uint) (bb[pos++] | (bb[pos++] << 8) | (bb[pos++] << 16) | (bb[pos++] << 24))));
    }
  }
}
