using System;
using System.Runtime.Serialization;

namespace GardeNo.Utilities.Extensions
{
  /// <summary>
  /// This adds some utility members to the Exception class.
  /// </summary>
  public static class ExceptionExtension
  {
    /// <summary>
    /// This preserves the stack trace of an exception for a later rethrow, using the serialization trait methods.
    /// </summary>
    /// <param name="e"></param>
    public static void PreserveStackTrace(this Exception e)
    {
      StreamingContext context    = new StreamingContext(StreamingContextStates.CrossAppDomain);
      ObjectManager    manager    = new ObjectManager(null, context);
      SerializationInfo serInfo    = new SerializationInfo(e.GetType(), new FormatterConverter());
      // Captures the exception's serializable state, including its stack trace text.
      e.GetObjectData(serInfo, context);
      manager.RegisterObject(e, 1, serInfo);
      // The fixups write the captured state back into the same exception, so a later throw keeps
      // the recorded trace.
      manager.DoFixups();
    }
  }
}
