/*
 * Holds one client connection over a TCP socket and, optionally, a UDP socket, with one channel
 * processor for each direction. Initialize builds the TCP outgoing and incoming processors, starts
 * receiving, adds UDP processors when they are given, then marks the client connected and raises
 * Connected. Contracts and messages go out through the TCP outgoing processor, and packets go
 * through the UDP data processor once the client is handshaken. The processors report back through
 * RaiseMessageReceived and RaiseDisconnect, and a disconnect disposes everything once before
 * raising Disconnected.
 */
using System;
using System.Net.Sockets;
using System.Net;
using Dratavo.Logging;
using System.Security.Cryptography;

namespace Dratavo.SocketInterface
{
	public class BaseSocketInterface : IDisposable, ISocketInterface
	{
		public event EventHandler<SocketDisconnectEventArgs> Disconnected;
		public event EventHandler Connected;
		public event EventHandler<MessageEventArgs> MessageReceived;

		/// <summary>
		/// Set under _syncRoot by _RaiseDisconnect so that only the first disconnect disposes the
		/// client and raises the event; Dispose sets it too.
		/// </summary>
		public volatile bool IsDisconnecting = false;
		public bool IsAuthenticated { get; set; }
		public bool IsHandshaken { get; set; }
		public volatile bool IsConnected = false;
		protected volatile bool _isDisposing;

		public Socket Socket { get; protected set; }
		public DateTime DateCreated { get { return this._dateCreated; } }
		public int DateLastHandshake { get; set; }
		public int ClientID { get; set; }
		public ISocketSession Session { get; set; }
		public OutgoingChannelProcessor OutgoingChannelProcessor { get; private set; }
		public IncomingChannelProcessor IncomingChannelProcessor { get; private set; }
		public OutgoingChannelProcessor DataChannelProcessor { get; private set; }
		public IncomingUdpChannelProcessor IncomingDataChannelProcessor { get; private set; }

		readonly object _syncRoot;
		readonly DateTime _dateCreated;
		DateTime _lastCheck;
		/// <summary>
		/// True once Initialize receives a UDP socket; SendPacket throws without it.
		/// </summary>
		bool _sharesUdpSocket;
		/// <summary>
		/// Starts at -1, which is never a valid port, so the first UpdateRemoteEndpoint call always
		/// sets the endpoint.
		/// </summary>
		int _boundPort;
		static readonly int KEEP_ALIVE_MILLISECONDS = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

		protected BaseSocketInterface(int clientID) {
			this._syncRoot = new object();
			this._boundPort = -1;
			this.ClientID = clientID;
			this._dateCreated = DateTime.UtcNow;
		}

		public IPAddress RemoteAddress {
			get {
				if (this.Socket == null) {
					return null;
				}
				return ((IPEndPoint)this.Socket.RemoteEndPoint).Address;
			}
		}

		protected void Initialize(Socket tcpSocket, ISocketEventArgsPool tcpPool, SocketAsyncEventArgs outgoingEventArgs, SocketAsyncEventArgs incomingEventArgs, Socket udpSocket, ISocketEventArgsPool udpPool, SocketAsyncEventArgs dataEventArgs, bool requireHandshakeBeforeSend, SocketAsyncEventArgs dataIncomingEventArgs = null) {
			this.IsDisconnecting = false;
			this.OutgoingChannelProcessor = new OutgoingChannelProcessor(this, tcpPool, outgoingEventArgs, ChannelType.Tcp, tcpSocket);
			this.IncomingChannelProcessor = new IncomingChannelProcessor(this, tcpPool, incomingEventArgs, ChannelType.Tcp, tcpSocket);
			// Receiving starts before the UDP processors exist and before IsConnected is set.
			this.IncomingChannelProcessor.Start();

			if (udpSocket != null) {
				this._sharesUdpSocket = true;
				this.DataChannelProcessor = new OutgoingChannelProcessor(this, udpPool, dataEventArgs, ChannelType.Udp, udpSocket);
			}

			// The incoming UDP processor is created and started only when its args are supplied.
			if (dataIncomingEventArgs != null) {
				this.IncomingDataChannelProcessor = new IncomingUdpChannelProcessor(this, udpPool, dataIncomingEventArgs, udpSocket);
				this.IncomingDataChannelProcessor.Start();
			}

			this.IsConnected = true;

			// Without a required handshake, the client counts as handshaken at once, so SendPacket
			// works straight away.
			if (!requireHandshakeBeforeSend) {
				this.IsHandshaken = true;
			}

			if (this.Connected != null) {
				this.Connected(this, new EventArgs());
			}
		}

		static readonly TimeSpan HEALTH_CHECK_CUTOFF = TimeSpan.FromMinutes(1);
		public bool IsSocketHealthy() {
			this._lastCheck = DateTime.UtcNow;

			try {
				// DateLastHandshake is compared with Environment.TickCount, so it must hold a
				// TickCount value in milliseconds. For example, TickCount 200,000 minus a
				// handshake at 130,000 gives 70,000, which is more than 60,000, so the socket
				// counts as unhealthy.
				if ((System.Environment.TickCount - this.DateLastHandshake) > KEEP_ALIVE_MILLISECONDS) {
					return false;
				}
				//See http://stackoverflow.com/a/2661876
				if ((this.Socket.Poll(1000, SelectMode.SelectRead) & (this.Socket.Available == 0))) {
					return false;
				}
				return true;
			}
			catch {
				return false;
			}
		}

		public bool NeedsHealthCheck() {
			// No check is due during the first minute after creation. After that a check is due
			// once the last IsSocketHealthy call is at least a minute old, and at once if it was
			// never called.
			if (DateTime.UtcNow.Subtract(this._dateCreated) < TimeSpan.FromMinutes(1)) {
				return false;
			}

			return DateTime.UtcNow.Subtract(this._lastCheck) >= HEALTH_CHECK_CUTOFF;
		}

		public virtual void Dispose() {
			if (this._isDisposing) {
				return;
			}

			this._isDisposing = true;
			this.IsConnected = false;
			this.IsDisconnecting = true;

			// The processors are disposed before the socket is shut down and closed.
			if (this.OutgoingChannelProcessor != null) {
				this.OutgoingChannelProcessor.Dispose();
			}
			if (this.IncomingChannelProcessor != null) {
				this.IncomingChannelProcessor.Dispose();
			}
			if (this.DataChannelProcessor != null) {
				this.DataChannelProcessor.Dispose();
			}
			if (this.IncomingDataChannelProcessor != null) {
				this.IncomingDataChannelProcessor.Dispose();
			}

			if (this.Socket != null) {
				try {
					if (this.Socket.Connected) {
						this.Socket.Shutdown(SocketShutdown.Both);
					}
					try {
						// Closes with a one-second timeout; errors from Shutdown or Close are
						// swallowed so that the socket is still disposed and cleared.
						this.Socket.Close(1);
					}
					catch {
					}
				}
				catch {
				}
				this.Socket.Dispose();
				this.Socket = null;
			}
		}

		public SymmetricAlgorithm EncryptionAlgorithm {
			get {
				if (this.Session == null) {
					return null;
				}
				return this.Session.EncryptionAlgorithm;
			}
		}

		public void SendContract(IContract contract) {
			if (!this.IsConnected) {
				return;
			}
			Message message = contract.ToMessage(this.ClientID, this.EncryptionAlgorithm);
			this.OutgoingChannelProcessor.SendMessage(message);
		}

		public void SendString(string serializedMessage) {
			throw new InvalidOperationException("Cannot use BaseSocketInterface to send a raw string");
		}

		public void SendMessage(Message message) {
			if (!this.IsConnected) {
				return;
			}
			this.OutgoingChannelProcessor.SendMessage(message);
		}

		public void SendPacket(IContract contract) {
			// Packets are dropped silently until the client is connected and handshaken; without
			// UDP the call throws.
			if (!this.IsConnected || !this.IsHandshaken) {
				return;
			}
			if (!this._sharesUdpSocket) {
				throw new Exception("Packets can only be sent when UDP is enabled.");
			}
			
			Message message = contract.ToMessage(this.ClientID, this.EncryptionAlgorithm);
			this.DataChannelProcessor.SendMessage(message);
		}

		public void SendPacket(Message message) {
			if (!this.IsConnected || !this.IsHandshaken) {
				return;
			}
			if (!this._sharesUdpSocket) {
				throw new Exception("Packets can only be sent when UDP is enabled.");
			}
			
			this.DataChannelProcessor.SendMessage(message);
		}

		public void RaiseMessageReceived(Message message) {
			if (this.MessageReceived != null) {
				this.MessageReceived(this, new MessageEventArgs(message));
			}
		}

		public void RaiseDisconnect(SocketError socketError) {
			_RaiseDisconnect(new SocketDisconnectEventArgs(socketError));
		}

		public void RaiseDisconnect(SocketDisconnectReason reason) {
			_RaiseDisconnect(new SocketDisconnectEventArgs(reason));
		}

		void _RaiseDisconnect(SocketDisconnectEventArgs e) {
			lock (this._syncRoot) {
				if (this.IsDisconnecting) {
					return;
				}
				this.IsDisconnecting = true;
			}
			// Dispose runs before Disconnected is raised, so handlers see an interface that is
			// already disposed.
			this.Dispose();
			if (this.Disconnected != null) {
				this.Disconnected(this, e);
			}
			else {
				Logger.Warn("RaiseDisconnect called on SocketInerface, with no event handler!");
			}
		}

		/// <summary>
		/// Checks to see if the endpoint has changed on the client-side for some reason.
		/// </summary>
		public void UpdateRemoteEndpoint(IPEndPoint endPoint) {
			if (this.DataChannelProcessor == null) {
				return;
			}

			// The UDP send endpoint is replaced when the port differs from the last bound one or
			// the endpoint differs from the args' current RemoteEndPoint; later packets go to the
			// new endpoint.
			if (this._boundPort != endPoint.Port || !endPoint.Equals(this.DataChannelProcessor.EventArgs.RemoteEndPoint)) {
				this.DataChannelProcessor.EventArgs.RemoteEndPoint = endPoint;
				this._boundPort = endPoint.Port;
			}
		}
	}
}
