using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

using GardeNo.Transfer;


namespace GardeNo.HardlinkBackup.Engine.TO {

   /// <summary>
   /// another client should send a message when the specified HBD was not backuped for too long
   /// </summary>
   [Serializable]
   [DataContract]
   [XmlRoot(ElementName = "reminder")]
   public class ReminderTO : AbstractDeepTO {
      #region ---- Properties ----

      public static readonly PropertyDefinition HBD_FILE_PROPERTY = PropertyDefinition.Register<string, ReminderTO>("hbdFile");
      /// <summary>
      /// filename of the HBD to check. Without .hbd extension or dir information
      /// </summary>
      [DataMember]
      [XmlAttribute("HBDFile")]
      public string HBDFile {
         // A fresh reminder has no file name until one is set, since the property is registered
         // without a default.
         get { return GetPropertyValue<string>(HBD_FILE_PROPERTY); }
         set { SetPropertyValue(HBD_FILE_PROPERTY, value); }
      }


      public static readonly PropertyDefinition CHECK_DATE_PROPERTY = PropertyDefinition.Register<DateTime, ReminderTO>("CheckDate");
      /// <summary>
      /// date and time when the reminder is to send
      /// </summary>
      [DataMember]
      [XmlAttribute("checkDate")]
      public DateTime CheckDate {
         get { return GetPropertyValue<DateTime>(CHECK_DATE_PROPERTY); }
         set { SetPropertyValue(CHECK_DATE_PROPERTY, value); }
      }


      /// <summary>
      /// The factory gives every reminder its own MessageTO, so Message is not null on a new
      /// instance and no two reminders share one.
      /// </summary>
      public static readonly PropertyDefinition MESSAGE_PROPERTY = PropertyDefinition.Register<MessageTO, ReminderTO>("Message", () => new MessageTO());
      /// <summary>
      /// the message to send
      /// </summary>
      [DataMember]
      [XmlElement("message")]
      public MessageTO Message {
         get { return GetPropertyValue<MessageTO>(MESSAGE_PROPERTY); }
         set { SetPropertyValue(MESSAGE_PROPERTY, value); }
      }
      #endregion
      #region ---- Basics ----

      private static readonly string[] EMPTY_STRING_ARRAY = new string[0];

      /// <summary>
      /// for serialization only
      /// </summary>
      public ReminderTO() {
      }
      #endregion

      #region --- helpers ---
      /// <summary>
      /// Returns the reminder as XmlSerializer output, so the text follows the XmlAttribute and
      /// XmlElement names above rather than the property names.
      /// </summary>
      public override string ToString() {
         StringBuilder sb = new StringBuilder();
         using (System.IO.TextWriter writer = new System.IO.StringWriter(sb)) {
            // A new serializer is built on every call, so calling this in a loop is costly.
            XmlSerializer ser = new XmlSerializer(typeof(ReminderTO));
            ser.Serialize(writer, this);
            writer.Close();
         }

         return sb.ToString();
      }
      #endregion

   }
}
