using System.Windows.Documents;

using GardeNo.Component;

/// <summary>
/// Service that handles all tasks related to system task scheduling
/// </summary>
[ServiceInterface]
public interface IScheduleEditor
{
  void LoadFromScheduler();
  void SaveToScheduler(string definitionFileName);
  FlowDocument SchedulingDescription { get; }
}
