/*
 * Log target that writes formatted lines to a timestamped file. It switches between an online
 * state, where writer is an auto-flushing StreamWriter on the file, and an offline state, where
 * writer is a StringWriter that buffers lines in memory. GoOnline opens the file through
 * CreateFileStreamFunction and copies any buffered text into it. GoOffline closes the file and
 * starts buffering, optionally arming a reconnect that LogFormattedMessage retries at most once
 * every ten seconds. Static helpers build file names from a pattern and delete the oldest files
 * beyond a maximum count.
 */
#region Using Directives


using System;
using System.IO;
using System.Configuration;

using GardeNo.Utilities;







#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// Stellt Logausgaben Ã¼ber eine Datei dar.
	/// </summary>
	public class FileLogAdapter: AbstractLogAdapter, IDisposable
	{


		#region Types


		/// <summary>
		/// Erzeugt einen neuen FileStream.
		/// </summary>
		/// <param name="filename">Voller Pfad des Logfiles, der zu verwenden ist.</param>
		/// <param name="append">Soll an ein existierendes File angehÃ¤ngt werden?</param>
		/// <param name="stream">Der resultierende Stream. Null, falls Fehler.</param>
		/// <returns>Der Pfad des verwendeten Logfiles.</returns>
		public delegate String CreateFileStreamDelegate(String filename, bool append, out Stream stream);


		#endregion
		#region Constants



		public static readonly String NAME = typeof(FileLogAdapter).FullName;


		/// <summary>
		/// Wartezeit zwischen 2 Wiederverbindungsversuchen.
		/// </summary>
		private readonly static TimeSpan timeBetweenReconnections = TimeSpan.FromSeconds(10);


		#endregion
		#region Variables


		/// <summary>
		/// Full path of the current log file; GoOnline may replace it with a newly built name or
		/// with the path returned by the stream factory.
		/// </summary>
		private String fileName;
		/// <summary>
		/// Whether the next open appends rather than truncates. GoOffline sets it to true by
		/// default, so reopening after a failure keeps the earlier content.
		/// </summary>
		private bool append;
		private TextWriter writer;


		/// <summary>
		/// Anzahl der abgebrochenen Wiederverbindungsversuche.
		/// </summary>
		private int numberCancelledConnections = 0;


		/// <summary>
		/// Letzter Versuch der Wiederverbindung.
		/// </summary>
		private DateTime lastConnectionAttempt = DateTime.MinValue;


		/// <summary>
		/// Factory that GoOnline uses to open the stream. It defaults to CreateFileStream, and the
		/// path it returns becomes fileName.
		/// </summary>
		private CreateFileStreamDelegate createFileStreamFunction;


		/// <summary>
		/// Set only while GoOnline is inside its try block. During that time GoOffline returns
		/// false without changing anything, and LogFormattedMessage skips its reconnect and offline
		/// switches. This stops re-entrant log calls on the same thread from swapping the writer
		/// while a file is being opened.
		/// </summary>
		private bool neverGoOffline;


		#endregion
		#region Constructors


		/// <summary>
		/// Aufbau des LogAdapters mit diversen Parametern.
		/// Sollte in den meisten FÃ¤llen ausreichen.
		/// </summary>
		/// <param name="name">Der Name des LogAdapters.</param>
		/// <param name="directory">Der zu verwendende Verzeichnisname (null fÃ¼r Standardordner).</param>
		/// <param name="filenamePattern">
		/// Das Muster fÃ¼r den Namen der zu verwendenden Logdatei (null fÃ¼r Standardmuster).
		/// Der Name enthÃ¤lt einen Formatparameter {0} fÃ¼r den Zeitpunkt.
		/// </param>
		/// <param name="append">																																																																															 wahr, wenn vorhandene Logdateien erweitert werden sollen</param>
		public FileLogAdapter(String name, String directory = null, String filenamePattern = null, bool append = true)
			: this(name, directory, filenamePattern, DateTime.Now, append, true) { }



		/// <summary>
		/// Konstruktor für expliziten Zeitstempel.
		/// Sollte für die meisten Fälle nicht benötigt werden.
		/// </summary>
		/// <param name="name">Der Name des LogAdapters.</param>
		/// <param name="directory">Der zu verwendende Verzeichnisname (null für Standardordner).</param>
		/// <param name="filenamePattern">
		/// Das Muster für den Namen der zu verwendenden Logdatei (null für Standardmuster).
		/// Der Name enthält einen Formatparameter {0} für den Zeitpunkt.
		/// </param>
		/// <param name="timeStamp">Der Zeitstempel, der zu verwenden ist.</param>
		/// <param name="append">Wahr, wenn vorhandene Logdateien erweitert werden sollen.</param>
		/// <param name="online">Wahr, wenn der LogAdapter online gehen soll.</param>
		public FileLogAdapter(String name, String directory, String filenamePattern, DateTime timeStamp, bool append = true, bool online = true)
			: base(name)
		{
			// Must be set before the GoOnline call below, because opening goes through this
			// factory.
			createFileStreamFunction = CreateFileStream;

			fileName = GetFilename(directory, filenamePattern, timeStamp);
			this.append = append;

			// When opening fails here, writer stays null and no reconnect is armed, so messages
			// are dropped until GoOnline succeeds. An offline start buffers lines in memory until
			// GoOnline is called.
			if (online)
				GoOnline(false, null, null, default(DateTime));
			else
				GoOffline(false, append);
		}


		/// <summary>
		/// Konstruktor für Standardname (vermeidet Conflicts).
		/// </summary>
		/// <param name="directory">Der zu verwendende Verzeichnisname (null für Standardordner)</param>
		/// <param name="filenamePattern">
		/// Das Muster für den Namen der zu verwendenden Logdatei (null für Standardmuster).
		/// Der Name enthält einen Formatparameter {0} für den Zeitpunkt.
		/// </param>
		public FileLogAdapter(String directory = null, String filenamePattern = null)
			: this(NAME, directory, filenamePattern, true) { }

		/// <summary>
		/// Konstruktor für Standardname und Directory.
		/// </summary>
		public FileLogAdapter()
			: this(NAME, null, null, true) { }



		#endregion
		#region Methods




		/// <summary>
		/// Online means the writer is a StreamWriter; null and a StringWriter buffer both count as
		/// offline.
		/// </summary>
		public bool IsOnline => writer is StreamWriter;

		public CreateFileStreamDelegate CreateFileStreamFunction
		{
			get
			{
				return createFileStreamFunction;
			}
			set
			{
				ArgumentChecker.CheckNotNull(value, "Value");
				createFileStreamFunction = value;
			}
		}

		/// <summary>
		/// Closes any open file first, then opens a new StreamWriter and, on success, replaces the
		/// buffer with it after copying the buffered text. Passing a directory or pattern rebuilds
		/// the file name using the given time or the current time. On failure the previous writer
		/// is restored and the failure count grows. Returns whether a file is now open.
		/// </summary>
		public bool GoOnline(bool appendLog = false, String directory = null, String filenamePattern = null, DateTime timeStamp = default(DateTime))
		{
			lock (LockObject)
			{
				if (IsOnline)
					GoOffline();

				var oldWriter = writer;

				neverGoOffline = true;

				try
				{
					// For example, GoOnline(true, null, "app.{0}.log") names the file
					// app.<timestamp>.log in the default directory, stamped with the current time.
					if ((directory != null) || (filenamePattern != null))
					{
						if (timeStamp == default(DateTime))
							timeStamp = DateTime.Now;
						fileName = GetFilename(directory, filenamePattern, timeStamp);
					}

					Stream stream;
					// A null stream fails the check below and is handled by the catch like any
					// other opening error.
					fileName = CreateFileStreamFunction(fileName, append || appendLog, out stream);

					ArgumentChecker.CheckNotNull(stream, "stream");

					var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);

					// Lines buffered while offline are written to the file before any live output,
					// so their order is kept; if this copy fails, those lines are lost.
					if (oldWriter is StringWriter)
						try
						{
							String oldStr = ((StringWriter)oldWriter).GetStringBuilder().ToString();
							if (!String.IsNullOrEmpty(oldStr))
								writer.Write(oldStr);
						}
						catch { }

					writer.AutoFlush = true;

					this.writer = writer;

					// Success clears the reconnect timer and the failure count.
					lastConnectionAttempt = DateTime.MinValue;
					numberCancelledConnections = 0;

					return true;
				}
				catch
				{
					writer = oldWriter;
					++numberCancelledConnections;
					return false;
				}
				finally
				{
					neverGoOffline = false;
				}
			}
		}

		/// <summary>
		/// Replaces the writer with a new StringWriter buffer and closes the old file writer.
		/// Returns true at once if already buffering, and false without changes while GoOnline is
		/// running. tryreconnect arms the ten-second retry; appendOnNextOnline makes the next open
		/// append. A close failure is logged at Warn after the lock is released, and false is
		/// returned.
		/// </summary>
		public bool GoOffline(bool tryreconnect = false, bool appendOnNextOnline = true)
		{
			Exception ex = null;

			lock (LockObject)
			{
				if (writer is StringWriter)
					return true;

				if (neverGoOffline)
					return false;

				var oldWriter = writer;

				writer = new StringWriter();

				if (oldWriter != null)
				{
					try
					{
						oldWriter.Close();
					}
					catch (Exception e)
					{
						ex = e;
						try
						{
							oldWriter.Dispose();
						}
						catch { }
					}
				}

				if (tryreconnect)
					lastConnectionAttempt = DateTime.Now;
				else
					lastConnectionAttempt = DateTime.MinValue;

				if (appendOnNextOnline)
					append = true;
			}
			if (ex != null)
			{
				Logger.Exception(LogLevel.Warn, ex, "Error closing stream for LogFile '{0}'!", fileName);
				return false;
			}
			else
				return true;
		}

		/// <summary>
		/// Returns false when no reconnect is armed. Otherwise, once more than ten seconds have
		/// passed since the last attempt, it restarts the timer and increments the counter, and
		/// returns true while the counter is below 10000. Example: armed at 0 s, a message at 5 s
		/// gets false; one at 11 s gets true and re-arms the timer at 11 s.
		/// </summary>
		private bool isTryToReconnect()
		{
			if (lastConnectionAttempt.Equals(DateTime.MinValue))
				return false;

			var now = DateTime.Now;
			var flag = now.Subtract(lastConnectionAttempt).CompareTo(timeBetweenReconnections) > 0;

			if (flag)
			{
				lastConnectionAttempt = now;
				++numberCancelledConnections;
			}
			return flag && numberCancelledConnections < 10000;
		}


		#region Helper


		/// <summary>
		/// Default factory: creates the directory if needed and opens the file write-only while
		/// other readers may share it. Append mode positions at the end; otherwise the file is
		/// created or truncated. Returns the path unchanged.
		/// </summary>
		private String CreateFileStream(String filename, bool append, out Stream stream)
		{
			FileUtilities.EnsureDirectoryForFileExists(filename);

			stream = File.Open(filename, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
			if (append)
				stream.Seek(0, SeekOrigin.End);

			return filename;
		}


		#endregion


		/// <summary>
		/// Closes whichever writer is current, file or buffer, and sets it to null, so nothing more
		/// is written until GoOnline opens a file again. The finalizer calls this as well.
		/// </summary>
		public override void Dispose()
		{
			lock (LockObject)
			{
				var s = writer;
				if (s != null)
				{
					try
					{
						s.Close();
					}
					catch { }
					writer = null;
				}
			}
		}

		~FileLogAdapter()
		{
			// Resourcen freigeben.
			Dispose();
		}


		#region Helper


		/// <summary>
		/// Fills the pattern's {0} with the timestamp as yyyy-MM-dd HH-mm-ss.fff; dashes replace
		/// colons, which Windows file names do not allow. A null directory means the default
		/// application log directory. With the default pattern the name is the product name, a dot,
		/// the timestamp and .txt.
		/// </summary>
		public static String GetFilename(String directory, String filenamePattern, DateTime timeStamp)
		{
			if (String.IsNullOrWhiteSpace(filenamePattern))
				filenamePattern = DefaultFilenamePattern;

			filenamePattern = String.Format(filenamePattern, timeStamp.ToString("yyyy-MM-dd HH-mm-ss.fff"));

			return PathUtilities.CombinePaths((directory == null) ? DefaultApplicationLogDirectory : directory, filenamePattern);
		}

		public static FileLogAdapter Instance
		{
			get
			{
				if (!LogManager.IsInstalled(NAME))
					LogManager.EnsureInstalled(new FileLogAdapter());

				return (FileLogAdapter)LogManager.LogAdapters[NAME];
			}
		}

		/// <summary>
		/// Passt das Logverzeichnis (und die Zielverzeichnisse) auf eine
		/// gewünschte maximale Anzahl von Log-Dateien an.
		/// Dabei werden die ältesten zuerst gelöscht.
		/// </summary>
		/// <param name="maxLogFiles">Gewünschte Anzahl der Log-Dateien.</param>
		/// <param name="directory">Basisverzeichnis für die Log-Dateien. Null für Standardwert.</param>
		/// <param name="filenamePattern">
		/// Das Muster für die Log-Dateien.
		/// Verwende in diesem Muster zum pattern-prüfenden File-Listing '{0}' für etwaige Datums- bzw. Zeitangaben.
		/// Das Muster wird aufgebaut aus: "_: : ." mit jeweils dem Ersatzwert (format pattern).
		/// </param>
		public static void MaintainLogDirectory(Int32 maxLogFiles, String directory = null, String filenamePattern = null)
		{
			ArgumentChecker.CheckRange(maxLogFiles, 0, Int32.MaxValue, "Maximum log files");

			if (String.IsNullOrWhiteSpace(filenamePattern))
				filenamePattern = DefaultFilenamePattern;

			// The {0} slot becomes a wildcard, so the default pattern matches every file named
			// like this product's log files ending in .txt.
			filenamePattern = String.Format(filenamePattern, "*");

			directory = (directory == null) ? DefaultApplicationLogDirectory : directory;
			if (!Directory.Exists(directory))
				return;

			String[] files = Directory.GetFiles(directory, filenamePattern);

			if (files.Length > maxLogFiles)
			{
				// With a common prefix, the year-first timestamps sort oldest first, so the first
				// files.Length - maxLogFiles entries are the oldest. For example, 12 files with a
				// maximum of 10 delete the first 2. Files that cannot be deleted are skipped.
				Array.Sort(files);
				for (int i = 0; i < (files.Length - maxLogFiles); i++)
					try
					{
						File.Delete(files[i]);
					}
					catch (Exception) { }
			}
		}


		#endregion
		#region Properties


		public static String DefaultFilenamePattern => AssemblyHelper.AssemblyProduct + ".{0}.txt";

		public static String DefaultApplicationLogDirectory
		{
			get
			{
				// The log directory is derived with PathUtilities.GetParentPath from the path of
				// the per-user roaming-and-local configuration file.
				return PathUtilities.GetParentPath(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath, false);
			}
		}



		public String FileName => fileName;



		#endregion
		#endregion


		/// <summary>
		/// Runs entirely under the lock. When the reconnect window has passed, it first tries to
		/// reopen the file; if that fails and the failure count exceeds 10000, the writer is
		/// dropped and the message discarded. It then writes the line to whichever writer is
		/// current. A failed file write switches to the buffer with reconnect armed, repeats the
		/// line there and reports the error at Warn.
		/// </summary>
		protected override void LogFormattedMessage(String message, LogMessage logMessage)
		{
			lock (LockObject)
			{
				if (isTryToReconnect() && (!neverGoOffline))
					if (!GoOnline(true))
					{
						if (numberCancelledConnections > 10000)
						{
							writer = null;
							return;
						}
					}

				var oldWriter = writer;
				if (oldWriter != null)
				{
					try
					{
						oldWriter.WriteLine(message);
						return;
					}
					catch (Exception ex)
					{
						// Only a failing file write switches to the buffer; if a buffer write
						// fails, the error is reported and the line is dropped.
						if (IsOnline && !neverGoOffline)
						{
							GoOffline(true);
							try
							{
								writer.WriteLine(message);
							}
							catch { }
						}
						Logger.Exception(LogLevel.Warn, ex, "Error writing StreamWriter for LogFile '{0}'!", fileName);
						return;
					}
				}
			}
		}

		public override void Flush()
		{
			// The writer field is read once, so the null check and the Flush call use the same
			// object; Flush errors are ignored.
			TextWriter w = writer;

			if (w != null)
				try
				{
					w.Flush();
				}
				catch { }
		}


	}
}
