// Stand-in for the tunnel provider's client ("cloudflared tunnel --url http://localhost:PORT"): instead
// of a public address on the provider's network, it opens a loopback port, forwards every connection
// on it to the given local server, and prints that address the way the client prints its public URL.
// It runs until it is stopped.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

int urlIndex = Array.IndexOf(args, "--url");
if (urlIndex < 0 || urlIndex + 1 >= args.Length || !Uri.TryCreate(args[urlIndex + 1], UriKind.Absolute, out var target))
{
    Console.Error.WriteLine("usage: cloudflared tunnel --url http://localhost:PORT");
    return 1;
}

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
Console.Error.WriteLine($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} INF Your tunnel to {target.GetLeftPart(UriPartial.Authority)} is ready:");
Console.Error.WriteLine($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} INF |  http://127.0.0.1:{port}  |");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        using (var upstream = new TcpClient())
        {
            try
            {
                await upstream.ConnectAsync(target.Host, target.Port);
                var a = client.GetStream();
                var b = upstream.GetStream();
                await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
            }
            catch
            {
            }
        }
    });
}
