/*
 * Declares help service interfaces: three each expose a FlowDocument description, and
 * IHelpProvider returns an integer help id.
 */
using System.Windows.Documents;

using GardeNo.Component;

[ServiceInterface]
public interface IBackupModeHelp
{
  FlowDocument BackupModeDescription { get; }
}

[ServiceInterface]
public interface IBackupOptionsHelp
{
  FlowDocument BackupOptionsDescription { get; }
}

[ServiceInterface]
public interface INotificationHelp
{
  FlowDocument NotificationDescription { get; }
}

[ServiceInterface]
public interface IHelpProvider
{
  int GetHelpId();
}
