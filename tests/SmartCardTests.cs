/*
 * Tests /SmartCard against the fixture's SoftHSM token. The reply is expected to be a one-element
 * array describing the signing certificate, matched against the DER file the token script wrote,
 * and an empty current directory is expected to give the no-card error.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace MySystemTray.Tests
{
    [Collection("server")]
    public class SmartCardTests
    {
        private readonly ServerFixture _Server;

        public SmartCardTests(ServerFixture server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ListsOnlyTheSigningCertificate()
        {
            (_, string body) = await _Server.Send(System.Net.Http.HttpMethod.Post, "/SmartCard");
            JsonArray list = JsonNode.Parse(body)!.AsArray();
            JsonNode card = Assert.Single(list)!;
            Assert.Equal(0, (int)card["errorCode"]!);
            Assert.Equal("C:/Program Files/TrustEdgeID/netsetpkcs11_x64.dll", (string?)card["library"]);
            Assert.StartsWith("SoftHSM slot ID", (string?)card["reader"]);
            Assert.Equal("Test Card", (string?)card["label"]);
            // The serial is expected as exactly 16 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{16}$", (string?)card["serialNumber"]);
            Assert.Equal("Petar Petrovic", (string?)card["subjectCommonName"]);
            Assert.Equal("Test CA", (string?)card["issuerOrganization"]);
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_Server.TokenDir, "certs", "sign.der"))), (string?)card["base64Certificate"]);
            Assert.True((bool)card["isCertTimeVaid"]!);
        }

        [Fact]
        public async Task NoLibraryGivesErrorMessage()
        {
            string empty = Directory.CreateTempSubdirectory("empty").FullName;
            // The current directory is shared by the whole process; xUnit runs the tests of one
            // collection one after another, so no other server test sees this change.
            Directory.SetCurrentDirectory(empty);
            try
            {
                JsonObject error = await _Server.Post("/SmartCard");
                Assert.Equal(1, (int)error["errorCode"]!);
                Assert.Equal("Nije pronadjena nijedna validna smart kartica u citacu", (string?)error["errorMessage"]);
            }
            finally
            {
                // Restores the token folder so later tests find the card again.
                Directory.SetCurrentDirectory(_Server.TokenDir);
            }
        }
    }
}
