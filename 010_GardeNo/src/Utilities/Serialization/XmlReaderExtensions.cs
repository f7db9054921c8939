using System.IO;
using System.Reflection;
using System.Xml;

namespace GardeNo.Utilities.Serialization {
   /// <summary>
   /// Extensions for XmlReader used for deserialization.
   /// </summary>
   public static class XmlReaderExtensions {
      private static PropertyInfo LineNumberOffset;
      private static PropertyInfo LinePositionOffset;

      private static PropertyInfo CharPos;
      private static PropertyInfo charsUsed;
      private static PropertyInfo charBuffer;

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
         if (charBuffer == null) {
            charBuffer = streamReader
                      .GetType()
                      .GetProperty("charBuffer", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         return ((byte[])charBuffer.GetValue(streamReader, null)).Length;
      }

      private static long GetCharsUsed(StreamReader streamReader) {
         if (charsUsed == null) {
            charsUsed = streamReader
                      .GetType()
                      .GetProperty("charsUsed", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         return (int)charsUsed.GetValue(streamReader, null);
      }

      private static int GetCharPos(StreamReader streamReader) {
         if (CharPos == null) {
            CharPos = streamReader
                      .GetType()
                      .GetProperty("charPos", BindingFlags.NonPublic | BindingFlags.Instance);
         }
         return (int)CharPos.GetValue(streamReader, null);
      }
   }
}
