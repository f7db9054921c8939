/*
 * Callback that reports the receivers of a new message and is marked FireAndForget.
 */
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public interface INotificationSessionCallBack : ISessionCallback
    {
        [FireAndForget]
        void MessageAdded(string[] receivers);
    }
}
