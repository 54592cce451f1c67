/*
 * Queues, writes and reads messages for one socket channel through a single SocketAsyncEventArgs.
 * SendMessage queues a message and calls StartSend, which writes one message at a time;
 * ProcessSend handles each completed write, drops a fully sent message and starts the next one.
 * Receiving starts in StartReceive and continues in the subclass's ProcessReceive, while
 * ProcessIncomingData rebuilds messages header first and passes each finished one to the owning
 * socket interface. _syncRoot guards _isSending, _isAlive and _isPending, and Dispose gives the
 * args back to the pool only when no operation is pending.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
	public abstract class BaseChannelProcessor : IDisposable
	{
		private static readonly LogCategory _logCategory = new LogCategory(typeof(BaseChannelProcessor).Name) {
			Throttle = TimeSpan.FromSeconds(30)
		};

		protected static long StartTime = DateTime.UtcNow.Ticks;
		/// <summary>
		/// On a send channel this is the message being written; on a receive channel it is the
		/// message being assembled. It stays set across completions so a partial send or a split
		/// read can resume.
		/// </summary>
		protected Message _currentMessage;
		protected BaseSocketInterface _socketInterface;
		protected Socket _socket;
		protected ISocketEventArgsPool _socketEventArgsPool;
		protected SocketAsyncEventArgs _eventArgs;
		protected ConcurrentQueue<Message> _messageQueue;
		protected readonly object _syncRoot;

		public int ID { get; private set; }

		/// <summary>
		/// Claimed under _syncRoot by StartSend so that only one caller drives the args at a time;
		/// ProcessSend clears it, and StartSend clears it when the queue is empty.
		/// </summary>
		protected volatile bool _isSending;
		protected volatile bool _isAlive;
		/// <summary>
		/// Set under _syncRoot while a send or receive is pending on _eventArgs; Dispose then
		/// leaves the args to SocketEventArgsPool, which takes them back when it completes.
		/// </summary>
		bool _isPending;

		readonly ChannelType _type;
		/// <summary>
		/// The start of this processor's slice of the args' buffer, taken once from e.Offset; each
		/// write and receive is placed from here.
		/// </summary>
		readonly int bufferOffset;

		/// <summary>
		/// The constructor always replaces this with 20 for TCP and 40 for other channel types.
		/// </summary>
		int _maxQueueSize = 2; //TCP:20, UDP:40
		static int LastID = 0;
		public SocketAsyncEventArgs EventArgs {
			get { return this._eventArgs; }
		}

		protected BaseChannelProcessor(BaseSocketInterface socketInterface,  ISocketEventArgsPool socketEventArgsPool, SocketAsyncEventArgs e, ChannelType type, Socket socket) {
			this._syncRoot = new object();
			this._isAlive = true;

			// Takes the next value of a static counter atomically, then uses the client's ID
			// instead when it is positive, so the processors of one client share that ID.
			this.ID = Interlocked.Increment(ref LastID);
			if (socketInterface.ClientID > 0) {
				this.ID = socketInterface.ClientID;
			}

			this._type = type;
			_maxQueueSize = (type == ChannelType.Tcp) ? 20 : 40;

			this._messageQueue = new ConcurrentQueue<Message>();

			this._socketInterface = socketInterface;
			this._socket = socket;
			this._socketEventArgsPool = socketEventArgsPool;
			this._eventArgs = e;
			this.bufferOffset = e.Offset;
			// Lets code that holds only the args reach this processor; Dispose clears it again.
			this._eventArgs.UserToken = this;
		}

		public void Trace(string message) {
		}

		readonly object _disposeLock = new object();
		public void Dispose() {
			// Waits up to 500 ms; if another thread still holds the lock, this call returns
			// without disposing anything.
			bool lockSuccess = Monitor.TryEnter(_disposeLock, 500);
			if (!lockSuccess) {
				_logCategory.Warn("Failed to acquire a lock to dispose the channel processor. A dispose must already be in progress");
				return;
			}
			try {
				// A second call finds _isAlive already false and does nothing.
				if (!_isAlive) {
					return;
				}
				bool isPending;
				// _isAlive is cleared and _isPending read under the same lock that StartSend and
				// StartReceive use to set them, so either a start sees the processor dead, or
				// Dispose sees the operation pending.
				lock (this._syncRoot) {
					this._isAlive = false;
					isPending = this._isPending;
				}
				if (this._currentMessage != null) {
					this._currentMessage.Dispose();
					this._currentMessage = null;
				}
				// Args with a pending operation are still in use by the socket, so they are not
				// returned or disposed here.
				if (this._eventArgs != null && !isPending) {
					this._eventArgs.RemoteEndPoint = null;
					this._eventArgs.UserToken = null;
					if (this._socketEventArgsPool != null) {
						this._socketEventArgsPool.Return(this._eventArgs);
					}
					else {
						this._eventArgs.Dispose();
					}
					this._eventArgs = null;
				}
				// With these cleared, later SendMessage, StartSend and RaiseDisconnect calls do
				// nothing.
				this._socketInterface = null;
				this._messageQueue = null;
			}
			finally {
				if (lockSuccess) {
					Monitor.Exit(_disposeLock);
				}
			}
		}

		public void SendMessage(Message message) {
			// The fields are read into locals once because Dispose may clear them on another
			// thread; a null here means the processor is disposed.
			ConcurrentQueue<Message> messageQueue = this._messageQueue;
			SocketAsyncEventArgs eventArgs = this._eventArgs;

			if (messageQueue == null || eventArgs == null) {
				return;
			}

			// The check uses Count greater than the limit, so a TCP queue can reach 21 messages:
			// at 20 the message is still queued, and at 21 the next one is dropped. A dropped
			// message is disposed and logged, and the client is not disconnected.
			if (_maxQueueSize > 0 && messageQueue.Count > _maxQueueSize) {
				int[] openTypes;
				try {
					// The snapshot only feeds the log; if it fails, an empty list is logged
					// instead.
					Message[] messageQueueArray = messageQueue.ToArray();
					openTypes = messageQueueArray.Select(e => e.Header.MessageType).ToArray();
				}
				catch {
					openTypes = new int[0];
				}
				_logCategory.Warn("Channel has reached the maximum queue size!", new { MessageQueueType = this._type, OpenCount = messageQueue.Count, OpenTypes = openTypes });
				message.Dispose();
				return;
			}

			messageQueue.Enqueue(message);
			this.StartSend(eventArgs);
		}

		public void StartSend(SocketAsyncEventArgs e) {
			try {
				var completedSynchronously = false;
				do {
					lock (this._syncRoot) {
						// If a send is already running, the new message waits in the queue; that
						// send's ProcessSend calls StartSend again and picks it up.
						if (this._isSending || !this._isAlive) {
							return;
						}
						this._isSending = true;
						this.Trace("StartSend");
						ConcurrentQueue<Message> messageQueue = this._messageQueue;
						if (messageQueue == null) {
							return;
						}

						Message currentMessage = this._currentMessage;
						// A resumed message uses the byte count of the last completion, and a
						// newly dequeued one starts at 0.
						int offset = e.BytesTransferred;
						if (currentMessage == null) {
							if (messageQueue.TryDequeue(out currentMessage)) {
								offset = 0;
								this._currentMessage = currentMessage;
							}
						}
						if (currentMessage == null) {
							this.Trace("No current message exists. Exiting events...");
							this._isSending = false;
							return;
						}
						currentMessage.WriteOutgoingData(this.bufferOffset, e, offset);
						try {
							// socket.SendAsync returns true if the I/O operation is pending. The 
							// SocketAsyncEventArgs object raises the SocketAsyncEventArgs.Completed event on 
							// completion.
							// socket.SendAsync returns false if the I/O operation completed synchronously. 
							// The SocketAsyncEventArgs.Completed event on the e parameter will not be raised 
							// and the e object passed as a parameter may be examined immediately after the method call 
							// returns to retrieve the result of the operation.
							completedSynchronously = this._type != ChannelType.Tcp ? !this._socket.SendToAsync(e) : !this._socket.SendAsync(e);
							// Set inside the lock so that Dispose, which reads it under the same
							// lock, knows whether the socket still uses the args.
							this._isPending = !completedSynchronously;
						}
						catch (ObjectDisposedException) {
							// A closed socket ends the send without raising a disconnect.
							return;
						}
					}
					// A synchronous completion raises no Completed event, so it is processed here
					// outside the lock, and the loop starts the next send so that the stack does not
					// grow with each one.
					if (completedSynchronously) {
						this.ProcessSend(e, false);
					}
				} while (completedSynchronously);
			}
			catch (Exception exc) {
				// Any other failure, including one thrown from ProcessSend on the synchronous
				// path, disconnects the client with ProcessingError.
				_logCategory.Error(exc, "Failed to start sending on channel processor. Disconnecting client.");
				RaiseDisconnect(SocketDisconnectReason.ProcessingError);
			}
		}

		protected void RaiseDisconnect(SocketDisconnectReason reason) {
			this._socketInterface?.RaiseDisconnect(reason);
		}

		protected void RaiseDisconnect(SocketError socketError) {
			this._socketInterface?.RaiseDisconnect(socketError);
		}

		/// <param name="startNext">False when StartSend processes a synchronous completion and
		/// starts the next send itself.</param>
		public void ProcessSend(SocketAsyncEventArgs e, bool startNext = true) {
			this.Trace("ProcessSend");
			lock (this._syncRoot) {
				if (!this._isAlive || this._socketInterface == null) {
					return;
				}
			}
			// A failed send raises a disconnect and clears _isSending without starting another
			// send.
			if (e.SocketError != SocketError.Success) {
				RaiseDisconnect(e.SocketError);
				this._isSending = false;
				return;
			}

			Message currentMessage = this._currentMessage;

			// The message is disposed only when IsSendComplete accepts the transferred count;
			// otherwise it stays current and StartSend continues it.
			if (currentMessage != null && currentMessage.IsSendComplete(e.BytesTransferred)) {
				this.Trace("Disposing completed message");
				currentMessage.Dispose();
				this._currentMessage = null;
			}
			
			this.Trace("Resuming Send");
			// Cleared before StartSend runs so that the next call can claim the send.
			lock (this._syncRoot) {
					this._isSending = false;
			}
			if (startNext) {
				this.StartSend(e);
			}
		}

		public void Start() {
			this.StartReceive(this._eventArgs);
		}

		public void StartReceive(SocketAsyncEventArgs e) {
			try {
				this.Trace("StartReceive");
				var willRaiseEvent = false;
				lock (this._syncRoot) {
					if (!this._isAlive) {
						return;
					}
					// Each receive resets the window to start at bufferOffset,
					// Message.MAX_SEND_BYTES long.
					e.SetBuffer(this.bufferOffset, Message.MAX_SEND_BYTES);
					try {
						willRaiseEvent = this._type != ChannelType.Tcp ? this._socket.ReceiveFromAsync(e) : this._socket.ReceiveAsync(e);
						this._isPending = willRaiseEvent;
					}
					catch (ObjectDisposedException) {
						return;
					}
				}
				// A synchronous receive raises no Completed event, so its result is handled here.
				if (!willRaiseEvent) {
					this.ProcessReceive(e);
				}
			}
			catch (Exception exc) {
				BaseSocketInterface socketInterface = this._socketInterface;
				if (socketInterface != null) {
					// An InvalidOperationException is logged as a warning together with the
					// connection state; any other exception is logged as an error. In both cases
					// the client is disconnected.
					if (exc is InvalidOperationException) {
						ISocketSession session = socketInterface.Session;
						var connectionLifespan = DateTime.UtcNow - socketInterface.DateCreated;
						_logCategory.Warn(exc, "Failed to start receiving on channel processor for socket interface. Client will be disconnected.", new {
							ClientID = socketInterface.ClientID,
							Connected = socketInterface.IsConnected,
							Authenticated = socketInterface.IsAuthenticated,
							Disconnecting = socketInterface.IsDisconnecting,
							Handshaken = socketInterface.IsHandshaken,
							HasSession = (session != null),
							Age = (int)connectionLifespan.TotalSeconds,
							LastHandshake = socketInterface.DateLastHandshake
						});
					}
					else {
						_logCategory.Error(exc, "Failed to start receiving on channel processor for socket interface. Client will be disconnected.");
					}
					RaiseDisconnect(SocketDisconnectReason.ProcessingError);
					
				}
				else {
					_logCategory.Error(exc, "Failed to start receiving on channel processor, without a connected client.");
				}
			}
		}

		protected void ProcessIncomingData(SocketAsyncEventArgs e) {
			// A read larger than 1,024,000 bytes throws to the caller before anything is parsed.
			if (e.BytesTransferred > 1024000) {
				throw new Exception("More data transferred (" + e.BytesTransferred + ") than permitted (" + 1024000 + ")");
			}

			//We have to copy the buffer here so it isn't overwritten mid read.
			var localBuffer = new byte[e.BytesTransferred];
			Buffer.BlockCopy(e.Buffer, e.Offset, localBuffer, 0, e.BytesTransferred);

			this.Trace("ProcessIncomingData");
			var offset = 0;
			var currentMessage = this._currentMessage;
			// Each pass adds bytes to the header until it is complete, then to the body, moving
			// offset by the returned count. One read can end partway through a header and continue
			// in the next read through _currentMessage. It can also hold the end of one message
			// and the start of another: the first is raised and disposed, and the remaining bytes
			// begin a fresh message.
			while (offset < localBuffer.Length) {
				if (currentMessage == null) {
					currentMessage = this._currentMessage = Message.FromIncoming();
				}
				if (!currentMessage.Header.IsComplete) {
					offset += currentMessage.AddHeaderData(localBuffer, offset);
				}
				else {
					offset += currentMessage.AddIncomingData(localBuffer, offset);
					if (currentMessage.IsReceiveComplete) {
						BaseSocketInterface socketInterface = this._socketInterface;
						if (socketInterface != null) {
							// The message is disposed as soon as the handlers return, so handlers
							// must not keep it.
							socketInterface.RaiseMessageReceived(currentMessage);
						}
						currentMessage.Dispose();
						currentMessage = this._currentMessage = null;
					}
				}
			}
		}

		/// <summary>
		/// Ends the pending send or receive; false when the processor was disposed meanwhile.
		/// </summary>
		internal bool EndPendingOperation() {
			// Clears the pending flag for the completed operation and tells the caller whether the
			// processor is still alive.
			lock (this._syncRoot) {
				this._isPending = false;
				return this._isAlive;
			}
		}

		public void Disconnect() {
			RaiseDisconnect(SocketDisconnectReason.UserInitiated);
		}

		/// <summary>
		/// Subclasses handle a finished receive here, whether it came from the Completed event or
		/// from the synchronous path in StartReceive.
		/// </summary>
		public abstract void ProcessReceive(SocketAsyncEventArgs e);
	}
}
