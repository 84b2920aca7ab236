using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talletix.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 and a free port that answers every request with what the answer
/// function gives for it (the request and its body), and counts the requests.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public LocalHttpServer(Func<HttpListenerRequest, string, (int Status, string Body)> answer, string contentType = "application/json")
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                Interlocked.Increment(ref _requests);
                var (status, body) = answer(context.Request, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    /// <summary>The server's root, ending in a slash.</summary>
    public string Url { get; }
    public int Requests => Volatile.Read(ref _requests);
    public void Dispose() => _listener.Close();
}
