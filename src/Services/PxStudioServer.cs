using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeltaTix.Services
{
    /// <summary>
    /// The program's HTTP server for the PX Studio phone app (port 8090). A phone is known by its
    /// address:
    ///   POST /pair?code=CODE   pairs the phone when CODE is the pairing code (200), else 403.
    ///   POST /frame            a paired phone posts one JPEG camera frame (200); unpaired: 401.
    ///   GET  /video            the posted frames as MJPEG (multipart/x-mixed-replace), for the stream pipeline.
    /// </summary>
    public class PxStudioServer
    {
        private const string Boundary = "pxframe";
        private readonly object _sync = new object();
        private HttpListener _listener;
        private byte[] _latestFrame;
        private TaskCompletionSource<byte[]> _nextFrame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        public PxStudioServer(int port = 8090)
        {
            Port = port;
        }

        public int Port { get; }
        public string PairingCode { get; set; } = string.Empty;
        /// <summary>Addresses of the paired phones; kept in the settings. Lock on the set to change it while running.</summary>
        public HashSet<string> AuthorizedDevices { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool IsRunning => _listener?.IsListening == true;

        /// <summary>A phone paired (its address).</summary>
        public event Action<string> DevicePaired;
        /// <summary>A paired phone posted a frame (its address, the JPEG bytes). Raised on a server thread.</summary>
        public event Action<string, byte[]> FrameReceived;

        /// <summary>
        /// Listens on every interface, or on localhost alone where that is refused (Windows without a
        /// URL reservation for the port); USB forwarding and the tunnel still reach it there.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (IsRunning) return;
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://+:{Port}/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException)
                {
                    listener = new HttpListener();
                    listener.Prefixes.Add($"http://localhost:{Port}/");
                    listener.Start();
                }
                _listener = listener;
                _ = Task.Run(() => AcceptLoopAsync(listener));
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                var listener = _listener;
                _listener = null;
                try { listener?.Close(); } catch { }
                Interlocked.Exchange(ref _nextFrame, new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(null);
            }
        }

        private bool IsAuthorized(string deviceId)
        {
            lock (AuthorizedDevices) return AuthorizedDevices.Contains(deviceId);
        }

        private async Task AcceptLoopAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch
                {
                    break;
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string deviceId = request.RemoteEndPoint?.Address.ToString() ?? string.Empty;
            string path = request.Url?.AbsolutePath.TrimEnd('/').ToLowerInvariant() ?? string.Empty;
            try
            {
                if (path == "/pair" && request.HttpMethod == "POST")
                {
                    string code = request.QueryString["code"];
                    if (string.IsNullOrEmpty(PairingCode) || !string.Equals(code?.Trim(), PairingCode, StringComparison.Ordinal))
                    {
                        await WriteTextAsync(response, 403, "Wrong pairing code");
                        return;
                    }
                    bool added;
                    lock (AuthorizedDevices) added = AuthorizedDevices.Add(deviceId);
                    if (added) DevicePaired?.Invoke(deviceId);
                    await WriteTextAsync(response, 200, "Paired " + deviceId);
                }
                else if (path == "/frame" && request.HttpMethod == "POST")
                {
                    if (!IsAuthorized(deviceId))
                    {
                        await WriteTextAsync(response, 401, "Pair first");
                        return;
                    }
                    using var body = new MemoryStream();
                    await request.InputStream.CopyToAsync(body);
                    byte[] jpeg = body.ToArray();
                    if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
                    {
                        await WriteTextAsync(response, 400, "Expected a JPEG image");
                        return;
                    }
                    _latestFrame = jpeg;
                    Interlocked.Exchange(ref _nextFrame, new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(jpeg);
                    FrameReceived?.Invoke(deviceId, jpeg);
                    await WriteTextAsync(response, 200, "OK");
                }
                else if (path == "/video" && request.HttpMethod == "GET")
                {
                    await ServeVideoAsync(response);
                }
                else
                {
                    await WriteTextAsync(response, 404, "Not found");
                }
            }
            catch
            {
                try { response.Abort(); } catch { }
            }
        }

        private async Task ServeVideoAsync(HttpListenerResponse response)
        {
            response.StatusCode = 200;
            response.ContentType = "multipart/x-mixed-replace; boundary=" + Boundary;
            response.SendChunked = true;
            var output = response.OutputStream;
            // The latest frame goes out at once, then each new one as it is posted.
            byte[] frame = _latestFrame ?? await _nextFrame.Task;
            while (frame != null && IsRunning)
            {
                byte[] header = Encoding.ASCII.GetBytes($"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Length}\r\n\r\n");
                await output.WriteAsync(header);
                await output.WriteAsync(frame);
                await output.WriteAsync(Encoding.ASCII.GetBytes("\r\n"));
                await output.FlushAsync();
                frame = await _nextFrame.Task;
            }
            response.Close();
        }

        private static async Task WriteTextAsync(HttpListenerResponse response, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
    }
}
