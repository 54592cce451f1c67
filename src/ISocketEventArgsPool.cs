using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	public interface ISocketEventArgsPool
	{
		/// <summary>
		/// Takes back the args of a disposed processor; a receive may still be pending on them.
		/// </summary>
		void Return(SocketAsyncEventArgs e);
	}
}
