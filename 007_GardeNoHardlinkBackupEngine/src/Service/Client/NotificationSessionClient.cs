/*
 * Client-side proxy for the notification session. It connects on construction and forwards e-mail
 * configuration, message sending and message retrieval calls to the server session. It also turns
 * the server's message-added callback into a local event. Each forwarding method checks its
 * required arguments before the remote call, so a null argument fails locally instead of reaching
 * the server. The callback interface is implemented explicitly, so consumers subscribe to the
 * public event rather than calling the callback.
 */
#region

using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Net;
using GardeNo.Utilities;
using GardeNo.Worker;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Client {
  public class NotificationSessionClient : AbstractDeamonSessionClient<INotificationSession>, INotificationSession, INotificationSessionCallBack {
    public NotificationSessionClient(
      ServiceFactoryDelegate<ISessionService>
        sessionServiceFactory) : base(sessionServiceFactory) {
      Connect();
    }

    #region INotificationSession Members

    public event Action<INotificationSession, string[]> MessageAdded;

    /// <summary>
    /// The handler is copied first so that an unsubscribe between the check and the call cannot
    /// leave it null. The message array is handed to Dispatch and arrives as the lambda's argument.
    /// </summary>
    void INotificationSessionCallBack.MessageAdded(string[] e) {
      Action<INotificationSession, string[]> handler = MessageAdded;
      if (handler != null) {
        Dispatch(
          path =>
            handler(
              this, path), e);
      }
    }

    public bool ConfigureEMailDefault(EMailOptionsTO eMailOptions) {
      ArgumentChecker.CheckNotNull(eMailOptions, @"eMailOptions");

      return ServerSession.ConfigureEMailDefault(eMailOptions);
    }

    public bool ConfigureEMailForUser(string userName, EMailOptionsTO eMailOptions) {
      ArgumentChecker.CheckNotNull(userName, @"userName");
      ArgumentChecker.CheckNotNull(eMailOptions, @"eMailOptions");

      return ServerSession.ConfigureEMailForUser(userName, eMailOptions);
    }

    public EMailOptionsTO GetEMailConfiguration(string userName, bool allowGlobalConfigurations = true) {
      return ServerSession.GetEMailConfiguration(userName, allowGlobalConfigurations);
    }

    public void SendMessage(MessageTO message) {
      ArgumentChecker.CheckNotNull(message, "message");

      // Validation runs locally, so an invalid message throws here before the server is contacted.
      message.CheckValid(true, true, true);
      ServerSession.SendMessage(message);
    }

    /// <summary>
    /// A null receiverAddress is passed to the server unchecked; only protocol is required locally.
    /// </summary>
    public IList<MessageTO> RetrieveMessagesByProtocol(string protocol, string receiverAddress = null,
                                                       bool remove = true) {
      ArgumentChecker.CheckNotNull(protocol, @"protocol");

      return ServerSession.RetrieveMessagesByProtocol(protocol, receiverAddress, remove);
    }

    #endregion
  }
}
