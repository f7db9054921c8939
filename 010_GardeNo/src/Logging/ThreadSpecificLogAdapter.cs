/*
 * Log sink that routes messages to a target adapter chosen separately by each thread. A thread
 * sets LogAdapter for itself; messages from threads that have set none are dropped. Each thread
 * also gets its own LogFilter, built on first read from the shared base filter, so a filter change
 * on one thread does not reach the others. LogMessage does its own filtering and forwarding and
 * never formats text itself.
 */
namespace GardeNo.Logging
{
  using System.Threading;
  using GardeNo.Utilities;

  public class ThreadSpecificLogAdapter : AbstractLogAdapter
  {
    public static readonly string NAME = typeof(ThreadSpecificLogAdapter).FullName;
    /// <summary>
    /// Holds a separate value per thread; it starts as null on each thread until that thread sets
    /// it.
    /// </summary>
    readonly ThreadLocal<ILogAdapter> threadLogAdapter = new ThreadLocal<ILogAdapter>();
    readonly ThreadLocal<LogFilter> threadLogFilter = new ThreadLocal<LogFilter>();


    public ThreadSpecificLogAdapter(string name)
      : base(name)
    {
    }
    public ThreadSpecificLogAdapter()
      : this(NAME)
    {
    }


    public override void Dispose()
    {
      threadLogFilter.Dispose();
    }

    public static ThreadSpecificLogAdapter Instance
    {
      get
      {
        if ( !LogManager.IsInstalled(NAME) )
        {
          LogManager.EnsureInstalled(new ThreadSpecificLogAdapter());
        }
        return ( ThreadSpecificLogAdapter )LogManager.LogAdapters[ NAME ];
      }
    }

    public ILogAdapter LogAdapter
    {
      get { return threadLogAdapter.Value; }
      set { threadLogAdapter.Value = value; }
    }

    public override LogFilter LogFilter
    {
      get
      {
        // Built lazily on the first read from each thread; later reads on that thread return the
        // same filter object.
        var filter = threadLogFilter.Value;
        if ( filter == null )
        {
          filter = new LogFilter(base.LogFilter);
          threadLogFilter.Value = filter;
        }
        return filter;
      }
      set
      {
        // Null is rejected, so the getter only has to handle a filter that was never set.
        ArgumentChecker.CheckNotNull(value, "value");
        threadLogFilter.Value = value;
      }
    }

    public override void LogMessage(LogMessage logMessage)
    {
      var logAdapter = LogAdapter;
      // With no target for this thread the message is dropped before any filtering is done.
      if(logAdapter != null)
      {
        if( LogFilter.IsLoggingEnabled(logMessage) )
        {
          // The message is forwarded only when IsMessageLogged returns false; the formatting is
          // left to the target adapter.
          if( !IsMessageLogged(logMessage, true) )
          {
            logAdapter.LogMessage(logMessage);
          }
        }
      }
    }

    protected override void LogFormattedMessage(string message, LogMessage logMessage)
    {
      // The LogMessage override never calls this method, so formatted output has no path through
      // this adapter.
      throw new System.NotSupportedException();
    }
  }
}
