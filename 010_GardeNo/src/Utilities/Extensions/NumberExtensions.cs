namespace GardeNo.Utilities.Extensions
{
  /// <summary>
  /// Provides common helper methods on the numeric data types.
  /// </summary>
  public static class NumberExtensions
  {
    /// <summary>
    /// Linear interpolation between two float values.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <param name="amount"></param>
    /// <returns></returns>
    public static float Lerp(this float start, float end, float amount)
    {
      // amount is not clamped: 0 gives start, 1 gives end, and 2 with start 1 and end 3 gives 5.
      float difference = end - start;
      float adjusted = difference * amount;
      return start + adjusted;
    }
  }
}
