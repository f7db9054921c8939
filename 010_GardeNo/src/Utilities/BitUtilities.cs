using System;
using System.Collections.Generic;

namespace GardeNo.Utilities {
  /// <summary>
  /// Provides methods for bit manipulation
  /// </summary>
  public static class BitUtilities {
    /// <summary>
    /// Checks if the specified bit in the specifed integer value is set.
    /// </summary>
    /// <param name="data">The integer value that will be checked.</param>
    /// <param name="pos">The position of the bit to be checked.</param>
    /// <returns>True if the bit at the given position is set, otherwise false.</returns>
    public static bool IsBitSet(uint data, int pos) {
      // The argument check runs before the shift because C# masks an int shift count to its low 5
      // bits, so an unchecked position would silently wrap.
      ArgumentChecker.CheckRange(pos, 0, 32, "pos");
      // For example, data 0b1010 with pos 1 gives the mask 0b10 and returns true.
      return (data & (1u << pos)) != 0;
    }
    /// <summary>
    /// Checks if the specified bit in the specifed integer value is set.
    /// </summary>
    /// <param name="data">The integer value that will be checked.</param>
    /// <param name="pos">The position of the bit to be checked.</param>
    /// <returns>True if the bit at the given position is set, otherwise false.</returns>
    public static bool IsBitSet(int data, int pos) {
      ArgumentChecker.CheckRange(pos, 0, 32, "pos");
      return (data & (1 << pos)) != 0;
    }
    /// <summary>
    /// Checks if the specifed bit in the specified <see cref="byte"/> value is set.
    /// </summary>
    /// <param name="data">The <see cref="byte"/> value that will be checked.</param>
    /// <param name="pos">The position of the bit to be checked.</param>
    /// <returns>True if the bit at the given position is set, otherwise false.</returns>
    public static bool IsBitSet(byte data, int pos) {
      ArgumentChecker.CheckRange(pos, 0, 8, "pos");
      // The byte is widened to int, and the mask is a uint, so the comparison works on the wider
      // type.
      return (data & (1u << pos)) != 0;
    }

    /// <summary>
    /// Sets the specified bit in the specifed integer value.
    /// </summary>
    /// <param name="data">The integer value that will be set.</param>
    /// <param name="pos">The position of the bit to be set.</param>
    /// <param name="value">The value this bit shall be set.</param>
    /// <returns>The integer value with the specifed bit set. </returns>
    public static uint SetBit(uint data, int pos,bool value)  {
      ArgumentChecker.CheckRange(pos, 0, 32, "pos");
      uint msk = 1u<< pos;
      // The target bit is always cleared first, so a single OR sets it and a false value leaves it
      // cleared.
      data &= ~msk;
      if(value)
          data |= msk;
      return data;
    }
    /// <summary>
    /// Sets the specified bit in the specifed integer value.
    /// </summary>
    /// <param name="data">The integer value that will be set.</param>
    /// <param name="pos">The position of the bit to be set.</param>
    /// <param name="value">The value this bit shall be set.</param>
    /// <returns>The integer value with the specifed bit set. </returns>
    public static int SetBit(int data, int pos, bool value) {
      ArgumentChecker.CheckRange(pos, 0, 32, "pos");
      int msk = (1 << pos);
      data &= ~msk;
      if (value)
          data |= msk;
      return data;
    }
    /// <summary>
    /// Sets the specified bit in the specifed <see cref="byte"/> value.
    /// </summary>
    /// <param name="data">The <see cref="byte"/> value that will be set.</param>
    /// <param name="pos">The position of the bit to be set.</param>
    /// <param name="value">The value this bit shall be set.</param>
    /// <returns>The integer value with the specifed bit set.</returns>
    public static byte SetBit(byte data, int pos, bool value) {
      ArgumentChecker.CheckRange(pos, 0, 8, "pos");
      // For example, data 0x0F with pos 2 and value false gives 0x0B.
      byte msk = (byte)(1 << ((byte)pos));
      data = (byte)(data & ~msk);
      if(value)
          data = (byte)(data | msk);
      return data;
    }

    /// <summary>
    /// Merges the the given bits from the source data into the target data.
    /// </summary>
    /// <param name="data">The target bit-mask where selected bits should be modified..</param>
    /// <param name="positions">The bit-mask where those bits are switched on, which should be placed in target.</param>
    /// <param name="value">The value to be copied to the target under the given bit-positions. This value will be masked out by the positions bit-mask.</param>
    /// <returns>The resulting bit-mask.</returns>
    public static byte MergeBits(byte data, byte positions, byte value) {
      // Bits outside positions keep the value from data; bits inside come from value. For example,
      // data 0xF0, positions 0x3C and value 0x0F give 0xCC.
      data = (byte)(data & ~positions);
      data = (byte)(data | (value & positions));
      return data;
    }

    /// <summary>
    /// Merges the the given bits from the source data into the target data.
    /// </summary>
    /// <param name="data">The target bit-mask where selected bits should be modified..</param>
    /// <param name="positions">The bit-mask where those bits are switched on, which should be placed in target.</param>
    /// <param name="value">The value to be copied to the target under the given bit-positions. This value will be masked out by the positions bit-mask.</param>
    /// <returns>The resulting bit-mask.</returns>
    public static int MergeBits(int data, int positions, int value) {
      data &= ~positions;
      data |= (value & positions);
      return data;
    }

    /// <summary>
    /// Merges the the given bits from the source data into the target data.
    /// </summary>
    /// <param name="data">The target bit-mask where selected bits should be modified..</param>
    /// <param name="positions">The bit-mask where those bits are switched on, which should be placed in target.</param>
    /// <param name="value">The value to be copied to the target under the given bit-positions. This value will be masked out by the positions bit-mask.</param>
    /// <returns>The resulting bit-mask.</returns>
    public static uint MergeBits(uint data, uint positions, uint value) {
      data &= ~positions;
      data |= (value & positions);
      return data;
    }

    /// <summary>
    /// Converts a set of bit positions to a bitmask value.
    /// </summary>
    /// <param name="positions">The positions of the bits in the mask</param>
    /// <param name="offset">The offset, that should be added to the bit positions before they will be processed.</param>
    /// <returns>The <see cref="int"/> value holding the calculated bit mask. </returns>
    /// <exception cref="ArgumentNullException">If positions is null</exception>
    /// <exception cref="ArgumentOutOfRangeException">If any of the bit positions or the offset values are not within <see cref="int"/> range.</exception>
    public static int PositionsToBitMask(IEnumerable<int> positions,int offset =0) {
      var res = 0;
      // Every position plus offset goes through SetBit, so its range check applies to each one;
      // duplicate positions have no extra effect.
      foreach (var p in positions) {
        res = SetBit(res,p + offset,true);
      }
      return res;
    }

    /// <summary>
    /// Converts a set of bit positions to a bitmask value.
    /// </summary>
    /// <param name="positions">The positions of the bits in the mask</param>
    /// <param name="offset">The offset, that should be added to the bit positions before they will be processed.</param>
    /// <returns>The <see cref="int"/> value holding the calculated bit mask. </returns>
    /// <exception cref="ArgumentNullException">If positions is null</exception>
    /// <exception cref="ArgumentOutOfRangeException">If any of the bit positions or the offset values are not within <see cref="int"/> range.</exception>
    public static int PositionsToBitMask<T>(IEnumerable<T> positions, int offset = 0) where T : struct, IConvertible {      
      var res = 0;
      foreach (var p in positions) {
        // ToInt32(null) uses the default format provider, which lets enum values and other numeric
        // structs act as positions.
        res = SetBit(res,p.ToInt32(null) + offset,true);
      }
      return res;
    }

    /// <summary>
    /// Converts a bitmask value to the set of  bit positions.
    /// </summary>
    /// <param name="mask">The int value holding the bits</param>
    /// <param name="offset">The offset, that should be added to the bit position after each conversion.</param>
    /// <returns>An array holding the set bits of the specified mask. </returns>
    public static int[] BitMaskToPositions(int mask,int offset=0) {
      var res = new List<int>(32);
      // Positions come out in ascending order. For example, mask 0b101 with offset 1 gives [1, 3].
      for (var i = 0; i < 32; ++i) {
        if (!IsBitSet(mask, i)) continue;
        res.Add(i+offset);
      }
      return res.ToArray();
    }

    /// <summary>
    /// Converts a bitmask value to the set of  bit positions.
    /// </summary>
    /// <param name="mask">The int value holding the bits</param>
    /// <param name="offset">The offset, that should be added to the bit position after each conversion.</param>
    /// <returns>An array holding the set bits of the specified mask. </returns>
    public static int[] BitMaskToPositions(uint mask, int offset = 0) {
      var res = new List<int>(32);
      for (var i = 0; i < 32; ++i) {
        if (!IsBitSet(mask, i)) continue;
        res.Add(i + offset);
      }
      return res.ToArray();
    }
  }
}
