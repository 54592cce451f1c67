namespace Dratavo.SocketInterface
{
	public enum SocketDisconnectReason
	{
		UserInitiated,
		ProcessingError,
		/// <summary>
		/// A send or receive failed; SocketDisconnectEventArgs.SocketError tells how.
		/// </summary>
		SocketError,
		/// <summary>
		/// The peer closed the connection: a receive returned 0 bytes.
		/// </summary>
		RemoteClosed
	}
}
