/*
 * Session client base that connects through ConnectDeamon, with subclasses supplying the session
 * service factory.
 */
namespace GardeNo.HardlinkBackup.Engine.Service.Client {
	using GardeNo.Net;

	public class AbstractDeamonSessionClient<TSession> : AbstractSessionClient<TSession> {

		/// <summary>
		/// Hands the factory to the base with null as its second argument.
		/// </summary>
		protected AbstractDeamonSessionClient(ServiceFactoryDelegate<ISessionService> sessionServiceFactory)
			: base(sessionServiceFactory, null)
		{
		}

		protected bool Connect() {
			return this.ConnectDeamon();
		}
	}
}
