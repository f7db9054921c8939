/*
 * Client-side proxy that connects on construction and forwards reminder requests to the server
 * session. A null path or message is rejected locally, remindDate is passed unchecked, and the
 * server's boolean result is returned unchanged.
 */
#region

using System;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Net;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Client {
  public class RemindersSessionClient : AbstractDeamonSessionClient<IRemindersSession>, IRemindersSession {
    public RemindersSessionClient(
      ServiceFactoryDelegate<ISessionService>
        sessionServiceFactory) : base(sessionServiceFactory) {
      Connect();
    }

    #region IRemindersSession Members

    public bool SetReminder(string hbdPath, DateTime remindDate, MessageTO reminderMessage) {
      ArgumentChecker.CheckNotNull(hbdPath, @"hbdPath");
      ArgumentChecker.CheckNotNull(reminderMessage, @"reminderMessage");

      return ServerSession.SetReminder(hbdPath, remindDate, reminderMessage);
    }

    #endregion
  }
}
