using System.Net;
using System.Net.Sockets;

namespace LorneTra.Tests;

/// <summary>An HttpListener on 127.0.0.1 that answers every request with the given handler.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();
    public string Address { get; }

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so HttpListener can bind that
        // port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Address = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the
                // accept loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                // Each request gets its own task. The response is closed even when the handler
                // throws.
                _ = Task.Run(async () => { try { await handle(context); } catch { } finally { try { context.Response.Close(); } catch { } } });
            }
        });
    }

    public static LocalServer Text(string body, int status = 200) => new(async context =>
    {
        context.Response.StatusCode = status;
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
    });

    public void Dispose() => listener.Close();
}
