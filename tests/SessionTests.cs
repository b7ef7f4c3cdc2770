/*
 * Runs the session stub, the Srez server and WsServer on background threads once per test class
 * through the xUnit fixture, then drives them with plain-text TCP commands and checks what the
 * stub recorded in its in-memory dictionary. The stub starts first and is waited for, so the other
 * servers find it listening when they call it. Send carries one command and one reply, and an
 * empty reply means the server closed without answering. Session ids come back as text and are
 * parsed again by Stored.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SessionService;
using WebSocketServerSrez;
using WssGui;
using Xunit;

namespace Tests
{
    public class Servers
    {
        public const int SrezPort = 11001;
        public const int WsServerPort = 11000;

        public Servers()
        {
            // Main never returns from its loop, so the thread is a background one and does not
            // keep the test process alive.
            new Thread(() => SessionService.Program.Main(new string[0])) { IsBackground = true }.Start();
            // Waits until port 5000 accepts a connection before the other servers start.
            Connect(5000).Dispose();
            new Thread(() => WebSocketServerSrez.Program.WebSocketServer(SrezPort)) { IsBackground = true }.Start();
            new Thread(delegate () { WsServer.WsServerStart(); }) { IsBackground = true }.Start();
        }

        public static TcpClient Connect(int port)
        {
            // Retries every 50 ms. On the 101st failure (i = 100) the filter is false and the
            // SocketException reaches the caller, about 5 s in.
            for (int i = 0; ; i++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public static string Send(int port, string command)
        {
            using (var client = Connect(port))
            {
                var stream = client.GetStream();
                var bytes = Encoding.UTF8.GetBytes(command);
                stream.Write(bytes, 0, bytes.Length);
                stream.ReadTimeout = 5000;
                var answer = new byte[1024];
                // A single Read takes at most 1024 bytes. A closed connection reads 0 bytes, which
                // gives "".
                return Encoding.UTF8.GetString(answer, 0, stream.Read(answer, 0, answer.Length));
            }
        }

        public static StoredSession Stored(string id)
        {
            // Takes the same lock the stub holds while it changes the dictionary.
            lock (SessionService.Program.Sessions)
            {
                return SessionService.Program.Sessions[int.Parse(id)];
            }
        }

        public static string FinishOf(string id)
        {
            // Polls up to 100 times at 50 ms for a finish date, then returns whatever is stored,
            // null included.
            for (int i = 0; i < 100 && Stored(id).DateFinish == null; i++)
            {
                Thread.Sleep(50);
            }
            return Stored(id).DateFinish;
        }
    }

    public class SessionTests : IClassFixture<Servers>
    {
        [Fact]
        public void SrezSetUserSessionOpensSessionForUser()
        {
            var id = Servers.Send(Servers.SrezPort, "SetUserSession 7");

            Assert.Equal("7", Servers.Stored(id).User);
            Assert.NotNull(Servers.Stored(id).DateStart);
            Assert.Equal(7, Session.IdUser);
        }

        [Fact]
        public void SrezUpdateUserSessionClosesSession()
        {
            var id = Servers.Send(Servers.SrezPort, "SetUserSession 9");

            Assert.Equal("", Servers.Send(Servers.SrezPort, "UpdateUserSession " + id));

            Assert.NotNull(Servers.FinishOf(id));
        }

        [Theory]
        [InlineData(Servers.SrezPort, "SetUserSession abc")]
        [InlineData(Servers.SrezPort, "UpdateUserSession abc")]
        [InlineData(Servers.SrezPort, "UpdateUserSession 999999")]
        [InlineData(Servers.WsServerPort, "UpdateUserSession 999999")]
        [InlineData(Servers.WsServerPort, "Hello")]
        public void RefusedCommandClosesWithNothingAndServerGoesOn(int port, string command)
        {
            // After the refused command, a new session must still open on the same port.
            Assert.Equal("", Servers.Send(port, command));

            var id = Servers.Send(port, "SetUserSession 8");

            Assert.Equal("8", Servers.Stored(id).User);
        }

        [Fact]
        public void WsServerSetUserSessionOpensSessionForLogin()
        {
            var id = Servers.Send(Servers.WsServerPort, "SetUserSession anna");

            Assert.Equal("anna", Servers.Stored(id).User);
        }

        [Fact]
        public void WsServerUpdateUserSessionClosesSession()
        {
            var id = Servers.Send(Servers.WsServerPort, "SetUserSession olga");

            Assert.Equal("", Servers.Send(Servers.WsServerPort, "UpdateUserSession " + id));

            Assert.NotNull(Servers.FinishOf(id));
        }
    }
}
