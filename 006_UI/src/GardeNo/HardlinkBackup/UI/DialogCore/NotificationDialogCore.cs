using System.Windows.Documents;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.States;
using GardeNo.UI.Base;
using GardeNo.UI.Utilities;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>The notification settings of the open backup definition, for the notification page.</summary>
    public class NotificationDialogCore : AbstractFeature, INotificationHelp
    {
        private IBackupDefinitionEditor backupModel;
        private IBooleanState emailToEnabled = ConstantBooleanState.TrueBooleanState;

        protected override void Initialize()
        {
            ServiceLocator.RegisterService<INotificationHelp>(this);
            backupModel = ServiceLocator.GetService<IBackupDefinitionEditor>();
            FirePropertyChanged(nameof(Notifications));
        }

        /// <summary>Whether the e-mail fields are in use (licence and e-mail tab), so their validation applies.</summary>
        public IBooleanState EmailToEnabled
        {
            get { return emailToEnabled; }
            set { emailToEnabled = value; FirePropertyChanged(nameof(EmailToEnabled)); }
        }

        public NotificationsTO Notifications => backupModel.BackupDefinition.Notifications;

        public FlowDocument NotificationDescription => FlowDocumentHelper.BuildFromContentString(NotificationPageResources.NotificationDescription());
    }
}
