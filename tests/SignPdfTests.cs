/*
 * Tests /SignPDF end to end. Request reads the token's details from /SmartCard and builds a
 * request that signs a two-page PDF with name lines and a picture; SignAndVerify checks that the
 * reply holds exactly one signature on page 2 which verifies and was made with the requested
 * certificate. The time-stamp test runs the local TSA server on port 5124, and the theory checks
 * the error replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TsaStub;
using Xunit;

namespace MySystemTray.Tests
{
    [Collection("server")]
    public class SignPdfTests
    {
        private const string Picture = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGM4oKAARwzEcQCqQxABtaashgAAAABJRU5ErkJggg==";
        private readonly ServerFixture _Server;

        public SignPdfTests(ServerFixture server)
        {
            _Server = server;
        }

        private static byte[] TwoPagePdf()
        {
            // document.Close also closes the stream, and MemoryStream.ToArray still works after
            // that.
            MemoryStream output = new MemoryStream();
            Document document = new Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            document.Add(new Paragraph("Strana 1"));
            document.NewPage();
            document.Add(new Paragraph("Strana 2"));
            document.Close();
            return output.ToArray();
        }

        /// <summary>
        /// A request for the token's signing certificate, as a web page makes it from /SmartCard.
        /// </summary>
        private async Task<JsonObject> Request()
        {
            // Takes library, reader, label, serial and certificate exactly as /SmartCard reports
            // them, so the server finds the same slot and key.
            JsonObject card = await _Server.Post("/SmartCard");
            return new JsonObject
            {
                ["library"] = (string?)card["library"],
                ["reader"] = (string?)card["reader"],
                ["label"] = (string?)card["label"],
                ["serialNumber"] = (string?)card["serialNumber"],
                ["base64Certificate"] = (string?)card["base64Certificate"],
                ["pin"] = "1234",
                ["pdf"] = Convert.ToBase64String(TwoPagePdf()),
                ["signaturePosition"] = new JsonArray("2#50#50#250#150"),
                ["name"] = new JsonArray("Petar Petrovic", "Test Firma"),
                ["picture"] = Picture
            };
        }

        private async Task<PdfPkcs7> SignAndVerify(JsonObject request)
        {
            JsonObject reply = await _Server.Post("/SignPDF", request.ToJsonString());
            Assert.Equal(0, (int)reply["errorCode"]!);
            AcroFields fields = new PdfReader(Convert.FromBase64String((string)reply["signedPdf"]!)).AcroFields;
            string name = Assert.Single(fields.GetSignatureNames());
            // The first value of a field position array is its page number.
            Assert.Equal(2f, fields.GetFieldPositions(name)[0]);
            PdfPkcs7 signature = fields.VerifySignature(name);
            Assert.True(signature.Verify());
            // A match proves the key found on the token belongs to the requested certificate.
            Assert.Equal((string?)request["base64Certificate"], Convert.ToBase64String(signature.SigningCertificate.GetEncoded()));
            return signature;
        }

        [Fact]
        public async Task SignsVisiblyOnTheGivenPage()
        {
            PdfPkcs7 signature = await SignAndVerify(await Request());
            // Without tsaUrl no time stamp is embedded.
            Assert.Null(signature.TimeStampToken);
        }

        [Fact]
        public async Task TimeStampsWithTsaUrl()
        {
            // The using block closes the listener on port 5124 even when an assertion fails.
            using (TsaServer tsa = new TsaServer(5124))
            {
                JsonObject request = await Request();
                request["tsaUrl"] = tsa.Url;
                PdfPkcs7 signature = await SignAndVerify(request);
                Assert.NotNull(signature.TimeStampToken);
                // Checks that the time-stamp token's imprint matches the hash of the signature it
                // covers.
                Assert.True(signature.VerifyTimestampImprint());
            }
        }

        /// <summary>
        /// A missing pin or an unknown library is rejected with 400, while a wrong PIN fails on the
        /// token and still returns 200; errorCode is 1 in every case.
        /// </summary>
        [Theory]
        [InlineData("pin", "", 400, "Nedostaje ulazni parametar 'pin'")]
        [InlineData("pin", "9999", 200, "CKR_PIN_INCORRECT")]
        [InlineData("library", "/nema/biblioteke.so", 400, "Nepoznata vrednost ulaznog parametra 'library'")]
        public async Task BadRequestsGetErrorCode1(string field, string value, int status, string message)
        {
            JsonObject request = await Request();
            // Only one field of an otherwise valid request is changed, so that field alone causes
            // the error.
            request[field] = value;
            (int replyStatus, string body) = await _Server.Send(System.Net.Http.HttpMethod.Post, "/SignPDF", request.ToJsonString());
            Assert.Equal(status, replyStatus);
            JsonNode error = JsonNode.Parse(body)!.AsArray()[0]!;
            Assert.Equal(1, (int)error["errorCode"]!);
            Assert.Contains(message, (string?)error["errorMessage"]);
        }
    }
}
