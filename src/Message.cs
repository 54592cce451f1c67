using System;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// One framed message: a MessageHeader and its body. Outgoing, it writes itself into event
	/// args piece by piece; incoming, it is rebuilt from the pieces that receives hand it.
	/// </summary>
	public class Message : IDisposable
	{
		/// <summary>
		/// Most bytes written for one send, the slice size that StartReceive reads into too.
		/// </summary>
		internal const int MAX_SEND_BYTES = 1500;

		int _received;
		int _sent;

		public MessageHeader Header { get; private set; }
		public byte[] Data { get; private set; }

		Message(MessageHeader header, byte[] data) {
			this.Header = header;
			this.Data = data;
		}

		public static Message FromIncoming() {
			return new Message(new MessageHeader(), null);
		}

		public static Message FromOutgoing(int messageType, int clientID, byte[] data) {
			return new Message(new MessageHeader(messageType, clientID, data.Length), data);
		}

		/// <summary>
		/// Adds header bytes from buffer at offset; returns the bytes used.
		/// </summary>
		public int AddHeaderData(byte[] buffer, int offset) {
			int count = this.Header.AddData(buffer, offset);
			if (this.Header.IsComplete) {
				this.Data = new byte[this.Header.Length];
			}
			return count;
		}

		/// <summary>
		/// Adds body bytes from buffer at offset; returns the bytes used.
		/// </summary>
		public int AddIncomingData(byte[] buffer, int offset) {
			int count = Math.Min(this.Data.Length - this._received, buffer.Length - offset);
			Buffer.BlockCopy(buffer, offset, this.Data, this._received, count);
			this._received += count;
			return count;
		}

		public bool IsReceiveComplete {
			get { return this.Header.IsComplete && this._received == this.Data.Length; }
		}

		/// <summary>
		/// Writes the next piece of header and body into e's buffer at bufferOffset and sets e to
		/// send it. offset is what the previous send of this message transferred, 0 for the first.
		/// </summary>
		public void WriteOutgoingData(int bufferOffset, SocketAsyncEventArgs e, int offset) {
			this._sent += offset;
			int count = Math.Min(MAX_SEND_BYTES, MessageHeader.Size + this.Data.Length - this._sent);
			int headerBytes = Math.Max(0, MessageHeader.Size - this._sent);
			Buffer.BlockCopy(this.Header.Bytes, MessageHeader.Size - headerBytes, e.Buffer, bufferOffset, headerBytes);
			Buffer.BlockCopy(this.Data, this._sent + headerBytes - MessageHeader.Size, e.Buffer, bufferOffset + headerBytes, count - headerBytes);
			e.SetBuffer(bufferOffset, count);
		}

		public bool IsSendComplete(int bytesTransferred) {
			return this._sent + bytesTransferred >= MessageHeader.Size + this.Data.Length;
		}

		/// <summary>
		/// Drops the body once the message is sent or handed to MessageReceived.
		/// </summary>
		public void Dispose() {
			this.Data = null;
		}
	}
}
