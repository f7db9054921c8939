/*
 * Estimates a position in the underlying stream for an XmlReader. It combines the base stream's
 * Position with private state read through reflection: the reader's line number and line position
 * offsets, and the StreamReader's charsUsed, charPos and char buffer length. Each PropertyInfo or
 * FieldInfo is looked up by name on the runtime type of the first object passed in. It is then
 * cached in a static field and reused by every later call.
 */
using System.IO;
using System.Reflection;
using System.Xml;

namespace GardeNo.Utilities.Serialization {
   /// <summary>
   /// Extensions for XmlReader used for deserialization.
   /// </summary>
   public static class XmlReaderExtensions {
      /// <summary>
      /// Cached reflection handles; each stays null until its getter first runs.
      /// </summary>
      private static PropertyInfo LineNumberOffset;
      private static PropertyInfo LinePositionOffset;

      private static FieldInfo charPosField;
      private static FieldInfo charsUsedField;
      private static FieldInfo charBufferField;

      /// <summary>
      /// Adds and subtracts the reflected values in one formula. Example: basePos 2048, charsUsed
      /// 1024 (so 1024 is subtracted), both offsets 0, charPos 10 and a buffer of length 1024 give
      /// 2048 - 1024 - 0 + 0 + 10 - 1024 = 10.
      /// </summary>
      public static long GetPosition(this XmlReader xr, StreamReader underlyingStreamReader) {
         long basePos = underlyingStreamReader.BaseStream.Position;
         long offSet = GetLinePositionOffset(xr);
         int offSetLine = GetLineNumberOffset(xr);
         long charsUsed = GetCharsUsed(underlyingStreamReader);
         int charPosition = GetCharPos(underlyingStreamReader);
         long charBufferLength = GetCharBuffer(underlyingStreamReader);
         return basePos - (charsUsed == 1024 ? 1024 : 0) - offSet + offSetLine + charPosition - charBufferLength;
      }

      private static long GetLinePositionOffset(XmlReader xr) {
         if (LinePositionOffset == null) {
            LinePositionOffset = xr
                      .GetType()
                      .GetProperty("LinePositionOffset", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         // The property value is unboxed as int and widened to long on return.
         return (int)LinePositionOffset.GetValue(xr, null);
      }

      private static int GetLineNumberOffset(XmlReader xr) {
         if (LineNumberOffset == null) {
            LineNumberOffset = xr
                      .GetType()
                      .GetProperty("LineNumberOffset", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         return (int)LineNumberOffset.GetValue(xr, null);
      }

      private static long GetCharBuffer(StreamReader streamReader) {
         if (charBufferField == null) {
            charBufferField = streamReader
                      .GetType()
                      .GetField("charBuffer", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         // Returns the allocated length of the buffer array, not how many chars it currently
         // holds.
         return ((char[])charBufferField.GetValue(streamReader)).Length;
      }

      private static long GetCharsUsed(StreamReader streamReader) {
         if (charsUsedField == null) {
            charsUsedField = streamReader
                      .GetType()
                      .GetField("charsUsed", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         return (int)charsUsedField.GetValue(streamReader);
      }

      private static int GetCharPos(StreamReader streamReader) {
         if (charPosField == null) {
            charPosField = streamReader
                      .GetType()
                      .GetField("charPos", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         return (int)charPosField.GetValue(streamReader);
      }
   }
}
