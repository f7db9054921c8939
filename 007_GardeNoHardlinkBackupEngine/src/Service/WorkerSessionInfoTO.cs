/*
 * Worker-specific payload that WorkerSession.QuerySessionInfo stores in SessionInfoTO.ExtraInfo.
 * It holds the worker's state and a DefaultProgress, both kept through registered
 * PropertyDefinitions. ToString renders the object as XML.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Worker;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Service {
  [DataContract]
  [XmlRootAttribute(ElementName = "SessionInfo")]
  [Serializable]
  public class WorkerSessionInfoTO : AbstractDeepTO, IEquatable<WorkerSessionInfoTO> {
    public static readonly PropertyDefinition WORKER_STATE_PROPERTY =
      PropertyDefinition.Register<WorkerState, WorkerSessionInfoTO>("WorkerState", default(WorkerState));

    /// <summary>
    /// The progress default is registered through a factory delegate, while WorkerState uses a
    /// fixed default value.
    /// </summary>
    public static readonly PropertyDefinition PROGRESS_PROPERTY =
      PropertyDefinition.Register<DefaultProgress, WorkerSessionInfoTO>("Progress", () => new DefaultProgress());

    public WorkerSessionInfoTO() {}
    
    /// <value>
    /// A <see cref="WorkerState"/>
    /// </value>
    [DataMember]
    [XmlElement("workerState")]
    public WorkerState WorkerState {
      get { return GetPropertyValue<WorkerState>(WORKER_STATE_PROPERTY); }
      set { SetPropertyValue(WORKER_STATE_PROPERTY, value); }
    }

    /// <value>
    /// A <see cref="DefaultProgress"/>
    /// </value>
    [DataMember]
    [XmlElement("progress")]
    public DefaultProgress Progress {
      get { return GetPropertyValue<DefaultProgress>(PROGRESS_PROPERTY); }
      set { SetPropertyValue(PROGRESS_PROPERTY, value); }
    }

    public bool Equals(WorkerSessionInfoTO other) {
      return (base.Equals(other));
    }
  
    /// <returns>
    /// A <see cref="string"/>
    /// </returns>
    public override string ToString() {
      var xmlString = new StringBuilder();
      TextWriter sw = new StringWriter(xmlString);
      try {
        var serializer = new XmlSerializer(typeof(WorkerSessionInfoTO));
        // Produces the "workerState" and "progress" elements under the "SessionInfo" root.
        serializer.Serialize(sw, this);
        sw.Close();
      } finally {
        sw.Dispose();
      }
      return xmlString.ToString();
    }
  }
}
