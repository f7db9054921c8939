using System.Windows;

using GardeNo.Component;

[ServiceInterface]
public interface IApplicationShell
{
  /// <summary>
  /// Gets a value indicating whether the UI is displayed yet 
  /// </summary>
  bool IsUIDisplayed { get; }

  /// <summary>Gets a value indicating whether UI may be displayed.</summary>
  bool IsUserInteractionAllowed { get; }

  Window MainWindow { get; }
}
