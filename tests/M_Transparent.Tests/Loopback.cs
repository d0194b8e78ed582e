/*
 * Starts local servers for tests. FreePort asks the system for an unused port, and
 * StartLicenseServer runs a Python licence server and waits until it accepts connections. Serve
 * answers every HTTP request with a fixed body.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace M_Transparent.Tests;

// Servers on 127.0.0.1 for the licence and update jobs.
internal static class Loopback
{
    public static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so the caller
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process StartLicenseServer(int port)
    {
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license_server.py");
        var server = Process.Start("python3", $"{script} {port}")!;
        // Tries a TCP connection up to 50 times, 100 ms apart (about five seconds); the first
        // success means the server is listening.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return server;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        // The process is killed before throwing, so no server is left running.
        server.Kill();
        throw new TimeoutException("license_server.py did not start.");
    }

    // Answers every request with the same body.
    public static HttpListener Serve(string body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
        listener.Start();
        // Runs in the background: each request gets the body, and the response is then closed.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
        return listener;
    }
}
