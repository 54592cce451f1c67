using System;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// Sends the queued messages of one channel; it never receives.
	/// </summary>
	public class OutgoingChannelProcessor : BaseChannelProcessor
	{
		public OutgoingChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, ChannelType type, Socket socket)
			: base(socketInterface, socketEventArgsPool, e, type, socket) {
		}

		public override void ProcessReceive(SocketAsyncEventArgs e) {
			throw new NotSupportedException("An outgoing channel does not receive.");
		}
	}
}
