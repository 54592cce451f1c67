using System;

namespace Dratavo.SocketInterface
{
	public class MessageEventArgs : EventArgs
	{
		/// <summary>
		/// Disposed once the handlers return: copy Data to keep it.
		/// </summary>
		public Message Message { get; private set; }

		public MessageEventArgs(Message message) {
			this.Message = message;
		}
	}
}
