using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace GardeNo.Utilities.Serialization {
   public static class StreamExtension {
      #region Serialize Wrappers
      /// <summary>
      /// Serialize the given object to a stream, prefixed with its length.  This makes
      /// it easier to enclose multiple serialized objects with all state being contained 
      /// in the encapsulating stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="obj">The object to write.</param>
      /// <returns>Number of bytes written to the stream (length of object + 4)</returns>
      public static int SerializeWithLengthInfo(this Stream outStream, Object obj) {
         ArgumentChecker.CheckNotNull(outStream, "outStream");

         // We'll keep the serialized version in memory until we can calculate the
         // length -- then we'll write it out.  We could potentially be smarter 
         // by allowing for a seek-back of the stream, but I don't like to assume
         // that the passed-in stream is necessarily seekable.  *sigh*
         using (MemoryStream memoryStream = new MemoryStream()) {
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(memoryStream, obj);
            int length = (int)memoryStream.Length;
            Write(outStream, length);
            outStream.Write(memoryStream.GetBuffer(), 0, length);
            return length + 4;
         }
      }

      /// <summary>
      /// Read an object from the stream, expecting a 4 byte length field prefix.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      public static object DeserializeWithLengthInfo(this Stream inStream) {
         ArgumentChecker.CheckNotNull(inStream, "inStream");
         int length = ReadInt32(inStream);

         byte[] buf = new byte[length];
         int pos = 0;
         while (pos < length) {
            int read = inStream.Read(buf, pos, length - pos);
            if (read == 0)
               throw new EndOfStreamException();
            pos += read;
         }

         using (MemoryStream memStream = new MemoryStream(buf)) {
            BinaryFormatter formatter = new BinaryFormatter();
            return formatter.Deserialize(memStream);
         }
      }
      #endregion Serialize Wrappers

      #region WriteWrappers
      /// <summary>
      /// Write the given character to the stream.  The character must not
      /// be a surrogate -- it has to fit in two bytes, given the encoding.
      /// The encoding defaults to UTF8.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="ch">The character to write.</param>
      /// <param name="encoding">The encoding to use. UTF8 is used if this parameter is null.</param>
      public static void Write(this Stream outStream, char ch, Encoding encoding = null) {
         ArgumentChecker.CheckNotNull(outStream, "outStream");
         if (char.IsSurrogate(ch))
            throw new ArgumentException("String must not be a surrogate pair.");
         char[] charBuf = new char[1];
         charBuf[0] = ch;
         byte[] byteBuf = ((encoding == null) ? Encoding.UTF8 : encoding).GetBytes(charBuf, 0, 1);
         outStream.Write(byteBuf, 0, byteBuf.Length);
      }

      /// <summary>
      /// Encode and write a char array in the given encoding.  If no encoding
      /// is given, UTF8 is used.  The string may be arbitrarily large;
      /// there is no maximum length.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="chars">The character array to write</param>
      /// <param name="encoding">The encoding to use. UTF8 is used if this parameter is null.</param>
      public static void Write(this Stream outStream, char[] chars, Encoding encoding = null) {
         ArgumentChecker.CheckNotNull(outStream, "outStream");
         ArgumentChecker.CheckNotNull(chars, "chars");
         byte[] charBuf = ((encoding == null) ? Encoding.UTF8 : encoding).GetBytes(chars, 0, chars.Length);
         outStream.Write(charBuf, 0, charBuf.Length);
      }

      /// <summary>
      /// Encode and write a char array in the given encoding.  If no encoding
      /// is given, UTF8 is used.  The string may be arbitrarily large;
      /// there is no maximum length.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="chars">The char array holding the characters to write.</param>
      /// <param name="index">The index into the array to write from.</param>
      /// <param name="count">The number of characters to write.</param>
      /// <param name="encoding">The encoding to use. UTF8 is used if this parameter is null.</param>
      public static void Write(this Stream outStream, char[] chars, int index, int count, Encoding encoding = null) {
         ArgumentChecker.CheckNotNull(outStream, "outStream");
         ArgumentChecker.CheckNotNull(chars, "chars");
         byte[] charBuf = ((encoding == null) ? Encoding.UTF8 : encoding).GetBytes(chars, index, count);
         outStream.Write(charBuf, 0, charBuf.Length);
      }

      public static void Write(this Stream outStream, double value) {
         unchecked {
            byte[] buffer = new byte[8];
            ulong temp = (ulong)BitConverter.DoubleToInt64Bits(value);
            buffer[0] = (byte)temp;
            buffer[1] = (byte)(temp >> 8);
            buffer[2] = (byte)(temp >> 16);
            buffer[3] = (byte)(temp >> 24);
            buffer[4] = (byte)(temp >> 32);
            buffer[5] = (byte)(temp >> 40);
            buffer[6] = (byte)(temp >> 48);
            buffer[7] = (byte)(temp >> 56);
            outStream.Write(buffer, 0, 8);
         }
      }

      /// <summary>
      /// Write a 16 bit integer to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The signed 16 bit integer to write.</param>
      public static void Write(this Stream outStream, short value) {
         unchecked {
            byte[] buffer = new byte[2];
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            outStream.Write(buffer, 0, 2);
         }
      }

      /// <summary>
      /// Write a 16 bit unsigned integer to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The unsigned 16 bit integer to write.</param>
      public static void Write(this Stream outStream, ushort value) {
         unchecked {
            byte[] buffer = new byte[2];
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            outStream.Write(buffer, 0, 2);
         }
      }

      /// <summary>
      /// Write a 32 bit integer to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The signed 32 bit integer to write.</param>
      public static void Write(this Stream outStream, int value) {
         unchecked {
            byte[] buffer = new byte[4];
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            buffer[2] = (byte)(value >> 16);
            buffer[3] = (byte)(value >> 24);
            outStream.Write(buffer, 0, 4);
         }
      }

      /// <summary>
      /// Write an unsigned 32 bit integer to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The unsigned 32 bit integer to write.</param>
      public static void Write(this Stream outStream, uint value) {
         unchecked {
            byte[] buffer = new byte[4];
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            buffer[2] = (byte)(value >> 16);
            buffer[3] = (byte)(value >> 24);
            outStream.Write(buffer, 0, 4);
         }
      }

      /// <summary>
      /// Write a signed 64 bit integer to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The signed 64 bit integer to write.</param>
      public static void Write(this Stream outStream, long value) {
         unchecked {
            byte[] buffer = new byte[8];
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            buffer[2] = (byte)(value >> 16);
            buffer[3] = (byte)(value >> 24);
            buffer[4] = (byte)(value >> 32);
            buffer[5] = (byte)(value >> 40);
            buffer[6] = (byte)(value >> 48);
            buffer[7] = (byte)(value >> 56);
            outStream.Write(buffer, 0, 8);
         }
      }

      /// <summary>
      /// Write an unsigned 64 bit integer to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The unsigned 64 bit integer to write.</param>
      public static void Write(this Stream outStream, ulong value) {
         unchecked {
            byte[] buffer = new byte[8];
            buffer[0] = (byte)value;
            buffer[1] = (byte)(value >> 8);
            buffer[2] = (byte)(value >> 16);
            buffer[3] = (byte)(value >> 24);
            buffer[4] = (byte)(value >> 32);
            buffer[5] = (byte)(value >> 40);
            buffer[6] = (byte)(value >> 48);
            buffer[7] = (byte)(value >> 56);
            outStream.Write(buffer, 0, 8);
         }
      }

      /// <summary>
      /// Write a floating point (single precision) number to the stream.
      /// </summary>
      /// <param name="outStream">The stream to write to.</param>
      /// <param name="value">The single precision floating point number to write.</param>
      public static void Write(this Stream outStream, float value) {
         unchecked {
            byte[] buffer = new byte[8];
            uint temp = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            buffer[0] = (byte)temp;
            buffer[1] = (byte)(temp >> 8);
            buffer[2] = (byte)(temp >> 16);
            buffer[3] = (byte)(temp >> 24);
            outStream.Write(buffer, 0, 4);
         }
      }
      #endregion WriteWrappers

      #region Read Wrappers
      /// <summary>
      /// Read a buffer of the specified length from the stream.  If the
      /// stream is at EOF before this many bytes can be read, an EndOfStreamException
      /// is thrown.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <param name="numBytes">The number of bytes to read.</param>
      /// <returns>A buffer containing the bytes read.</returns>
      public static byte[] ReadBuffer(this Stream inStream, int numBytes) {
         byte[] buffer = new byte[numBytes];
         int totalBytes = 0;
         int bytesRead  = 0;
         do {
            bytesRead = inStream.Read(buffer, totalBytes, numBytes - totalBytes);
            if (bytesRead == 0)
               throw new EndOfStreamException();
            totalBytes += bytesRead;
         } while (totalBytes < numBytes);
         return buffer;
      }

      /// <summary>
      /// Read a 16 bit signed integer from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The 16 bit signed integer.</returns>
      public static short ReadInt16(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 2);
         unchecked {
            return (short)(buffer[0] | buffer[1] << 8);
         }
      }

      /// <summary>
      /// Read a 16 bit unsigned integer from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The 16 bit unsigned integer.</returns>
      public static ushort ReadUInt16(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 2);
         unchecked {
            return (ushort)(buffer[0] | buffer[1] << 8);
         }
      }

      /// <summary>
      /// Read a 32 bit signed integer from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The 32 bit signed integer.</returns>
      public static int ReadInt32(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 4);
         unchecked {
            return (int)(buffer[0] | buffer[1] << 8 |
                                     buffer[2] << 16 | buffer[3] << 24);
         }
      }

      /// <summary>
      /// Read a 32 bit unsigned integer from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The 32 bit unsigned integer.</returns>
      public static uint ReadUInt32(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 4);
         unchecked {
            return (uint)(buffer[0] | (uint)buffer[1] << 8 |
                                     (uint)buffer[2] << 16 | (uint)buffer[3] << 24);
         }
      }

      /// <summary>
      /// Read a 64 bit signed integer from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The 64 bit signed integer.</returns>
      public static long ReadInt64(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 8);
         unchecked {
            uint lo = (uint)(buffer[0] | (uint)buffer[1] << 8 |
                                        (uint)buffer[2] << 16 | (uint)buffer[3] << 24);
            uint hi = (uint)(buffer[4] | (uint)buffer[5] << 8 |
                                        (uint)buffer[6] << 16 | (uint)buffer[7] << 24);

            return ((long)hi) << 32 | lo;
         }
      }

      /// <summary>
      /// Read a 64 bit unsigned integer from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The 64 bit unsigned integer.</returns>
      public static ulong ReadUInt64(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 8);
         unchecked {
            uint lo = (uint)(buffer[0] | (uint)buffer[1] << 8 |
                                        (uint)buffer[2] << 16 | (uint)buffer[3] << 24);
            uint hi = (uint)(buffer[4] | (uint)buffer[5] << 8 |
                                        (uint)buffer[6] << 16 | (uint)buffer[7] << 24);

            return ((ulong)hi) << 32 | lo;
         }
      }

      /// <summary>
      /// Read a floating point value from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The floating point value.</returns>
      public static float ReadSingle(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 4);
         unchecked {
            uint val = (uint)(buffer[0] | buffer[1] << 8 |
                                         buffer[2] << 16 | buffer[3] << 24);
            return BitConverter.ToSingle(BitConverter.GetBytes(val), 0);
         }
      }

      /// <summary>
      /// Read a double precision floating point value from the stream.
      /// </summary>
      /// <param name="inStream">The stream to read from.</param>
      /// <returns>The double precision floating point value.</returns>
      public static double ReadDouble(this Stream inStream) {
         byte[] buffer = ReadBuffer(inStream, 8);
         unchecked {
            uint lo = (uint)(buffer[0] | (uint)buffer[1] << 8 |
                                        (uint)buffer[2] << 16 | (uint)buffer[3] << 24);
            uint hi = (uint)(buffer[4] | (uint)buffer[5] << 8 |
                                        (uint)buffer[6] << 16 | (uint)buffer[7] << 24);

            ulong qu = (ulong)hi << 32 | lo;

            return BitConverter.Int64BitsToDouble((long)qu);
         }
      }
      #endregion Read Wrappers
   }
}
