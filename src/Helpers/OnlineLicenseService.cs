/*
 * Talks to a remote license server with JSON POST requests: it validates and activates license
 * keys for a hardware ID and sends heartbeats that carry machine specs. Every request goes through
 * PostWithFallbackAsync, which tries the current base URL and then each candidate base URL in
 * turn. It keeps the first base that answers with a JSON success and saves it to a per-user config
 * file. EnsureConfigLoaded reads that file, or one beside the executable, once on first use, so a
 * saved base is tried first on later runs. ValidateOnlineAsync and ActivateLicenseOnlineAsync turn
 * the chosen response into result records, checking for a ban flag before the HTTP status, and
 * return failures as results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Central service to communicate with the remote license validator
    /// </summary>
    public static class OnlineLicenseService
    {
        /// <summary>
        /// Status values returned by the online license validator
        /// </summary>
        public enum ValidationResult
        {
            Valid,
            Deactivated,
            NotFound,
            Expired,
            Banned,
            /// <summary>
            /// Also returned when the server did answer but its reply could not be mapped to
            /// another value, not only when no server was reached.
            /// </summary>
            ConnectionError
        }

        public const string DefaultLiveApiBase = "https://brightline.example/api/v1/recorder";
        public const string DefaultLocalApiBase = "http://127.0.0.1:8000/api/v1/recorder";

        /// <summary>
        /// Base URLs tried in list order after the current one. Configured or assigned bases are
        /// inserted at the front, so they come before the built-in entries. Matching is by exact
        /// string, after trailing slashes are removed from inserted values.
        /// </summary>
        private static readonly List<string> CandidateEndpoints = new List<string>
        {
            DefaultLocalApiBase,
            "http://localhost:8000/api/v1/recorder",
            "https://www.brightline.example/api/v1/recorder",
            DefaultLiveApiBase,
            "https://brightline-bd.example/api/v1/recorder"
        };

        /// <summary>
        /// Starts at the local address. A config file, the setter or a successful fallback can
        /// replace it, and PostWithFallbackAsync always tries it first.
        /// </summary>
        private static string _apiBase = DefaultLocalApiBase;
        /// <summary>
        /// Set before the file is read, so a missing or broken config is not read again for the
        /// rest of the process.
        /// </summary>
        private static bool _endpointsInitialized = false;
        /// <summary>
        /// Shared by all requests. Each attempt on one candidate gives up after 6 seconds, so if
        /// all five built-in entries time out, one call can take about 30 seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        public static string ApiBase
        {
            get
            {
                EnsureConfigLoaded();
                return _apiBase;
            }
            set
            {
                // Loading the config first stops a later first read of the file from overwriting
                // the value assigned here.
                EnsureConfigLoaded();
                // Blank values leave the current base unchanged. The setter never writes the
                // config file; only a successful switch in PostWithFallbackAsync does.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _apiBase = value.TrimEnd('/');
                    if (!CandidateEndpoints.Contains(_apiBase))
                    {
                        CandidateEndpoints.Insert(0, _apiBase);
                    }
                }
            }
        }

        private static void EnsureConfigLoaded()
        {
            if (_endpointsInitialized) return;
            _endpointsInitialized = true;

            // Any read or parse failure, such as malformed JSON or an api_base that is not a
            // string (GetString throws), leaves the defaults in place.
            try
            {
                string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder");
                string appConfigPath = Path.Combine(appFolder, "server_config.json");
                string exeConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server_config.json");

                // The per-user file in the application-data folder wins over the copy next to the
                // executable. With neither file, the built-in defaults stay.
                string activeConfig = File.Exists(appConfigPath) ? appConfigPath : (File.Exists(exeConfigPath) ? exeConfigPath : string.Empty);

                if (!string.IsNullOrEmpty(activeConfig))
                {
                    var json = File.ReadAllText(activeConfig);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("api_base", out var apiElem))
                    {
                        var apiStr = apiElem.GetString();
                        if (!string.IsNullOrWhiteSpace(apiStr))
                        {
                            // Example: a value of " x/ " becomes "x", which matches the form used
                            // by the setter and by the path joining in PostWithFallbackAsync.
                            string cleanedApiStr = apiStr.Trim().TrimEnd('/');
                            if (!CandidateEndpoints.Contains(cleanedApiStr))
                                CandidateEndpoints.Insert(0, cleanedApiStr);
                            _apiBase = cleanedApiStr;
                        }
                    }
                }
            }
            catch
            {
                // Fallbacks will run
            }
        }

        /// <summary>
        /// Writes only the per-user file and creates its folder if needed, so that file wins over
        /// the one beside the executable at the next start. Write failures are swallowed, and the
        /// caller has already switched the in-memory base.
        /// </summary>
        private static void SaveConfig(string apiBase)
        {
            try
            {
                string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder");
                if (!Directory.Exists(appFolder))
                {
                    Directory.CreateDirectory(appFolder);
                }
                string appConfigPath = Path.Combine(appFolder, "server_config.json");
                var json = JsonSerializer.Serialize(new { api_base = apiBase }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(appConfigPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first JSON response with a 2xx status. Otherwise it returns the retained
        /// fallback response, or null when no candidate gave a JSON response at all, so callers
        /// must test for null.
        /// </summary>
        private static async Task<HttpResponseMessage> PostWithFallbackAsync(string relativePath, string jsonPayload)
        {
            EnsureConfigLoaded();
            relativePath = relativePath.TrimStart('/');
            
            // The current base goes first, then each candidate once in list order. Example: with
            // the live default current, it is tried first and the other four follow in their list
            // order.
            var endpointsToTry = new List<string> { _apiBase };
            foreach (var candidate in CandidateEndpoints)
            {
                if (!endpointsToTry.Contains(candidate))
                    endpointsToTry.Add(candidate);
            }

            // Holds the fallback reply. A 403 replaces whatever is held, while 404, 410 and other
            // failures are kept only when nothing is held yet, so a 403 from any candidate beats
            // earlier non-403 failures.
            HttpResponseMessage? bestResponse = null;

            foreach (var baseUrl in endpointsToTry)
            {
                try
                {
                    // Joins with exactly one slash: a base ending in "/" with "ping" or "/ping"
                    // gives the base, one "/", then "ping".
                    string fullUrl = baseUrl.TrimEnd('/') + "/" + relativePath;
                    using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    var resp = await _httpClient.PostAsync(fullUrl, content);
                    
                    bool isJson = false;
                    try
                    {
                        string? mediaType = resp.Content.Headers.ContentType?.MediaType;
                        if (mediaType != null && mediaType.Contains("json"))
                            isJson = true;
                    }
                    catch { }
                    
                    // Replies whose media type does not contain "json" are skipped entirely and
                    // never become the fallback response.
                    if (!isJson)
                        continue;
                    
                    if (resp.IsSuccessStatusCode)
                    {
                        // Switching bases saves the working URL so the next start tries it first.
                        // A success on the current base writes nothing.
                        if (_apiBase != baseUrl)
                        {
                            _apiBase = baseUrl;
                            SaveConfig(baseUrl);
                        }
                        return resp;
                    }
                    
                    if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        bestResponse = resp;
                        continue;
                    }
                    
                    // 404/410 on that endpoint means wrong endpoint namespace, try next candidate
                    if (resp.StatusCode == System.Net.HttpStatusCode.NotFound || resp.StatusCode == System.Net.HttpStatusCode.Gone)
                    {
                        if (bestResponse == null) bestResponse = resp;
                        continue;
                    }
                    
                    // Any other non-success response (500 etc) - check others
                    if (bestResponse == null) bestResponse = resp;
                }
                catch
                {
                    // Network error on this candidate, try next
                    continue;
                }
            }
            
            // Null here when every candidate failed at network level or replied with non-JSON
            // content.
            return bestResponse!;
        }

        /// <summary>
        /// Builds four display strings that start from fixed defaults. Each probe has its own try,
        /// so a failure leaves only that one field at its default.
        /// </summary>
        public static (string cpu, string ram, string display, string drive) GetSystemHardwareSpecs()
        {
            // Example: 8 logical processors on a 64-bit x86 process give "8 Cores (X64)".
            string cpu = $"{Environment.ProcessorCount} Cores ({RuntimeInformation.ProcessArchitecture})";
            string ram = "8 GB+";
            string display = "1920x1080";
            string drive = "Available";

            try
            {
                var memInfo = GC.GetGCMemoryInfo();
                // Uses the GC's view of memory available to the process. Example: 17179869184
                // bytes divided by 1024^3 is 16, giving "16 GB".
                if (memInfo.TotalAvailableMemoryBytes > 0)
                {
                    double gb = memInfo.TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0);
                    ram = $"{Math.Round(gb, 1)} GB";
                }
            }
            catch { }

            try
            {
                var (w, h) = GetPrimaryScreenSize();
                // Non-positive sizes keep the default. The doubles are truncated, so 1920.0 by
                // 1080.0 gives "1920x1080".
                if (w > 0 && h > 0)
                {
                    display = $"{(int)w}x{(int)h}";
                }
            }
            catch { }

            try
            {
                // Measures the drive that holds the executable, falling back to the C: root when
                // no root can be derived. Example: 120.4 GB free of 476.9 GB gives "Free 120GB /
                // 477GB".
                var driveInfo = new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory) ?? "C:\\");
                if (driveInfo.IsReady)
                {
                    double freeGb = driveInfo.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                    double totalGb = driveInfo.TotalSize / (1024.0 * 1024.0 * 1024.0);
                    drive = $"Free {Math.Round(freeGb)}GB / {Math.Round(totalGb)}GB";
                }
            }
            catch { }

            return (cpu, ram, display, drive);
        }

        // Apart from GetSystemHardwareSpecs so that a missing WPF runtime fails inside its try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (double, double) GetPrimaryScreenSize() => (SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

        /// <summary>
        /// Sends a lightweight heartbeat containing hardware specifications, OS info, and installation date
        /// </summary>
        public static async Task<HeartbeatResponse?> SendHeartbeatAsync(string hwid, bool isPro, string licenseKey, int totalRecordings = 0, string currentState = "active", string? lastAction = null, DateTime? installDate = null)
        {
            // Any failure, from a null hwid through hardware probing to deserialization, yields
            // null instead of an exception.
            try
            {
                var (cpu, ram, display, drive) = GetSystemHardwareSpecs();
                string computerName = Environment.MachineName;
                string osInfo = RuntimeInformation.OSDescription;
                string appVersion = Services.UpdateService.CurrentVersion;

                // Sent with snake_case names. hwid is trimmed and upper-cased as in the validate
                // and activate payloads, and installed_at uses the round-trip "o" format or is
                // sent as null when no date is given.
                var payloadObj = new
                {
                    hwid = hwid.Trim().ToUpper(),
                    computer_name = computerName,
                    os_info = osInfo,
                    cpu_info = cpu,
                    ram_info = ram,
                    display_info = display,
                    drive_info = drive,
                    app_version = appVersion,
                    is_pro = isPro,
                    license_key = licenseKey ?? string.Empty,
                    installed_at = installDate?.ToString("o")
                };

                string json = JsonSerializer.Serialize(payloadObj);
                var response = await PostWithFallbackAsync("ping", json);

                if (response != null)
                {
                    string respJson = await response.Content.ReadAsStringAsync();
                    // Only a body starting with "{" is deserialized. Because the fallback response
                    // can also arrive here, an error reply with a JSON object body is deserialized
                    // too. Names match ignoring case only, so server keys must equal the property
                    // names apart from case.
                    if (!string.IsNullOrWhiteSpace(respJson) && respJson.TrimStart().StartsWith("{"))
                    {
                        return JsonSerializer.Deserialize<HeartbeatResponse>(respJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                }
            }
            catch { }
            return null;
        }

        public static async Task RegisterHwidAsync(string hwid)
        {
            // Sends a heartbeat with isPro false and no key, which becomes an empty string in the
            // payload. The reply is discarded.
            await SendHeartbeatAsync(hwid, false, null);
        }

        public static Task LogEventAsync(string hwid, string eventType, string title, object details = null)
        {
            return Task.CompletedTask;
        }

        public static Task ReportCrashAsync(string hwid, string errorMessage, string stackTrace)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Plan and dates are filled only from a 2xx reply. Ban and error results carry just a
        /// Result and, for some, a Message.
        /// </summary>
        public record OnlineValidationData(
            ValidationResult Result,
            string? Plan = null,
            DateTime? StartDate = null,
            DateTime? ExpiryDate = null,
            string? Message = null);

        /// <summary>
        /// ServerReachable is true whenever a response of any status was received and mapped. It
        /// stays false when no response came back, or when any exception was thrown, even after a
        /// response arrived.
        /// </summary>
        public record ActivationResultData(
            bool Success,
            string Message,
            string? Plan,
            DateTime? ExpiryDate,
            bool ServerReachable = false);

        /// <summary>
        /// Checks run in this order: null response gives ConnectionError; a ban flag in any JSON
        /// body gives Banned; 404/410 give NotFound; 403/401 give Deactivated; other non-2xx use
        /// the status word or ConnectionError; 2xx is mapped from the status field.
        /// </summary>
        public static async Task<OnlineValidationData> ValidateOnlineAsync(string hwid, string key)
        {
            try
            {
                // Key and hardware ID are trimmed and upper-cased, so " abcd-1234 " is sent as
                // "ABCD-1234".
                var payload = new { hwid = hwid.Trim().ToUpper(), key = key.Trim().ToUpper(), computer_name = Environment.MachineName, app_version = Services.UpdateService.CurrentVersion };
                string json = JsonSerializer.Serialize(payload);
                
                var response = await PostWithFallbackAsync("validate", json);

                if (response == null)
                    return new OnlineValidationData(ValidationResult.ConnectionError);

                string respJson = string.Empty;
                // A failed body read leaves the text empty, so the status-code checks below still
                // run.
                try { respJson = await response.Content.ReadAsStringAsync(); } catch { }

                // Check if banned in the response envelope regardless of HTTP status
                if (!string.IsNullOrWhiteSpace(respJson))
                {
                    try
                    {
                        using var banDoc = JsonDocument.Parse(respJson);
                        // A ban wins over any HTTP status, including 2xx. If is_banned is not a
                        // JSON boolean, GetBoolean throws and the catch skips the whole ban check
                        // instead of failing validation.
                        if ((banDoc.RootElement.TryGetProperty("is_banned", out var banElem) && banElem.GetBoolean()) ||
                            (banDoc.RootElement.TryGetProperty("status", out var stElem) && stElem.GetString()?.ToLowerInvariant() == "banned"))
                        {
                            // A missing or null ban_reason gives the default text. A non-string
                            // ban_reason throws into the catch, so no ban result is returned.
                            string reason = banDoc.RootElement.TryGetProperty("ban_reason", out var reasonElem) ? (reasonElem.GetString() ?? "This device has been restricted by administrator.") : "This device has been restricted by administrator.";
                            return new OnlineValidationData(ValidationResult.Banned, null, null, null, reason);
                        }
                    }
                    catch { }
                }

                // Checked by status code before any body status word, so a 404 or 410 never
                // reports Expired.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                    response.StatusCode == System.Net.HttpStatusCode.Gone)
                {
                    return new OnlineValidationData(ValidationResult.NotFound, null, null, null, "License key does not exist or has been deleted from Brightline server.");
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                    response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return new OnlineValidationData(ValidationResult.Deactivated, null, null, null, "License has been suspended or deactivated by administrator.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Check if it's a JSON status message anyway
                    if (!string.IsNullOrWhiteSpace(respJson))
                    {
                        try
                        {
                            using var errDoc = JsonDocument.Parse(respJson);
                            if (errDoc.RootElement.TryGetProperty("status", out var sElem2))
                            {
                                // Status words are compared lower-cased, so "Expired" and
                                // "EXPIRED" both match. Any other word falls through to
                                // ConnectionError below.
                                string sVal2 = sElem2.GetString()?.ToLowerInvariant() ?? "";
                                if (sVal2 == "not_found" || sVal2 == "deleted") return new OnlineValidationData(ValidationResult.NotFound);
                                if (sVal2 == "suspended" || sVal2 == "deactivated" || sVal2 == "revoked") return new OnlineValidationData(ValidationResult.Deactivated);
                                if (sVal2 == "expired") return new OnlineValidationData(ValidationResult.Expired);
                            }
                        }
                        catch { }
                    }
                    return new OnlineValidationData(ValidationResult.ConnectionError, null, null, null, "Server response was unrecognized.");
                }

                // A 2xx reply with an empty body, such as 204, counts as a connection error.
                if (string.IsNullOrWhiteSpace(respJson))
                    return new OnlineValidationData(ValidationResult.ConnectionError);

                using var doc = JsonDocument.Parse(respJson);
                var root = doc.RootElement;

                // A missing status becomes an empty string, which the switch maps to NotFound, and
                // a missing or null plan becomes "Pro". A non-string status or plan throws and
                // becomes ConnectionError through the outer catch.
                string status = root.TryGetProperty("status", out var sElem) ? (sElem.GetString()?.ToLowerInvariant() ?? "") : "";
                string plan = root.TryGetProperty("plan", out var pElem) ? (pElem.GetString() ?? "Pro") : "Pro";
                string? message = root.TryGetProperty("message", out var mElem) ? mElem.GetString() : null;

                DateTime? expiresAt = null;
                // Dates that are not strings or cannot be parsed stay null. TryParse uses the
                // current culture and converts a string with an offset to local time.
                if (root.TryGetProperty("expires_at", out var expElem) && expElem.ValueKind == JsonValueKind.String && DateTime.TryParse(expElem.GetString(), out var expDt))
                {
                    expiresAt = expDt;
                }

                DateTime? activatedAt = null;
                if (root.TryGetProperty("activated_at", out var actElem) && actElem.ValueKind == JsonValueKind.String && DateTime.TryParse(actElem.GetString(), out var actDt))
                {
                    activatedAt = actDt;
                }

                // Example: {"status":"ACTIVE","plan":null} gives Valid with plan "Pro"; an unknown
                // word such as "pending" gives NotFound.
                return status switch
                {
                    "active" => new OnlineValidationData(ValidationResult.Valid, plan, activatedAt, expiresAt, message),
                    "suspended" or "deactivated" or "revoked" => new OnlineValidationData(ValidationResult.Deactivated, plan, activatedAt, expiresAt, message),
                    "expired" => new OnlineValidationData(ValidationResult.Expired, plan, activatedAt, expiresAt, message),
                    _ => new OnlineValidationData(ValidationResult.NotFound, plan, activatedAt, expiresAt, message)
                };
            }
            catch (Exception)
            {
                // Covers thrown exceptions such as a null hwid or key, or a 2xx body that is not
                // valid JSON.
                return new OnlineValidationData(ValidationResult.ConnectionError);
            }
        }

        /// <summary>
        /// Uses the same ban and status-code order as ValidateOnlineAsync, but returns user-facing
        /// text and prefers the server's message where one is given.
        /// </summary>
        public static async Task<ActivationResultData> ActivateLicenseOnlineAsync(string hwid, string key)
        {
            try
            {
                var payload = new { hwid = hwid.Trim().ToUpper(), key = key.Trim().ToUpper(), computer_name = Environment.MachineName, app_version = Services.UpdateService.CurrentVersion };
                string json = JsonSerializer.Serialize(payload);

                var response = await PostWithFallbackAsync("activate", json);

                if (response == null)
                    return new ActivationResultData(false, "Could not connect to Brightline server. Check internet connection.", null, null);

                string respJson = string.Empty;
                try { respJson = await response.Content.ReadAsStringAsync(); } catch { }

                // Check if banned in the envelope regardless of HTTP status
                if (!string.IsNullOrWhiteSpace(respJson))
                {
                    try
                    {
                        using var banDoc = JsonDocument.Parse(respJson);
                        if ((banDoc.RootElement.TryGetProperty("is_banned", out var banElem) && banElem.GetBoolean()) ||
                            (banDoc.RootElement.TryGetProperty("status", out var stElem) && stElem.GetString()?.ToLowerInvariant() == "banned"))
                        {
                            string banMsg = banDoc.RootElement.TryGetProperty("ban_reason", out var reasonElem) ? (reasonElem.GetString() ?? "This device has been restricted by administrator.") : "This device has been restricted by administrator.";
                            // ServerReachable is true because the server answered, unlike the
                            // no-response case above.
                            return new ActivationResultData(false, banMsg, null, null, ServerReachable: true);
                        }
                    }
                    catch { }
                }

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                    response.StatusCode == System.Net.HttpStatusCode.Gone)
                {
                    string notFoundMsg = "This license key does not exist or has been deleted from Brightline server.";
                    if (!string.IsNullOrWhiteSpace(respJson))
                    {
                        try
                        {
                            using var errDoc = JsonDocument.Parse(respJson);
                            // A non-blank server message replaces the default. A non-string
                            // message throws inside the try and the default is kept.
                            if (errDoc.RootElement.TryGetProperty("message", out var msgElem) && !string.IsNullOrWhiteSpace(msgElem.GetString()))
                            {
                                notFoundMsg = msgElem.GetString()!;
                            }
                        }
                        catch { }
                    }
                    return new ActivationResultData(false, notFoundMsg, null, null, ServerReachable: true);
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                    response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return new ActivationResultData(false, "This license has been suspended or deactivated by administrator.", null, null, ServerReachable: true);
                }

                // An empty or non-JSON body makes Parse throw and gives the generic rejection
                // text. A JSON body without a message gives "Server error", and one with a null
                // message gives "Server activation failed".
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        using var errDoc = JsonDocument.Parse(respJson);
                        var msg = errDoc.RootElement.TryGetProperty("message", out var mElem) ? (mElem.GetString() ?? "Server activation failed") : "Server error";
                        return new ActivationResultData(false, msg, null, null, ServerReachable: true);
                    }
                    catch
                    {
                        return new ActivationResultData(false, "Activation was rejected by the server.", null, null, ServerReachable: true);
                    }
                }

                // Reached only on 2xx. An empty or invalid body throws here and the outer catch
                // returns it as a failure with ServerReachable false.
                using var doc = JsonDocument.Parse(respJson);
                var root = doc.RootElement;

                // Success needs a true success field. A 2xx reply without one counts as a failure
                // but still carries the message and the default plan "Pro Lifetime".
                bool success = root.TryGetProperty("success", out var sElem) && sElem.GetBoolean();
                string messageOut = root.TryGetProperty("message", out var mElem2) ? (mElem2.GetString() ?? "Activated successfully") : "Activated successfully";
                string planOut = root.TryGetProperty("plan", out var pElem) ? (pElem.GetString() ?? "Pro Lifetime") : "Pro Lifetime";

                DateTime? expiryOut = null;
                if (root.TryGetProperty("expires_at", out var expElem) && expElem.ValueKind == JsonValueKind.String && DateTime.TryParse(expElem.GetString(), out var expDt))
                {
                    expiryOut = expDt;
                }

                return new ActivationResultData(success, messageOut, planOut, expiryOut, ServerReachable: true);
            }
            catch (Exception ex)
            {
                // The exception's message becomes the user-facing text.
                return new ActivationResultData(false, ex.Message, null, null);
            }
        }

        /// <summary>
        /// Filled by SendHeartbeatAsync using case-insensitive name matching. Properties absent
        /// from the reply keep their defaults.
        /// </summary>
        public class HeartbeatResponse
        {
            public string? Status { get; set; }
            public bool IsOnline { get; set; }
            public bool IsBanned { get; set; }
            public string? BanReason { get; set; }
            public bool IsPro { get; set; }
            public string? LicenseStatus { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string? Announcement { get; set; }
            public bool HasUpdate { get; set; }
            public string? LatestVersion { get; set; }
            public string? DownloadUrl { get; set; }
            /// <summary>
            /// Defaults to true, so a reply that leaves out this field reads as a mandatory update.
            /// </summary>
            public bool Mandatory { get; set; } = true;
            public int? UsageDays { get; set; }
            public string? ReleaseNotes { get; set; }
        }
    }
}
