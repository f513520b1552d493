/*
 * Starts the cloudflared client as a quick tunnel to a local port and returns the public URL it
 * reports, or null with LastError set. StartTunnelAsync ends any earlier tunnel, then reads both
 * output streams line by line for the boxed URL, racing that against the process exiting and a
 * timeout. StopTunnel kills the process tree, and only one process is kept in _process at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PeltaTix.Services
{
    /// <summary>
    /// Opens a public tunnel to a local port through the tunnel client "cloudflared" (beside the
    /// program or on PATH): it runs "cloudflared tunnel --url http://localhost:PORT" and waits for
    /// the public address, which the client prints framed in a box ("|  https://...  |").
    /// </summary>
    public class PxTunnelService
    {
        private static readonly Regex UrlPattern = new Regex(@"\|\s*(https?://[^\s|]+)\s*\|", RegexOptions.Compiled);
        /// <summary>
        /// Set only after the process has started; StopTunnel clears it.
        /// </summary>
        private Process _process;

        public string LastError { get; private set; }

        /// <summary>The public URL, or null when the client is missing, exits or prints none in time (see LastError).</summary>
        public async Task<string> StartTunnelAsync(int port, int timeoutSeconds)
        {
            StopTunnel();
            LastError = null;
            string target = $"http://localhost:{port}";
            // The first event to arrive wins, either a URL match or the process exiting;
            // TrySetResult ignores the ones that come after.
            var found = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo(FindClient(), $"tunnel --no-autoupdate --url {target}")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    },
                    EnableRaisingEvents = true
                };
                DataReceivedEventHandler onLine = (s, e) =>
                {
                    if (e.Data == null) return;
                    var match = UrlPattern.Match(e.Data);
                    if (match.Success)
                    {
                        found.TrySetResult(match.Groups[1].Value.TrimEnd('/'));
                    }
                };
                proc.OutputDataReceived += onLine;
                // Both streams are parsed with the same handler, because the address may appear on
                // either one.
                proc.ErrorDataReceived += onLine;
                // An exit before any URL completes the wait with null right away, rather than
                // letting it run to the timeout.
                proc.Exited += (s, e) => found.TrySetResult(null);
                // This throws when the executable cannot be found or started; the catch below
                // reports that as the client being missing.
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                _process = proc;
            }
            catch (Exception ex)
            {
                LastError = "Tunnel client not found (cloudflared): " + ex.Message;
                return null;
            }

            var done = await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds)));
            string url = done == found.Task ? found.Task.Result : null;
            if (url == null)
            {
                // An exited process and a timeout are reported apart, and in both cases the
                // process is then stopped and _process is cleared.
                LastError = _process?.HasExited == true ? "Tunnel client exited" : "Timeout";
                StopTunnel();
            }
            return url;
        }

        public void StopTunnel()
        {
            var proc = _process;
            _process = null;
            if (proc == null) return;
            // Kill(true) ends the whole process tree; any error is ignored, since the process may
            // exit between the check and the kill.
            try { if (!proc.HasExited) proc.Kill(true); } catch { }
            proc.Dispose();
        }

        private static string FindClient()
        {
            // A copy beside the program is used first; otherwise the bare name is left for the
            // system to find on PATH.
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OperatingSystem.IsWindows() ? "cloudflared.exe" : "cloudflared");
            return File.Exists(local) ? local : "cloudflared";
        }
    }
}
