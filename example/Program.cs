/*
 * Runs a loopback round trip between two Connection objects that share one event-args pool. A TCP
 * pair is made from a listener on a free port, and each end also gets its own UDP socket. The
 * client sends every argument as a TCP-typed message and the first argument again as a UDP packet.
 * The server prints each message and echoes it on the channel its type names, while the client
 * counts the echoes down. The program then disconnects the client's outgoing channel, waits for
 * the server to see the close, and returns 1 if not every echo came within five seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dratavo.SocketInterface.Example
{
	/// <summary>
	/// The caller's connection class: it sets Socket and initializes with pooled event args,
	/// TCP and UDP both ways.
	/// </summary>
	class Connection : BaseSocketInterface
	{
		public Connection(int clientID, Socket socket, Socket udpSocket, SocketEventArgsPool pool) : base(clientID) {
			this.Socket = socket;
			this.Initialize(socket, pool, pool.Take(), pool.Take(), udpSocket, pool, pool.Take(), false, pool.Take());
		}
	}

	/// <summary>
	/// Connects to itself on 127.0.0.1, sends each argument over TCP and the first over UDP too,
	/// and prints what both sides receive. A message's type is the channel the client sent it on,
	/// so the server echoes it back the same way.
	/// </summary>
	static class Program
	{
		static int Main(string[] args) {
			if (args.Length == 0) {
				Console.Error.WriteLine("Usage: dotnet run --project example -- WORD [WORD ...]");
				return 1;
			}
			// Eight 1500-byte slices: the two connections take four args each, so this pool's
			// buffer is used up exactly.
			var pool = new SocketEventArgsPool(new BufferManager(1500 * 8, 1500));
			Socket clientSocket, serverSocket;
			using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
				// Port 0 lets the system pick a free port, which LocalEndPoint then hands to
				// Connect.
				listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				listener.Listen(1);
				clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				clientSocket.Connect(listener.LocalEndPoint);
				// Accept succeeds because Listen queued the connection; disposing the listener
				// afterwards leaves the accepted socket open.
				serverSocket = listener.Accept();
			}
			using (Socket serverUdp = Udp(), clientUdp = Udp()) {
				var server = new Connection(2, serverSocket, serverUdp, pool);
				var client = new Connection(1, clientSocket, clientUdp, pool);
				// One signal per TCP word plus one for the UDP copy of the first word; for
				// example, two words need three signals.
				var echoes = new CountdownEvent(args.Length + 1);
				var serverDisconnected = new ManualResetEventSlim();
				server.MessageReceived += (sender, e) => {
					// The echo keeps the incoming type, so the client reports the same channel,
					// but carries the server's id, 2.
					Message echo = Message.FromOutgoing(e.Message.Header.MessageType, server.ClientID, e.Message.Data);
					// Tcp is 0 and Udp is 1, so a type of 1 is echoed as a packet.
					if (Print("server", e.Message) == ChannelType.Udp) {
						server.SendPacket(echo);
					}
					else {
						server.SendMessage(echo);
					}
				};
				client.MessageReceived += (sender, e) => {
					Print("client", e.Message);
					echoes.Signal();
				};
				server.Disconnected += (sender, e) => {
					Console.WriteLine("server disconnected: " + e.Reason);
					serverDisconnected.Set();
				};
				client.Disconnected += (sender, e) => Console.WriteLine("client disconnected: " + e.Reason);

				foreach (string word in args) {
					client.SendMessage(Message.FromOutgoing((int)ChannelType.Tcp, client.ClientID, Encoding.UTF8.GetBytes(word)));
				}
				// Only the client is pointed explicitly; the server takes the client's UDP address
				// from the sender of the datagram it receives.
				client.UpdateRemoteEndpoint((IPEndPoint)serverUdp.LocalEndPoint);
				client.SendPacket(Message.FromOutgoing((int)ChannelType.Udp, client.ClientID, Encoding.UTF8.GetBytes(args[0])));

				bool echoed = echoes.Wait(5000);
				// Closing the client's TCP connection is what the server's Disconnected handler
				// sees.
				client.OutgoingChannelProcessor.Disconnect();
				// The result is ignored; the wait lets the server's disconnect line print before
				// exit.
				serverDisconnected.Wait(5000);
				if (!echoed) {
					Console.Error.WriteLine("Not every echo arrived.");
					return 1;
				}
				return 0;
			}
		}

		static Socket Udp() {
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			return socket;
		}

		static ChannelType Print(string side, Message message) {
			var channel = (ChannelType)message.Header.MessageType;
			Console.WriteLine(side + " received over " + channel + ": type " + message.Header.MessageType + ", client " + message.Header.ClientID + ", \"" + Encoding.UTF8.GetString(message.Data) + "\"");
			return channel;
		}
	}
}
