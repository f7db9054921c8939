using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;


namespace GardeNo.HardlinkBackup.Engine.TO {
   /// <summary>
   /// this is an abstraction for any message - maybe EMail maybe SMS or something else.
   /// </summary>
   /// <remarks>
   /// this class can be used independently what was planned by the architects and developers :-) 
   /// but even without the distinction of google and evil ones,
   /// all mail providers should be able to send smses:
   /// - t-mobile with xxxx@t-mobile-sms.de
   /// - o2 with xxxxx@o2online.de
   /// - wezu (o2 privat customers) with xxxxx@smsmail.eplus.de
   /// - eplus with xxxxx@smsmail.eplus.de
   /// - vodaphone with xxxxx@vodafone-sms.de
   /// </remarks>
   [Serializable]
   [DataContract]
   [XmlRoot(ElementName = "message")]
   public class MessageTO : AbstractDeepTO, IEquatable<MessageTO> {

      /// <summary>
      /// SMTP protocol
      /// </summary>
      /// <remarks>when used: only the recepients value will be send and no CC or BCC</remarks>
      public const string PROTOCOL_EMAIL = "email";
      /// <summary>
      /// SMTP protocol
      /// </summary>
      /// <remarks>when used: first recepient will be the main one, all others will be CC. Sender will alse the CC but can't be removed</remarks>
      public const string PROTOCOL_EMAILCC = "emailcc";
      public const string PROTOCOL_SMS = "sms";
      public const string PROTOCOL_TOAST = "toast";

      #region ---- Properties ----

      [Serializable]
      public enum MessageType {
         Plain,
         Info,
         Question,
         Warning,
         Error,
         Progress,
      }

      private static readonly string[] EMPTY_STRING_ARRAY = new string[0];

      /// <summary>
      /// The default DateTime.Now is a single value taken when this field is initialised, so it is
      /// not the time each message is created. Set CreationTime explicitly for a real timestamp.
      /// </summary>
      public static readonly PropertyDefinition CREATION_TIME_PROPERTY = PropertyDefinition.Register<DateTime, MessageTO>("creationTime", DateTime.Now);
      /// <summary>
      /// creation time of the message. Typically this is the current time.
      /// </summary>
      ///<remarks>
      /// there was a problem with the initial XML-Serialization that a property can't be remove once set.
      /// otherwise it has been serialized :-(
      /// thats why this is not a nullable property.
      /// </remarks>
      [DataMember]
      [XmlElement("creationTime")]
      public DateTime CreationTime {
         get { return GetPropertyValue<DateTime>(CREATION_TIME_PROPERTY); }
         set { SetPropertyValue(CREATION_TIME_PROPERTY, value); }
      }


      public static readonly PropertyDefinition SENDER_PROPERTY = PropertyDefinition.Register<string, MessageTO>("sender");
      /// <summary>
      /// sender of the message. maybe foo@test.com or androidfoo
      /// </summary>
      [DataMember]
      [XmlElement("sender")]
      public string Sender {
         get { return GetPropertyValue<string>(SENDER_PROPERTY); }
         set { SetPropertyValue(SENDER_PROPERTY, value); }
      }


      /// <summary>
      /// Receivers hold "protocol:address" entries, for example "sms:0171123". Entries with no
      /// protocol are still accepted and sorted by GetReceiverProtocol.
      /// </summary>
      public static readonly PropertyDefinition RECEIVERS_PROPERTY = PropertyDefinition.Register<string[], MessageTO>("receivers", EMPTY_STRING_ARRAY, "protocol");
      /// <summary>
      /// all receivers of the message. maybe foo@test.com;androidfoo etc
      /// SMTP Protocols will send this to the "receivers" field
      /// </summary>
      /// <remarks>this property can't be serialzed by the standard .NET XmlSerializer
      /// when using smaller objects use XmlIgnore instead of DataMember to mark this property.
      /// Then convert them on your own with the ReceiversAsString property
      /// </remarks>
      [DataMember]
      [XmlIgnore]
      public string[] Receivers {
         get { return GetPropertyValue<string[]>(RECEIVERS_PROPERTY); }
         set { SetPropertyValue(RECEIVERS_PROPERTY, value); }
      }

      /// <summary>
      /// This method can be used to add receivers for a protocol.
      /// whenever you need a consistent use of HBD-Message objects to differ between SMTP and SMS you should use this method 
      /// instead of changing all Receivers
      /// </summary>
      /// <param name="protocol">the protocol to use, see constants: PROTOCOL_EMAIL and PROTOCOL_SMS </param>
      public void AddReceivers(string protocol, string[] addresses) {
         ArgumentChecker.CheckNotNull(protocol, "protocol");
         ArgumentChecker.CheckNotNull(addresses, "addresses");
         ArgumentChecker.CheckAllNotNull(addresses, "addresses");

         string[] addressesToUse = addresses.Select(email => CombineReceiver(protocol, email)).ToArray();

         // Appends to the current receivers instead of replacing them, so calling this twice with
         // the same addresses stores duplicates.
         Receivers = Receivers.AddAll(addressesToUse);
      }

      /// <exception cref="ArgumentException">if a receiver is not well formated as complete receiver string</exception>
      /// <seealso cref="GetReceiverProtocol(string, out string)"/>
      public string[] GetReceiverAdresses(string protocol) {
         ArgumentChecker.CheckNotNull(protocol, "protocol");
         // The protocol match ignores case. Entries with no protocol and no '@' return a null
         // protocol, so they never match and can only be read through Receivers.
         return (from receiver in Receivers
                 let rec = (protocol: GetReceiverProtocol(receiver, out var receiverAdress), adress: receiverAdress)
                 where String.Compare(rec.protocol, protocol, StringComparison.OrdinalIgnoreCase) == 0
                 select rec.adress).ToArray();
      }


      public string GetReceiverAdressesAsString(string protocol) {
         return GetReceiverAdresses(protocol).ToString(";");
      }

      /// <exception cref="ArgumentException">if a receiver is not well formated as complete receiver string</exception>
      /// <seealso cref="GetReceiverProtocol(string, out string)"/>
      public void RemoveReceiversByProtocol(string protocol, string receiverAdress = null) {
         ArgumentChecker.CheckNotNull(protocol, "protocol");
         // Keeps an entry if its protocol is missing or different, or if an address was given and
         // it differs. With receiverAdress null, every entry of that protocol is removed; with an
         // address, only that one is removed, ignoring case.
         Receivers = Receivers.Where(
                 receiver => {
                    string recProtocol = GetReceiverProtocol(receiver, out var recAddress);
                    return String.IsNullOrWhiteSpace(recProtocol) || !recProtocol.Equals(protocol, StringComparison.OrdinalIgnoreCase)
                        || (receiverAdress != null && !receiverAdress.Equals(recAddress, StringComparison.OrdinalIgnoreCase));
                 }).ToArray();
      }

      /// <summary>
      /// Only the fields listed below are copied. Arguments is not, so the copy starts with its own
      /// default for Arguments, and its receivers are only the given addresses.
      /// </summary>
      public MessageTO CopyToAddresses(string protocol, string[] addresses) {
         ArgumentChecker.CheckNotNull(protocol, "protocol");
         ArgumentChecker.CheckNotNull(addresses, "addresses");
         ArgumentChecker.CheckAllNotNull(addresses, "addresses");

         string[] addressesToUse = addresses.Select(email => CombineReceiver(protocol, email)).ToArray();


         MessageTO copy = new MessageTO() {
            CreationTime = CreationTime,
            Type = Type,
            Receivers = addressesToUse,
            Sender = Sender,
            Title = Title,
            Text = Text,
            TextFormat = TextFormat
         };
         return copy;
      }

      public string[] ReceiverProtocols {
         get {
            // Entries with no protocol and no '@' give null, so the result can contain one null
            // entry after Distinct.
            return (from receiver in Receivers
                    let protoc = GetReceiverProtocol(receiver, out var receiverAdress)
                    select protoc).Distinct().ToArray();
         }
      }


      /// <summary>
      /// split the given receiver into protocol and adress
      /// </summary>
      /// <param name="receiver"></param>
      /// <param name="address">returns the address</param>
      /// <returns>return the protocol or null if no protocol is present</returns>
      public static string GetReceiverProtocol(string receiver, out string address) {
         ArgumentChecker.CheckNotNull(receiver, "receiver");
         // A colon at index 0 counts as no protocol, so ":x@y" is read as a bare address, colon
         // included.
         int colIndex = receiver.IndexOf(':');

         var protocol = colIndex <= 0 ? "" : receiver.Substring(0, colIndex).Trim().ToLowerInvariant();
         if (string.IsNullOrEmpty(protocol)) {
            address = receiver.Trim();
            if (receiver.IndexOf('@') <= 0) // no '@' in address -> must be a sms number
            {
               return null;
            }
            return PROTOCOL_EMAIL;
         }
         // Only the first colon splits, so "sms:+49:1" gives the protocol "sms" and the address
         // "+49:1".
         address = receiver.Substring(colIndex + 1).Trim();
         return protocol;
      }

      public static string CombineReceiver(string protocol, string address) {
         ArgumentChecker.CheckNotNull(address, "address");
         ArgumentChecker.CheckNotNull(protocol, "protocol");
         return protocol + ":" + address;
      }


      /// <summary>
      /// This is the XML form of Receivers, which is itself XmlIgnore'd. Entries are joined with
      /// ';', so an address that contains ';' splits into two on the way back.
      /// </summary>
      [XmlElement(ElementName = "receivers", DataType = "string")]
      public string ReceiversAsString {
         get { return Receivers.ToString(";"); }
         set {
            if (value != null) {
               // Empty and whitespace-only pieces are dropped, so "a;;b;" reads back as two
               // receivers. A null value clears the list instead of leaving it null.
               var array = value.Split(';');  // is automatically a copy
               var list = new List<string>();
               for (int i = 0; i < array.Length; i++)
                  if (!String.IsNullOrWhiteSpace(array[i]))
                     list.Add(array[i].Trim());

               Receivers = list.ToArray();
            } else
               Receivers = EMPTY_STRING_ARRAY;

         }
      }

      public static readonly PropertyDefinition TYPE_PROPERTY = PropertyDefinition.Register<MessageType, MessageTO>("type", MessageType.Plain);
      /// <summary>
      /// kind of the message
      /// </summary>
      [DataMember]
      [XmlElement("type")]
      public MessageType Type {
         get { return GetPropertyValue<MessageType>(TYPE_PROPERTY); }
         set { SetPropertyValue(TYPE_PROPERTY, value); }
      }


      public static readonly PropertyDefinition TITLE_PROPERTY = PropertyDefinition.Register<string, MessageTO>("title");
      /// <summary>
      /// topic of the message
      /// </summary>
      [DataMember]
      [XmlElement("title")]
      public string Title {
         get { return GetPropertyValue<string>(TITLE_PROPERTY); }
         set { SetPropertyValue(TITLE_PROPERTY, value); }
      }


      public static readonly PropertyDefinition TEXT_PROPERTY = PropertyDefinition.Register<string, MessageTO>("text");
      /// <summary>
      /// Content of the message
      /// </summary>
      [DataMember]
      [XmlElement("text")]
      public string Text {
         get { return GetPropertyValue<string>(TEXT_PROPERTY); }
         set { SetPropertyValue(TEXT_PROPERTY, value); }
      }


      [Serializable]
      public enum MessageTextFormat {
         Plain,
         Html
      }

      public static readonly PropertyDefinition TEXT_FORMAT_PROPERTY = PropertyDefinition.Register<MessageTextFormat, MessageTO>("textformat", MessageTextFormat.Plain);
      /// <summary>
      /// the format of the text (maybe plain or html)
      /// </summary>
      [DataMember]
      [XmlElement("textformat")]
      public MessageTextFormat TextFormat {
         get { return GetPropertyValue<MessageTextFormat>(TEXT_FORMAT_PROPERTY); }
         set { SetPropertyValue(TEXT_FORMAT_PROPERTY, value); }
      }


      /// <summary>
      /// The format is "key=value&amp;key=value". There is no escaping, so keys or values that
      /// contain '&amp;' or '=' do not survive a round trip.
      /// </summary>
      public static readonly PropertyDefinition ARGUMENTS_PROPERTY = PropertyDefinition.Register<string, MessageTO>("Arguments");
      /// <summary>
      /// additional free text arguments for the message, must be formated with the ArgumentsDictionary property
      /// </summary>
      [XmlElement("Arguments")]
      [DataMember]
      public string Arguments {
         get { return GetPropertyValue<string>(ARGUMENTS_PROPERTY); }
         set { SetPropertyValue(ARGUMENTS_PROPERTY, value); }
      }
      /// <summary>
      /// give access to the Arguments as a Dictionary
      /// </summary>
      [XmlIgnore]
      public IDictionary<string, string> ArgumentsAsDictionary {
         get {
            var dic = new Dictionary<string, string>();
            // Pieces that do not split into exactly two parts are skipped, for example "flag" or
            // "a=b=c". When a key repeats, the later value wins.
            string[] maybePairs = Arguments.Split("&", false, true);
            foreach (var p in maybePairs) {
               string[] keyVal = p.Split("=", false, true);
               if (keyVal.Length == 2) {
                  var key = keyVal[0].Trim();
                  var val = keyVal[1].Trim();
                  if (dic.TryGetValue(key, out var oldVal))
                     dic[key] = val;
                  else
                     dic.Add(key, val);
               }
            }

            return dic;
         }
         // The trailing '&' is cut off: {a:1, b:2} gives "a=1&b=2", and an empty dictionary gives
         // "".
         set {
            StringBuilder sb = new StringBuilder();
            foreach (var kvp in value) {
               sb.Append(kvp.Key);
               sb.Append('=');
               sb.Append(kvp.Value);
               sb.Append('&');
            }
            Arguments = sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : string.Empty;
         }
      }

      #endregion
      #region ---- Basics ----

      /// <summary>
      /// for serialisation only
      /// </summary>
      public MessageTO() {

      }
      #endregion

      #region --- validation ---

      /// <summary>
      /// checks if the mail message ist valid i.e. has a sender and at least one recipent etc.
      /// </summary>
      /// <param name="requireSender">true if the sender must be not empty, false if it is optional</param>
      public void CheckValid(bool requireSender = false, bool requireTitle = false, bool requireText = false) {
         // Only the receiver count is checked. The entries themselves and their protocols are not
         // validated.
         ArgumentChecker.CheckTrue(Receivers != null && Receivers.Length > 0, "At least one receiver must be present");
         if (requireSender)
            ArgumentChecker.CheckNotEmpty(Sender, "Sender");
         if (requireTitle)
            ArgumentChecker.CheckNotEmpty(Title, "Title");
         if (requireText)
            ArgumentChecker.CheckNotEmpty(Text, "Text");
      }

      #endregion

      #region --- helpers ---

      public bool Equals(MessageTO other) {
         // This falls through to object.Equals, which MessageTO does not override here, so
         // equality follows the base class rather than comparing fields.
         return Equals((object)other);
      }

      public override string ToString() {
         StringBuilder sb = new StringBuilder();
         using (TextWriter writer = new StringWriter(sb)) {
            XmlSerializer ser = new XmlSerializer(typeof(MessageTO));
            ser.Serialize(writer, this);
            writer.Close();
         }

         return sb.ToString();
      }
      #endregion

   }
}
