/*
 * Signs a PDF with a private key that stays on a PKCS#11 token. DigitalSignaturePdf loads the
 * module, picks the slot by reader description, token label and serial, logs in with the PIN,
 * finds the certificate object by its DER bytes and then the private key sharing its CKA_ID, and
 * passes a TokenSignature to SignPdf. SignPdf builds the visible appearance with iTextSharp and
 * calls SignDetached, which calls back into TokenSignature. Because TokenSignature borrows the
 * open session, signing must finish inside the try block, before Logout and the session and
 * library are disposed.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Net.Pkcs11Interop.PDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;

namespace Org.PIS.PDF
{
    public static class PISSignature
    {
        /// <summary>
        /// Signs the PDF with the private key that belongs to the given certificate on the token
        /// found by reader, label and serial number. The signature is visible on the given page and
        /// rectangle, and gets a time stamp when tsaUrl is set.
        /// </summary>
        public static byte[] DigitalSignaturePdf(string library, byte[] pdf, string pin, string reader, string label, string serialNumber, byte[] certificate, PdfPageCoordinates coordinates, string tsaUrl, byte[] tsaPfx, string tsaPfxPwd, string[] name, byte[] picture)
        {
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            using (IPkcs11Library pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, library, AppType.MultiThreaded))
            {
                // Only slots with a token present are searched, and the first slot matching all
                // three values wins. NUL characters are stripped from the token's serial before
                // comparing, so a serial padded with NULs still matches; other padding, such as
                // spaces, is kept.
                ISlot? slot = pkcs11.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s =>
                    s.GetSlotInfo().SlotDescription == reader
                    && s.GetTokenInfo().Label == label
                    && s.GetTokenInfo().SerialNumber.Replace("\0", string.Empty) == serialNumber);
                if (slot == null)
                {
                    throw new Exception("Nije pronadjena smart kartica sa zadatim citacem, labelom i serijskim brojem");
                }
                // A read-only session is enough because signing creates no objects on the token.
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    // Login sits before the try, so a wrong PIN throws here and no Logout is
                    // attempted.
                    session.Login(CKU.CKU_USER, pin);
                    try
                    {
                        // The certificate is matched on its exact DER bytes, so a copy with any
                        // byte differing is not found.
                        IObjectHandle? certHandle = FindObject(session, CKO.CKO_CERTIFICATE, CKA.CKA_VALUE, certificate);
                        if (certHandle == null)
                        {
                            throw new Exception("Zadati sertifikat nije pronadjen na smart kartici");
                        }
                        // By PKCS#11 convention a certificate and its private key share the same
                        // CKA_ID, which links the two objects.
                        byte[] id = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray();
                        IObjectHandle? keyHandle = FindObject(session, CKO.CKO_PRIVATE_KEY, CKA.CKA_ID, id);
                        if (keyHandle == null)
                        {
                            throw new Exception("Privatni kljuc zadatog sertifikata nije pronadjen na smart kartici");
                        }
                        // SignPdf runs inside the try, so the token signs before the finally block
                        // logs the session out.
                        return SignPdf(pdf, new TokenSignature(session, keyHandle), CertUtils.ToBouncyCastleObject(certificate), coordinates, tsaUrl, tsaPfx, tsaPfxPwd, name, picture);
                    }
                    finally
                    {
                        session.Logout();
                    }
                }
            }
        }

        /// <summary>
        /// Searches with a template of object class plus one attribute and returns the first match,
        /// or null when nothing matches.
        /// </summary>
        private static IObjectHandle? FindObject(ISession session, CKO objectClass, CKA attribute, byte[] value)
        {
            IObjectAttributeFactory attributes = session.Factories.ObjectAttributeFactory;
            return session.FindAllObjects(new List<IObjectAttribute> {
                attributes.Create(CKA.CKA_CLASS, objectClass),
                attributes.Create(attribute, value)
            }).FirstOrDefault();
        }

        private static byte[] SignPdf(byte[] pdf, IExternalSignature signature, Org.BouncyCastle.X509.X509Certificate certificate, PdfPageCoordinates coordinates, string tsaUrl, byte[] tsaPfx, string tsaPfxPwd, string[] name, byte[] picture)
        {
            PdfReader pdfReader = new PdfReader(pdf);
            using (MemoryStream signedPdf = new MemoryStream())
            {
                // Passing '\0' keeps the PDF version, null keeps the work in memory instead of a
                // temp file, and true appends a new revision so the original bytes and any earlier
                // signatures stay intact.
                PdfStamper stamper = PdfStamper.CreateSignature(pdfReader, signedPdf, '\0', null, true);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                appearance.Acro6Layers = true;
                // Coordinates are PDF points with the origin at the page's lower left: page 2 with
                // corners (50,50) and (250,150) gives a 200 by 100 point box. The null field name
                // lets iText choose the signature field's name.
                appearance.SetVisibleSignature(new Rectangle(coordinates.Llx, coordinates.Lly, coordinates.Urx, coordinates.Ury), coordinates.Page, null);
                if (name != null)
                {
                    // Each name entry becomes its own text line, so ["Petar Petrovic", "Test
                    // Firma"] prints on two lines.
                    appearance.Layer2Text = string.Join("\n", name);
                }
                if (picture != null)
                {
                    appearance.SignatureGraphic = Image.GetInstance(picture);
                    // Only when a picture is given is the render mode switched to picture plus
                    // text; otherwise the appearance shows the description text alone.
                    appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                }
                ITsaClient? tsaClient = null;
                if (!string.IsNullOrEmpty(tsaUrl))
                {
                    // With no tsaPfx the stock BouncyCastle client is used; with one, the request
                    // goes out with that PFX as its TLS client certificate.
                    tsaClient = tsaPfx == null ? new TsaClientBouncyCastle(tsaUrl) : new TsaClientWithCertificate(tsaUrl, tsaPfx, tsaPfxPwd);
                }
                // No CRL or OCSP data is embedded, and an estimated size of 0 lets iText reserve
                // its default space for the signature.
                MakeSignature.SignDetached(appearance, signature, new[] { certificate }, null, null, tsaClient, 0, CryptoStandard.Cms);
                // SignDetached closes the stamper, which writes the signed PDF into signedPdf, so
                // ToArray must come after it.
                return signedPdf.ToArray();
            }
        }

        /// <summary>
        /// Signs on the token, so the private key never leaves it.
        /// </summary>
        private class TokenSignature : IExternalSignature
        {
            private readonly ISession _Session;
            private readonly IObjectHandle _PrivateKey;

            public TokenSignature(ISession session, IObjectHandle privateKey)
            {
                _Session = session;
                _PrivateKey = privateKey;
            }

            public string GetHashAlgorithm()
            {
                // Must stay SHA-256 to match CKM_SHA256_RSA_PKCS in Sign, since iText records this
                // name as the digest algorithm.
                return "SHA-256";
            }

            public string GetEncryptionAlgorithm()
            {
                return "RSA";
            }

            public byte[] Sign(byte[] message)
            {
                // CKM_SHA256_RSA_PKCS hashes the message with SHA-256 on the token and then
                // applies PKCS#1 v1.5 RSA, so Sign receives the unhashed bytes and works only with
                // an RSA key.
                using (IMechanism mechanism = _Session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS))
                {
                    // Uses the session opened in DigitalSignaturePdf, which must still be logged
                    // in when iText calls this.
                    return _Session.Sign(mechanism, _PrivateKey, message);
                }
            }
        }

        /// <summary>
        /// Sends the time-stamp request with the PFX as its TLS client certificate.
        /// </summary>
        private class TsaClientWithCertificate : TsaClientBouncyCastle
        {
            private readonly X509Certificate2 _ClientCertificate;

            public TsaClientWithCertificate(string url, byte[] pfx, string pfxPassword) : base(url)
            {
                // The PFX is loaded once when the client is made, so a wrong password fails before
                // any signing starts.
                _ClientCertificate = X509CertificateLoader.LoadPkcs12(pfx, pfxPassword);
            }

            /// <summary>
            /// Posts the DER-encoded request as application/timestamp-query; a non-success status
            /// throws HttpRequestException, otherwise the raw reply bytes go back to the base
            /// class.
            /// </summary>
            protected override byte[] GetTsaResponse(byte[] requestBytes)
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.ClientCertificates.Add(_ClientCertificate);
                using (HttpClient client = new HttpClient(handler))
                {
                    ByteArrayContent content = new ByteArrayContent(requestBytes);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                    HttpResponseMessage response = client.PostAsync(TsaUrl, content).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
        }
    }
}
