/*
 * Runs a small HTTP/1.1 server directly on TCP sockets, so a phone can pair using a shared code
 * and then push JPEG frames, which are relayed to any number of GET /video viewers as one MJPEG
 * stream. Start opens the listener, and an accept loop hands each connection to ServeClientAsync.
 * ServeClientAsync parses the request line, the headers and a Content-Length body. It then either
 * gives the socket to ServeVideoAsync or dispatches the request to HandleRequestAsync. Frames
 * reach viewers through _latestFrame and _nextFrame, a one-shot task that each posted frame
 * completes and replaces. Stop clears the listener and completes the pending task with null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeltaTix.Services
{
    /// <summary>
    /// The program's HTTP server for the PX Studio phone app, on port 8090 of every interface (a plain
    /// socket server, so Windows needs no URL reservation). A phone is known by its address:
    ///   POST /pair?code=CODE   pairs the phone when CODE is the pairing code (200), else 403.
    ///   POST /frame            a paired phone posts one JPEG camera frame (200); unpaired: 401.
    ///   GET  /video            the posted frames as MJPEG (multipart/x-mixed-replace), for the stream pipeline.
    /// </summary>
    public class PxStudioServer
    {
        /// <summary>
        /// Marks the parts of the MJPEG response; the same value goes in the Content-Type header
        /// and before each frame, so the two always match.
        /// </summary>
        private const string Boundary = "pxframe";
        /// <summary>
        /// Only Start and Stop take this lock, so the listener is created or torn down once per
        /// call; other code reads _listener without it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Null while stopped; IsRunning is derived from it.
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// Sent straight away to a viewer that connects after frames have arrived; until the first
        /// frame it is null and the viewer waits on _nextFrame instead.
        /// </summary>
        private byte[] _latestFrame;
        /// <summary>
        /// Completed with the next posted frame, or with null on Stop, and swapped for a fresh one
        /// in the same step; RunContinuationsAsynchronously keeps the posting request from running
        /// every viewer's write loop inline.
        /// </summary>
        private TaskCompletionSource<byte[]> _nextFrame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        public PxStudioServer(int port = 8090)
        {
            Port = port;
        }

        public int Port { get; }
        /// <summary>
        /// While this is empty, every /pair request gets 403, so pairing is off until a code is
        /// set.
        /// </summary>
        public string PairingCode { get; set; } = string.Empty;
        /// <summary>Addresses of the paired phones; kept in the settings. Lock on the set to change it while running.</summary>
        public HashSet<string> AuthorizedDevices { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool IsRunning => _listener != null;

        /// <summary>A phone paired (its address).</summary>
        public event Action<string> DevicePaired;
        /// <summary>A paired phone posted a frame (its address, the JPEG bytes). Raised on a server thread.</summary>
        public event Action<string, byte[]> FrameReceived;

        /// <summary>
        /// A second call while running does nothing; if the port is taken, listener.Start throws
        /// and _listener stays null.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (IsRunning) return;
                var listener = new TcpListener(IPAddress.Any, Port);
                listener.Start();
                _listener = listener;
                // The loop gets this listener rather than the field, so it ends when this listener
                // is stopped even if a later Start has made a new one.
                _ = Task.Run(() => AcceptLoopAsync(listener));
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                var listener = _listener;
                _listener = null;
                // Stopping the listener makes the pending accept throw, which ends the accept
                // loop.
                try { listener?.Stop(); } catch { }
                // Completing the replaced task with null wakes every viewer waiting for a frame
                // and ends its loop; later waiters get the fresh, pending task.
                Interlocked.Exchange(ref _nextFrame, new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(null);
            }
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch
                {
                    // Any accept failure ends the loop, including the one Stop causes.
                    break;
                }
                // Each connection runs on its own task, so a long /video stream never holds up
                // accepting others.
                _ = Task.Run(() => ServeClientAsync(client));
            }
        }

        /// <summary>Answers the requests of one connection in turn until it closes.</summary>
        private async Task ServeClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var network = client.GetStream();
                    // Reads go through the buffer so the byte-at-a-time ReadLineAsync does not hit
                    // the socket for each byte; responses are written to the raw stream.
                    var input = new BufferedStream(network);
                    // Only the remote IP is kept, without the port, so every connection from that
                    // address counts as the same phone.
                    string deviceId = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    // Serves keep-alive requests one after another and stops between requests once
                    // the server is stopped.
                    while (IsRunning)
                    {
                        string requestLine = await ReadLineAsync(input);
                        // A closed connection (null) or a blank request line ends the connection.
                        if (string.IsNullOrEmpty(requestLine)) break;
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        string line;
                        while (!string.IsNullOrEmpty(line = await ReadLineAsync(input)))
                        {
                            int colon = line.IndexOf(':');
                            // Lines without a name before the colon are skipped; for a repeated
                            // header the last value wins.
                            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                        }
                        byte[] body = Array.Empty<byte>();
                        // Without a Content-Length that parses to a positive number, for example a
                        // missing header or "0", the body stays empty.
                        if (headers.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out int length) && length > 0)
                        {
                            body = new byte[length];
                            // If the peer closes before the full body arrives, this throws and the
                            // catch ends the connection.
                            await input.ReadExactlyAsync(body);
                        }

                        string[] parts = requestLine.Split(' ');
                        string method = parts[0].ToUpperInvariant();
                        string target = parts.Length > 1 ? parts[1] : "/";
                        int query = target.IndexOf('?');
                        // The query is cut off, trailing slashes trimmed and the path lowercased,
                        // so "/Frame/?x=1" becomes "/frame" and "/" becomes "", which falls to
                        // 404.
                        string path = (query >= 0 ? target.Substring(0, query) : target).TrimEnd('/').ToLowerInvariant();
                        var queryValues = ParseQuery(query >= 0 ? target.Substring(query + 1) : string.Empty);

                        if (method == "GET" && path == "/video")
                        {
                            // The video response declares Connection: close, so the connection
                            // ends when the stream does.
                            await ServeVideoAsync(network);
                            break;
                        }
                        await HandleRequestAsync(network, method, path, queryValues, body, deviceId);
                        // Only an explicit "Connection: close" ends the connection; otherwise the
                        // loop waits for the next request.
                        if (headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
                catch
                {
                }
            }
        }

        private async Task HandleRequestAsync(Stream output, string method, string path, Dictionary<string, string> query, byte[] body, string deviceId)
        {
            if (method == "POST" && path == "/pair")
            {
                query.TryGetValue("code", out var code);
                // The supplied code is trimmed and compared ordinally; a missing code is null and
                // never matches, and the key match is case-insensitive, so "CODE=" also works.
                if (string.IsNullOrEmpty(PairingCode) || !string.Equals(code?.Trim(), PairingCode, StringComparison.Ordinal))
                {
                    await WriteTextAsync(output, 403, "Wrong pairing code");
                    return;
                }
                bool added;
                // Add returns false for an address that is already paired, so DevicePaired fires
                // only the first time, while the reply is 200 in both cases.
                lock (AuthorizedDevices) added = AuthorizedDevices.Add(deviceId);
                if (added) DevicePaired?.Invoke(deviceId);
                await WriteTextAsync(output, 200, "Paired " + deviceId);
            }
            else if (method == "POST" && path == "/frame")
            {
                bool paired;
                lock (AuthorizedDevices) paired = AuthorizedDevices.Contains(deviceId);
                if (!paired)
                {
                    await WriteTextAsync(output, 401, "Pair first");
                    return;
                }
                // Accepts a body of at least four bytes that starts with the JPEG start-of-image
                // marker FF D8; nothing else in the data is checked.
                if (body.Length < 4 || body[0] != 0xFF || body[1] != 0xD8)
                {
                    await WriteTextAsync(output, 400, "Expected a JPEG image");
                    return;
                }
                // The frame is stored for new viewers before waiting viewers are woken, and all of
                // them receive the same array.
                _latestFrame = body;
                Interlocked.Exchange(ref _nextFrame, new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(body);
                // Handlers run on this connection's task before the 200 reply, so a slow handler
                // delays the phone's response.
                FrameReceived?.Invoke(deviceId, body);
                await WriteTextAsync(output, 200, "OK");
            }
            else
            {
                await WriteTextAsync(output, 404, "Not found");
            }
        }

        private async Task ServeVideoAsync(Stream output)
        {
            // The header goes out once with no Content-Length; the stream lasts until a write
            // throws, Stop completes the wait with null, or IsRunning is found false.
            await output.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary={Boundary}\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n"));
            // The latest frame goes out at once, then each new one as it is posted.
            byte[] frame = _latestFrame ?? await _nextFrame.Task;
            while (frame != null && IsRunning)
            {
                // Each part consists of the boundary line, its own headers and a blank line, then
                // the JPEG bytes and a closing CRLF.
                await output.WriteAsync(Encoding.ASCII.GetBytes($"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Length}\r\n\r\n"));
                await output.WriteAsync(frame);
                await output.WriteAsync(Encoding.ASCII.GetBytes("\r\n"));
                await output.FlushAsync();
                // A viewer slower than the phone skips frames: after its write it waits on
                // whatever task is current, so frames posted during the write are not sent to it.
                frame = await _nextFrame.Task;
            }
        }

        private static async Task WriteTextAsync(Stream output, int status, string text)
        {
            // Any status not listed, including 404, is given the reason "Not Found".
            string reason = status switch
            {
                200 => "OK",
                400 => "Bad Request",
                401 => "Unauthorized",
                403 => "Forbidden",
                _ => "Not Found"
            };
            // Content-Length counts UTF-8 bytes, not characters.
            byte[] body = Encoding.UTF8.GetBytes(text);
            await output.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\n\r\n"));
            await output.WriteAsync(body);
            await output.FlushAsync();
        }

        /// <summary>One header line without its CRLF; null when the connection closed first.</summary>
        private static async Task<string> ReadLineAsync(Stream input)
        {
            // Reading one byte at a time never takes bytes past the newline, so the body stays in
            // the stream for ReadExactlyAsync.
            var bytes = new List<byte>();
            var one = new byte[1];
            while (await input.ReadAsync(one) == 1)
            {
                // The line ends at LF and a trailing CR is trimmed, so both CRLF and a bare LF
                // work.
                if (one[0] == (byte)'\n') return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add(one[0]);
            }
            // Bytes read before the stream ended without a newline are discarded.
            return null;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // '+' becomes a space before unescaping, so "code=12+34" yields "12 34" while
                // "%2B" gives a literal plus; a pair without '=' maps to an empty value, and a
                // repeated key keeps the last value.
                string key = Uri.UnescapeDataString((eq >= 0 ? pair.Substring(0, eq) : pair).Replace('+', ' '));
                values[key] = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')) : string.Empty;
            }
            return values;
        }
    }
}
