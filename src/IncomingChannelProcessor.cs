/*
 * Handles each completed receive on one channel. A socket error or a zero-byte read raises a
 * disconnect with that reason. Otherwise the bytes go to ProcessIncomingData and the next receive
 * is started on the same args. An exception while processing is logged and becomes a
 * ProcessingError disconnect, and no further receive is posted.
 */
using System;
using System.Net.Sockets;
using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// Receives one channel's data and hands each whole message to the socket interface.
	/// </summary>
	public class IncomingChannelProcessor : BaseChannelProcessor
	{
		static readonly LogCategory _logCategory = new LogCategory(typeof(IncomingChannelProcessor).Name);

		public IncomingChannelProcessor(BaseSocketInterface socketInterface, ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, ChannelType type, Socket socket)
			: base(socketInterface, socketEventArgsPool, e, type, socket) {
		}

		public override void ProcessReceive(SocketAsyncEventArgs e) {
			if (e.SocketError != SocketError.Success) {
				RaiseDisconnect(e.SocketError);
				return;
			}
			// On a stream socket, a successful read of zero bytes is how the peer's orderly close
			// shows.
			if (e.BytesTransferred == 0) {
				RaiseDisconnect(SocketDisconnectReason.RemoteClosed);
				return;
			}
			try {
				this.ProcessIncomingData(e);
			}
			catch (Exception exc) {
				_logCategory.Error(exc, "Failed to process incoming data. Disconnecting client.");
				RaiseDisconnect(SocketDisconnectReason.ProcessingError);
				return;
			}
			// The receive restarts only after processing, so the shared buffer is not refilled
			// while it is still being read.
			this.StartReceive(e);
		}
	}
}
