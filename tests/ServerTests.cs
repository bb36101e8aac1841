/*
 * Checks routing over HTTPS: a GET is refused with 405 and error JSON, POST /GetVersion returns
 * the version, an unknown path gives 404, and ServerStop frees port 5123 while the next read of
 * Instance brings the server back, leaving it running for the other tests.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MySystemTray.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        private readonly ServerFixture _Server;

        public ServerTests(ServerFixture server)
        {
            _Server = server;
        }

        [Fact]
        public async Task GetIsRefusedWithErrorJson()
        {
            (int status, string body) = await _Server.Send(HttpMethod.Get, "/GetVersion");
            Assert.Equal(405, status);
            Assert.Contains("\"errorCode\": 1", body);
            Assert.Contains("Podrzan je iskljucivo POST tip zahteva", body);
        }

        [Fact]
        public async Task GetVersionAnswersAndUnknownPathIs404()
        {
            Assert.Equal((200, "{\"onmagic\":\"1.0\"}"), await _Server.Send(HttpMethod.Post, "/GetVersion"));
            Assert.Equal(404, (await _Server.Send(HttpMethod.Post, "/Nepostojeci")).Status);
        }

        [Fact]
        public async Task ServerStopFreesThePortAndInstanceStartsAgain()
        {
            ObroTix.TlsServer server = ObroTix.TlsServer.Instance;
            server.ServerStop();
            Assert.False(server.isInstanceLive());
            using (TcpClient client = new TcpClient())
                await Assert.ThrowsAsync<SocketException>(() => client.ConnectAsync("127.0.0.1", 5123));
            // Reading Instance after ServerStop is expected to give a live server again.
            Assert.True(ObroTix.TlsServer.Instance.isInstanceLive());
            Assert.Equal(200, (await _Server.Send(HttpMethod.Post, "/GetVersion")).Status);
        }
    }
}
