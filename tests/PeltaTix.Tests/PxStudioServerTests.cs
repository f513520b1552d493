using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PeltaTix.Helpers;
using PeltaTix.Services;
using Xunit;

namespace PeltaTix.Tests
{
    public class PxStudioServerTests : IDisposable
    {
        private readonly PxStudioServer _server;
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly string _baseUrl;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pxstudio-" + Guid.NewGuid().ToString("N"));

        public PxStudioServerTests()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped so the server can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // This code must match the one the tests send to /pair.
            _server = new PxStudioServer(port) { PairingCode = "482913" };
            _server.Start();
            _baseUrl = $"http://127.0.0.1:{port}";
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _server.Stop();
            _client.Dispose();
            try { Directory.Delete(_dir, true); } catch { }
        }

        private byte[] MakeJpeg(string color)
        {
            string path = Path.Combine(_dir, color + ".jpg");
            RunFfmpeg($"-f lavfi -i color={color}:s=64x48 -frames:v 1 \"{path}\"");
            return File.ReadAllBytes(path);
        }

        private static void RunFfmpeg(string args)
        {
            // Uses the app's own ffmpeg path. The 30 s wait makes a hung ffmpeg fail the test
            // instead of blocking it.
            using var proc = Process.Start(new ProcessStartInfo(FFmpegHelper.GetFFmpegPath(), "-hide_banner -loglevel error -y " + args) { UseShellExecute = false });
            Assert.True(proc.WaitForExit(30000));
            Assert.Equal(0, proc.ExitCode);
        }

        /// <summary>
        /// A null body is sent as empty content.
        /// </summary>
        private Task<HttpResponseMessage> PostAsync(string path, byte[] body = null) =>
            _client.PostAsync(_baseUrl + path, new ByteArrayContent(body ?? Array.Empty<byte>()));

        [Fact]
        public async Task OnlyAPhonePairedWithTheCodeGetsItsFramesOnVideo()
        {
            byte[] jpeg = MakeJpeg("red");
            string sender = null;
            _server.FrameReceived += (device, bytes) => sender = device;

            // A wrong code gets 403 and a frame from an unpaired client gets 401. Neither adds an
            // authorized device.
            Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync("/pair?code=111111")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("/frame", jpeg)).StatusCode);
            Assert.Empty(_server.AuthorizedDevices);

            Assert.Equal(HttpStatusCode.OK, (await PostAsync("/pair?code=482913")).StatusCode);
            Assert.Contains("127.0.0.1", _server.AuthorizedDevices);
            Assert.Equal(HttpStatusCode.OK, (await PostAsync("/frame", jpeg)).StatusCode);
            Assert.Equal("127.0.0.1", sender);

            // ResponseHeadersRead returns as soon as the headers arrive, because the MJPEG body
            // never finishes.
            using var video = await _client.GetAsync(_baseUrl + "/video", HttpCompletionOption.ResponseHeadersRead);
            Assert.StartsWith("multipart/x-mixed-replace", video.Content.Headers.ContentType.ToString());
            using var stream = await video.Content.ReadAsStreamAsync();
            var received = new MemoryStream();
            var buffer = new byte[8192];
            // Reads until the exact posted JPEG bytes appear in the multipart stream, so frames
            // must reach /video unaltered.
            while (IndexOf(received.ToArray(), jpeg) < 0)
            {
                int read = await stream.ReadAsync(buffer);
                Assert.True(read > 0, "the /video stream ended before the frame");
                received.Write(buffer, 0, read);
            }
        }

        [Fact]
        public async Task TheStreamPipelineReadsVideoAsMjpeg()
        {
            Assert.Equal(HttpStatusCode.OK, (await PostAsync("/pair?code=482913")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await PostAsync("/frame", MakeJpeg("blue"))).StatusCode);
            byte[] second = MakeJpeg("green");
            using var cts = new CancellationTokenSource();
            // Keeps posting frames so the stream goes on producing them while ffmpeg waits for its
            // second frame.
            var posting = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    await PostAsync("/frame", second);
                    await Task.Delay(50);
                }
            });

            // The same input the live stream gives ffmpeg for a phone camera.
            string png = Path.Combine(_dir, "out.png");
            // -frames:v 2 needs two frames from the stream. -update 1 rewrites the single PNG for
            // each frame.
            RunFfmpeg($"-f mjpeg -i {_baseUrl}/video -frames:v 2 -update 1 \"{png}\"");
            cts.Cancel();
            // Waits for the posting loop to end before Dispose stops the server.
            await posting;
            Assert.True(new FileInfo(png).Length > 0);
        }

        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            // If the needle is longer than the haystack, the loop never runs and -1 is returned.
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
