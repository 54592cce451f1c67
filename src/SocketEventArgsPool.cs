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
			e.Completed += this.OnCompleted;
			return e;
		}

		public void Return(SocketAsyncEventArgs e) {
			this._pool.Push(e);
		}

		void OnCompleted(object sender, SocketAsyncEventArgs e) {
			BaseChannelProcessor processor = e.UserToken as BaseChannelProcessor;
			if (processor == null) {
				return;
			}
			if (!processor.EndPendingOperation()) {
				// Its processor was disposed while this operation was pending and left the args here.
				e.RemoteEndPoint = null;
				e.UserToken = null;
				this.Return(e);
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
