/*
 * Keeps user messages keyed by ID, each held as an array of per-culture variants, and converts
 * them to and from XML. AddMessage replaces the variant with the same culture LCID or appends a
 * new one. GetAllOfCulture picks one variant per ID for a given culture, falling back to the
 * invariant culture. ToString serializes every variant as a MessageTO array wrapped in fixed
 * markers, and ReadFromString strips those markers and merges the parsed messages through the same
 * AddMessage rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Update
{
	public class Messages
	{
		/// <summary>
		/// The numeric values are what gets serialized (see RepeatIntervalInt), so reordering or
		/// inserting members changes the meaning of stored messages.
		/// </summary>
		[Serializable]
		public enum RepeatInterval
		{
			Everytime,
			EverytimeUntilDismissedOncePerDay,
			EverytimeUntilDismissedOncePerWeek,
			EverytimeUntilDismissedOncePerMonth,
			EverytimeUntilDismissed,
			OncePerDay,
			OncePerDayUntilDismissedOncePerWeek,
			OncePerDayUntilDismissedOncePerMonth,
			OncePerDayUntilDismissed,
			OncePerWeek,
			OncePerWeekUntilDismissedOncePerMonth,
			OncePerWeekUntilDismissed,
			Never
		}

		public const string MSG_TYPE_IMPORTANT = "IMPORTANT";

		public const string MSG_TYPE_UPGRADE = "UPGRADE";

		public const string MSG_TYPE_INFO = "INFO";

		public const string MSG_DATA_DISMISSED = "DISMISSED";

		/// <summary>
		/// Maps each message ID to its culture variants; AddMessage keeps at most one variant per
		/// LCID for each ID.
		/// </summary>
		private readonly Dictionary<string, MessageTO[]> messages = new Dictionary<string, MessageTO[]>();

		public Messages()
		{
		}

		/// <summary>
		/// A null id is rejected; the other arguments are stored as given.
		/// </summary>
		public void AddMessage(string id, CultureInfo cultureInfo, string type, string title, string message, RepeatInterval repeatInterval = RepeatInterval.Never)
		{
			ArgumentChecker.CheckNotNull(id, Encoding.Unicode.GetString(Convert.FromBase64String("SQBkAA==")));
			MessageTO messageTO = new MessageTO();
			messageTO.ID = id;
			messageTO.Culture = cultureInfo;
			messageTO.Type = type;
			messageTO.Title = title;
			messageTO.Text = message;
			messageTO.RepeatInterval = repeatInterval;
			this.AddMessage(messageTO);
		}

		/// <summary>
		/// Variants are matched on CultureId (the LCID). When the ID already exists, a variant with
		/// the same culture is overwritten in place; otherwise the message is appended and the
		/// returned array is stored back under the ID.
		/// </summary>
		private void AddMessage(MessageTO msg)
		{
			MessageTO[] messageArray;
			if (this.messages.TryGetValue(msg.ID, out messageArray))
			{
				int index = messageArray.FindIndex(m => m.CultureId == msg.CultureId, 0);
				if (index >= 0)
				{
					messageArray[index] = msg;
				}
				else
				{
					messageArray = messageArray.Add(msg, -1);
				}
				this.messages[msg.ID] = messageArray;
				return;
			}
			this.messages[msg.ID] = new MessageTO[]
			{
				msg
			};
		}

		/// <summary>
		/// Flattens all variants of all IDs into one list, in dictionary order.
		/// </summary>
		private IList<MessageTO> GetAllMessages()
		{
			List<MessageTO> list = new List<MessageTO>();
			foreach (MessageTO[] messageArray in this.messages.Values)
			{
				list.AddRange(messageArray);
			}
			return list;
		}

		/// <summary>
		/// For each ID, an exact LCID match wins over an invariant-culture variant regardless of
		/// array order, and an ID with neither is left out. The result is sorted ordinally by ID,
		/// so "B" comes before "a".
		/// </summary>
		public IList<MessageTO> GetAllOfCulture(CultureInfo cultureInfo)
		{
			List<MessageTO> list = new List<MessageTO>();
			foreach (MessageTO[] messageArray in this.messages.Values)
			{
				MessageTO item = null;
				foreach (MessageTO messageTO in messageArray)
				{
					if (messageTO.CultureId == cultureInfo.LCID)
					{
						item = messageTO;
					}
					else if (messageTO.CultureId == CultureInfo.InvariantCulture.LCID && item == null)
					{
						item = messageTO;
					}
				}
				if (item != null)
				{
					list.Add(item);
				}
			}
			list.Sort((x, y) => string.CompareOrdinal(x.ID, y.ID));
			return list;
		}

		/// <summary>
		/// Serializes every variant as one MessageTO array and surrounds the XML with fixed marker
		/// strings that ReadFromString removes.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			using (TextWriter textWriter = new StringWriter(stringBuilder))
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(MessageTO[]));
				xmlSerializer.Serialize(textWriter, this.GetAllMessages().ToArray());
				textWriter.Close();
			}
			return Encoding.Unicode.GetString(Convert.FromBase64String("IAAC")) + stringBuilder.ToString() + Encoding.Unicode.GetString(Convert.FromBase64String("P94r4g=="));
		}

		/// <summary>
		/// Drops the first two characters when the leading marker is present and the last two when
		/// the trailing marker is present. Parsed messages are merged into the existing set instead
		/// of replacing it.
		/// </summary>
		public void ReadFromString(string s)
		{
			ArgumentChecker.CheckNotNull(s, Encoding.Unicode.GetString(Convert.FromBase64String("VgEBAQ==")));
			if (s.StartsWith(Encoding.Unicode.GetString(Convert.FromBase64String("IAAC"))))
			{
				s = s.Substring(2);
			}
			if (s.EndsWith(Encoding.Unicode.GetString(Convert.FromBase64String("P94r4g=="))))
			{
				s = s.Substring(0, s.Length - 2);
			}
			using (TextReader textReader = new StringReader(s))
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(MessageTO[]));
				MessageTO[] array = (MessageTO[])xmlSerializer.Deserialize(textReader);
				foreach (MessageTO messageTO in array)
				{
					this.AddMessage(messageTO);
				}
			}
		}

		/// <summary>
		/// Property values live in the AbstractDeepTO store through the registered definitions; the
		/// attributed properties expose them to XmlSerializer.
		/// </summary>
		[XmlRoot(ElementName = "message")]
		[Serializable]
		public class MessageTO : AbstractDeepTO, IEquatable<MessageTO>
		{
			public static readonly PropertyDefinition ID_PROPERTY = PropertyDefinition.Register<string, MessageTO>("ID", (string)null, new string[0]);

			public static readonly PropertyDefinition CULTURE_PROPERTY = PropertyDefinition.Register<CultureInfo, MessageTO>("Culture", CultureInfo.InvariantCulture, new string[0]);

			public static readonly PropertyDefinition TYPE_PROPERTY = PropertyDefinition.Register<string, MessageTO>("Type", (string)null, new string[0]);

			public static readonly PropertyDefinition REPEAT_INTERVAL_PROPERTY = PropertyDefinition.Register<RepeatInterval, MessageTO>("RepeatInterval", RepeatInterval.Never, new string[0]);

			public static readonly PropertyDefinition TITLE_PROPERTY = PropertyDefinition.Register<string, MessageTO>("Title", (string)null, new string[0]);

			public static readonly PropertyDefinition TEXT_PROPERTY = PropertyDefinition.Register<string, MessageTO>("Text", (string)null, new string[0]);

			/// <summary>
			/// DateTime.Now is evaluated once, when the static field is initialized, so the
			/// registered default is that moment.
			/// </summary>
			public static readonly PropertyDefinition CREATION_TIME_PROPERTY = PropertyDefinition.Register<DateTime, MessageTO>("CreationTime", DateTime.Now, new string[0]);

			[XmlAttribute("id")]
			public string ID
			{
				get
				{
					return base.GetPropertyValue<string>(ID_PROPERTY);
				}
				set
				{
					base.SetPropertyValue(ID_PROPERTY, value);
				}
			}

			[XmlAttribute("type")]
			public string Type
			{
				get
				{
					return base.GetPropertyValue<string>(TYPE_PROPERTY);
				}
				set
				{
					base.SetPropertyValue(TYPE_PROPERTY, value);
				}
			}

			/// <summary>
			/// Serialized form of RepeatInterval. Any int is accepted, and values outside the enum
			/// fall into the default branches below: a MaxValue interval and dismissable.
			/// </summary>
			[XmlAttribute("interval")]
			public int RepeatIntervalInt
			{
				get
				{
					return (int)this.RepeatInterval;
				}
				set
				{
					this.RepeatInterval = (RepeatInterval)value;
				}
			}

			[XmlIgnore]
			public RepeatInterval RepeatInterval
			{
				get
				{
					return base.GetPropertyValue<RepeatInterval>(REPEAT_INTERVAL_PROPERTY);
				}
				set
				{
					base.SetPropertyValue(REPEAT_INTERVAL_PROPERTY, value);
				}
			}

			/// <summary>
			/// Returns how long to wait before showing the message again: zero means every time, 31
			/// days stands for a month, and MaxValue means not again. The dismissed flag only
			/// changes the UntilDismissed variants; for example,
			/// OncePerDayUntilDismissedOncePerWeek gives 1 day before dismissal and 7 days after.
			/// Never and unknown values give MaxValue.
			/// </summary>
			public TimeSpan GetRepeatIntervalAsTimeSpan(bool dismissed)
			{
				switch (this.RepeatInterval)
				{
				case RepeatInterval.Everytime:
					return TimeSpan.Zero;
				case RepeatInterval.EverytimeUntilDismissedOncePerDay:
					return dismissed ? TimeSpan.FromDays(1.0) : TimeSpan.Zero;
				case RepeatInterval.EverytimeUntilDismissedOncePerWeek:
					return dismissed ? TimeSpan.FromDays(7.0) : TimeSpan.Zero;
				case RepeatInterval.EverytimeUntilDismissedOncePerMonth:
					return dismissed ? TimeSpan.FromDays(31.0) : TimeSpan.Zero;
				case RepeatInterval.EverytimeUntilDismissed:
					return dismissed ? TimeSpan.MaxValue : TimeSpan.Zero;
				case RepeatInterval.OncePerDay:
					return TimeSpan.FromDays(1.0);
				case RepeatInterval.OncePerDayUntilDismissedOncePerWeek:
					return dismissed ? TimeSpan.FromDays(7.0) : TimeSpan.FromDays(1.0);
				case RepeatInterval.OncePerDayUntilDismissedOncePerMonth:
					return dismissed ? TimeSpan.FromDays(31.0) : TimeSpan.FromDays(1.0);
				case RepeatInterval.OncePerDayUntilDismissed:
					return dismissed ? TimeSpan.MaxValue : TimeSpan.FromDays(1.0);
				case RepeatInterval.OncePerWeek:
					return TimeSpan.FromDays(7.0);
				case RepeatInterval.OncePerWeekUntilDismissedOncePerMonth:
					return dismissed ? TimeSpan.FromDays(31.0) : TimeSpan.FromDays(7.0);
				case RepeatInterval.OncePerWeekUntilDismissed:
					return dismissed ? TimeSpan.MaxValue : TimeSpan.FromDays(7.0);
				default:
					return TimeSpan.MaxValue;
				}
			}

			/// <summary>
			/// False for the four intervals that have no UntilDismissed part; every other value,
			/// including unknown ones, is dismissable.
			/// </summary>
			[XmlIgnore]
			public bool IsDismissable
			{
				get
				{
					switch (this.RepeatInterval)
					{
					case RepeatInterval.Everytime:
					case RepeatInterval.OncePerDay:
					case RepeatInterval.OncePerWeek:
					case RepeatInterval.Never:
						return false;
					default:
						return true;
					}
				}
			}

			/// <summary>
			/// Not serialized directly; CultureId carries it in XML.
			/// </summary>
			[XmlIgnore]
			public CultureInfo Culture
			{
				get
				{
					return base.GetPropertyValue<CultureInfo>(CULTURE_PROPERTY);
				}
				set
				{
					base.SetPropertyValue(CULTURE_PROPERTY, value);
				}
			}

			/// <summary>
			/// The getter reads the LCID of Culture. The setter resolves the LCID through
			/// CultureInfo.GetCultureInfo, which throws for an LCID it does not know.
			/// </summary>
			[XmlAttribute("culture")]
			public int CultureId
			{
				get
				{
					return this.Culture.LCID;
				}
				set
				{
					this.Culture = CultureInfo.GetCultureInfo(value);
				}
			}

			[XmlAttribute("title")]
			public string Title
			{
				get
				{
					return base.GetPropertyValue<string>(TITLE_PROPERTY);
				}
				set
				{
					base.SetPropertyValue(TITLE_PROPERTY, value);
				}
			}

			[XmlAttribute("text")]
			public string Text
			{
				get
				{
					return base.GetPropertyValue<string>(TEXT_PROPERTY);
				}
				set
				{
					base.SetPropertyValue(TEXT_PROPERTY, value);
				}
			}

			/// <summary>
			/// Delegates to the base class equality.
			/// </summary>
			public bool Equals(MessageTO other)
			{
				return base.Equals(other);
			}

			/// <summary>
			/// Serializes only this message, with its own XML root.
			/// </summary>
			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				using (TextWriter textWriter = new StringWriter(stringBuilder))
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(MessageTO));
					xmlSerializer.Serialize(textWriter, this);
					textWriter.Close();
				}
				return stringBuilder.ToString();
			}

			/// <summary>
			/// Reverses ToString for a single message; a null string is rejected before parsing.
			/// </summary>
			public static MessageTO FromString(string s)
			{
				ArgumentChecker.CheckNotNull(s, Encoding.Unicode.GetString(Convert.FromBase64String("VgEBAQ==")));
				using (TextReader textReader = new StringReader(s))
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(MessageTO));
					return (MessageTO)xmlSerializer.Deserialize(textReader);
				}
			}
		}
	}
}
