/*
 * Service interface exposing a clean-up description as a WPF FlowDocument.
 */
using System.Windows.Documents;

using GardeNo.Component;

[ServiceInterface]
public interface ICleanUpHelp
{
  FlowDocument CleanUpDescription { get; }
}
