using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// Hands out event args with a slice of a BufferManager's buffer and keeps returned ones for
	/// reuse. Their Completed events go to the processor in UserToken.
	/// </summary>
	public class SocketEventArgsPool : ISocketEventArgsPool
	{
		readonly BufferManager _bufferManager;
		readonly ConcurrentStack<SocketAsyncEventArgs> _pool;

		public SocketEventArgsPool(BufferManager bufferManager) {
			this._bufferManager = bufferManager;
			this._pool = new ConcurrentStack<SocketAsyncEventArgs>();
		}

		public SocketAsyncEventArgs Take() {
			SocketAsyncEventArgs e;
			if (this._pool.TryPop(out e)) {
				return e;
			}
			e = new SocketAsyncEventArgs();
			this._bufferManager.SetBuffer(e);
			e.Completed += OnCompleted;
			return e;
		}

		/// <summary>
		/// Leaves e's buffer alone: a receive may still be pending on it.
		/// </summary>
		public void Return(SocketAsyncEventArgs e) {
			this._pool.Push(e);
		}

		static void OnCompleted(object sender, SocketAsyncEventArgs e) {
			// Args whose processor was disposed have no UserToken and are ignored.
			BaseChannelProcessor processor = e.UserToken as BaseChannelProcessor;
			if (processor == null) {
				return;
			}
			switch (e.LastOperation) {
				case SocketAsyncOperation.Send:
				case SocketAsyncOperation.SendTo:
					processor.ProcessSend(e);
					break;
				case SocketAsyncOperation.Receive:
				case SocketAsyncOperation.ReceiveFrom:
					processor.ProcessReceive(e);
					break;
			}
		}
	}
}
