/*
 * Encodes bytes as text of 32 symbols, five bits per character, and decodes such text back. Bits
 * are taken from the least significant end of each byte first, so a single byte becomes two
 * characters: its low five bits, then its high three. The decoder packs character indexes into an
 * integer at a growing bit offset and takes its low byte whenever eight or more bits are ready.
 */
using System;
using System.Text;

namespace GardeNo.Utilities.Serialization
{
    /// <summary>
    /// Base 32 encoding and decoding.
    /// </summary>
    public sealed class Base32 {

		/// <summary>
		/// Initializes a new instance of the <see cref="GardeNo.Utilities.Serialization.Base32"/> class.
		/// </summary>
        public Base32() { }

        private static string base32Chars = "abcdefghijklmnopqrstuvwxyz234567";

		/// <summary>
		/// Converts the array of bytes to its equivalent Base32 string representation.
		/// </summary>
		/// <returns>The equivalent Base32 encoded string.</returns>
		/// <param name="bytes">The byte array to encode.</param>
        public static string ToBase32String(byte[] bytes) {
            StringBuilder sb = new StringBuilder();
            byte index;
            // hi is the exclusive top bit position of the next five-bit group, counted from bit 0
            // of the current byte, so values above 8 reach into the next byte.
            int hi = 5;
            int i = 0;

            // For the single byte 0x41, hi 5 takes the low bits 00001, which gives index 1, and hi
            // becomes 10; then the top three bits 010 give index 2, and the input ends.
            while (i < bytes.Length) {
                if (hi > 8) {
                    index = (byte)(bytes[i++] >> (hi - 5));
                    if (i != bytes.Length) {
						// The bits that run past this byte are filled from the low bits of the
						// next byte, placed above the three taken from this one; at the last byte
						// they stay zero.
						index = (byte)(((byte)(bytes[i] << (16 - hi)) >> 3) | index);
					}
                    
					hi -= 3;
                }
                else if (hi == 8) {
                    index = (byte)(bytes[i++] >> 3);
                    hi -= 3;
                }
                else {
                    index = (byte)(((byte)(bytes[i] << (8 - hi)) >> 3));
                    hi += 5;
                }
                sb.Append(base32Chars[index]);
            }

            return sb.ToString();
        }

		/// <summary>
		/// Converts the specified Base32 string into an equivalent array of bytes.
		/// </summary>
		/// <returns>The equivalent array of bytes.</returns>
		/// <param name="str">The Base32 string to decode.</param>
        public static byte[] FromBase32String(string str) {
            // Five bits per character, rounded down: four characters carry 20 bits and give two
            // bytes, and trailing bits that do not fill a byte are dropped.
            int numBytes = str.Length * 5 / 8;
            byte[] bytes = new Byte[numBytes];

            str = str.ToLower();

            // check for tiny strings:
            if (str.Length < 3) {
                if (numBytes == 0) {
                    return bytes;
                }
                bytes[0] = (byte) (base32Chars.IndexOf(str[0]) | base32Chars.IndexOf(str[1]) << 5);
                return bytes;
            }

            int i = base32Chars.IndexOf(str[0]) | base32Chars.IndexOf(str[1]) << 5;
            // lowBit counts the valid bits held in i; after each byte is taken it drops by eight,
            // and characters are added at that offset until at least eight bits are ready again.
            int lowBit = 10;
            int index = 2;

            for (int j = 0; j < bytes.Length; j++) {
                bytes[j] = (byte)(i);
                i = i >> 8;
                lowBit -= 8;

                while (lowBit < 8 && index < str.Length) {
					i = (i | (base32Chars.IndexOf(str[index++]) << lowBit));
					lowBit += 5;
                }
            }
            return bytes;
        }
    }
}
