/*
 * Builds its base client on a named-pipe channel factory made from the optional session id, which
 * SessionId reads back.
 */
namespace GardeNo.Net
{
    public class NamedPipeClient<TServiceType> : SingleServiceClient<TServiceType>
    {
        public NamedPipeClient(object callbackinstance = null, string sessionId = null) : base(new NamedPipeClientChannelFactory(sessionId), callbackinstance) {}

        public string SessionId => ((NamedPipeClientChannelFactory)ClientChannelFactory).SessionId;
    }
}
