/*
 * Carries why a connection ended. The SocketError constructor sets Reason to SocketError, and the
 * other constructor leaves SocketError at Success. SocketError therefore only tells something when
 * Reason is SocketError.
 */
using System;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	public class SocketDisconnectEventArgs : EventArgs
	{
		public SocketDisconnectReason Reason { get; private set; }
		public SocketError SocketError { get; private set; }

		public SocketDisconnectEventArgs(SocketError socketError) {
			this.Reason = SocketDisconnectReason.SocketError;
			this.SocketError = socketError;
		}

		public SocketDisconnectEventArgs(SocketDisconnectReason reason) {
			this.Reason = reason;
			this.SocketError = SocketError.Success;
		}
	}
}
