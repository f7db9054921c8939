/*
 * Log sink that appends each formatted message as one line to an in-memory StringBuilder, so the
 * output can be read back as text later. The static Instance installs the adapter in LogManager on
 * first access and then fetches it by name. Content returns a snapshot of the text so far, and
 * Reset clears it.
 */
namespace GardeNo.Logging
{
  using System;
  using System.Text;

  public class StringBufferLogAdapter : AbstractLogAdapter, IDisposable
  {
    public static readonly string NAME = typeof(StringBufferLogAdapter).FullName;
    readonly StringBuilder buffer = new StringBuilder();


    public StringBufferLogAdapter(string name, string messagePattern)
      : base(name)
    {
      MessagePattern = messagePattern;
    }


    public StringBufferLogAdapter(string messagePattern)
      : this(NAME, messagePattern)
    {
    }
    public StringBufferLogAdapter()
      : this(NAME, DEFAULT_MESSAGE_PATTERN)
    {
    }


    public override void Dispose()
    {
      // do nothing
    }

    public static StringBufferLogAdapter Instance
    {
      get
      {
        // Installs a default instance only when no adapter is registered under NAME yet. The
        // lookup below casts to this type, so another adapter type registered under NAME makes the
        // cast throw.
        if ( !LogManager.IsInstalled(NAME) )
        {
          LogManager.EnsureInstalled(new StringBufferLogAdapter());
        }
        return ( StringBufferLogAdapter )LogManager.LogAdapters[ NAME ];
      }
    }

    public string Content
    {
      // Builds a new string on every read; later messages do not change a string already returned.
      get { return buffer.ToString(); }
    }

    public void Reset()
    {
      buffer.Clear();
    }

    protected override void LogFormattedMessage(string message, LogMessage logMessage)
    {
      // AppendLine adds the environment newline, so each message ends up on its own line.
      buffer.AppendLine(message);
    }
  }
}
