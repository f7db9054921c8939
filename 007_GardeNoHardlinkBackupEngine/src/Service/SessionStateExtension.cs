using System.Linq;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.Service {
  /// <summary>
  /// This type supports the .NET Framework infrastructure and is not intended 
  /// to be used from your code.
  /// </summary>
  public static class SessionStateExtension {
    /// <summary>
    /// True when the state equals any given state; an empty list gives false.
    /// </summary>
    public static bool IsInState(this SessionState state, params SessionState[] states) {
      var toTest = state;
      return states.Any(s => toTest == s);
    }

    /// <summary>
    /// Throws when the state is one of those given; with an empty list it never throws.
    /// </summary>
    public static void AssertIsNot(this SessionState state, params SessionState[] states) {
      if (state.IsInState(states)) {
        throw new IllegalStateException(
          $"State {states.ToString(", ", null, "or ")} not expected, but {state}.");
      }
    }

    /// <summary>
    /// Throws unless the state is one of those given; with an empty list it always throws.
    /// </summary>
    public static void AssertIs(this SessionState state, params SessionState[] states) {
      if (!state.IsInState(states)) {
        throw new IllegalStateException(
          $"Expecting state {states.ToString(", ", null, "or ")}, but is {state}.");
      }
    }
  }
}
