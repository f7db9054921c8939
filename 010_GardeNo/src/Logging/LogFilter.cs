/*
 * Decides whether a LogMessage gets written. It holds a set of enabled levels and, for each of the
 * seven levels, an include list and an exclude list of Wildcard patterns. IsLoggingEnabled picks
 * the lists for the message's level and hands them to IsMatching, together with the level check
 * and the name to match. That name is the caller's method signature, except at Message level,
 * where it is the text of the context. The string-array properties convert between the Wildcard
 * lists and plain patterns, so XmlSerializer can write the filter in ToString and read it back in
 * Parse.
 */
namespace GardeNo.Logging
{
	using GardeNo.Utilities;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Xml.Serialization;

	/// <summary>
	/// This class defines which LogLevels are enabled and allows to include/exclude those log messages by a
	/// relative Name. The Name of a logging message is its declaring type's fully qualified
	/// class name followed by its method's name.
	/// </summary>
	[Serializable]
	[XmlRoot(ElementName = "LogFilter")]
	public class LogFilter
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public LogFilter()
		{
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		public LogFilter(LogFilter copyFrom)
		{
			ArgumentChecker.CheckNotNull(copyFrom, "copyFrom");

			logLevels = copyFrom.logLevels;

			// Each include and exclude list gets its own new array of the same length, filled by
			// Array.Copy from the source, so the two filters never share an array object. The
			// level set is a value and is copied by plain assignment.
			debugInclude = new Wildcard[copyFrom.debugInclude.Length];
			Array.Copy(copyFrom.debugInclude, debugInclude, debugInclude.Length);
			debugExclude = new Wildcard[copyFrom.debugExclude.Length];
			Array.Copy(copyFrom.debugExclude, debugExclude, debugExclude.Length);

			timingInclude = new Wildcard[copyFrom.timingInclude.Length];
			Array.Copy(copyFrom.timingInclude, timingInclude, timingInclude.Length);
			timingExclude = new Wildcard[copyFrom.timingExclude.Length];
			Array.Copy(copyFrom.timingExclude, timingExclude, timingExclude.Length);

			infoInclude = new Wildcard[copyFrom.infoInclude.Length];
			Array.Copy(copyFrom.infoInclude, infoInclude, infoInclude.Length);
			infoExclude = new Wildcard[copyFrom.infoExclude.Length];
			Array.Copy(copyFrom.infoExclude, infoExclude, infoExclude.Length);

			messageInclude = new Wildcard[copyFrom.messageInclude.Length];
			Array.Copy(copyFrom.messageInclude, messageInclude, messageInclude.Length);
			messageExclude = new Wildcard[copyFrom.messageExclude.Length];
			Array.Copy(copyFrom.messageExclude, messageExclude, messageExclude.Length);

			warnInclude = new Wildcard[copyFrom.warnInclude.Length];
			Array.Copy(copyFrom.warnInclude, warnInclude, warnInclude.Length);
			warnExclude = new Wildcard[copyFrom.warnExclude.Length];
			Array.Copy(copyFrom.warnExclude, warnExclude, warnExclude.Length);

			errorInclude = new Wildcard[copyFrom.errorInclude.Length];
			Array.Copy(copyFrom.errorInclude, errorInclude, errorInclude.Length);
			errorExclude = new Wildcard[copyFrom.errorExclude.Length];
			Array.Copy(copyFrom.errorExclude, errorExclude, errorExclude.Length);

			fatalInclude = new Wildcard[copyFrom.fatalInclude.Length];
			Array.Copy(copyFrom.fatalInclude, fatalInclude, fatalInclude.Length);
			fatalExclude = new Wildcard[copyFrom.fatalExclude.Length];
			Array.Copy(copyFrom.fatalExclude, fatalExclude, fatalExclude.Length);
		}

		/// <summary>
		/// The enabled log levels
		/// </summary>
		[XmlIgnore]
		public LogLevel LogLevels
		{
			get { return logLevels; }
			set { logLevels = value; }
		}

		/// <summary>
		/// Just for serialization purposes. LogLevels should be used instead
		/// </summary>
		[XmlElement("loglevel")]
		public string LogLevelsAsString
		{
			// LogLevels carries XmlIgnore, so this string is the only form of the level set that
			// is written to or read from the loglevel element. Its text is whatever ToLogString
			// produces and LogLevelExtension.Parse accepts.
			get { return logLevels.ToLogString(); }
			set { logLevels = LogLevelExtension.Parse(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when a debug message is logged
		/// </summary>
		[XmlArray(ElementName = "debug.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] DebugIncludePatterns
		{
			// Each read builds a fresh string array from the Wildcards, so changing the returned
			// array does not change the filter. The setter replaces the whole list, trimming
			// entries and dropping blank ones. All fourteen pattern properties below work the same
			// way.
			get { return Wildcards2PatternList(debugInclude); }
			set { debugInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when a debug message is logged
		/// </summary>
		[XmlArray(ElementName = "debug.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] DebugExcludePatterns
		{
			get { return Wildcards2PatternList(debugExclude); }
			set { debugExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when a timing message is logged
		/// </summary>
		[XmlArray(ElementName = "timing.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] TimingIncludePatterns
		{
			get { return Wildcards2PatternList(timingInclude); }
			set { timingInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when a timing message is logged
		/// </summary>
		[XmlArray(ElementName = "timing.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] TimingExcludePatterns
		{
			get { return Wildcards2PatternList(timingExclude); }
			set { timingExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when a info message is logged
		/// </summary>
		[XmlArray(ElementName = "info.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] InfoIncludePatterns
		{
			get { return Wildcards2PatternList(infoInclude); }
			set { infoInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when a info message is logged
		/// </summary>
		[XmlArray(ElementName = "info.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] InfoExcludePatterns
		{
			get { return Wildcards2PatternList(infoExclude); }
			set { infoExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when a message level message is logged
		/// </summary>
		[XmlArray(ElementName = "message.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] MessageIncludePatterns
		{
			get { return Wildcards2PatternList(messageInclude); }
			set { messageInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when a message level message is logged
		/// </summary>
		[XmlArray(ElementName = "message.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] MessageExcludePatterns
		{
			get { return Wildcards2PatternList(messageExclude); }
			set { messageExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when a warning message is logged
		/// </summary>
		[XmlArray(ElementName = "warn.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] WarnIncludePatterns
		{
			get { return Wildcards2PatternList(warnInclude); }
			set { warnInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when a warning message is logged
		/// </summary>
		[XmlArray(ElementName = "warn.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] WarnExcludePatterns
		{
			get { return Wildcards2PatternList(warnExclude); }
			set { warnExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when an error message is logged
		/// </summary>
		[XmlArray(ElementName = "error.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] ErrorIncludePatterns
		{
			get { return Wildcards2PatternList(errorInclude); }
			set { errorInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when an error message is logged
		/// </summary>
		[XmlArray(ElementName = "error.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] ErrorExcludePatterns
		{
			get { return Wildcards2PatternList(errorExclude); }
			set { errorExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall be included when a fatal message is logged
		/// </summary>
		[XmlArray(ElementName = "fatal.include")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] FatalIncludePatterns
		{
			get { return Wildcards2PatternList(fatalInclude); }
			set { fatalInclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// The names of the methods that shall NOT be included when a fatal message is logged
		/// </summary>
		[XmlArray(ElementName = "fatal.exclude")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] FatalExcludePatterns
		{
			get { return Wildcards2PatternList(fatalExclude); }
			set { fatalExclude = PatternList2Wildcards(value); }
		}

		/// <summary>
		/// Returns whether logging is enabled for a log message
		/// </summary>
		public virtual bool IsLoggingEnabled(LogMessage logMessage)
		{
			// The switch needs the message's level to be exactly one of the seven single levels.
			// Any other value, such as a combination of levels, falls to default and is filtered
			// out.
			switch (logMessage.LogLevel)
			{
				case LogLevel.Debug:
					return IsMatching(logMessage.MethodSignature, IsLogLevelEnabled(LogLevel.Debug), debugInclude, debugExclude);

				case LogLevel.Timing:
					return IsMatching(logMessage.MethodSignature, IsLogLevelEnabled(LogLevel.Timing), timingInclude, timingExclude);

				case LogLevel.Info:
					return IsMatching(logMessage.MethodSignature, IsLogLevelEnabled(LogLevel.Info), infoInclude, infoExclude);

				case LogLevel.Message:
					// Message-level entries are matched on the text of their context instead of
					// the caller's signature. A null context gives a null name, which IsMatching
					// lets through whenever the level is enabled.
					return IsMatching(logMessage.Context == null ? null : logMessage.Context.ToString(), IsLogLevelEnabled(LogLevel.Message), messageInclude, messageExclude);

				case LogLevel.Warn:
					return IsMatching(logMessage.MethodSignature, IsLogLevelEnabled(LogLevel.Warn), warnInclude, warnExclude);

				case LogLevel.Error:
					return IsMatching(logMessage.MethodSignature, IsLogLevelEnabled(LogLevel.Error), errorInclude, errorExclude);

				case LogLevel.Fatal:
					return IsMatching(logMessage.MethodSignature, IsLogLevelEnabled(LogLevel.Fatal), fatalInclude, fatalExclude);

				default:
					return false;
			}
		}

		/// <summary>
		/// Returns whether the specified log level is enabled or not
		/// </summary>
		public bool IsLogLevelEnabled(LogLevel logLevel)
		{
			// Every bit of logLevel must be set in logLevels. Example: with logLevels = Warn |
			// Error, asking for Error gives true, while asking for Warn | Debug gives false
			// because the Debug bit is missing.
			return (logLevels & logLevel) == logLevel;
		}

		/// <summary>
		/// Serializes the current object instance to its XML string representation
		/// </summary>
		public override String ToString()
		{
			// Serializes the whole filter, so the output holds the loglevel element and one
			// element for every pattern list. Because the getters never return null, even empty
			// lists are written.
			var xmlString = new StringBuilder();
			using (var sw = new StringWriter(xmlString))
			{
				var xmlSerializer = new XmlSerializer(typeof(LogFilter));
				xmlSerializer.Serialize(sw, this);
				sw.Close();
			}
			return xmlString.ToString();
		}

		/// <summary>
		/// Constructs log filter from its XML string representation
		/// </summary>
		public static LogFilter Parse(string xmlString)
		{
			// An empty string is rejected by the argument check before any parsing is attempted.
			ArgumentChecker.CheckNotEmpty(xmlString, "xmlString");

			// Any failure while deserializing, such as malformed XML, is swallowed and reported as
			// a null result, so callers must test for null. Elements missing from the XML keep the
			// defaults set by the field initializers: all levels on and empty pattern lists.
			try
			{
				LogFilter logFilter;
				using (var sr = new StringReader(xmlString))
				{
					var xmlSerializer = new XmlSerializer(typeof(LogFilter));
					logFilter = (LogFilter)xmlSerializer.Deserialize(sr);
					sr.Close();
				}
				return logFilter;
			}
			catch (Exception)
			{
				return null;
			}
		}

	#region Private

		/// <summary>
		/// Applies one level's rules to a name. A disabled level always rejects. A null, empty or
		/// whitespace name skips both lists and is accepted. Otherwise the name must match at least
		/// one include pattern, unless the include list is empty, and must match no exclude
		/// pattern. Example: with includes {P} and excludes {Q}, a name matching P but not Q is
		/// accepted. A name matching both is rejected, and a name matching neither is rejected
		/// because P is required.
		/// </summary>
		private static bool IsMatching(string name, bool logLevelEnabled, Wildcard[] includes, Wildcard[] excludes)
		{
			if (!logLevelEnabled)
			{
				return false;
			}

			if (!string.IsNullOrWhiteSpace(name))
			{
				// The flag is reused here. It starts true only when there are no include patterns,
				// and the loop below sets it when some include matches.
				logLevelEnabled = (includes == null || includes.Length == 0);
				foreach (var include in includes)
				{
					if (include.IsMatch(name))
					{
						logLevelEnabled = true;
						break;
					}
				}
				if (!logLevelEnabled)
				{
					return false;
				}

				// Exclusion is checked after inclusion, so an exclude pattern overrides a matching
				// include.
				foreach (var exclude in excludes)
				{
					if (exclude.IsMatch(name))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Turns the Wildcards back into pattern strings through Wildcard.ToString for the XML
		/// getters. A null list gives an empty array, so the getters never return null.
		/// </summary>
		private static string[] Wildcards2PatternList(Wildcard[] wildcards)
		{
			if (wildcards == null)
			{
				return new string[0];
			}

			var patterns = new string[wildcards.Length];
			for (int i = 0; i < patterns.Length; i++)
			{
				patterns[i] = wildcards[i].ToString();
			}
			return patterns;
		}

		/// <summary>
		/// Builds Wildcards from the XML setters' input. A null list gives an empty array, and
		/// blank or null entries are dropped while the rest are trimmed. Example: {" a ", "", null}
		/// yields one Wildcard made from "a".
		/// </summary>
		private static Wildcard[] PatternList2Wildcards(string[] patterns)
		{
			if (patterns == null)
			{
				return new Wildcard[0];
			}

			var wildcards = new List<Wildcard>();
			foreach (var pattern in patterns)
			{
				if (!string.IsNullOrWhiteSpace(pattern))
				{
					wildcards.Add(new Wildcard(pattern.Trim()));
				}
			}
			return wildcards.ToArray();
		}

	#endregion

	#region Data

		/// <summary>
		/// By default every level is enabled, so a new filter, or one parsed from XML without a
		/// loglevel element, lets all levels through.
		/// </summary>
		private LogLevel logLevels = LogLevel.Debug | LogLevel.Timing | LogLevel.Info | LogLevel.Message | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;

		/// <summary>
		/// The pattern lists start as empty arrays, meaning no include restriction and no
		/// exclusions for any level.
		/// </summary>
		private Wildcard[] debugInclude = new Wildcard[0];
		private Wildcard[] timingInclude = new Wildcard[0];
		private Wildcard[] infoInclude = new Wildcard[0];
		private Wildcard[] messageInclude = new Wildcard[0];
		private Wildcard[] warnInclude = new Wildcard[0];
		private Wildcard[] errorInclude = new Wildcard[0];
		private Wildcard[] fatalInclude = new Wildcard[0];

		private Wildcard[] debugExclude = new Wildcard[0];
		private Wildcard[] timingExclude = new Wildcard[0];
		private Wildcard[] infoExclude = new Wildcard[0];
		private Wildcard[] messageExclude = new Wildcard[0];
		private Wildcard[] warnExclude = new Wildcard[0];
		private Wildcard[] errorExclude = new Wildcard[0];
		private Wildcard[] fatalExclude = new Wildcard[0];

		#endregion
	}
}
