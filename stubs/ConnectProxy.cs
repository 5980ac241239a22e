// A small CONNECT proxy on 127.0.0.1 that tunnels every host to the stand-ins' TLS endpoint, so a
// process whose HttpClient.DefaultProxy (or HTTPS_PROXY) points here reaches the provider and feed
// stand-ins under their real host names.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MeetingCopilot.Stubs;

public sealed class ConnectProxy : IDisposable
{
    private readonly TcpListener listener;
    private readonly int target;

    public ConnectProxy(int port, int target)
    {
        this.target = target;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Accept();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = Tunnel(client);
        }
    }

    private async Task Tunnel(TcpClient client)
    {
        using (client)
        using (var upstream = new TcpClient())
        {
            try
            {
                var stream = client.GetStream();
                // Reads the request head byte by byte, so nothing after it is taken from the tunnel.
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192 && await stream.ReadAsync(one) == 1)
                    head.Append((char)one[0]);
                if (!head.ToString().StartsWith("CONNECT ", StringComparison.Ordinal))
                {
                    await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                    return;
                }
                await upstream.ConnectAsync(IPAddress.Loopback, target);
                await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                var remote = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(remote), remote.CopyToAsync(stream));
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
                // Either side closed the tunnel.
            }
        }
    }

    public void Dispose() => listener.Stop();
}
