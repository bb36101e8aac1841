/*
 * Shared setup for every test class in the "server" collection, built once by xUnit and disposed
 * after the last of them. It runs stubs/softhsm-token.sh to build a SoftHSM token in a temp
 * folder, points SOFTHSM2_CONF at that token's config, makes the folder the current directory and
 * only then starts the server by reading TlsServer.Instance, so the server finds the token. Send
 * and Post talk HTTPS to localhost:5123.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace MySystemTray.Tests
{
    /// <summary>
    /// Makes the SoftHSM token, points SoftHSM at it, and starts the server in the token's folder,
    /// as the README's start command does.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public string TokenDir { get; } = Directory.CreateTempSubdirectory("token").FullName;
        /// <summary>
        /// Accepts any server certificate, so the tests do not depend on how the server's
        /// certificate is issued.
        /// </summary>
        private readonly HttpClient _Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

        /// <summary>
        /// setenv changes the process environment that native libraries such as SoftHSM read;
        /// Environment.SetEnvironmentVariable on Unix changes only the runtime's own copy.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public ServerFixture()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build output to the folder that contains stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root)!;
            Process script = Process.Start("bash", new[] { Path.Combine(root, "stubs", "softhsm-token.sh"), TokenDir })!;
            script.WaitForExit();
            // A failed token script stops the fixture, so every test in the collection fails
            // early.
            Assert.Equal(0, script.ExitCode);
            setenv("SOFTHSM2_CONF", Path.Combine(TokenDir, "softhsm2.conf"), 1);
            Directory.SetCurrentDirectory(TokenDir);
            _ = ObroTix.TlsServer.Instance;
        }

        public async Task<(int Status, string Body)> Send(HttpMethod method, string path, string body = "")
        {
            HttpRequestMessage request = new HttpRequestMessage(method, "https://localhost:5123" + path) { Content = new StringContent(body, Encoding.UTF8) };
            using HttpResponseMessage response = await _Client.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public async Task<JsonObject> Post(string path, string body = "")
        {
            (_, string text) = await Send(HttpMethod.Post, path, body);
            // Replies are JSON arrays; Post returns only their first element.
            return JsonNode.Parse(text)!.AsArray()[0]!.AsObject();
        }

        public void Dispose()
        {
            ObroTix.TlsServer.Instance.ServerStop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
