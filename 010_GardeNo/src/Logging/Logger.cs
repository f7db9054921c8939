/*
 * Static logging front end that forwards every call to one shared InstanceLogger built over
 * LogManager.Instance. Callers can use either the static methods or the Instance property; both
 * reach the same logger and its settings. Each wrapper only delegates, so the level, formatting
 * and sink choice happen in InstanceLogger and the installed log adapters.
 */
namespace GardeNo.Logging
{
  using System.Runtime.CompilerServices;

  public static class Logger
  {
    /// <summary>
    /// Created once when the class is first used and shared by all threads; the extra constructor
    /// argument is passed through as it stands.
    /// </summary>
    static readonly InstanceLogger instanceLogger = new InstanceLogger(LogManager.Instance, 2);

    /// <summary>
    /// Returns the same object the static methods use, so code that takes an ILogger logs exactly
    /// as the static calls do.
    /// </summary>
    public static ILogger Instance { get { return instanceLogger; } }

    /// <summary>
    /// NoInlining makes the JIT keep each wrapper as its own stack frame, so the call depth seen by
    /// the logger stays the same on every path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Fatal(string text, params object[] parameters)
    {
      instanceLogger.Fatal(text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Error(string text, params object[] parameters)
    {
      instanceLogger.Error(text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Exception(System.Exception ex, string text = null, params object[] parameters)
    {
      instanceLogger.Exception(ex, text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Exception(LogLevel logLevel, System.Exception ex, string text = null, params object[] parameters)
    {
      instanceLogger.Exception(logLevel, ex, text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Warn(string text, params object[] parameters)
    {
      instanceLogger.Warn(text, parameters);
    }

    /// <summary>
    /// The struct constraint limits the message class to value types such as enums.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Message<C>(C messageClass, string text, params object[] parameters) where C : struct
    {
      instanceLogger.Message(messageClass, text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Message(string text, params object[] parameters)
    {
      instanceLogger.Message(text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Info(string text, params object[] parameters)
    {
      instanceLogger.Info(text, parameters);
    }

    /// <summary>
    /// The returned ITimingLogger comes straight from the shared logger, so timing output follows
    /// the same level checks as the other calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ITimingLogger LogTiming()
    {
      return instanceLogger.LogTiming();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ITimingLogger LogTiming(string text, params object[] parameters)
    {
      return instanceLogger.LogTiming(text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ITimingLogger LogTiming(LogLevel logLevel, string text, params object[] parameters)
    {
      return instanceLogger.LogTiming(logLevel, text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Debug(string text, params object[] parameters)
    {
      instanceLogger.Debug(text, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Log(LogLevel logLevel, string text, params object[] parameters)
    {
      instanceLogger.Log(logLevel, text, parameters);
    }

    /// <summary>
    /// Lets callers skip building costly arguments when the level is off.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnabled(LogLevel logLevel)
    {
      return instanceLogger.IsEnabled(logLevel);
    }
  }
}
