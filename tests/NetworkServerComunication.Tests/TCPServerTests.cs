/*
 * Exercises TCPServer over loopback with raw sockets, the way a client would. Every message in
 * either direction is a 4-byte little-endian length followed by that many bytes. The constructor
 * picks a free port and routes each server event into its own blocking collection. Tests then wait
 * on those collections through Take, so callbacks raised on the server's threads become ordered
 * assertions. Dispose stops the server after each test so the next one starts fresh.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetworkServerComunication.Tests
{
    // Every test that starts a server stays in this class: TCPServer keeps its clients in static fields,
    // and xunit runs one class's tests one after another.
    public class TCPServerTests : IDisposable
    {
        /// <summary>
        /// Milliseconds allowed for any awaited event, connection retry loop or socket read before
        /// the test fails.
        /// </summary>
        const int Wait = 5000;
        readonly TCPServer server = new TCPServer();
        readonly BlockingCollection<EndPoint> connected = new BlockingCollection<EndPoint>();
        readonly BlockingCollection<IPEndPoint> disconnected = new BlockingCollection<IPEndPoint>();
        readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
        readonly BlockingCollection<int> sent = new BlockingCollection<int>();
        readonly BlockingCollection<Exception> errors = new BlockingCollection<Exception>();

        public TCPServerTests()
        {
            // Port 0 makes the OS assign an unused port; the listener is stopped right away so the
            // server can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            server.Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server.OnConnect += (sender, client) => connected.Add(client);
            server.OnDisconnect += (sender, client) => disconnected.Add(client);
            server.OnDataReceived += (sender, data, state) => received.Add(data);
            server.OnDataSent += (sender, bytes) => sent.Add(bytes);
            server.OnError += (sender, ex) => errors.Add(ex);
        }

        public void Dispose()
        {
            server.CanListen = false;
            server.Stop();
        }

        static T Take<T>(BlockingCollection<T> events)
        {
            // TryTake with a timeout turns a missing event into a test failure instead of a hang.
            Assert.True(events.TryTake(out T item, Wait), "the event was not raised");
            return item;
        }

        static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        // Returns the connected client, or null when the connection is refused.
        Socket TryConnect(string address)
        {
            // The receive timeout makes ReadFrame fail after Wait ms instead of blocking forever
            // when the server sends nothing.
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = Wait };
            try
            {
                client.Connect(IPAddress.Parse(address), server.Port);
                return client;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                client.Dispose();
                return null;
            }
        }

        // Listen() binds on its own thread: retry until it accepts.
        Socket Connect()
        {
            var deadline = DateTime.Now.AddMilliseconds(Wait);
            Socket client;
            while ((client = TryConnect("127.0.0.1")) == null)
            {
                Assert.True(DateTime.Now < deadline, "the server refused the connection");
                Thread.Sleep(20);
            }
            return client;
        }

        // Connects a client and waits until the server reads from it (it is then in States).
        Socket ConnectAndGreet()
        {
            var client = Connect();
            // An empty frame is just four zero header bytes, and the server should report it as an
            // empty array; seeing it proves the server has started reading this client.
            Write(client, new byte[0]);
            Assert.Empty(Take(received));
            return client;
        }

        static byte[] Frames(params byte[][] frames)
        {
            // Each frame gets its length prepended in host byte order, so "hi" becomes 02 00 00 00
            // 68 69 on a little-endian machine.
            return frames.SelectMany(frame => BitConverter.GetBytes((uint)frame.Length).Concat(frame)).ToArray();
        }

        static void Write(Socket client, params byte[][] frames)
        {
            client.Send(Frames(frames));
        }

        static byte[] ReadExactly(Socket client, int count)
        {
            var data = new byte[count];
            // ReadExactly keeps reading until the buffer is full and throws if the stream ends
            // first.
            new NetworkStream(client).ReadExactly(data);
            return data;
        }

        static byte[] ReadFrame(Socket client)
        {
            // Reads the 4-byte header first, then exactly the length it encodes.
            return ReadExactly(client, (int)BinaryPrimitives.ReadUInt32LittleEndian(ReadExactly(client, 4)));
        }

        // The server closed the connection: end of stream or a reset.
        static void AssertClosed(Socket client)
        {
            try
            {
                // A graceful close makes Receive return 0; a reset throws ConnectionReset; any
                // other outcome fails.
                Assert.Equal(0, client.Receive(new byte[1]));
            }
            catch (SocketException ex)
            {
                Assert.Equal(SocketError.ConnectionReset, ex.SocketErrorCode);
            }
        }

        [Fact]
        public void Connect_RaisesOnConnectWithTheClientsEndPoint()
        {
            server.Listen();
            using var client = Connect();
            Assert.Equal(client.LocalEndPoint, Take(connected));
        }

        [Fact]
        public void Receive_DeliversEachFrameWholeAndApartEvenWhenSentTogether()
        {
            server.Listen();
            using var client = Connect();
            // The 300-byte frame needs two header bytes (2C 01 00 00), and the empty frame checks
            // that a zero length still yields a message.
            var frames = new[] { Bytes("one"), new byte[0], Enumerable.Range(0, 300).Select(i => (byte)i).ToArray(), Bytes("two") };
            Write(client, frames);
            foreach (var frame in frames)
                Assert.Equal(frame, Take(received));
            // Two hundred small frames in one Send check that the server splits a burst into
            // separate messages in order.
            frames = Enumerable.Range(0, 200).Select(i => Bytes("m" + i)).ToArray();
            Write(client, frames);
            foreach (var frame in frames)
                Assert.Equal(frame, Take(received));
            // A length prefix in two pieces: its first byte, sent with the frame before it, is most often read alone.
            var data = Frames(Bytes("uno"), Bytes("dos"));
            // The two frames are 7 bytes each, so the first send carries all of "uno" plus one
            // header byte of "dos", and the second carries the remaining 3 header bytes and the 3
            // payload bytes.
            client.Send(data, 0, 8, SocketFlags.None);
            Assert.Equal(Bytes("uno"), Take(received));
            client.Send(data, 8, 6, SocketFlags.None);
            Assert.Equal(Bytes("dos"), Take(received));
        }

        [Fact]
        public void Send_ToTheSenderArrivesAsOneFrameAndOnDataSentCountsTheHeader()
        {
            // Runs in addition to the constructor's handler, which still records each received
            // message.
            server.OnDataReceived += (sender, data, state) => server.Send(state, "¡hola!");
            server.Listen();
            using var client = Connect();
            Write(client, Bytes("hi"));
            Assert.Equal(Bytes("¡hola!"), ReadFrame(client));
            // "¡hola!" is 7 bytes in UTF-8 because "¡" takes two, so the expected count is 7 + 4 =
            // 11.
            Assert.Equal(Bytes("¡hola!").Length + 4, Take(sent));
        }

        [Fact]
        public void Broadcast_ReachesEveryClientAndNullSendsNothing()
        {
            server.Listen();
            using var first = ConnectAndGreet();
            using var second = ConnectAndGreet();
            // The cast selects the byte[] overload; the null broadcast must send nothing, since
            // each client's next frame is expected to be 1, 2, 3.
            server.Broadcast((byte[])null);
            server.Broadcast(new byte[] { 1, 2, 3 });
            server.Broadcast("todos");
            foreach (var client in new[] { first, second })
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, ReadFrame(client));
                Assert.Equal(Bytes("todos"), ReadFrame(client));
            }
            // Clients connecting and leaving while broadcasting.
            var churn = Task.Factory.StartNew(() => { for (int i = 0; i < 50; i++) { Connect().Dispose(); Take(disconnected); } }, TaskCreationOptions.LongRunning);
            while (!churn.IsCompleted)
            {
                server.Broadcast("x");
                Assert.Equal(Bytes("x"), ReadFrame(first));
            }
            // Wait rethrows any assertion that failed inside the churn task.
            churn.Wait();
        }

        [Fact]
        public void Disconnect_RaisesOnDisconnectAndClosesTheServersSocket()
        {
            var states = new BlockingCollection<TCPServer.StateObject>();
            server.OnDataReceived += (sender, data, state) => states.Add(state);
            server.Listen();
            // End of stream: the server closes its side too.
            using var client = ConnectAndGreet();
            // Shutting down only the send side gives the server an end of stream while this client
            // can still detect the server's close.
            client.Shutdown(SocketShutdown.Send);
            Assert.Equal(client.LocalEndPoint, Take(disconnected));
            AssertClosed(client);
            // A reset: the server's socket is closed.
            var reset = ConnectAndGreet();
            var endPoint = reset.LocalEndPoint;
            // A zero linger timeout makes Close send a reset instead of a normal close.
            reset.LingerState = new LingerOption(true, 0);
            reset.Close();
            Assert.Equal(endPoint, Take(disconnected));
            // The last state recorded belongs to the reset client's greeting, and a disposed
            // socket throws on Available.
            Assert.Throws<ObjectDisposedException>(() => states.Last().Socket.Available);
        }

        [Fact]
        public void Stop_ClosesEveryClientAndStopsAccepting()
        {
            server.Listen();
            using var first = ConnectAndGreet();
            using var second = ConnectAndGreet();
            server.Stop();
            AssertClosed(first);
            AssertClosed(second);
            var deadline = DateTime.Now.AddMilliseconds(Wait);
            // Stop may take effect asynchronously, so connections that still succeed are closed
            // and retried until refused or the deadline passes.
            for (Socket late; (late = TryConnect("127.0.0.1")) != null; Thread.Sleep(20))
            {
                late.Dispose();
                Assert.True(DateTime.Now < deadline, "the server still accepts after Stop()");
            }
        }

        [Fact]
        public void ListenAddress_BindsOnlyThatAddressAndAnUnparsableOneRaisesOnError()
        {
            server.ListenAddress = "not an address";
            server.Listen();
            // The bad address is reported through OnError instead of being thrown from Listen.
            Assert.IsType<FormatException>(Take(errors));
            server.ListenAddress = "127.0.0.1";
            // The same instance listens again after the failed attempt.
            server.Listen();
            using var client = Connect();
            Assert.Null(TryConnect("127.0.0.2"));
        }

        [Fact]
        public void Listen_OnAPortAlreadyHeldRaisesOnError()
        {
            var holder = new TcpListener(IPAddress.Any, server.Port);
            holder.Start();
            try
            {
                server.Listen();
                Assert.IsType<SocketException>(Take(errors));
            }
            finally
            {
                // Releases the port even when the assertion fails, so it does not stay held after
                // this test.
                holder.Stop();
            }
        }
    }
}
