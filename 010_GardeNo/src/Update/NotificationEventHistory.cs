namespace GardeNo.Update
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml.Serialization;

    using GardeNo.Transfer;
    using GardeNo.Utilities;

    /// <summary>
    /// This class helps with handling notification events, that is events that should be notified to the user, but only if
    /// certain circumstances are met.
    /// </summary>
    public class NotificationEventHistory
    {
        private readonly List<NotificationEvent> _events = new List<NotificationEvent>();

        private Action<NotificationEventHistory, INotificationEvent> _eventRecorded;

        private Action _eventsRemoved;

        /// <summary>
        /// Initialize a new instance of the NotificationEventHistory type.
        /// </summary>
        public NotificationEventHistory()
        {
        }

        /// <summary>
        /// Raised when an event is recorded.
        /// </summary>
        public event Action<NotificationEventHistory, INotificationEvent> EventRecorded
        {
            add { _eventRecorded += value; }
            remove { _eventRecorded -= value; }
        }

        /// <summary>
        /// Records an event with the specified id and type, and removes any previous event with the same id and type.
        /// </summary>
        /// <param name="id">The id of the event to remove</param>
        /// <param name="type">The type of the event to remove</param>
        /// <param name="data">Optional data to store with the event</param>
        public void RecordEventAndRemoveOld(string id, string type, string data = null)
        {
            ArgumentChecker.CheckNotNull(id, nameof(id));
            ArgumentChecker.CheckNotNull(type, nameof(type));

            RemoveEvent(id, type);
            RecordEvent(id, type, data);
        }


        /// <summary>
        /// Records an event with the specified id and type.
        /// </summary>
        /// <param name="id">The id of the event to remove</param>
        /// <param name="type">The type of the event to remove</param>
        /// <param name="data">Optional data to store with the event</param>
        public void RecordEvent(string id, string type, string data = null)
        {
            ArgumentChecker.CheckNotNull(id, nameof(id));
            ArgumentChecker.CheckNotNull(type, nameof(type));

            var newEvent = new NotificationEvent {Id = id, Type = type, OccurredOn = DateTime.Now, Data = data};
            _events.Add(newEvent);

            _eventRecorded?.Invoke(this, newEvent);
        }

        /// <summary>
        /// Removes an event with the specified id and type.
        /// </summary>
        /// <param name="id">The id of the event to remove</param>
        /// <param name="type">The type of the event to remove</param>
        public void RemoveEvent(string id, string type)
        {
            ArgumentChecker.CheckNotNull(id, nameof(id));

            if (_events.RemoveAll(e => e.Id.Equals(id) && e.Type.Equals(type)) > 0)
            {
                _eventsRemoved?.Invoke();
            }
        }

        /// <summary>
        /// Query the last event with the specified id.
        /// </summary>
        /// <param name="id">The id of the event to query</param>
        /// <returns>The last event of the specified type, or null if none has yet been occurred</returns>
        public INotificationEvent QueryLastEvent(string id)
        {
            return _events.FindLast(e => string.Equals(e.Id, id, StringComparison.Ordinal));
        }

        /// <summary>
        /// Test if the last event of the specified type occurred within the given time frame.
        /// </summary>
        /// <param name="id">The id of the event to test</param>
        /// <param name="timeSpan">The time frame to test against</param>
        /// <returns>True if the specified event occurred within the time frame, false otherwise</returns>
        public bool LastEventOfIdWithIn(string id, TimeSpan timeSpan)
        {
            var notificationEvent = QueryLastEvent(id);
            return notificationEvent != null && DateTime.Now.Subtract(notificationEvent.OccurredOn).CompareTo(timeSpan) <= 0;
        }

        /// <summary>.
        /// Returns a <see cref="string"/> that represents the current <see cref="object"/>.
        /// </summary>
        /// <remarks>Allows the <see cref="NotificationEventHistory"/> to be serialized to a string.</remarks>
        /// <returns>
        /// A <see cref="string"/> that represents the current <see cref="object"/>.
        /// </returns>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            using (TextWriter textWriter = new StringWriter(stringBuilder))
            {
                // Start by making an array, since the XmlSerializer can not handle a list
                var xmlSerializer = new XmlSerializer(typeof(NotificationEvent[]));
                xmlSerializer.Serialize(textWriter, _events.ToArray());
                textWriter.Close();
            }

            return StringUtilities.EncryptString(stringBuilder.ToString(), true);
        }

        /// <summary>.
        /// Reads the notification events from the specified string previously created by <see cref="ToString"/>.
        /// </summary>
        /// <param name="s">The string load notification events from</param>
        public void ReadFromString(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return;
            }

            using (TextReader textReader = new StringReader(StringUtilities.DecryptString(s, true)))
            {
                var xmlSerializer = new XmlSerializer(typeof(NotificationEvent[]));
                var notificationEvents = (NotificationEvent[]) xmlSerializer.Deserialize(textReader);

                _events.Clear();
                _events.AddRange(notificationEvents);
            }
        }

        /// <summary>
        /// Binds the current notification event history to a string property of an instance of a type that implements
        /// <see cref="INotifyPropertyChanged"/>.
        /// </summary>
        /// <param name="propertyChanged">The object instance holding the property</param>
        /// <param name="propertyName">The name of the property to bind two</param>
        public void BindTo(INotifyPropertyChanged propertyChanged, string propertyName)
        {
            ArgumentChecker.CheckNotNull(propertyChanged, nameof(propertyChanged));
            var changedProperty = propertyChanged.GetType().GetProperty(propertyName);
            ArgumentChecker.CheckTrue(changedProperty != null, $"Property '{propertyName}' could not be accessed");
            ArgumentChecker.CheckTrue(changedProperty.PropertyType == typeof(string), $"Property '{propertyName}' is not a string property");

            // Load the notification events from the specified property
            try
            {
                ReadFromString((string) changedProperty.GetValue(propertyChanged, null));
            }
            catch
            {
                /* Ignore if we can not read the other notification events */
            }

            // Hook up to event and update the property whenever it is raised
            EventRecorded += (h, localEvent) =>
            {
                try
                {
                    changedProperty.SetValue(propertyChanged, ToString(), null);
                }
                catch
                {
                    /* Ignore if we have trouble updating the property */
                }
            };

            // Update the property whenever events are removed
            _eventsRemoved += () =>
            {
                try
                {
                    changedProperty.SetValue(propertyChanged, ToString(), null);
                }
                catch
                {
                    /* Ignore if we have trouble updating the property */
                }
            };
        }

        /// <summary>
        /// Defines the interface for notification events.
        /// </summary>
        public interface INotificationEvent : IEquatable<INotificationEvent>
        {
            /// <summary>
            /// Gets the id of the event.
            /// </summary>
            string Id { get; }

            /// <summary>
            /// Gets the type of the event.
            /// </summary>
            string Type { get; }

            /// <summary>
            /// Gets the time of the event.
            /// </summary>
            DateTime OccurredOn { get; }

            /// <summary>
            /// Gets the data associated with the event.
            /// </summary>
            string Data { get; }

            /// <summary>
            /// Tests if event occurred within a certain time frame.
            /// </summary>
            /// <param name="timeSpan">The time frame to test against</param>
            /// <returns>True if event occurred within the time frame; otherwise, false</returns>
            bool OccurredWithIn(TimeSpan timeSpan);
        }

        /// <summary>
        /// Introspective implementation of <see cref="INotificationEvent"/>.
        /// </summary>
        [Serializable]
        [XmlRoot(ElementName = "message")]
        public class NotificationEvent : AbstractDeepTO, INotificationEvent
        {
            /// <summary>
            /// A <see cref="PropertyDefinition"/> for the Id property.
            /// </summary>
            public static readonly PropertyDefinition ID_PROPERTY = PropertyDefinition.Register<string, NotificationEvent>(nameof(Id), null);

            /// <summary>
            /// A <see cref="PropertyDefinition"/> for the Type property.
            /// </summary>
            public static readonly PropertyDefinition TYPE_PROPERTY = PropertyDefinition.Register<string, NotificationEvent>(nameof(Type), null);

            /// <summary>
            /// A <see cref="PropertyDefinition"/> for the OccurredOn property.
            /// </summary>
            public static readonly PropertyDefinition OCCURRED_ON_PROPERTY = PropertyDefinition.Register<DateTime, NotificationEvent>(nameof(OccurredOn), DateTime.MinValue);

            /// <summary>
            /// A <see cref="PropertyDefinition"/> for the Data property.
            /// </summary>
            public static readonly PropertyDefinition DATA_PROPERTY = PropertyDefinition.Register<string, NotificationEvent>(nameof(Data), null);

            /// <summary>
            /// Initialize an empty instance of the <see cref="NotificationEvent"/> type.
            /// </summary>
            public NotificationEvent()
            {
            }

            /// <summary>
            /// Gets the id of the event.
            /// </summary>
            [XmlAttribute("id")]
            public string Id
            {
                get { return GetPropertyValue<string>(ID_PROPERTY); }
                set { SetPropertyValue(ID_PROPERTY, value); }
            }

            /// <summary>
            /// Gets the type of the event.
            /// </summary>
            [XmlAttribute("type")]
            public string Type
            {
                get { return GetPropertyValue<string>(TYPE_PROPERTY); }
                set { SetPropertyValue(TYPE_PROPERTY, value); }
            }

            /// <summary>
            /// Gets or sets the time of the event.
            /// </summary>
            [XmlAttribute("occurred")]
            public DateTime OccurredOn
            {
                get { return GetPropertyValue<DateTime>(OCCURRED_ON_PROPERTY); }
                set { SetPropertyValue(OCCURRED_ON_PROPERTY, value); }
            }

            /// <summary>
            /// Gets or sets the data associated with the event.
            /// </summary>
            [XmlAttribute("data")]
            public string Data
            {
                get { return GetPropertyValue<string>(DATA_PROPERTY); }
                set { SetPropertyValue(DATA_PROPERTY, value); }
            }

            /// <summary>
            /// Tests if event occurred within a certain time frame.
            /// </summary>
            /// <param name="timeSpan">The time frame to test against</param>
            /// <returns>True if event occurred within the time frame; otherwise, false</returns>
            public bool OccurredWithIn(TimeSpan timeSpan)
            {
                return DateTime.Now.Subtract(OccurredOn).CompareTo(timeSpan) <= 0;
            }

            /// <summary>
            /// Gets a value indicating whether the current object is equal to another object of the same type.
            /// </summary>
            /// <param name="other">An object to compare with this object.</param>
            /// <returns>True if the current object is equal to the <paramref name="other">other</paramref> parameter; otherwise, false.</returns>
            public bool Equals(INotificationEvent other)
            {
                return base.Equals(other);
            }
        }
    }
}
