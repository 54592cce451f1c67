/*
 * Fixtures for the connection tests. TestConnection records every received message and disconnect
 * in blocking queues that tests wait on. Pair joins a client with id 1 and a server with id 2 over
 * a loopback listener, optionally with UDP sockets, and puts the handshake requirement only on the
 * client. TestContract and TestSession record what SendContract hands them. Pair.Dispose disposes
 * both connections before the UDP sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Dratavo.SocketInterface;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
	/// <summary>
	/// The caller's part: a connection class that sets Socket and initializes with pooled args.
	/// </summary>
	class TestConnection : BaseSocketInterface
	{
		public readonly BlockingCollection<(int Type, int ClientID, byte[] Data)> Received = new BlockingCollection<(int, int, byte[])>();
		public readonly BlockingCollection<SocketDisconnectEventArgs> Disconnects = new BlockingCollection<SocketDisconnectEventArgs>();

		public TestConnection(int clientID, Socket socket, SocketEventArgsPool pool, Socket udpSocket, bool requireHandshake) : base(clientID) {
			// The tuple keeps the array itself, so the Message.Dispose that follows the handlers,
			// which nulls only the message's Data property, leaves the stored bytes intact.
			this.MessageReceived += (sender, e) => this.Received.Add((e.Message.Header.MessageType, e.Message.Header.ClientID, e.Message.Data));
			this.Disconnected += (sender, e) => this.Disconnects.Add(e);
			this.Socket = socket;
			bool udp = udpSocket != null;
			// Two pooled args always, two more only with UDP; without UDP, null is passed in those
			// places.
			this.Initialize(socket, pool, pool.Take(), pool.Take(), udpSocket, pool, udp ? pool.Take() : null, requireHandshake, udp ? pool.Take() : null);
		}

		public (int Type, int ClientID, byte[] Data) Next() {
			// Fails the test if nothing arrives within five seconds.
			Assert.True(this.Received.TryTake(out var message, 5000), "no message arrived");
			return message;
		}
	}

	/// <summary>
	/// Two connected TestConnections on 127.0.0.1, each with its own UDP socket when asked.
	/// </summary>
	sealed class Pair : IDisposable
	{
		public readonly TestConnection Client;
		public readonly TestConnection Server;
		public readonly Socket ClientUdp;
		public readonly Socket ServerUdp;

		public Pair(bool udp = false, bool requireHandshake = false, SocketEventArgsPool pool = null) {
			// Eight 1500-byte slices, enough for two UDP connections at four args each.
			pool = pool ?? new SocketEventArgsPool(new BufferManager(1500 * 8, 1500));
			using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
				listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				listener.Listen(1);
				var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				clientSocket.Connect(listener.LocalEndPoint);
				Socket serverSocket = listener.Accept();
				if (udp) {
					this.ClientUdp = Udp();
					this.ServerUdp = Udp();
				}
				this.Client = new TestConnection(1, clientSocket, pool, this.ClientUdp, requireHandshake);
				// The server never requires a handshake, whatever the client was given.
				this.Server = new TestConnection(2, serverSocket, pool, this.ServerUdp, false);
			}
		}

		public static Socket Udp() {
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			return socket;
		}

		public void Dispose() {
			this.Client.Dispose();
			this.Server.Dispose();
			// The UDP sockets exist only when udp was true.
			this.ClientUdp?.Dispose();
			this.ServerUdp?.Dispose();
		}
	}

	class TestContract : IContract
	{
		public int ClientID;
		public SymmetricAlgorithm Algorithm;

		public Message ToMessage(int clientID, SymmetricAlgorithm encryptionAlgorithm) {
			this.ClientID = clientID;
			this.Algorithm = encryptionAlgorithm;
			// A fixed type 9 and body 1, 2, 3 let tests tell this contract's message apart.
			return Message.FromOutgoing(9, clientID, new byte[] { 1, 2, 3 });
		}
	}

	class TestSession : ISocketSession
	{
		public SymmetricAlgorithm EncryptionAlgorithm { get; } = Aes.Create();
	}
}
