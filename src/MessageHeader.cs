using System;
using System.Buffers.Binary;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// The frame in front of every message body: message type, sender's client id and body
	/// length, each a little-endian 32-bit integer.
	/// </summary>
	public class MessageHeader
	{
		public const int Size = 12;

		readonly byte[] _bytes;
		int _received;

		internal MessageHeader() {
			this._bytes = new byte[Size];
		}

		internal MessageHeader(int messageType, int clientID, int length) : this() {
			BinaryPrimitives.WriteInt32LittleEndian(this._bytes.AsSpan(0), messageType);
			BinaryPrimitives.WriteInt32LittleEndian(this._bytes.AsSpan(4), clientID);
			BinaryPrimitives.WriteInt32LittleEndian(this._bytes.AsSpan(8), length);
			this._received = Size;
		}

		public int MessageType {
			get { return BinaryPrimitives.ReadInt32LittleEndian(this._bytes.AsSpan(0)); }
		}

		public int ClientID {
			get { return BinaryPrimitives.ReadInt32LittleEndian(this._bytes.AsSpan(4)); }
		}

		public int Length {
			get { return BinaryPrimitives.ReadInt32LittleEndian(this._bytes.AsSpan(8)); }
		}

		public bool IsComplete {
			get { return this._received == Size; }
		}

		internal byte[] Bytes {
			get { return this._bytes; }
		}

		/// <summary>
		/// Copies what is still missing of the header from buffer at offset; returns the bytes used.
		/// </summary>
		internal int AddData(byte[] buffer, int offset) {
			int count = Math.Min(Size - this._received, buffer.Length - offset);
			Buffer.BlockCopy(buffer, offset, this._bytes, this._received, count);
			this._received += count;
			return count;
		}
	}
}
