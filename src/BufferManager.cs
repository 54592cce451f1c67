using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// This class creates a single large buffer which can be divided up 
	/// and assigned to SocketAsyncEventArgs objects for use with each 
	/// socket I/O operation.  
	/// This enables bufffers to be easily reused and guards against 
	/// fragmenting heap memory.
	/// 
	/// The operations exposed on the BufferManager class are not thread safe.
	/// </summary>
	public class BufferManager
	{
		/// <summary>
		/// Length of the single backing array; slices are carved from it in fixed steps of
		/// _bufferSize.
		/// </summary>
		private readonly int _bufferTotalBytes;
		private readonly int _bufferSize;
		private readonly byte[] _buffer;

		//LIFO list!
		readonly ConcurrentStack<int> _offsetStack;

		/// <summary>
		/// Next never-handed-out slice start; only grows, so a freed slice is reused through
		/// _offsetStack instead.
		/// </summary>
		int offset;

		/// <summary>
		/// Create a new BufferManager object, which handles the buffers 
		/// </summary>
		/// <param name="totalBytes">The total number of bytes handled by the class</param>
		/// <param name="bufferSize">The size of each local buffer for the socket.</param>
		public BufferManager(int totalBytes, int bufferSize) {
			// allocate buffers such that the maximum number of sockets can have one outstanding read and 
			// write posted to the socket simultaneously
			this._bufferTotalBytes = totalBytes;
			this.offset = 0;
			this._bufferSize = bufferSize;

			this._offsetStack = new ConcurrentStack<int>();
			this._buffer = new byte[this._bufferTotalBytes];
		}

		public int BufferSize {
			get { return this._bufferSize; }
		}

		// Allocates buffer space used by the buffer pool
		public bool SetBuffer(SocketAsyncEventArgs args) {
			// Freed slices are reused before new space is carved, so the most recently freed
			// offset is handed out first.
			if (this._offsetStack.Count > 0) {
				int avail;
				if (!this._offsetStack.TryPop(out avail)) {
					throw new Exception("No buffer could be allocated!");
				}
				args.SetBuffer(this._buffer, avail, this._bufferSize);
			}
			else {
				//If the new bufferSize would exceed the maximum allocated bytes, the app will explode.
				if (this._bufferTotalBytes - this._bufferSize < this.offset) {
					throw new Exception(String.Concat("No buffer could be allocated! Buffer Size: ", this._bufferTotalBytes, ", Current Index: ", this.offset));
				}
				args.SetBuffer(this._buffer, this.offset, this._bufferSize);
				this.offset += this._bufferSize;
			}
			return true;
		}

		// Removes the buffer from a SocketAsyncEventArg object.  
		//This frees the buffer back to the buffer pool
		public void FreeBuffer(SocketAsyncEventArgs args) {
			// The offset is pushed without checking for duplicates, so freeing the same args twice
			// would hand one slice to two owners.
			this._offsetStack.Push(args.Offset);
			args.SetBuffer(null, 0, 0);
		}
	}
}
