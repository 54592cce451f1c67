/*
 * Checks framing and helpers without a network. A 4000-byte message is written in pieces with
 * short sends and then rebuilt from chunks of shifting size. BufferManager slice allocation is
 * checked, and LogCategory throttling is captured from standard error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Dratavo.Logging;
using Dratavo.SocketInterface;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
	public class FramingTests
	{
		[Fact]
		public void OutgoingBytesRebuildTheMessageFromUnevenPieces() {
			byte[] body = Enumerable.Range(0, 4000).Select(i => (byte)i).ToArray();
			var outgoing = Message.FromOutgoing(4, 8, body);
			var e = new SocketAsyncEventArgs();
			// A 1600-byte array at offset 100, matching the bufferOffset given below, so each
			// piece must land after the first 100 bytes.
			e.SetBuffer(new byte[1600], 100, 1500);
			var wire = new MemoryStream();
			int transferred = 0;
			do {
				// The short send is fed back as offset; for example, a 1500-byte piece with 1000
				// bytes sent makes the next piece start at byte 1000 of header plus body.
				outgoing.WriteOutgoingData(100, e, transferred);
				// A short send, as a socket may make: only part of the piece leaves.
				transferred = Math.Min(e.Count, 1000);
				wire.Write(e.Buffer, e.Offset, transferred);
			} while (!outgoing.IsSendComplete(transferred));

			var incoming = Message.FromIncoming();
			byte[] bytes = wire.ToArray();
			int position = 0, piece = 1;
			while (position < bytes.Length) {
				byte[] chunk = bytes.Skip(position).Take(piece).ToArray();
				int used = 0;
				while (used < chunk.Length) {
					// Each call returns the bytes it used, so a chunk that spans the header's end
					// is split between both methods.
					used += incoming.Header.IsComplete ? incoming.AddIncomingData(chunk, used) : incoming.AddHeaderData(chunk, used);
				}
				position += chunk.Length;
				// Piece sizes run 1, 4, 13, 40, and so on, staying between 1 and 997.
				piece = piece * 3 % 997 + 1;
			}

			Assert.True(incoming.IsReceiveComplete);
			Assert.Equal((4, 8, 4000), (incoming.Header.MessageType, incoming.Header.ClientID, incoming.Header.Length));
			Assert.Equal(body, incoming.Data);
		}

		[Fact]
		public void BufferManagerReusesFreedSlicesFirstAndThrowsWhenExhausted() {
			var manager = new BufferManager(30, 10);
			var args = Enumerable.Range(0, 3).Select(i => new SocketAsyncEventArgs()).ToArray();
			foreach (var e in args) {
				manager.SetBuffer(e);
			}
			// 30 bytes at 10 per slice give offsets 0, 10 and 20.
			Assert.Equal(new[] { 0, 10, 20 }, args.Select(e => e.Offset));

			manager.FreeBuffer(args[1]);
			var reused = new SocketAsyncEventArgs();
			manager.SetBuffer(reused);
			Assert.Equal(10, reused.Offset);
			// All three slices are in use again, so a fourth request throws.
			Assert.Throws<Exception>(() => manager.SetBuffer(new SocketAsyncEventArgs()));
		}

		[Fact]
		public void LogCategoryWritesTheSameMessageOncePerThrottle() {
			var category = new LogCategory("ThrottleTest") { Throttle = TimeSpan.FromMinutes(1) };
			var output = new StringWriter();
			TextWriter error = Console.Error;
			Console.SetError(output);
			try {
				category.Warn("throttled once", new { Count = 1 });
				// Same text within the one-minute throttle: dropped even though it carries an
				// exception.
				category.Warn(new IOException("lost"), "throttled once", null);
				category.Error(new IOException("lost"), "another message");
			}
			finally {
				Console.SetError(error);
			}
			// Filtering by category ignores anything else written to standard error during the
			// test.
			string[] lines = output.ToString().Split('\n').Where(l => l.Contains("[ThrottleTest]")).ToArray();
			Assert.Equal(2, lines.Length);
			Assert.Equal("WARN [ThrottleTest] throttled once { Count = 1 }", lines[0].TrimEnd());
			Assert.Equal("ERROR [ThrottleTest] another message | System.IO.IOException: lost", lines[1].TrimEnd());
		}
	}
}
