/*
 * Builds its base server on a named-pipe host factory made from the optional session id, which
 * SessionId reads back.
 */
namespace GardeNo.Net
{
    public class NamedPipeServer<TServiceType> : SingleServiceServer<TServiceType>
    {
        public NamedPipeServer(TServiceType serviceImplementation, string sessionId = null) : base(new NamedPipeServiceHostFactory(sessionId), serviceImplementation){ }
        public string SessionId => ((NamedPipeServiceHostFactory)ServiceHostFactory).SessionId;
    }
}
