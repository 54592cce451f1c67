/*
 * The transport a message travels on; Tcp is 0 and Udp is 1.
 */
namespace Dratavo.SocketInterface
{
	public enum ChannelType
	{
		Tcp,
		Udp
	}
}
