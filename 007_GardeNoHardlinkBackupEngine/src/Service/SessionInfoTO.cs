/*
 * Transfer object describing one service session: its id, session type, state, display name, user
 * name, and an opaque extra-info payload. Values are held through registered PropertyDefinitions
 * and serialized by data contract or XML. The extra info is stored as bytes. ExtraInfo converts an
 * object to and from those bytes through SerializeCallHelper. ExtraInfoDataAsString carries the
 * same bytes in XML as Base64. WorkerSession.QuerySessionInfo fills ExtraInfo with a
 * WorkerSessionInfoTO.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.Service {
  [DataContract]
  [XmlRootAttribute(ElementName = "SessionInfo")]
  [Serializable]
  public class SessionInfoTO : AbstractDeepTO, IEquatable<SessionInfoTO> {
    public SessionInfoTO() { }

    public static readonly PropertyDefinition SESSION_ID_PROPERTY =
      PropertyDefinition.Register<string, SessionInfoTO>("SessionId", null);

    public static readonly PropertyDefinition SESSION_TYPE_NAME_PROPERTY =
      PropertyDefinition.Register<TypeName, SessionInfoTO>("SessionTypeName", null);

    /// <summary>
    /// A new SessionInfoTO starts in SessionState.Init. Every other property defaults to null.
    /// </summary>
    public static readonly PropertyDefinition SESSION_STATE_PROPERTY =
      PropertyDefinition.Register<SessionState, SessionInfoTO>("SessionState", SessionState.Init);

    public static readonly PropertyDefinition NAME_PROPERTY =
      PropertyDefinition.Register<string, SessionInfoTO>("Name", null);


    public static readonly PropertyDefinition USER_NAME_PROPERTY =
      PropertyDefinition.Register<string, SessionInfoTO>("UserName", null);

    public static readonly PropertyDefinition EXTRA_INFO_DATA_PROPERTY =
      PropertyDefinition.Register<byte[], SessionInfoTO>("ExtraInfoData", null);

    /// <value>
    /// A <see cref="TypeName"/>
    /// </value>
    [DataMember]
    [XmlElement("type")]
    public TypeName SessionTypeName {
      get { return GetPropertyValue<TypeName>(SESSION_TYPE_NAME_PROPERTY); }
      set { SetPropertyValue(SESSION_TYPE_NAME_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="Type"/>
    /// </value>
    [XmlIgnore]
    public Type SessionType {
      // SessionTypeName defaults to null, so reading SessionType before a type is set fails with
      // NullReferenceException.
      get { return SessionTypeName.Type; }
      set { SessionTypeName = TypeName.Create(value); }
    }

    /// <value>
    /// A <see cref="string"/>
    /// </value>
    [DataMember]
    [XmlElement("sessionId")]
    public string SessionId {
      get { return GetPropertyValue<string>(SESSION_ID_PROPERTY); }
      set { SetPropertyValue(SESSION_ID_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="SessionState"/>
    /// </value>
    [DataMember]
    [XmlElement("sessionState")]
    public SessionState SessionState {
      get { return GetPropertyValue<SessionState>(SESSION_STATE_PROPERTY); }
      set { SetPropertyValue(SESSION_STATE_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="string"/>
    /// </value>
    [DataMember]
    [XmlElement("name")]
    public string Name {
      get { return GetPropertyValue<string>(NAME_PROPERTY); }
      set { SetPropertyValue(NAME_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="string"/>
    /// </value>
    [DataMember]
    [XmlElement("userName")]
    public string UserName {
      get { return GetPropertyValue<string>(USER_NAME_PROPERTY); }
      set { SetPropertyValue(USER_NAME_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="byte"/>
    /// </value>
    [DataMember]
    [XmlIgnore]
    public byte[] ExtraInfoData {
      get { return GetPropertyValue<byte[]>(EXTRA_INFO_DATA_PROPERTY); }
      set { SetPropertyValue(EXTRA_INFO_DATA_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="string"/>
    /// </value>
    [XmlElement("extraInfo")]
    public string ExtraInfoDataAsString {
      // Base64 keeps arbitrary bytes valid in XML text. Null stays null in both directions.
      get { return ExtraInfoData != null ? Convert.ToBase64String(ExtraInfoData) : null; }
      set {
        // Convert.FromBase64String throws FormatException for text that is not valid Base64.
        ExtraInfoData = value != null ? Convert.FromBase64String(value) : null;
      }
    }

    /// <value>
    /// A <see cref="object"/>
    /// </value>
    [XmlIgnore]
    public object ExtraInfo {
      // Each read runs deserialization on the stored bytes. Changes to the returned object are not
      // kept unless it is assigned back through the setter.
      get { return SerializeCallHelper.DeserializeObject(ExtraInfoData); }
      set { ExtraInfoData = SerializeCallHelper.SerializeObject(value); }
    }

    /// <returns>
    /// A T
    /// </returns>
    public T GetExtraInfo<T>() {
      // Direct cast: a payload of another type throws InvalidCastException. A null payload with a
      // value-type T throws NullReferenceException.
      return (T) ExtraInfo;
    }

    public bool Equals(SessionInfoTO other) {
      return (base.Equals(other));
    }

    /// <returns>
    /// A <see cref="string"/>
    /// </returns>
    public override string ToString() {
      var xmlString = new StringBuilder();
      TextWriter sw = new StringWriter(xmlString);
      try {
        var serializer = new XmlSerializer(typeof(SessionInfoTO));
        // Writes the whole object as XML, including the Base64 extra info under "extraInfo".
        serializer.Serialize(sw, this);
        sw.Close();
      } finally {
        sw.Dispose();
      }
      return xmlString.ToString();
    }
  }
}
