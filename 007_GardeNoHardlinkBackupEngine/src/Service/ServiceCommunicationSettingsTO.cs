/*
 * Holds the settings a client uses to reach the service: whether to use the service, whether to
 * use TCP, the port, a per-user port option and a timeout. Each property is stored through a
 * registered PropertyDefinition with a default, and is exposed to both data contract and XML
 * serialization. UsedTcpPort combines TcpPort and UseUserPort into the port that is actually used.
 * The timeout appears in XML as a string. ToString returns the object serialized as XML.
 */
using System.Xml.Serialization;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Security.Cryptography;
using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.Service {
  [DataContract]
  [XmlRootAttribute(ElementName = "serviceSettings")]
  public class ServiceCommunicationSettingsTO : AbstractDeepTO, IEquatable<ServiceCommunicationSettingsTO> {
    public ServiceCommunicationSettingsTO() {}

    /// <summary>
    /// Defaults come from these registrations: UseService true, UseUserPort false, UseTcp true,
    /// port 47686, timeout 500 ms.
    /// </summary>
    public static readonly PropertyDefinition USE_SERVICE_PROPERTY =
      PropertyDefinition.Register<bool, ServiceCommunicationSettingsTO>("UseService", true);

    public static readonly PropertyDefinition USE_USER_PORT_PROPERTY =
      PropertyDefinition.Register<bool, ServiceCommunicationSettingsTO>("UseUserPort", false);

    public static readonly PropertyDefinition USE_TCP_PROPERTY =
      PropertyDefinition.Register<bool, ServiceCommunicationSettingsTO>("UseTcp", true);

    public static readonly PropertyDefinition TCP_PORT_PROPERTY =
      PropertyDefinition.Register<int, ServiceCommunicationSettingsTO>("Port", 47686);

    public static readonly PropertyDefinition COMMUNICATION_TIMEOUT_PROPERTY =
      PropertyDefinition.Register<TimeSpan, ServiceCommunicationSettingsTO>("CommunicationTimeout", TimeSpan.FromMilliseconds(500));

    /// <value>
    /// A <see cref="bool"/>
    /// </value>
    [DataMember]
    [XmlElement("UseService")]
    public bool UseService {
      get { return GetPropertyValue<bool>(USE_SERVICE_PROPERTY); }
      set { SetPropertyValue(USE_SERVICE_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="bool"/>
    /// </value>
    [DataMember]
    [XmlIgnore]
    public bool UseUserPort {
      get { return GetPropertyValue<bool>(USE_USER_PORT_PROPERTY); }
      set { SetPropertyValue(USE_USER_PORT_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="bool"/>
    /// </value>
    [DataMember]
    [XmlElement("UseTcp")]
    public bool UseTcp {
      get { return GetPropertyValue<bool>(USE_TCP_PROPERTY); }
      set { SetPropertyValue(USE_TCP_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="int"/>
    /// </value>
    [DataMember]
    [XmlElement("TcpPort")]
    public int TcpPort {
      get { return GetPropertyValue<int>(TCP_PORT_PROPERTY); }
      set { SetPropertyValue(TCP_PORT_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="int"/>
    /// </value>
    [XmlIgnore]
    public int UsedTcpPort {
      // With UseUserPort false, this returns TcpPort unchanged. Otherwise it returns TcpPort plus
      // a per-user offset.
      get {
        int port = TcpPort;
        if (UseUserPort) {
          port = CalculateUserTcpPort(port);
        }
        return port;
      }
    }

    /// <param name="port">A System.Int32</param>
    /// <returns>
    /// A System.Int32
    /// </returns>
    public static int CalculateUserTcpPort(int port) {
      // Adds the first four bytes of the SHA-1 hash of the current Environment.UserName, encoded
      // as UTF-16, to the given port. Each byte is 0 to 255, so the offset is 0 to 1020. For
      // example, 47686 with bytes summing to 300 gives 47986. The same user always gets the same
      // port.
      byte[] hash;
      using (var sha = new SHA1CryptoServiceProvider()) {
        var textData = (new UnicodeEncoding()).GetBytes(Environment.UserName);
        hash = sha.ComputeHash(textData);
      }

      // SHA-1 yields 20 bytes, so Math.Min always picks 4 here.
      for (var i = 0; i < Math.Min(4, hash.Length); i++) {
        port += hash[i];
      }

      return port;
    }

    /// <value>
    /// A <see cref="System.TimeSpan"/>
    /// </value>
    [DataMember]
    [XmlIgnore]
    public TimeSpan CommunicationTimeout {
      get { return GetPropertyValue<TimeSpan>(COMMUNICATION_TIMEOUT_PROPERTY); }
      set { SetPropertyValue(COMMUNICATION_TIMEOUT_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="string"/>
    /// </value>
    [XmlElement("CommunicationTimeout")]
    public string CommunicationTimeoutAsString {
      // Uses TimeSpan's default text form, so the 500 ms default is written as "00:00:00.5000000".
      get { return CommunicationTimeout.ToString(); }
      set {
        if (value != null) {
          // TimeSpan.Parse throws FormatException on text it cannot read. A missing element (null)
          // sets the timeout to zero rather than to the 500 ms default.
          CommunicationTimeout = TimeSpan.Parse(value);
        } else {
          CommunicationTimeout = TimeSpan.Zero;
        }
      }
    }

    public bool Equals(ServiceCommunicationSettingsTO other) {
      return (base.Equals(other));
    }

    /// <returns>
    /// A <see cref="string"/>
    /// </returns>
    public override string ToString() {
      var xmlString = new StringBuilder();
      TextWriter sw = new StringWriter(xmlString);
      try {
        var serializer = new XmlSerializer(typeof(ServiceCommunicationSettingsTO));
        // Close and then Dispose in finally is harmless: Dispose also runs when serialization
        // throws.
        serializer.Serialize(sw, this);
        sw.Close();
      } finally {
        sw.Dispose();
      }
      return xmlString.ToString();
    }
  }
}
