/*
 * Runs an in-process HTTP server on a free loopback port and answers each request by its path
 * suffix. The constructor starts the listener and a background accept loop, and each accepted
 * request is handled on its own task. Handle records the request in Requests before choosing a
 * response.
 */
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace RestApiClient.Console.Tests;

public sealed record Received(string Method, string Path, Dictionary<string, string> Headers, string Body);

/// <summary>
/// Serveur HTTP du test sur 127.0.0.1, port libre. Chemins : <c>…/missing</c> → 404,
/// <c>…/fail</c> → 500, <c>…/slow</c> → 200 après 3 s, <c>…/redirect?to=&lt;url&gt;[&amp;status=N]</c>
/// → redirection (302 par défaut) ; tout autre chemin → 200 avec l'écho de la requête dans le corps
/// et de son en-tête Authorization dans <c>X-Echo-Auth</c>.
/// </summary>
public sealed class TestServer : IDisposable {
    private readonly HttpListener _listener = new();

    public TestServer() {
        // Binding to port 0 makes the OS assign a free port, and the probe is stopped so
        // HttpListener can bind that same port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(Loop);
    }

    public string Url { get; }
    public List<Received> Requests { get; } = new();

    private void Loop() {
        while (_listener.IsListening) {
            try {
                HttpListenerContext context = _listener.GetContext();
                Task.Run(() => Handle(context));
            } catch (Exception) {
                return;
            }
        }
    }

    private void Handle(HttpListenerContext context) {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        using StreamReader reader = new(request.InputStream);
        string path = request.Url!.AbsolutePath;
        // Headers are keyed case-insensitively so the Authorization lookup matches any casing;
        // Path keeps the query string, while routing uses AbsolutePath without it.
        Received received = new(request.HttpMethod, request.Url.PathAndQuery,
            request.Headers.AllKeys.ToDictionary(key => key!, key => request.Headers[key]!, StringComparer.OrdinalIgnoreCase), reader.ReadToEnd());
        // Several Handle tasks can add at once, so the list itself serves as the lock.
        lock (Requests) {
            Requests.Add(received);
        }
        string body = "";
        try {
            if (path.EndsWith("/missing")) {
                response.StatusCode = 404;
            } else if (path.EndsWith("/fail")) {
                response.StatusCode = 500;
            } else if (path.EndsWith("/redirect")) {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // For example, redirect?to=/x&status=307 gives 307, and with no status it gives
                // 302; a non-numeric status throws and lands in the catch below.
                response.StatusCode = int.Parse(query["status"] ?? "302");
                response.RedirectLocation = query["to"];
            } else {
                if (path.EndsWith("/slow")) {
                    Thread.Sleep(3000);
                }
                string auth = received.Headers.GetValueOrDefault("Authorization", "");
                response.Headers["X-Echo-Auth"] = auth;
                body = $"{received.Method} {received.Path} auth={auth} body={received.Body}";
            }
            // For 404, 500 and redirects the body stays empty, so Content-Length is 0.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        } catch (Exception) {
            // client parti (délai dépassé) : rien à répondre
        }
    }

    public void Dispose() => _listener.Close();
}
