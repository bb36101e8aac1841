/*
 * Wraps ASP.NET Core's Kestrel in a small request and response model. Start builds a slim web app
 * whose only handler, Handle, copies the method, path and whole body into an ObroTix HttpContext
 * and awaits the single default route. The route answers through HttpResponse, whose Send methods
 * copy StatusCode and ContentType into the ASP.NET response and apply the server's Settings and
 * Events, which every response reads through its server reference. Stop stops and disposes the app
 * and clears it, so a later Start builds a fresh one.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ObroTix
{
    public enum HttpMethod
    {
        /// <summary>
        /// Handle parses the incoming method name into this enum ignoring case, so a method not
        /// listed here makes Enum.Parse throw before the route runs.
        /// </summary>
        GET, HEAD, PUT, POST, DELETE, PATCH, OPTIONS, TRACE, CONNECT
    }

    public class HttpContext
    {
        public HttpRequest Request { get; } = new HttpRequest();
        public HttpResponse Response { get; }

        /// <summary>
        /// Only the response is taken from ctx here; Handle fills Request after construction.
        /// </summary>
        internal HttpContext(Microsoft.AspNetCore.Http.HttpContext ctx, TelviRixWebServer server)
        {
            Response = new HttpResponse(ctx.Response, server);
        }
    }

    public class HttpRequest
    {
        public HttpMethod Method { get; internal set; }
        public UrlDetails Url { get; } = new UrlDetails();
        /// <summary>
        /// Starts as an empty array and is replaced by Handle, so a route never sees null, even for
        /// a request with no body.
        /// </summary>
        public byte[] DataAsBytes { get; internal set; } = new byte[0];
    }

    public class UrlDetails
    {
        /// <summary>
        /// Holds only the path; Handle stores "/" when ASP.NET gives a null path, and the query
        /// string is never copied in.
        /// </summary>
        public string WithoutQuery { get; internal set; } = "/";
    }

    public class HttpResponse
    {
        private readonly Microsoft.AspNetCore.Http.HttpResponse _Response;
        private readonly TelviRixWebServer _Server;
        /// <summary>
        /// These defaults reach the client only when a Send method runs, because WriteHead is the
        /// one place they are copied into the ASP.NET response.
        /// </summary>
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "text/plain";

        internal HttpResponse(Microsoft.AspNetCore.Http.HttpResponse response, TelviRixWebServer server)
        {
            _Response = response;
            _Server = server;
        }

        public async Task SendAsync(string data)
        {
            WriteHead();
            await Microsoft.AspNetCore.Http.HttpResponseWritingExtensions.WriteAsync(_Response, data);
        }

        public void Send(string data)
        {
            // Blocks the calling thread until the whole body has been written.
            SendAsync(data).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ends the response with no body; with close set, the connection is closed after it.
        /// </summary>
        public void Send(bool close)
        {
            WriteHead();
            // An explicit length of zero tells the client the response has no body.
            _Response.ContentLength = 0;
            if (close)
                _Response.Headers.Connection = "close";
        }

        /// <summary>
        /// Must run before any body bytes are written: ASP.NET sends status and headers with the
        /// first write, after which setting StatusCode throws.
        /// </summary>
        private void WriteHead()
        {
            _Response.StatusCode = StatusCode;
            _Response.ContentType = ContentType;
            // The Host header is added only when one is configured; otherwise no Host header is
            // set on the response.
            if (_Server.Settings.Headers.Host != null)
                _Response.Headers.Host = _Server.Settings.Headers.Host;
            if (_Server.Settings.Debug.Responses)
                _Server.Events.Logger?.Invoke("Odgovor: " + StatusCode);
        }
    }

    public class WebServerSettings
    {
        public HeaderSettings Headers { get; } = new HeaderSettings();
        public DebugSettings Debug { get; } = new DebugSettings();

        public class HeaderSettings
        {
            public string? Host { get; set; }
        }

        public class DebugSettings
        {
            public bool Routing { get; set; }
            public bool Responses { get; set; }
        }
    }

    public class WebServerEvents
    {
        public Action<string>? Logger { get; set; }
    }

    /// <summary>
    /// Serves HTTP or HTTPS on hostname:port through Kestrel and hands every request to the default route.
    /// </summary>
    public class TelviRixWebServer
    {
        private readonly string _Hostname;
        private readonly int _Port;
        private readonly X509Certificate2? _Certificate;
        private readonly Func<HttpContext, Task> _DefaultRoute;
        private WebApplication? _App;
        public WebServerSettings Settings { get; } = new WebServerSettings();
        public WebServerEvents Events { get; } = new WebServerEvents();

        public TelviRixWebServer(string hostname, int port, bool ssl, byte[] pfx, string pfxPassword, Func<HttpContext, Task> defaultRoute)
        {
            _Hostname = hostname;
            _Port = port;
            // The PFX is loaded here, so a wrong password or bad bytes fail in the constructor
            // rather than in Start; with ssl false the pfx arguments are ignored.
            _Certificate = ssl ? X509CertificateLoader.LoadPkcs12(pfx, pfxPassword) : null;
            _DefaultRoute = defaultRoute;
        }

        public void Start()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            // Removing ASP.NET's own log providers leaves Events.Logger as the server's only log
            // output.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                // Without a certificate the endpoint serves plain HTTP.
                Action<ListenOptions> listen = options => { if (_Certificate != null) options.UseHttps(_Certificate); };
                // Only the exact string "localhost" uses ListenLocalhost, which binds the loopback
                // addresses; any other hostname must be an IP literal, since IPAddress.Parse
                // throws FormatException on a name.
                if (_Hostname == "localhost")
                    kestrel.ListenLocalhost(_Port, listen);
                else
                    kestrel.Listen(IPAddress.Parse(_Hostname), _Port, listen);
            });
            _App = builder.Build();
            // Run adds Handle as terminal middleware, so every request, whatever its path, reaches
            // Handle.
            _App.Run(Handle);
            // StartAsync finishes once Kestrel is listening, so Start returns instead of blocking
            // like WebApplication.Run() would.
            _App.StartAsync().GetAwaiter().GetResult();
        }

        public void Stop()
        {
            // The null checks make Stop before Start, or a second Stop, do nothing; clearing _App
            // afterwards lets Start run again.
            _App?.StopAsync().GetAwaiter().GetResult();
            _App?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _App = null;
        }

        private async Task Handle(Microsoft.AspNetCore.Http.HttpContext aspContext)
        {
            HttpContext ctx = new HttpContext(aspContext, this);
            ctx.Request.Method = Enum.Parse<HttpMethod>(aspContext.Request.Method, true);
            ctx.Request.Url.WithoutQuery = aspContext.Request.Path.Value ?? "/";
            using (MemoryStream body = new MemoryStream())
            {
                // The whole body is buffered in memory before the route runs.
                await aspContext.Request.Body.CopyToAsync(body);
                ctx.Request.DataAsBytes = body.ToArray();
            }
            // The logged line includes the query string, although the route only receives the
            // path.
            if (Settings.Debug.Routing)
                Events.Logger?.Invoke("Zahtev: " + ctx.Request.Method + " " + aspContext.Request.Path + aspContext.Request.QueryString);
            await _DefaultRoute(ctx);
        }
    }
}
