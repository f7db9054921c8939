/*
 * Daemon session for notifications. It stores e-mail settings either as a default or per user, and
 * reads a user's settings, optionally allowing global ones. It also sends messages and retrieves
 * them by protocol and receiver, with removal on by default.
 */
using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public interface INotificationSession : IDeamonSession
    {
        bool ConfigureEMailDefault(EMailOptionsTO eMailOptions);
        bool ConfigureEMailForUser(String userName, EMailOptionsTO eMailOptions);

        EMailOptionsTO GetEMailConfiguration(String userName, bool allowGlobalConfigurations = true);

        void SendMessage(MessageTO message);
        IList<MessageTO> RetrieveMessagesByProtocol(string protocol, string receiverAddress = null, bool remove = true);
    }
}
