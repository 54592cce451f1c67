using System.Net;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// Receives datagrams on the UDP socket and points the interface's UDP replies at their sender.
	/// </summary>
	public class IncomingUdpChannelProcessor : IncomingChannelProcessor
	{
		public IncomingUdpChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, Socket socket)
			: base(socketInterface, socketEventArgsPool, e, ChannelType.Udp, socket) {
			// ReceiveFromAsync needs an endpoint of the socket's family to fill in.
			e.RemoteEndPoint = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
		}

		public override void ProcessReceive(SocketAsyncEventArgs e) {
			BaseSocketInterface socketInterface = this._socketInterface;
			if (socketInterface != null && socketInterface.IsConnected && e.SocketError == SocketError.Success) {
				socketInterface.UpdateRemoteEndpoint((IPEndPoint)e.RemoteEndPoint);
			}
			base.ProcessReceive(e);
		}
	}
}
