using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	public interface ISocketEventArgsPool
	{
		/// <summary>
		/// Takes back the args of a disposed processor.
		/// </summary>
		void Return(SocketAsyncEventArgs e);
	}
}
