/*
 * Checks remote servers for a newer build of the application, downloads its installer into the
 * temp folder while reporting progress, and then starts it. CheckForUpdatesAsync tries a fixed
 * list of endpoints in turn and accepts the first JSON reply that names a version. It decides
 * whether an update exists with IsNewerVersion and makes the link absolute with
 * NormalizeDownloadUrl. A caller then passes DownloadUrl and LatestVersion to
 * DownloadUpdatePackageAsync and hands the returned file path to LaunchInstaller. Every request
 * goes through one shared static HttpClient, which the static constructor configures with headers
 * that carry CurrentVersion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PeltaTix.Services
{
    /// <summary>
    /// Progress snapshot passed to IProgress during a download. TotalBytes is -1 when the server
    /// sends no Content-Length, and Percent then stays 0 until the final report.
    /// </summary>
    public class UpdateProgressInfo
    {
        public int Percent { get; set; } = 0;
        public long BytesDownloaded { get; set; } = 0;
        public long TotalBytes { get; set; } = 0;
        public string SpeedText { get; set; } = "";
        public string SizeText { get; set; } = "";
        public string StatusMessage { get; set; } = "";
    }

    /// <summary>
    /// Mandatory defaults to true. ErrorMessage is filled only when no endpoint gave a usable
    /// answer.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool HasUpdate { get; set; } = false;
        public string CurrentVersion { get; set; } = UpdateService.CurrentVersion;
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public long FileSize { get; set; } = 0;
        public bool Mandatory { get; set; } = true;
        public string ReleaseNotes { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
    }

    public class UpdateService
    {
        /// <summary>
        /// Computed once when the type is initialized. Static field initializers run before the
        /// static constructor, so the User-Agent header built there already contains this value.
        /// </summary>
        public static readonly string CurrentVersion = GetCurrentAssemblyVersion();

        private static readonly HttpClient _http;

        private static string GetCurrentAssemblyVersion()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var infoAttr = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
                if (!string.IsNullOrWhiteSpace(infoAttr?.InformationalVersion))
                {
                    var ver = infoAttr.InformationalVersion.Split('+')[0].Trim();
                    if (!string.IsNullOrWhiteSpace(ver)) return ver;
                }
                var assemblyVer = assembly.GetName().Version;
                if (assemblyVer != null && (assemblyVer.Major > 0 || assemblyVer.Minor > 0))
                {
                    return assemblyVer.Build > 0 ? $"{assemblyVer.Major}.{assemblyVer.Minor}.{assemblyVer.Build}" : $"{assemblyVer.Major}.{assemblyVer.Minor}";
                }
            }
            catch { }
            return "1.0";
        }

        static UpdateService()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            // The ten-minute limit covers the long installer download. The update check cuts each
            // request much shorter with its own six-second token, because whichever limit is
            // shorter wins.
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
            _http.DefaultRequestHeaders.Add("User-Agent", "JALMEFEN-Recorder-Pro/" + CurrentVersion);
            _http.DefaultRequestHeaders.Add("X-JALMEFEN-Client", "JALMEFEN-RECORDER-WIN");
        }

        public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            // We test multiple endpoints in order of priority:
            // 1. Configured license API server
            // 2. Official update server
            // 3. Local simulator server
            string[] endpoints = new[]
            {
                Helpers.OnlineLicenseService.ApiBase + "/update/check?version=" + Uri.EscapeDataString(CurrentVersion),
                "https://updates.example/api/v1/recorder/update/check?version=" + Uri.EscapeDataString(CurrentVersion),
                "http://127.0.0.1:8000/api/v1/recorder/update/check?version=" + Uri.EscapeDataString(CurrentVersion)
            };

            foreach (var endpoint in endpoints)
            {
                try
                {
                    // Six seconds per endpoint, covering both the request and reading the body, so
                    // an unreachable server holds up the next candidate for at most about that
                    // long.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    var response = await _http.GetAsync(endpoint, cts.Token);
                    // Non-success replies, and bodies that don't start with '{' such as an HTML
                    // error page, move on to the next endpoint instead of failing the check.
                    if (!response.IsSuccessStatusCode) continue;

                    var content = await response.Content.ReadAsStringAsync(cts.Token);
                    if (string.IsNullOrWhiteSpace(content) || !content.Trim().StartsWith("{")) continue;

                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                    var root = doc.RootElement;

                    string latest = "";
                    string url = "";
                    long size = 0;
                    // Used when the reply has no release_notes field or when that field is JSON
                    // null.
                    string notes = "Performance improvements, updated 4K capture pipeline, and studio stability enhancements.";
                    bool isMandatory = true;

                    // latest_version is preferred over version, and download_url over
                    // installer_url. GetString throws on a non-string value, which the catch turns
                    // into trying the next endpoint.
                    if (root.TryGetProperty("latest_version", out var lVersion))
                    {
                        latest = lVersion.GetString() ?? "";
                    }
                    else if (root.TryGetProperty("version", out var v))
                    {
                        latest = v.GetString() ?? "";
                    }

                    if (root.TryGetProperty("download_url", out var dUrl))
                    {
                        url = dUrl.GetString() ?? "";
                    }
                    else if (root.TryGetProperty("installer_url", out var iUrl))
                    {
                        url = iUrl.GetString() ?? "";
                    }

                    // Kept only when the value is an integral JSON number; otherwise size stays 0.
                    if (root.TryGetProperty("file_size", out var fSize) && fSize.TryGetInt64(out var fs))
                    {
                        size = fs;
                    }

                    if (root.TryGetProperty("release_notes", out var rNotes))
                    {
                        notes = rNotes.GetString() ?? notes;
                    }

                    // GetBoolean throws unless the value is literally true or false, so a string
                    // such as "true" makes the loop skip this endpoint.
                    if (root.TryGetProperty("mandatory", out var mVal))
                    {
                        isMandatory = mVal.GetBoolean();
                    }

                    // A reply without a version doesn't end the loop. A reply with one ends the
                    // search even when it isn't newer, and HasUpdate is then false.
                    if (!string.IsNullOrWhiteSpace(latest))
                    {
                        bool newer = IsNewerVersion(CurrentVersion, latest);

                        return new UpdateCheckResult
                        {
                            HasUpdate = newer,
                            CurrentVersion = CurrentVersion,
                            LatestVersion = latest,
                            DownloadUrl = NormalizeDownloadUrl(url),
                            FileSize = size,
                            Mandatory = isMandatory,
                            ReleaseNotes = notes
                        };
                    }
                }
                catch (Exception)
                {
                    // Try next endpoint in list
                    continue;
                }
            }

            // Reached only when every endpoint failed, timed out or returned no version.
            return new UpdateCheckResult
            {
                HasUpdate = false,
                CurrentVersion = CurrentVersion,
                ErrorMessage = "Could not connect to update server."
            };
        }

        /// <summary>
        /// Returns true only when the server version is strictly greater. If both strings parse as
        /// System.Version they are compared numerically, so "1.10" beats "1.9". Otherwise the parts
        /// are compared position by position, with missing or non-numeric parts counted as 0. For
        /// example, current "1.2-beta" against server "1.2.1" gives 2 &gt; 0 at the second part, so
        /// the result is true.
        /// </summary>
        public static bool IsNewerVersion(string currentVerStr, string serverVerStr)
        {
            if (string.IsNullOrWhiteSpace(serverVerStr)) return false;
            
            // Normalize strings (strip 'v' prefix if present, trim spaces)
            currentVerStr = CleanVersion(currentVerStr);
            serverVerStr = CleanVersion(serverVerStr);

            // Identical strings, ignoring case and a leading 'v', return false before any parsing
            // is done.
            if (string.Equals(currentVerStr, serverVerStr, StringComparison.OrdinalIgnoreCase)) return false;

            // Parse standard semantic versions
            if (System.Version.TryParse(currentVerStr, out var current) && System.Version.TryParse(serverVerStr, out var server))
            {
                return server > current;
            }

            // Robust manual multi-part string comparison
            string[] cParts = currentVerStr.Split('.');
            string[] sParts = serverVerStr.Split('.');
            int max = Math.Max(cParts.Length, sParts.Length);

            for (int i = 0; i < max; i++)
            {
                int cVal = 0;
                // TryParse leaves the value at 0 when the part isn't a plain integer, such as
                // "2-beta" or an empty part.
                if (i < cParts.Length) int.TryParse(cParts[i], out cVal);

                int sVal = 0;
                if (i < sParts.Length) int.TryParse(sParts[i], out sVal);

                if (sVal > cVal) return true;
                if (sVal < cVal) return false;
            }

            // All parts were equal numerically, for example "1.2" against "1.2.0" in this loop, so
            // the server version is not newer.
            return false;
        }

        /// <summary>
        /// Trims spaces and removes one leading 'v' or 'V', so " v2.1 " becomes "2.1".
        /// </summary>
        private static string CleanVersion(string ver)
        {
            ver = ver.Trim();
            if (ver.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                ver = ver.Substring(1).Trim();
            }
            return ver;
        }

        /// <summary>
        /// An empty link maps to a fixed installer URL. An absolute http or https link is returned
        /// unchanged. Anything else is treated as a path on the update host with leading slashes
        /// removed, so "/files/x.exe" becomes the host plus "files/x.exe".
        /// </summary>
        private static string NormalizeDownloadUrl(string downloadUrl)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return "https://updates.example/downloads/PXStudio_Setup.exe";
            }

            if (downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return downloadUrl;
            }

            return "https://updates.example/" + downloadUrl.TrimStart('/');
        }

        /// <summary>
        /// Streams the installer to a temp file named after the target version, reporting progress
        /// at most about every 350 ms and once more at 100% when the stream ends. It rejects files
        /// under 1,000,000 bytes. On any failure, including cancellation, it deletes the partial
        /// file and rethrows; on success it returns the file path.
        /// </summary>
        public static async Task<string> DownloadUpdatePackageAsync(
            string downloadUrl,
            string targetVersion,
            IProgress<UpdateProgressInfo> progress,
            CancellationToken cancellationToken = default)
        {
            string tempPath = Path.GetTempPath();
            string destFile = Path.Combine(tempPath, "PXStudio_Setup_v" + targetVersion + ".exe");

            try
            {
                // Delete if already exists
                if (File.Exists(destFile))
                {
                    try { File.Delete(destFile); } catch { }
                }

                // ResponseHeadersRead makes the call return once the headers arrive, so the body
                // is read in 80 KB chunks rather than buffered whole in memory.
                using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // The last argument opens the file for asynchronous I/O, and FileShare.None keeps
                // other processes from opening it while it is written.
                using var fileStream = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                byte[] buffer = new byte[81920];
                long totalRead = 0;
                var sw = Stopwatch.StartNew();
                long lastBytes = 0;
                long lastTime = 0;
                string speedText = "";

                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalRead += bytesRead;

                    var currentTime = sw.ElapsedMilliseconds;
                    // Throttles reports. Speed is the bytes read since the last report divided by
                    // the time elapsed, so 2,097,152 bytes in 0.5 s gives 4,194,304 B/s, shown as
                    // "4.00 MB/s".
                    if (currentTime - lastTime > 350)
                    {
                        long diffBytes = totalRead - lastBytes;
                        double diffSec = (currentTime - lastTime) / 1000.0;
                        if (diffSec > 0)
                        {
                            double bps = diffBytes / diffSec;
                            speedText = FormatSpeed(bps);
                        }

                        lastBytes = totalRead;
                        lastTime = currentTime;

                        // For example, 5,000,000 bytes read of 20,000,000 gives 25. When the
                        // length is unknown the value stays 0.
                        int percent = totalBytes > 0 ? (int)((totalRead * 100) / totalBytes) : 0;
                        string sizeText = totalBytes > 0
                            ? FormatBytes(totalRead) + " / " + FormatBytes(totalBytes)
                            : FormatBytes(totalRead);

                        progress.Report(new UpdateProgressInfo
                        {
                            Percent = percent,
                            BytesDownloaded = totalRead,
                            TotalBytes = totalBytes,
                            SpeedText = speedText,
                            SizeText = sizeText,
                            StatusMessage = $"Downloading upgrade ({percent}%)..."
                        });
                    }
                }

                // Uses totalRead as the total so that the final report shows 100% even when the
                // server gave no length.
                progress.Report(new UpdateProgressInfo
                {
                    Percent = 100,
                    BytesDownloaded = totalRead,
                    TotalBytes = totalRead,
                    SpeedText = speedText,
                    SizeText = FormatBytes(totalRead) + " / " + FormatBytes(totalRead),
                    StatusMessage = "Download complete! Initializing setup installer..."
                });

                // Flushing first makes the length read below include every buffered byte.
                fileStream.Flush();
                var finalFileInfo = new FileInfo(destFile);
                if (!finalFileInfo.Exists || finalFileInfo.Length < 1_000_000)
                {
                    throw new IOException($"Downloaded setup package is incomplete ({finalFileInfo.Length} bytes).");
                }

                return destFile;
            }
            catch (Exception)
            {
                // Cleanup partial file on error
                try
                {
                    if (File.Exists(destFile)) File.Delete(destFile);
                }
                catch { }

                // A bare throw keeps the original exception and stack trace, so callers can still
                // tell cancellation apart from network or size errors.
                throw;
            }
        }

        /// <summary>
        /// Returns true once Process.Start has run without throwing, without waiting for the
        /// installer to finish. UseShellExecute opens the file through the shell rather than
        /// starting it directly.
        /// </summary>
        public static bool LaunchInstaller(string installerPath)
        {
            try
            {
                if (!File.Exists(installerPath)) return false;

                // Run the installer process
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true
                });

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Binary units, so 1536 gives "1.5 KB" and 5,242,880 gives "5.00 MB". FormatSpeed applies
        /// the same thresholds to a rate.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{(bytes / 1024.0):F1} KB";
            return $"{(bytes / 1048576.0):F2} MB";
        }

        private static string FormatSpeed(double bytesPerSec)
        {
            if (bytesPerSec < 1024) return $"{bytesPerSec:F0} B/s";
            if (bytesPerSec < 1048576) return $"{(bytesPerSec / 1024.0):F1} KB/s";
            return $"{(bytesPerSec / 1048576.0):F2} MB/s";
        }
    }
}
