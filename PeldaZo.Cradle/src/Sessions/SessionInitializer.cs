/*
 * Delegate that builds a Session from the first read buffer and a host.
 */
namespace PeldaZo.Cradle.Sessions
{
	public delegate Session SessionInitializer(byte[] readBuffer, ISessionHost host);
}
