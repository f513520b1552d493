// Stand-in for the PX Recorder licence and update server, for development and tests only. It serves
// the API the app calls under its API base (by default http://127.0.0.1:8000/api/v1/recorder):
// activate and validate always refuse the licence, ping reports the announcement and device ban set in
// server_settings.json (none by default), update/check offers the version named there and
// update/download serves the installer file it names.
// Start: dotnet run --project stubs/LicenseServer [-- prefix [settings file]]

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PeltaTix.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        public const string ApiPath = "/api/v1/recorder/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly string _settingsPath;

        /// <param name="prefix">Where to listen, e.g. "http://127.0.0.1:8000/".</param>
        /// <param name="settingsPath">The JSON file with latest_version, installer, release_notes, mandatory, announcement, banned and ban_reason.</param>
        public LicenseServer(string prefix, string settingsPath)
        {
            _prefix = prefix.TrimEnd('/') + "/";
            _settingsPath = Path.GetFullPath(settingsPath);
            _listener.Prefixes.Add(_prefix);
        }

        /// <summary>The value for the app's api_base setting.</summary>
        public string ApiBase => _prefix.TrimEnd('/') + ApiPath.TrimEnd('/');

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            try
            {
                string path = request.Url.AbsolutePath;
                string route = path.StartsWith(ApiPath, StringComparison.OrdinalIgnoreCase) ? path.Substring(ApiPath.Length).Trim('/') : string.Empty;
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery}");

                switch (request.HttpMethod + " " + route.ToLowerInvariant())
                {
                    case "POST activate":
                        {
                            using var body = ReadBody(request);
                            string key = GetString(body.RootElement, "key");
                            WriteJson(context, 200, new
                            {
                                success = false,
                                status = "not_found",
                                message = $"Licence key \"{key}\" was not activated: this stand-in server activates no licence."
                            });
                            break;
                        }
                    case "POST validate":
                        WriteJson(context, 200, new
                        {
                            status = "not_found",
                            is_banned = false,
                            message = "This stand-in server holds no licences."
                        });
                        break;
                    case "POST ping":
                        {
                            using var body = ReadBody(request);
                            var update = CheckUpdate(request, GetString(body.RootElement, "app_version"));
                            using var settings = JsonDocument.Parse(File.ReadAllText(_settingsPath));
                            bool banned = settings.RootElement.TryGetProperty("banned", out var b) && b.ValueKind == JsonValueKind.True;
                            WriteJson(context, 200, new
                            {
                                status = "online",
                                isOnline = true,
                                isBanned = banned,
                                banReason = banned ? GetString(settings.RootElement, "ban_reason") : null,
                                announcement = GetString(settings.RootElement, "announcement"),
                                isPro = false,
                                licenseStatus = "none",
                                hasUpdate = update.HasUpdate,
                                latestVersion = update.LatestVersion,
                                downloadUrl = update.DownloadUrl,
                                mandatory = update.Mandatory,
                                releaseNotes = update.ReleaseNotes
                            });
                            break;
                        }
                    case "GET update/check":
                        {
                            var update = CheckUpdate(request, request.QueryString["version"]);
                            WriteJson(context, 200, new
                            {
                                has_update = update.HasUpdate,
                                latest_version = update.LatestVersion,
                                download_url = update.DownloadUrl,
                                file_size = update.FileSize,
                                release_notes = update.ReleaseNotes,
                                mandatory = update.Mandatory
                            });
                            break;
                        }
                    case "GET update/download":
                        ServeInstaller(context);
                        break;
                    default:
                        WriteJson(context, 404, new { message = "Unknown endpoint: " + request.HttpMethod + " " + path });
                        break;
                }
            }
            catch (Exception ex)
            {
                try { WriteJson(context, 500, new { message = ex.Message }); } catch { }
            }
            finally
            {
                context.Response.Close();
            }
        }

        private sealed class UpdateInfo
        {
            public bool HasUpdate;
            public string LatestVersion;
            public string DownloadUrl;
            public long FileSize;
            public string ReleaseNotes;
            public bool Mandatory;
        }

        private UpdateInfo CheckUpdate(HttpListenerRequest request, string clientVersion)
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(_settingsPath));
            var root = settings.RootElement;
            string latest = GetString(root, "latest_version");
            var installer = new FileInfo(InstallerPath(root));
            return new UpdateInfo
            {
                HasUpdate = IsNewer(clientVersion, latest),
                LatestVersion = latest,
                DownloadUrl = request.Url.GetLeftPart(UriPartial.Authority) + ApiPath + "update/download",
                FileSize = installer.Exists ? installer.Length : 0,
                ReleaseNotes = GetString(root, "release_notes"),
                Mandatory = root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True
            };
        }

        private void ServeInstaller(HttpListenerContext context)
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(_settingsPath));
            string file = InstallerPath(settings.RootElement);
            if (!File.Exists(file))
            {
                WriteJson(context, 404, new { message = "Installer not found: " + file });
                return;
            }

            var response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "application/octet-stream";
            using var stream = File.OpenRead(file);
            response.ContentLength64 = stream.Length;
            stream.CopyTo(response.OutputStream);
        }

        private string InstallerPath(JsonElement settings)
        {
            return Path.Combine(Path.GetDirectoryName(_settingsPath), GetString(settings, "installer"));
        }

        /// <summary>True when latest is a higher version than current; a leading "v" and any suffix after "-" or "+" are ignored.</summary>
        private static bool IsNewer(string current, string latest)
        {
            if (!TryParseVersion(latest, out var l)) return false;
            return !TryParseVersion(current, out var c) || l > c;
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
            if (!text.Contains('.')) text += ".0";
            return Version.TryParse(text, out version);
        }

        private static JsonDocument ReadBody(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            string text = reader.ReadToEnd();
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }

        private static string GetString(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : string.Empty;
        }

        private static void WriteJson(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8000/";
            string settings = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "server_settings.json");

            using var server = new LicenseServer(prefix, settings);
            server.Start();
            Console.WriteLine($"Licence/update stand-in listening on {server.ApiBase} (settings: {settings}). Ctrl+C stops it.");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
