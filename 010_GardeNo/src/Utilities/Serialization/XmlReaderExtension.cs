using System;
using System.Globalization;
using System.Xml;

namespace GardeNo.Utilities.Serialization {
   /// <summary>
   /// Extensions for XmlReader used for deserialization.
   /// </summary>
   public static class XmlReaderExtension {
      public const String TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss.fffffff";
      public const String DATE_PATTERN = "yyyy-MM-dd";

      /// <summary>
      /// Works like MoveToContent, but crashes if the new node is not of type Element or has the wrong name.
      /// </summary>
      public static void CheckOnStartElement(this XmlReader reader, String tag) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(tag, nameof(tag));

         if (reader.EOF || reader.NodeType != XmlNodeType.Element || !string.Equals(reader.Name, tag, StringComparison.Ordinal))
            ArgumentChecker.Fail(string.Format("Node <{0}> expected.", tag));
      }

      /// <summary>
      /// Works line MoveToContent, but can move back in the stream to the specified
      /// element.  This function does nothing if it's already on the node.
      /// </summary>
      public static void EnsureOnStartElement(this XmlReader reader, String tag) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(tag, nameof(tag));

         while (!reader.EOF && (reader.NodeType != XmlNodeType.Element || !string.Equals(reader.Name, tag, StringComparison.Ordinal)))
            reader.Read();

         if (reader.EOF)
            ArgumentChecker.Fail(string.Format("Node <{0}> expected.", tag));
      }

      /// <summary>
      /// Forwards the reader to the end element or the empty element with the given name.
      /// </summary>
      public static void EnsureOnEndElement(this XmlReader reader, String tag) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(tag, nameof(tag));

         while (!reader.EOF && ((reader.NodeType != XmlNodeType.EndElement && (reader.NodeType != XmlNodeType.Element || !reader.IsEmptyElement)) || !string.Equals(reader.Name, tag, StringComparison.Ordinal)))
            reader.Read();

         if (reader.EOF)
            ArgumentChecker.Fail(string.Format("End element </{0}>, or empty element <{0} /> expected.", tag));
      }

      /// <summary>
      /// Works like ReadEndElement, but also accepts an empty element with the given name.
      /// </summary>
      public static void ReadEndElement(this XmlReader reader, String tag) {
         EnsureOnEndElement(reader, tag);
         if (reader.IsEmptyElement)
            reader.ReadStartElement(); // Also advances on empty elements
         else
            reader.ReadEndElement();
      }

      /// <summary>
      /// Reads the value of an Element and parses it as an enum.
      /// </summary>
      public static T ReadElementAsEnum<T>(this XmlReader reader)
               where T : struct, IConvertible {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         return ParseEnum<T>(reader.ReadContentAsString());
      }

      /// <summary>
      /// Reads the value of an element and parses it as a DateTime.
      /// When the elements content is empty, the minimum value is returned.
      /// </summary>
      public static DateTime ReadElementAsDateTime(this XmlReader reader) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         String dateAsString = reader.ReadContentAsString();
         if (dateAsString == null)
            return DateTime.MinValue;
         return ParseDateTime(dateAsString);
      }

      /// <summary>
      /// Writes an element containing the UTC value of the given DateTime.
      /// If the value is minimal, nothing is written at all.
      /// </summary>
      public static void WriteElementAsDateTime(this XmlWriter writer, string elementName, DateTime value) {
         ArgumentChecker.CheckNotNull(writer, nameof(writer));
         ArgumentChecker.CheckNotNull(elementName, nameof(elementName));
         if (!value.Equals(DateTime.MinValue))
            writer.WriteElementString(elementName, value.ToUniversalTime().ToString(TIMESTAMP_PATTERN, CultureInfo.InvariantCulture));
      }

      /// <summary>
      /// Reads the value of the given attribute and parses it as an enum.
      /// </summary>
      public static T GetAttributeAsEnum<T>(this XmlReader reader, string attributeName)
               where T : struct, IConvertible {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));
         return ParseEnum<T>(reader.GetAttribute(attributeName));
      }

      /// <summary>
      /// Writes the given attribute, but only if the value does not represent the default value.
      /// </summary>
      public static void SetAttributeAsEnum<T>(this XmlWriter writer, string attributeName, T value)
               where T : struct, IConvertible {
         ArgumentChecker.CheckNotNull(writer, nameof(writer));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));
         if (!value.Equals(default(T)))
            writer.WriteAttributeString(attributeName, value.ToString(null));
      }

      /// <summary>
      /// Reads the value of the given attribute and parses it as an UTC DateTime.
      /// </summary>
      public static DateTime GetAttributeAsDateTime(this XmlReader reader, string attributeName) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         String formatedString = reader.GetAttribute(attributeName);
         if (String.IsNullOrEmpty(formatedString))
            return DateTime.MinValue;
         return ParseDateTime(formatedString);
      }

      /// <summary>
      /// Formats the value as UTC DateTime and adds it as the given attribute.
      /// </summary>
      public static void SetAttributeAsDateTime(this XmlWriter writer, string attributeName, DateTime value) {
         ArgumentChecker.CheckNotNull(writer, nameof(writer));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));
         if (value.Equals(DateTime.MinValue))
            writer.WriteAttributeString(attributeName, String.Empty);
         else
            writer.WriteAttributeString(attributeName, value.ToUniversalTime().ToString(TIMESTAMP_PATTERN, CultureInfo.InvariantCulture));
      }

      /// <summary>
      /// Reads the value of the given attribute and parses it as an UTC DateTime.
      /// </summary>
      public static DateTime GetAttributeAsDate(this XmlReader reader, string attributeName) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         String formatedString = reader.GetAttribute(attributeName);
         if (String.IsNullOrEmpty(formatedString))
            return DateTime.MinValue;
         return ParseDate(formatedString);
      }

      /// <summary>
      /// Formats the value as a date and adds it as the given attribute.
      /// </summary>
      public static void SetAttributeAsDate(this XmlWriter writer, string attributeName, DateTime value) {
         ArgumentChecker.CheckNotNull(writer, nameof(writer));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));
         if (value.Equals(DateTime.MinValue))
            writer.WriteAttributeString(attributeName, String.Empty);
         else
            writer.WriteAttributeString(attributeName, value.ToString(DATE_PATTERN, CultureInfo.InvariantCulture));
      }

      /// <summary>
      /// Reads the value of the given attribute and parses it as a boolean.
      /// </summary>
      public static bool GetAttributeAsBool(this XmlReader reader, string attributeName, bool defaultValue = false) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         String boolAsString = reader.GetAttribute(attributeName);
         if (String.IsNullOrEmpty(boolAsString))
            return defaultValue;
         return boolAsString.Equals("true", StringComparison.InvariantCultureIgnoreCase);
      }

      /// <summary>
      /// Reads the value of the given attribute and parses it as an int.
      /// </summary>
      public static int GetAttributeAsInt(this XmlReader reader, string attributeName, int defaultValue = 0) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         String val = reader.GetAttribute(attributeName);
         if (String.IsNullOrEmpty(val))
            return defaultValue;

         int i = 0;

         if (Int32.TryParse(reader.GetAttribute(attributeName), out i))
            return i;

         return defaultValue;
      }


      /// <summary>
      /// Reads the value of the given attribute and parses it as an long.
      /// </summary>
      public static long GetAttributeAsLong(this XmlReader reader, string attributeName, long defaultValue = 0L) {
         ArgumentChecker.CheckNotNull(reader, nameof(reader));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         String val = reader.GetAttribute(attributeName);
         if (String.IsNullOrEmpty(val))
            return defaultValue;

         Int64 i = 0;

         if (Int64.TryParse(reader.GetAttribute(attributeName), out i))
            return i;

         return defaultValue;
      }

      public static void SetAttributeAsLong(this XmlWriter writer, string attributeName, long value, int defaultValue = 0) {
         ArgumentChecker.CheckNotNull(writer, nameof(writer));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         if (value != defaultValue)
            writer.WriteAttributeString(attributeName, value.ToString());
      }

      public static void SetAttributeAsInt(this XmlWriter writer, string attributeName, int value, int defaultValue = 0) {
         ArgumentChecker.CheckNotNull(writer, nameof(writer));
         ArgumentChecker.CheckNotNull(attributeName, nameof(attributeName));

         if (value != defaultValue)
            writer.WriteAttributeString(attributeName, value.ToString());
      }

      /// <summary>
      /// Parses a string representing a date time assumed to be UTC.
      /// The result is UTC. Returns DateTime.MinValue for the empty string.
      /// </summary>
      public static DateTime ParseDateTime(string dateAsString) {
         #region Contract
         // no specific precondition
         // no specific exception handling
         #endregion

         if (String.IsNullOrEmpty(dateAsString))
            return DateTime.MinValue;

         try {
            return DateTime.ParseExact(dateAsString, TIMESTAMP_PATTERN, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
         }
         catch {
            try {
               return XmlConvert.ToDateTime(dateAsString, XmlDateTimeSerializationMode.Utc).ToUniversalTime();
            }
            catch {
               return DateTime.MinValue;
            }
         }
      }

      /// <summary>
      /// Parses a string representing a date assumed to be UTC.
      /// The result is UTC. Returns DateTime.MinValue for the empty string.
      /// </summary>
      public static DateTime ParseDate(string dateAsString) {
         #region Contract
         // no specific precondition
         // no specific exception handling
         #endregion

         if (String.IsNullOrEmpty(dateAsString))
            return DateTime.MinValue;

         try {
            return DateTime.ParseExact(dateAsString, DATE_PATTERN, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
         }
         catch {
            try {
               return XmlConvert.ToDateTime(dateAsString, XmlDateTimeSerializationMode.Utc).ToUniversalTime();
            }
            catch {
               return DateTime.MinValue;
            }
         }
      }


      /// <summary>
      /// Parses a string and converts it to an enum.
      /// Returns the default value for null.
      /// </summary>
      public static T ParseEnum<T>(string value)
               where T : struct, IConvertible {
         #region Contract
         // no precondition
         // T must be an enum
         // might throw ArgumentException if value is not the name of a member of the enum
         #endregion

         if (value == null)
            return default(T);
         return (T)Enum.Parse(typeof(T), value);
      }

   }
}
