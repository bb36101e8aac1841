// Stand-in for a time-stamp authority (a server that can't be had here): answers RFC 3161
// time-stamp requests over plain HTTP on 127.0.0.1 at the given port, signing real tokens with a
// key and certificate that it makes when it starts.
// Use: dotnet run --project stubs/TsaServer -- PORT
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TsaStub
{
    public sealed class TsaServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly TimeStampTokenGenerator _TokenGenerator;
        private long _Serial;

        public string Url { get; }

        public TsaServer(int port)
        {
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
            X509V3CertificateGenerator certGenerator = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=Test TSA, O=Test TSA");
            certGenerator.SetSerialNumber(BigInteger.One);
            certGenerator.SetIssuerDN(name);
            certGenerator.SetSubjectDN(name);
            certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            certGenerator.SetPublicKey(keys.Public);
            certGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            X509Certificate cert = certGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
            _TokenGenerator = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
            _TokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            Url = "http://127.0.0.1:" + port + "/";
            _Listener.Prefixes.Add(Url);
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _Listener.GetContext(); } catch (Exception) { return; }
                try
                {
                    MemoryStream body = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(body);
                    TimeStampRequest request = new TimeStampRequest(body.ToArray());
                    TimeStampResponseGenerator generator = new TimeStampResponseGenerator(_TokenGenerator, TspAlgorithms.Allowed);
                    // Serial numbers restart at 1 each time this server starts, whereas RFC 3161
                    // requires a time-stamp authority to give every token a unique serial.
                    byte[] reply = generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _Serial)), DateTime.UtcNow).GetEncoded();
                    ctx.Response.ContentType = "application/timestamp-reply";
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                catch (Exception)
                {
                    // Any failure, including a request that does not parse, gets a bare 400 with
                    // no body, while RFC 3161 answers with a TimeStampResp carrying a rejection
                    // status.
                    ctx.Response.StatusCode = 400;
                }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _Listener.Close();
        }

        public static void Main(string[] args)
        {
            using (TsaServer server = new TsaServer(int.Parse(args[0])))
            {
                Console.WriteLine("TSA: " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
