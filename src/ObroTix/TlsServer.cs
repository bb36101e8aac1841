/*
 * Runs a local HTTPS endpoint on localhost port 5123 that lists smart-card certificates and signs
 * PDFs with them, answering with JSON arrays. The single TlsServer is created lazily through
 * Instance, and its private constructor starts the web server at once, with DefaultRoute as the
 * handler for every request. DefaultRoute dispatches on the request path: /SmartCard and /SignPDF
 * both enumerate cards through SmartCardUtil.getMiddlewareType, and /SignPDF parses and checks a
 * JSON body before handing it to PISSignature.DigitalSignaturePdf. ServerStop shuts the server
 * down and clears the singleton, so the next Instance access builds and starts a new one.
 */
using MySystemTray.PCSC;
using Org.PIS.PDF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ObroTix
{
    public sealed class TlsServer
    {
        /// <summary>
        /// Host and port are used both to bind the server and to build the Host header value in
        /// StartServerInternal.
        /// </summary>
        private string _Hostname = "localhost";
        private int _Port = 5123;
        /// <summary>
        /// Assigned only by StartServerInternal, which the constructor runs, so every instance
        /// reachable through Instance has a server.
        /// </summary>
        private TelviRixWebServer? _Server = null;
        /// <summary>
        /// Private so that Instance is the only way to create the object. Constructing it starts
        /// listening, so the first read of Instance is the moment the port is bound.
        /// </summary>
        private TlsServer() {
            StartServerInternal();
        }
        /// <summary>
        /// Shared singleton slot. Instance fills it and ServerStop resets it, both while holding
        /// padlock.
        /// </summary>
        private static TlsServer? instance = null;
        private static readonly object padlock = new object();
        /// <summary>
        /// Decoded once, when the type is initialized. The bytes are given to the server
        /// constructor together with the string literal that follows them in StartServerInternal.
        /// </summary>
        static byte[]? PFX_FILE_BASE64 = Org.BouncyCastle.Utilities.Encoders.Base64.Decode("MIIELAIBAzCCA+IGCSqGSIb3DQEHAaCCA9MEggPPMIIDyzCCAoIGCSqGSIb3DQEHBqCCAnMwggJvAgEAMIICaAYJKoZIhvcNAQcBMFcGCSqGSIb3DQEFDTBKMCkGCSqGSIb3DQEFDDAcBAgGDCoIFnPUWAICCAAwDAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEEENJ6BctmLgimjYrqtzK+DyAggIA7soyybZHhMrH/038v6/x2evI5b3WMJ8z1zQjqqWDmSmnu+3lB1keaWUAcWCLkFLZo/g/DtN5mfrE3sW1+p5WBMZSaJwYE8ECqMC9xri2K55VutISBVIqZCxOWnr0namJwVFFF0J4VXizTniXu1wrzoTTtZ9LaKS38FbP00dzX1eA5I3QBOndc5vTTyDPfSbc6xK04hqZdQ4SIL0/zuezJuU0PADuoxkF1nI8Difcixg6/IxY/lFzGzMpJIrLUkTkTs0rFXanVeuxnf2Go++G5BQEC3ng6H56aEx4xyamVO7BxzGQBA80KgoQdEnEb8zEKqmLRxA3QOI3WDyrGdGQTa4NJPlBoF+elvvQFMJH+jZeNbo4dfTQbhsOSj6pFPSWRtJlObCxzSrG+7tSQ1jE1zId2FRgqK+wLnwaMBhKPFxKljnGQLr0dHMH8ADUh2aNr+/N2yWzbZ2KjPBgok4CzRl3kfC4K150M6f+De37uZG41rXAMF8IqM7hGckcNNHIbqBUdsuwD6l6ZPTaDlZkx8mjdivM2JFULmHZtLPd4yYIGbHpae4L2UsxmVqy2gJj22+uAJV4tgV9T+etNfOhoDU00/Wq7ViTEhs1l83QV8HdAwdM53iogz5hT4VdbpgahKscVvPg5gqsORuUegLgFjOUO2ynNeUsAqy6ePESLMAwggFBBgkqhkiG9w0BBwGgggEyBIIBLjCCASowggEmBgsqhkiG9w0BDAoBAqCB7zCB7DBXBgkqhkiG9w0BBQ0wSjApBgkqhkiG9w0BBQwwHAQITp0ZDaiI0x4CAggAMAwGCCqGSIb3DQIJBQAwHQYJYIZIAWUDBAEqBBAjSIvtWEZQ9qPfG6SXmHv1BIGQrjLow1AEQ3T+vZwQwBsmUZJ8zIk9oqsLMSJ4hgQ0Kj0d/MZdmNzyEWgDlFGZUXMTsvnimt8oYgesHgK7JJvXDilyQL//Dje+8GKdTUCQmYeoCBUycNiW8OeY/xFQsMo89scgHHq13m+PbEMbPMcTSgrzH8wgmzDNVCUMXeHR8lq9iC30zVqpQR+UaTEvAh9JMSUwIwYJKoZIhvcNAQkVMRYEFGzu8Ujd+MdkpFlS54odXciZoXp8MEEwMTANBglghkgBZQMEAgEFAAQgp69kCOZN7GrKJNiWUHpnAQOgQSpAgDrCvSN5igmb9uAECH8gH7Slzyb5AgIIAA==");
        public static TlsServer Instance
        {
            get
            {
                // The lock makes the null check and the construction one step, so concurrent first
                // callers cannot start two servers on the same port.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new TlsServer();
                    }
                    return instance;
                }
            }
        }
        public void ServerStop()
        {
            // Uses the same lock as Instance, so a stop cannot interleave with a concurrent lazy
            // creation.
            lock (padlock)
            {
                if (instance != null)
                {
                    // Any failure while stopping is swallowed, so the slot is still cleared and a
                    // later Instance call can start over.
                    try { instance._Server.Stop(); } catch (Exception) { }
                    instance = null;
                }
            }
        }
        /// <summary>
        /// Reads the slot without taking padlock. A true result means a server was started and
        /// ServerStop has not cleared it since.
        /// </summary>
        public Boolean isInstanceLive() {
            return instance != null;
        }

        /// <summary>
        /// Builds the error reply shape used throughout, a one-element array with errorCode 1. For
        /// example, "x" becomes [{"errorCode":1,"errorMessage":"x"}].
        /// </summary>
        private static string createErrorMessage(string errorMsg) {

            JsonArray jsonArray = new JsonArray();
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("errorCode", 1);
            jsonObject.Add("errorMessage", errorMsg);
            jsonArray.Add(jsonObject);
            return jsonArray.ToString();
        }
        /// <summary>
        /// Single handler for all requests. Paths are compared exactly and case-sensitively with
        /// the query string removed, so "/SmartCard?x=1" matches but "/smartcard" falls through to
        /// 404. Any exception not handled locally, such as malformed JSON or bad Base64, ends in
        /// the outer catch as a 500 whose body is the exception message.
        /// </summary>
        async Task DefaultRoute(HttpContext ctx)
        {
            try
            {
                // Only GET is turned away with 405 here. Every other method continues to the path
                // checks below.
                if (ctx.Request.Method == HttpMethod.GET)
                {
                    string errorMessage = createErrorMessage("Podrzan je iskljucivo POST tip zahteva");
                    ctx.Response.StatusCode = 405;
                    ctx.Response.ContentType = "text/html";
                    await ctx.Response.SendAsync(errorMessage);
                    return;
                }
                if (ctx.Request.Url.WithoutQuery.Equals("/SmartCard"))
                {
                    // getMiddlewareType fills the list passed by ref. Each entry becomes one JSON
                    // object with errorCode 0.
                    List<SmartCardUtil.MiddlewareData> mwList = new List<SmartCardUtil.MiddlewareData>();
                    SmartCardUtil.getMiddlewareType(ref mwList);
                    JsonArray jsonArray = new JsonArray();
                    foreach (SmartCardUtil.MiddlewareData mw in mwList)
                    {
                        JsonObject jsonObject = new JsonObject();
                        jsonObject.Add("errorCode", 0);
                        jsonObject.Add("library", mw.pkcs11Name);
                        jsonObject.Add("reader", mw.readerName);
                        jsonObject.Add("label", mw.label);
                        jsonObject.Add("serialNumber", mw.serialNumber );
                        jsonObject.Add("subjectCommonName", mw.subjectCommonName);
                        jsonObject.Add("issuerOrganization", mw.issuerOrganization);
                        jsonObject.Add("base64Certificate", mw.base64Certificate);
                        jsonObject.Add("isCertTimeVaid", mw.isCertTimeVaid );
                        jsonArray.Add(jsonObject);
                    }
                    // With no cards found, the reply is the errorCode 1 array, still sent with
                    // status 200, so callers must inspect errorCode rather than the HTTP status.
                    string ret = mwList.Count > 0 ? jsonArray.ToString() : createErrorMessage("Nije pronadjena nijedna validna smart kartica u citacu");
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/plain";
                    await ctx.Response.SendAsync(ret);
                    return;
                }
                if (ctx.Request.Url.WithoutQuery.Equals("/SignPDF"))
                {
                    // The body is read as raw bytes and decoded as UTF-8 before parsing. The using
                    // declaration disposes the parsed document when this branch returns.
                    byte[] rawBody = ctx.Request.DataAsBytes;
                    string strbody = Encoding.UTF8.GetString(rawBody);
                    using JsonDocument root = JsonDocument.Parse(strbody);
                    // Properties may appear in any order. Each one overwrites its variable, so for
                    // a repeated key the last value wins.
                    string? library = null;
                    string? reader = null;
                    string? label = null;
                    string? serialNumber = null;
                    string? base64Certificate = null;
                    string? pin = null;
                    byte[]? pdfValue = null;
                    int[]? signaturePosition = null;
                    string? tsaUrl = null;
                    byte[]? tsaPfx = null;
                    string? tsaPfxPwd = null;
                    byte[]? picture = null;
                    string[]? name = null;
                    PdfPageCoordinates[]? pageCoordinates = null;
                    foreach (JsonProperty parameter in root.RootElement.EnumerateObject())
                    {
                        string varName = parameter.Name;
                        JsonElement varValue = parameter.Value;
                        string val = null;
                        // signaturePosition and name hold arrays, so they skip GetString. For any
                        // other property, including unknown ones that reach the default case,
                        // GetString throws when the value is neither a string nor null, and that
                        // produces a 500.
                        if(!varName.Equals("signaturePosition") && !varName.Equals("name"))
                            val = varValue.GetString();

                        switch (varName)
                        {
                            case "library":
                                library = val;
                                break;
                            case "reader":
                                reader = val;
                                break;
                            case "label":
                                label = val;
                                break;
                            case "serialNumber":
                                serialNumber = val;
                                break;
                            case "base64Certificate":
                                base64Certificate = val;
                                break;
                            case "pin":
                                pin = val;
                                break;
                            case "pdf":
                                pdfValue = Convert.FromBase64String(val);
                                break;
                            case "signaturePosition":
                                // Each array element is one page entry of '#'-separated integers.
                                // For example, "1#10#20#30#40" splits into five values. Because
                                // empty pieces are dropped, "1##10#20#30#40" also yields five
                                // values, while "1#10#20" fails the count check.
                                List<string>? pageList = JsonSerializer.Deserialize<List<string>>(varValue);
                                char[] delimiters = { '#' };
                                pageCoordinates = new PdfPageCoordinates[pageList.Count];
                                for (int page = 0; page < pageList.Count; page++)
                                {
                                    string[] temp = pageList[page].Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                                    if (temp.Length != 5)
                                    {
                                        throw new Exception("Broj celobrojnih vrednosti u polju 'signaturePosition' mora biti 5");
                                    }
                                    // Reallocated for every entry, so after the loop this array
                                    // holds only the last entry's values. Below, it serves only as
                                    // the flag that at least one entry was parsed.
                                    signaturePosition = new int[5];
                                    for (int i = 0; i < signaturePosition.Length; i++)
                                    {
                                        try
                                        {
                                            // An out-of-range number raises OverflowException, not
                                            // FormatException, so it escapes this catch and
                                            // reaches the outer handler as a 500.
                                            signaturePosition[i] = Int32.Parse(temp[i]);
                                        }
                                        catch (FormatException)
                                        {
                                            throw new Exception("Nevalidna celobrojna vrednost u polju 'signaturePosition' ");
                                        }
                                    }
                                    // The first value is narrowed to short and the other four are
                                    // passed as int, in the order they appeared in the string.
                                    pageCoordinates[page] = new PdfPageCoordinates((short)signaturePosition[0], signaturePosition[1], signaturePosition[2], signaturePosition[3], signaturePosition[4]);
                                }

                                break;
                            case "tsaUrl":
                                tsaUrl = val;
                                break;
                            case "tsaPfx":
                                tsaPfx = Convert.FromBase64String(val);
                                break;
                            case "tsaPfxPwd":
                                tsaPfxPwd = val;
                                break;
                            case "name":
                                // A missing or null array here throws on ToArray and becomes a
                                // 500.
                                name = JsonSerializer.Deserialize<List<string>>(varValue).ToArray();
                                break;
                            case "picture":
                                picture = Convert.FromBase64String(val);
                                break;
                            default:
                                break;
                        }
                    }
                    // library, reader, base64Certificate and pin reject both null and empty
                    // values. label and serialNumber are checked only for null, so an empty string
                    // passes for those two. tsaUrl, tsaPfx, tsaPfxPwd, name and picture are
                    // optional and go through as null when absent.
                    if (String.IsNullOrEmpty(library) == true)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'library'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    if (String.IsNullOrEmpty(reader) == true)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'reader'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    if (label == null)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'label'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    if (serialNumber == null)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'serialNumber'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    if (String.IsNullOrEmpty(base64Certificate) == true)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'base64Certificate'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    if (String.IsNullOrEmpty(pin) == true)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'pin'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    if (pdfValue == null)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'pdfValue'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    // Stays null for an absent key and also for an empty array, since the parsing
                    // loop never runs in that case. A non-null value therefore guarantees that
                    // pageCoordinates has at least one element for the [0] access below.
                    if (signaturePosition == null)
                    {
                        string errorMessage = createErrorMessage("Nedostaje ulazni parametar 'signaturePosition'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    // Cards are enumerated again on every signing request. The requested library
                    // must equal the pkcs11Name of a currently reported card, compared by exact
                    // string equality.
                    List<SmartCardUtil.MiddlewareData> availableMiddleware = new List<SmartCardUtil.MiddlewareData>();
                    SmartCardUtil.getMiddlewareType(ref availableMiddleware);
                    if (!availableMiddleware.Any(mw => library.Equals(mw.pkcs11Name)))
                    {
                        string errorMessage = createErrorMessage("Nepoznata vrednost ulaznog parametra 'library'");
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    byte[] certificateBytes = Org.BouncyCastle.Utilities.Encoders.Base64.Decode(base64Certificate);
                    byte[]? signedPdf = null;
                    try
                    {
                        // Only the first page entry is passed to the signer. Any further entries
                        // in signaturePosition are parsed and validated but are not used here.
                        signedPdf = PISSignature.DigitalSignaturePdf(library, pdfValue, pin, reader, label, serialNumber, certificateBytes, pageCoordinates[0], tsaUrl, tsaPfx, tsaPfxPwd, name, picture);
                    }
                    catch (Exception ex)
                    {
                        string errMsg = ex.Message;
                        // A message beginning with this English prefix has the prefix replaced by
                        // a local-language text, with a hint to check the internet connection
                        // appended. Other messages pass through unchanged.
                        if (errMsg.StartsWith("The remote name could not be resolved")) {
                            errMsg = errMsg.Replace("The remote name could not be resolved", "Greska pri pristupu serveru");
                            errMsg +=  ". Proverite internet konekciju.";
                        }
                        string errorMessage = createErrorMessage(errMsg);
                        // Signing failures are answered with status 200 and the errorCode 1 array,
                        // in the same style as the /SmartCard no-card reply.
                        ctx.Response.StatusCode = 200;
                        ctx.Response.ContentType = "text/html";
                        await ctx.Response.SendAsync(errorMessage);
                        return;
                    }
                    // On success the signed bytes are returned Base64-encoded inside a one-element
                    // array with errorCode 0.
                    string signedPDFasBase64 = Org.BouncyCastle.Utilities.Encoders.Base64.ToBase64String(signedPdf);
                    JsonArray jsonArray = new JsonArray();
                    JsonObject jsonObject = new JsonObject();
                    jsonObject.Add("errorCode",0);
                    jsonObject.Add("signedPdf", signedPDFasBase64);
                    jsonArray.Add(jsonObject);
                    string ret = jsonArray.ToString();
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/html";
                    await ctx.Response.SendAsync(ret);
                    return;
                }
                if (ctx.Request.Url.WithoutQuery.Equals("/GetVersion"))
                {
                    // Serializes an anonymous object, giving the body {"onmagic":"1.0"}.
                    var versionJson = JsonSerializer.Serialize(new { onmagic = "1.0"});
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/plain";
                    await ctx.Response.SendAsync(versionJson);
                    return;
                }
                // Unmatched paths get 404 with the argument passed to Send as the body.
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                ctx.Response.Send(true);
            }
            catch (Exception ex)
            {
                // Status and body are set from the caught exception, so the client receives the
                // raw exception message.
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "text/plain";
                ctx.Response.Send(ex.Message);
                return;
            }
        }
        void StartServerInternal()
        {
            // The server gets DefaultRoute as its only route handler, along with the embedded
            // certificate bytes and the string literal.
            _Server = new TelviRixWebServer(_Hostname, _Port, true , PFX_FILE_BASE64, "69530116f684a754798f02fd", DefaultRoute);
            _Server.Settings.Headers.Host = "https://" + _Hostname + ":" + _Port;
            // Every logger event is appended as one line to a text file in the current user's
            // profile folder.
            _Server.Events.Logger = (content) => {System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MinerixSignerServiceLog.txt"), content + Environment.NewLine); };

            // Debug output for responses and routing is switched on, so these events reach the
            // logger above.
            _Server.Settings.Debug.Responses = true;
            _Server.Settings.Debug.Routing = true;
            // Called from the constructor, so the server is already running by the time Instance
            // returns the new object.
            _Server.Start();
        }
    }
}
