/*
 * Drives pairs of live loopback connections through their public calls and checks what the other
 * side raises. Each test builds a Pair, sends through one TestConnection, and reads the peer's
 * Received or Disconnects queue, waiting up to five seconds. The tests cover the order and
 * wholeness of TCP messages, what SendContract passes on, a single UserInitiated disconnect, a bad
 * length field, the UDP handshake gate, pool reuse after dispose, and the health window.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using Dratavo.SocketInterface;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void MessagesArriveWholeAndInOrder() {
			using (var pair = new Pair()) {
				// 100000 bytes spans many 1500-byte pieces, so the body crosses several sends and
				// receives; the i*7 pattern makes a misplaced piece show.
				byte[] large = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
				pair.Client.SendMessage(Message.FromOutgoing(1, 11, new byte[] { 5 }));
				pair.Client.SendMessage(Message.FromOutgoing(2, 12, large));
				pair.Client.SendMessage(Message.FromOutgoing(3, 13, new byte[] { 6, 7 }));

				Assert.Equal((1, 11), Head(pair.Server.Next(), new byte[] { 5 }));
				Assert.Equal((2, 12), Head(pair.Server.Next(), large));
				Assert.Equal((3, 13), Head(pair.Server.Next(), new byte[] { 6, 7 }));
			}
		}

		static (int, int) Head((int Type, int ClientID, byte[] Data) message, byte[] body) {
			Assert.Equal(body, message.Data);
			return (message.Type, message.ClientID);
		}

		[Fact]
		public void SendContractHandsOnClientIdAndSessionAlgorithm() {
			using (var pair = new Pair()) {
				var session = new TestSession();
				var contract = new TestContract();
				pair.Client.Session = session;
				// ToMessage should receive the client's id, 1, and the session's algorithm, and
				// its type-9 message should reach the server.
				pair.Client.SendContract(contract);

				Assert.Equal(1, contract.ClientID);
				Assert.Same(session.EncryptionAlgorithm, contract.Algorithm);
				Assert.Equal((9, 1), Head(pair.Server.Next(), new byte[] { 1, 2, 3 }));
			}
		}

		[Fact]
		public void DisconnectRaisesOnceAndPeerSeesTheClose() {
			using (var pair = new Pair()) {
				var processor = pair.Client.OutgoingChannelProcessor;
				processor.Disconnect();
				// The second call must not raise another event, and Single checks that exactly one
				// was raised.
				processor.Disconnect();

				Assert.True(pair.Server.Disconnects.TryTake(out var peer, 5000));
				Assert.Equal(SocketDisconnectReason.RemoteClosed, peer.Reason);
				Assert.Equal(SocketDisconnectReason.UserInitiated, pair.Client.Disconnects.Single().Reason);
				// After the disconnect, SendMessage returns quietly while SendString throws.
				pair.Client.SendMessage(Message.FromOutgoing(1, 1, new byte[1]));
				Assert.Throws<InvalidOperationException>(() => pair.Client.SendString("x"));
			}
		}

		[Fact]
		public void MalformedHeaderDisconnectsWithProcessingError() {
			using (var pair = new Pair()) {
				var header = new byte[MessageHeader.Size];
				// A length of -1 cannot size the body array, so processing throws and the server
				// disconnects.
				BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), -1);
				pair.Client.Socket.Send(header);

				Assert.True(pair.Server.Disconnects.TryTake(out var e, 5000));
				Assert.Equal(SocketDisconnectReason.ProcessingError, e.Reason);
			}
		}

		[Fact]
		public void PacketsTravelOverUdpAfterTheHandshakeAndAreAnsweredToTheSender() {
			// Sixteen slices cover this pair's eight args plus the four of the later pair without
			// UDP.
			var pool = new SocketEventArgsPool(new BufferManager(1500 * 16, 1500));
			using (var pair = new Pair(udp: true, requireHandshake: true, pool: pool)) {
				pair.Client.UpdateRemoteEndpoint((IPEndPoint)pair.ServerUdp.LocalEndPoint);
				// requireHandshake is still unmet here, so this packet is not delivered, and type
				// 6 comes first.
				pair.Client.SendPacket(Message.FromOutgoing(5, 1, new byte[] { 0 }));
				pair.Client.IsHandshaken = true;
				pair.Client.SendPacket(Message.FromOutgoing(6, 1, new byte[] { 4, 2 }));
				pair.Client.SendPacket(new TestContract());

				Assert.Equal((6, 1), Head(pair.Server.Next(), new byte[] { 4, 2 }));
				Assert.Equal((9, 1), Head(pair.Server.Next(), new byte[] { 1, 2, 3 }));
				// The server never had an endpoint set and replies to the address learned from the
				// client's datagrams.
				pair.Server.SendPacket(Message.FromOutgoing(7, 2, new byte[] { 8 }));
				Assert.Equal((7, 2), Head(pair.Client.Next(), new byte[] { 8 }));

				// All 50000 pieces of this packet complete synchronously, one after another.
				using (var sink = Pair.Udp()) {
					pair.Client.UpdateRemoteEndpoint((IPEndPoint)sink.LocalEndPoint);
					// Split into 1500-byte pieces, this body needs about 50000 sends.
					pair.Client.SendPacket(Message.FromOutgoing(8, 1, new byte[75000000]));
				}
				Assert.Empty(pair.Client.Disconnects);

				// The disposed server's UDP receive stays pending, so its args must not serve a new pair.
				pair.Server.Dispose();
				using (var next = new Pair(pool: pool)) {
					next.Client.SendMessage(Message.FromOutgoing(1, 1, new byte[] { 5 }));
					Assert.Equal((1, 1), Head(next.Server.Next(), new byte[] { 5 }));
				}
				// 13 bytes: type and client id zero, a length of 1, and one body byte, which makes
				// a whole message.
				var datagram = new byte[MessageHeader.Size + 1];
				BinaryPrimitives.WriteInt32LittleEndian(datagram.AsSpan(8), 1);
				pair.ClientUdp.SendTo(datagram, pair.ServerUdp.LocalEndPoint);
				Assert.False(pair.Server.Received.TryTake(out _, 500), "a disposed connection raised a packet");
			}
			using (var pair = new Pair()) {
				// Without UDP sockets, SendPacket throws exactly Exception.
				Assert.Throws<Exception>(() => pair.Client.SendPacket(Message.FromOutgoing(5, 1, new byte[1])));
			}
		}

		[Fact]
		public void HealthyOnlyWhileTheHandshakeIsFresh() {
			using (var pair = new Pair()) {
				pair.Client.DateLastHandshake = Environment.TickCount;
				Assert.True(pair.Client.IsSocketHealthy());
				// 61000 ms ago lies outside the window while just now lies inside; only these two
				// points are checked.
				pair.Client.DateLastHandshake = Environment.TickCount - 61000;
				Assert.False(pair.Client.IsSocketHealthy());
			}
		}
	}
}
