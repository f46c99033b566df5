// STAND-IN for the licence server (activation endpoint that LicenseManager.ActivateAsync POSTs to).
// It listens on 127.0.0.1 only and REFUSES EVERY KEY: each request gets
// {"accepted": false, "message": "..."}. It never accepts a key; there is no key it knows.
// Linked into the test project; not part of the app.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LegacyConverter.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseServerStandIn()
    {
        // A free port picked by the OS.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}/activate/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The activation address to hand to LicenseManager.</summary>
    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            var body = Encoding.UTF8.GetBytes("{\"accepted\": false, \"message\": \"Licence key refused (licence-server stand-in).\"}");
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
