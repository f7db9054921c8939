using System;
using System.IO;
using System.Text;

namespace GardeNo.Utilities {
  /// <summary>
  /// Text written before OpenFile is kept in memory and copied into the file when it is opened.
  /// Lines get an optional timestamp and an indent prefix.
  /// </summary>
  public class BufferedLogWriter {
    #region constants

    /// <summary>
    /// The string pattern used for time-stamps when <see cref="TimeStamp"/> is <code>true</code>
    /// </summary>
    public const string TIMESTAMP_PATTERN = @"yyyy-MM-dd HH:mm:ss.ff:  ";
    #endregion

    #region private fields
    /// <summary>
    /// Holds text while no file is open, and also after opening when always-offline mode is on.
    /// </summary>
    private StringBuilder offlineBuffer = new StringBuilder();
    private bool offline = true;
    /// <summary>
    /// The stream writer that provides logging functionality
    /// </summary>
    StreamWriter sw = null;
    /// <summary>
    /// The current level of indentation (time 3 characters will be written)
    /// </summary>
    int indentCount = 0;
    /// <summary>
    /// Indicates, whether a prefix timestamp shall be added in front of a logged
    /// text.
    /// </summary>
    bool isTimeStamped = false;
    /// <summary>
    /// One copy of this string is written per indent level, so the default of three spaces gives
    /// three spaces per level.
    /// </summary>
    string identString = "   ";
    bool offlineAlwaysOn;
    /// <summary>
    /// True when the next text begins a new line and so needs the timestamp and indent prefix.
    /// </summary>
    bool cleanLineStart = true;
    string filename;
    #endregion
    #region public methods

    /// <summary>
    /// Closes the log file(see <see cref="CloseFile"/>, removes the buffer for offline-buffering and reinitializes all settings.
    /// </summary>
    public void Reset() {
      lock (this) {
        CloseFile();
        // Settings are cleared under the lock; CloseFile takes the same lock again, which
        // re-entrant locking allows.
        offlineBuffer.Length = 0;
        indentCount = 0;
        isTimeStamped = false;
      }
    }
    /// <summary>
    /// If the logfile is open this property will return false else it will return true.
    /// </summary>
    public bool Offline { get { return offline; } }

    /// <summary>
    /// Returns the full filename, i.e. with relative path and file extension.
    /// </summary>
    public string FileName { get { return filename; } }

    /// <summary>
    /// Indicates whether offline processing shall be always on or whether always should be 
    /// turned off after file was written to disk.
    /// </summary>
    private bool RemainOfflineAlways() {
      return offlineAlwaysOn;
    }

    /// <summary>
    /// Turns the alway offline mode on and off.
    /// </summary>
    /// <param name="onOff"> <code>true</code> means always use offline buffering; <code>false</code> means turn offline buffering off after <see cref="OpenFile(string)"/>. </param>
    private void RemainOffline(bool onOff) {
      offlineAlwaysOn = onOff;
    }

    /// <summary>
    /// Before something is being written to the log-file, each line can be indented be a certain childsprocessname.
    /// This attribute is read- and settable to so so for each instance.
    /// </summary>
    public string IdentString {
      get { return identString; }
      set {
        ArgumentChecker.CheckNotNull(value, "value");
        // An indent string containing a line break would split each prefixed line into two.
        if (value.Contains(Environment.NewLine)) { throw new ArgumentException("Ident string must not contain CR or LF"); }
        this.identString = value;
      }
    }

    /// <summary>
    /// When this attribute is set to true all logged text is preceded be a timestamonp. 
    /// The default format is <code>TIMESTAMP_PATTERN</code>.
    /// </summary>
    public bool TimeStamp { get { return isTimeStamped; } set { isTimeStamped = value; } }

    /// <summary>
    /// Opens the file for logging, i.e. logging will write text directly to the file.
    /// </summary>
    /// <param name="filename">The full name of the file including path and extension.</param>
    public void OpenFile(string filename) {
      OpenFile(filename, false, false);
    }
    /// <summary>
    /// Opens the file for logging, i.e. logging will write text directly to the file.
    /// </summary>
    /// <param name="filename">The full name of the file including path and extension.</param>
    /// <param name="keepOfflineBuffer">The logtext already generated within the offline buffer will be written to the file, 
    /// if <code>false</code> all text that is in the offline buffer, will be discarded before, else it will be kept in the buffer;
    /// the internal offline buffer will be enabled always, i.e. even when the logfile is open for writing.</param>
    public void OpenFile(string filename, bool keepOfflineBuffer, bool alwaysUseOfflineBuffer) {
      ArgumentChecker.CheckNotNull(filename, "filename");
      lock (this) {
        if (!offline) {
          // A second OpenFile without a CloseFile in between is rejected, so the open writer is
          // never replaced without being closed.
          throw new Exception("Logging already opened - OpenFile cannot be used");
        }
        // The existing file is overwritten, so each open starts a new log that begins with the
        // buffered text.
        FileUtilities.EnsureDirectoryForFileExists(filename);

        // overwrite existing file
        sw = new StreamWriter(filename, /*append=*/false, Encoding.UTF8);
        // write current internal buffer to the file;
        sw.Write(offlineBuffer.ToString());
        // remember the log file name;
        this.filename = filename;
        // enable offline buffer always ?
        offlineAlwaysOn = alwaysUseOfflineBuffer;
        // set offline state so log to buffer 
        offline = false;
        // The buffer is cleared only if neither option asks to keep it; in always-offline mode the
        // buffer keeps growing alongside the file.
        if (!keepOfflineBuffer && !alwaysUseOfflineBuffer) {
          offlineBuffer.Length = 0;
        }
      }
    }

    /// <summary>
    /// Closes the logfile. For each paired call of OpenFile and CloseFile a logfile will be available.
    /// </summary>
    public void CloseFile() {
      // This check runs outside the lock, so calling CloseFile when no file is open returns at
      // once.
      if (offline) {
        return;
      }
      lock (this) {
        if (offline) {
          return;
        }
        // remember that offline i.e. not file is open
        offline = true;
        // The writer is flushed and closed before being set to null, so no buffered text is lost.
        sw.Flush();
        sw.Close();
        sw = null;
      }
    }

    /// <summary>
    /// Increases the indentcount, i.e. each line about to be written in the logfile  
    /// will be indented be 3 characters more.
    /// </summary>
    public void Ident() {
      lock (this) {
        indentCount++;
      }
    }

    /// <summary>
    /// Decrease the indentcount, i.e. each line about to be written in the logfile  
    /// will be indented be 3 characters less.
    /// </summary>
    public void Unident() {
      lock (this) {
        if (indentCount > 0)
          indentCount--;
      }
    }


    string IdentStart() {
      string timestamp = String.Empty;
      if (isTimeStamped) {
        DateTime now = System.DateTime.Now;
        timestamp = now.ToString(TIMESTAMP_PATTERN);
      }

      // Zero, one and several indent levels take separate paths only to avoid a StringBuilder in
      // the common cases; the timestamp always comes first.
      if (indentCount < 1)
        return timestamp;
      else
        if (indentCount == 1)
        return timestamp + identString;
      else {
        StringBuilder ident = new StringBuilder();
        ident.Append(timestamp);
        for (int i = 0; i < indentCount; i++)
          ident.Append(identString);
        return ident.ToString();
      }
    }

    /// <summary>
    /// Adds the prefix after every embedded line break, but not after a final one; the prefix for
    /// that next line is added on the next write, through cleanLineStart.
    /// </summary>
    string Indent(string text) {
      if (cleanLineStart) {
        text = IdentStart() + text;
      }
      // For example, with indent level 1, "a\nb\n" becomes "   a\n   b\n", and the next write
      // starts with a fresh prefix.
      if (text.EndsWith(Environment.NewLine)) {
        text = text.Substring(0, text.Length - Environment.NewLine.Length);
        text = text.Replace(Environment.NewLine, Environment.NewLine + IdentStart()) + Environment.NewLine;
        cleanLineStart = true;
      } else {
        text = text.Replace(Environment.NewLine, Environment.NewLine + IdentStart());
        cleanLineStart = false;
      }
      return text;
    }

    /// <summary>
    /// Writes a text to the ongoing log file. A timestamp is added, if <code>TimeStamp</code> is 
    /// set <code>true</code>. The text is indented according to the current indent level and 
    /// <code>IdentString</code>.
    /// </summary>
    /// <param name="text">The text that should be logged.</param>
    public void Write(string text) {

      // Empty text is skipped so that it does not reset cleanLineStart or write a lone prefix.
      if (string.IsNullOrEmpty(text)) return;

      lock (this) {
        // Indent runs inside the lock because it reads and updates cleanLineStart, which all
        // writers share.
        text = Indent(text);

        if (offline) {
          // write to buffer
          offlineBuffer.Append(text);
        } else {
          // write to file
          sw.Write(text);
          // In always-offline mode the text also goes to the buffer, so it is still complete after
          // the file is closed.
          if (RemainOfflineAlways()) {
            offlineBuffer.Append(text);
          }
        }

      }
    }

    /// <summary>
    /// Writes a line to the ongoing log file. A timestamp is added, if <code>TimeStamp</code> is 
    /// set <code>true</code>. The text is indented according to the current indent level and 
    /// <code>IdentString</code>.
    /// </summary>
    /// <param name="text">The text that should be logged.</param>
    public void WriteLine(string text) {

      // A null line is dropped, but an empty string still writes a line break.
      if (text == null) return;

      Write(text + Environment.NewLine);
    }

    /// <summary>
    /// Writes a <see cref="Environment.NewLine"/> to the ongoing log file. 
    /// </summary>       
    public void WriteLine() {

      Write(Environment.NewLine);
    }
    #endregion

  }
}
