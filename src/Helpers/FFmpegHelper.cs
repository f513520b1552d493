/*
 * Finds the ffmpeg and ffprobe executables, caches where they were found, and runs ffmpeg as a
 * child process for every media task the editor needs: reading metadata from its stderr, grabbing
 * thumbnails and thumbnail strips, drawing waveforms, extracting audio, building 640-pixel
 * proxies, and rendering timeline segments. Each process method first calls GetFFmpegPath and
 * returns null or an error result when it is null. Timeline export renders each clip, still image,
 * colour gap or transition into its own H.264/AAC file with the same encoder settings, and
 * ConcatSegmentsAsync then joins those files. Process-wide state is shared between callers through
 * static caches, semaphores that cap how many ffmpeg processes of each kind run at once, and a map
 * of in-flight proxy jobs. GenerateLutFile builds a 33-point 3D LUT text file from grading values,
 * and that file can be passed back in as lutPath to the render methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Every member is static, so the caches, semaphores and encoder list below are shared by all
    /// callers in the process.
    /// </summary>
    public static class FFmpegHelper
    {
        /// <summary>
        /// Holds the last ffmpeg.exe path found; null until a search succeeds. Nothing locks it, so
        /// two concurrent first calls may both search and both write it.
        /// </summary>
        private static string? _cachedPath;
        /// <summary>
        /// Holds the last ffprobe.exe path found, with the same lifetime and recheck rules as
        /// _cachedPath.
        /// </summary>
        private static string? _cachedProbePath;
        
        /// <summary>
        /// Locates ffmpeg.exe by checking multiple common locations.
        /// </summary>
        public static string? GetFFmpegPath()
        {
            // Fast path: return cached path if still valid
            if (_cachedPath != null && File.Exists(_cachedPath))
            {
                // File.Exists runs on every call, so a cached executable that was deleted or moved
                // makes the full search below run again and replace the cache.
                return _cachedPath;
            }

            // 2. Standard application directory (where our installer puts it)
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory is the folder that holds the running app's assemblies, which makes
            // this the first and cheapest disk check.
            string localPath = Path.Combine(baseDir, "ffmpeg.exe");
            // The assignment expression stores the hit in _cachedPath and also returns it. Every
            // successful branch below uses the same form, so the next call takes the fast path.
            if (File.Exists(localPath)) return _cachedPath = localPath;

            // 2b. Walk up parent directories looking for bundled ffmpeg.exe.
            // Packaged app structure:
            //   ...\publish\self-contained\app\ffmpeg.exe     <- our target
            //   ...\publish\self-contained\app.exe             <- exe location
            //   ...\publish\self-contained\ffmpeg-win64-gpl\bin\ffmpeg.exe  <- bundle
            try
            {
                // Walk up to 4 levels: exe directory -> parent -> grandparent -> great-grandparent
                string? searchDir = baseDir;
                // The search runs at most four iterations: the base directory, its parent,
                // grandparent and great-grandparent. The first iteration repeats the check made
                // just above. Only a file named ffmpeg.exe sitting directly in each folder is
                // tested; subfolders are not searched.
                for (int walk = 0; walk < 4 && searchDir != null; walk++)
                {
                    // Check for ffmpeg.exe directly in this directory (self-contained app folder)
                    string directCandidate = Path.Combine(searchDir, "ffmpeg.exe");
                    // The nearest folder wins, so a copy next to the app beats one two levels up.
                    if (File.Exists(directCandidate)) return _cachedPath = directCandidate;

                    // GetParent returns null at a drive root, which ends the loop early. For
                    // example, starting from C:\App\ only C:\App\ and C:\ are checked.
                    searchDir = Directory.GetParent(searchDir)?.FullName;
                }
            }
            catch { }

            // 3. WinGet Packages and Links directories
            try
            {
                // LocalApplicationData is the per-user, non-roaming folder (%LOCALAPPDATA%) under
                // which WinGet keeps both its package folders and its Links shims.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                
                // Scan WinGet Packages directory for ffmpeg.exe (deep search)
                string wingetPackagesDir = Path.Combine(localAppData, "Microsoft", "WinGet", "Packages");
                // The recursive GetFiles call below can be slow on a large Packages tree, and it
                // runs on every call until some path is cached. An exception anywhere in this try
                // block also skips the Links check that follows it.
                if (Directory.Exists(wingetPackagesDir))
                {
                    // Search for any ffmpeg.exe within WinGet packages
                    var allFfmpegExes = Directory.GetFiles(wingetPackagesDir, "ffmpeg.exe", SearchOption.AllDirectories);
                    // Directory.GetFiles returns entries in no guaranteed order, so when several
                    // packages contain ffmpeg.exe, this code does not decide which one is taken.
                    string? candidate = allFfmpegExes.FirstOrDefault();
                    // The second File.Exists guards against the file vanishing between the
                    // directory scan and this check.
                    if (candidate != null && File.Exists(candidate))
                    {
                        return _cachedPath = candidate;
                    }
                }

                // WinGet Links path: %LOCALAPPDATA%\Microsoft\WinGet\Links\ffmpeg.exe
                string wingetLinksPath = Path.Combine(localAppData, "Microsoft", "WinGet", "Links", "ffmpeg.exe");
                // The Links folder holds the command shims that WinGet puts on the user's PATH; it
                // is checked only after the deep Packages scan finds nothing.
                if (File.Exists(wingetLinksPath)) return _cachedPath = wingetLinksPath;
            }
            catch { }

            // 4. Chocolatey global installation
            string chocoLib = @"C:\ProgramData\chocolatey\lib\ffmpeg\tools\ffmpeg\bin\ffmpeg.exe";
            // Fixed Chocolatey package location. This check and the next sit outside any try
            // block, because File.Exists returns false rather than throwing on a bad or
            // inaccessible path.
            if (File.Exists(chocoLib)) return _cachedPath = chocoLib;
            
            string chocoBin = @"C:\ProgramData\chocolatey\bin\ffmpeg.exe";
            // Chocolatey's shim folder, tried after the package folder.
            if (File.Exists(chocoBin)) return _cachedPath = chocoBin;

            // 5. Search the system PATH manually
            string? resolved = FindInPath("ffmpeg.exe");
            // FindInPath reads PATH from the registry-backed user and machine scopes as well as
            // the process scope, so it can find ffmpeg installed after this process started.
            if (resolved != null && File.Exists(resolved))
            {
                return _cachedPath = resolved;
            }

            // 6. AppData local fallback (our copy location)
            string pathToUse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder", "ffmpeg.exe");
            // Roaming ApplicationData\PX Recoder is the same base folder that GetProxyPathForFile
            // uses for its Proxies subfolder.
            if (File.Exists(pathToUse)) return _cachedPath = pathToUse;

            // 7. Check the hardcoded known good path last
            string knownGoodPath = @"d:\Users\Jordan Example\Desktop\PX Recoder Pro\PeltaTix\ffmpeg.exe";
            // Checked after everything else, so any bundled copy wins over a file here.
            if (File.Exists(knownGoodPath)) return _cachedPath = knownGoodPath;

            // Nothing is cached on failure, so each later call, including every Exists check,
            // repeats the whole search until ffmpeg turns up.
            return null;
        }

        /// <summary>
        /// Locates ffprobe.exe using the same search strategy as ffmpeg.
        /// </summary>
        public static string? GetFFprobePath()
        {
            // Fast path: return cached path if still valid
            if (_cachedProbePath != null && File.Exists(_cachedProbePath))
            {
                // Same fast path as GetFFmpegPath; a cached ffprobe path that no longer exists
                // triggers a new search.
                return _cachedProbePath;
            }

            // 2. Standard application directory
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string localPath = Path.Combine(baseDir, "ffprobe.exe");
            // The first hit is stored in _cachedProbePath by the assignment expression and
            // returned.
            if (File.Exists(localPath)) return _cachedProbePath = localPath;

            // 2b. Walk up parent directories looking for bundled ffprobe.exe
            // Packaged app structure:
            //   ...\publish\self-contained\app\ffprobe.exe     <- our target
            //   ...\publish\self-contained\app.exe             <- exe location
            //   ...\publish\self-contained\ffmpeg-win64-gpl\bin\ffprobe.exe  <- bundle
            try
            {
                string? searchDir = baseDir;
                // Walks the base directory and up to three ancestors. Only ffprobe.exe directly
                // inside each folder is tested, and the loop stops early at a drive root.
                for (int walk = 0; walk < 4 && searchDir != null; walk++)
                {
                    // Check for ffprobe.exe directly in this directory (self-contained app folder)
                    string directCandidate = Path.Combine(searchDir, "ffprobe.exe");
                    if (File.Exists(directCandidate)) return _cachedProbePath = directCandidate;

                    // A null parent ends the loop instead of throwing.
                    searchDir = Directory.GetParent(searchDir)?.FullName;
                }
            }
            catch { }

            // 3. Check same directory as FFmpeg
            string? ffmpegDir = GetFFmpegPath();
            // Calling GetFFmpegPath here may run its whole search and fill _cachedPath as a side
            // effect. This step is how ffprobe inherits the WinGet, Chocolatey and AppData
            // locations, which this method does not scan on its own.
            if (!string.IsNullOrEmpty(ffmpegDir))
            {
                try 
                {
                    // ffmpegDir holds the full path to ffmpeg.exe, not a folder, so
                    // GetDirectoryName strips the file name to get its folder. The null-forgiving
                    // operator relies on that path always having a folder part.
                    string probeInFfmpegDir = Path.Combine(Path.GetDirectoryName(ffmpegDir)!, "ffprobe.exe");
                    if (File.Exists(probeInFfmpegDir)) return _cachedProbePath = probeInFfmpegDir;
                }
                catch { }
            }

            // 4. Search the system PATH
            string? resolved = FindInPath("ffprobe.exe");
            // PATH is searched only after the ffmpeg folder, so an ffprobe that sits beside the
            // ffmpeg in use wins over a different one on PATH.
            if (resolved != null && File.Exists(resolved))
            {
                return _cachedProbePath = resolved;
            }

            // 5. Known good path, checked last so any bundled copy wins over a file here
            string knownGoodPath = @"d:\Users\Jordan Example\Desktop\PX Recoder Pro\PeltaTix\ffprobe.exe";
            // A fixed absolute path, tried last.
            if (File.Exists(knownGoodPath)) return _cachedProbePath = knownGoodPath;

            // As with ffmpeg, a miss is not cached and the full search repeats on the next call.
            return null;
        }

        /// <summary>
        /// Searches all directories listed in the system PATH for the given file name.
        /// </summary>
        private static string? FindInPath(string fileName)
        {
            // Any exception while reading variables or probing folders ends the whole search with
            // null rather than moving on to the next folder.
            try
            {
                // Collect all PATH entries from User, Machine, and Process scopes
                var searchPaths = new List<string>();
                
                // Process PATH comes first, so folders added only to this process's environment
                // win over the user and machine lists.
                AddPathEntries(Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process), searchPaths);
                AddPathEntries(Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User), searchPaths);
                // The Machine scope is read from the registry, so entries added after this process
                // started are still seen, unlike the Process scope.
                AddPathEntries(Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine), searchPaths);

                // Folders are tried in collection order, and the first folder holding the file
                // wins.
                foreach (var dir in searchPaths)
                {
                    string candidate = Path.Combine(dir, fileName);
                    if (File.Exists(candidate))
                    {
                        // The returned path is built from the PATH entry exactly as written, which
                        // may be relative or contain unexpanded text.
                        return candidate;
                    }
                }

                // Null means no listed folder contains the file.
                return null;
            }
            catch
            {
                // Null from the catch cannot be told apart from a plain miss.
                return null;
            }
        }

        /// <summary>
        /// Appends the entries of one PATH value to searchPaths, keeping the first occurrence of
        /// each folder so that earlier scopes keep their priority.
        /// </summary>
        private static void AddPathEntries(string? env, List<string> searchPaths)
        {
            // A null, empty or whitespace-only variable adds nothing, which covers a scope where
            // PATH is not defined.
            if (string.IsNullOrWhiteSpace(env)) return;
            
            // Split on the path separator and strip surrounding quotes and spaces
            foreach (string part in env.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // Strips quotes and spaces from both ends. For example, the entry
                // "C:\Tools\ffmpeg\bin" inside quotes becomes C:\Tools\ffmpeg\bin, which
                // Path.Combine can join.
                string trimmed = part.Trim('"', ' ');
                // Duplicates are detected case-insensitively with a linear scan. For example,
                // C:\Bin followed later by c:\bin keeps only the first spelling.
                if (!string.IsNullOrEmpty(trimmed) && !searchPaths.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                    searchPaths.Add(trimmed);
            }
        }

        /// <summary>
        /// Each read calls GetFFmpegPath, so when nothing is cached a single property access can
        /// run the full disk search, including the deep WinGet scan.
        /// </summary>
        public static bool Exists => GetFFmpegPath() != null;

        // Cache for video metadata to avoid redundant FFmpeg probes
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Duration, string Resolution, string FPS, string Codec, string Bitrate)> _videoInfoCache = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, (string Duration, string Resolution, string FPS, string Codec, string Bitrate)>(StringComparer.OrdinalIgnoreCase);

        // Concurrency limits for FFmpeg processes
        private static readonly SemaphoreSlim _thumbnailSemaphore = new SemaphoreSlim(2, 2);  // Max 2 concurrent thumbnail operations
        /// <summary>
        /// These four semaphores cap parallel ffmpeg processes per kind of job. The thumbnail limit
        /// of two is shared by GenerateThumbnailAtTimeAsync and GenerateThumbnailStripAsync but not
        /// by GenerateThumbnailAsync, and proxy encodes run strictly one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _proxySemaphore = new SemaphoreSlim(1, 1);       // Only 1 proxy generation at a time
        private static readonly SemaphoreSlim _waveformSemaphore = new SemaphoreSlim(2, 2);    // Max 2 concurrent waveform generations
        /// <summary>
        /// The probe limit is used only by GetVideoInfoAsync. HasAudioAsync starts its ffmpeg
        /// processes without any limit.
        /// </summary>
        private static readonly SemaphoreSlim _probeSemaphore = new SemaphoreSlim(4, 4);       // Max 4 concurrent FFprobe calls
        
        // Cache successful proxies to prevent redundant duplicate encodings
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>> _activeProxyTasks = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>>();

        // Cache for video frame rates parsed from metadata, avoiding race conditions 
        // when multiple tracks load in parallel during project setup.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> _fpsCache = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, double>();
            
        // Tracks files currently probing to prevent duplicate metadata requests
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _fpsProbing = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        // Detected video encoders
        private static List<string> _availableEncoders = new List<string> { "libx264" };
        /// <summary>
        /// Set to true only after a full encoder test run succeeds. Until then,
        /// GetAvailableVideoEncoders retests every time it is called.
        /// </summary>
        private static bool _hasCheckedEncoders = false;
            
        /// <summary>
        /// Gets the video frame rate instantly from cache or returns the 30.0 fallback
        /// while asynchronously probing metadata.
        /// </summary>
        public static double GetVideoFrameRate(string filePath, double fallback = 30.0)
        {
            // Null, empty or whitespace paths return the caller's fallback without starting a
            // probe.
            if (string.IsNullOrWhiteSpace(filePath)) return fallback;
            
            // Return cached value if available
            if (_fpsCache.TryGetValue(filePath, out double cachedFps))
            {
                // _fpsCache is keyed with the default case-sensitive comparer. Unlike the
                // case-insensitive metadata cache, two spellings of the same path are separate
                // entries here.
                return cachedFps;
            }
            
            // If not cached or probing, start probing in background
            if (_fpsProbing.TryAdd(filePath, true))
            {
                // Fire-and-forget: the caller gets the fallback now and a later call picks up the
                // cached value. TryAdd on _fpsProbing lets only one background probe per path run
                // at a time.
                Task.Run(async () =>
                {
                    try
                    {
                        var info = await GetVideoInfoAsync(filePath);
                        // GetVideoInfoAsync formats the rate as, for example, "29.97 FPS".
                        // Stripping the suffix leaves "29.97", which parses with the invariant
                        // culture regardless of the user's decimal separator. "Unknown" fails to
                        // parse and caches nothing.
                        string fpsStr = (info.FPS ?? string.Empty).Replace("FPS", string.Empty).Trim();
                        if (double.TryParse(fpsStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedFps))
                        {
                            // Only rates from 1 to 480 are cached. Anything else leaves the cache
                            // empty, so the next call starts another probe.
                            if (parsedFps >= 1.0 && parsedFps <= 480.0)
                            {
                                // The cached rate is never refreshed, so a file replaced under the
                                // same path keeps its old rate for the life of the process.
                                _fpsCache[filePath] = parsedFps;
                            }
                        }
                    }
                    catch
                    {
                        // Fallback to 30.0 handled by caller
                    }
                    finally
                    {
                        // Removing the in-flight marker in finally allows a failed probe to be
                        // retried by a later call.
                        _fpsProbing.TryRemove(filePath, out _);
                    }
                });
            }
            
            // The fallback is also returned on the call that starts the probe, so the first call
            // for any file never sees the real rate.
            return fallback;
        }

        /// <summary>
        /// Writes one frame taken one second into the input to outputPath and returns that path, or
        /// null when no file exists afterwards. It bypasses the thumbnail semaphore and does not
        /// check the exit code.
        /// </summary>
        public static async Task<string> GenerateThumbnailAsync(string inputPath, string outputPath)
        {
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return null;

            try
            {
                // ffmpeg -i "input.mp4" -ss 00:00:01.000 -vframes 1 "output.png"
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-ss 00:00:01 -i \"{inputPath}\" -vframes 1 -q:v 2 \"{outputPath}\" -y",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                // Placing -ss before -i seeks the input, so ffmpeg jumps near the one-second mark
                // instead of decoding from the start. -y overwrites an existing output.
                using (var process = Process.Start(startInfo))
                {
                    // If Process.Start returns null, nothing is awaited and the result depends
                    // only on whether outputPath already exists.
                    if (process != null) await process.WaitForExitAsync();
                }
                
                // Only the file's presence decides success, not ffmpeg's exit code.
                return File.Exists(outputPath) ? outputPath : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gets the duration of a media file in seconds.
        /// </summary>
        public static async Task<double> GetDurationSecondsAsync(string filePath)
        {
            // Shares GetVideoInfoAsync's cache, so repeated calls for the same file start no new
            // process once a duration has been parsed.
            var info = await GetVideoInfoAsync(filePath);
            // "Unknown" is the text GetVideoInfoAsync uses for a duration it could not find.
            if (info.Duration == "Unknown") return 0;
            
            // Format is usually 00:00:05.12
            if (TimeSpan.TryParse(info.Duration, out var ts))
                return ts.TotalSeconds;
                
            // A result of zero means unknown or unparsable. GetOrCreateProxyAsync and
            // GenerateProxyVideoAsync treat anything not above zero as a broken file. With a
            // parse, "00:01:05.50" becomes 65.5 seconds.
            return 0;
        }

        /// <summary>
        /// Renders a whole-file mono peak waveform at 1280 by 120 pixels.
        /// </summary>
        public static async Task<string?> GenerateWaveformAsync(string inputPath, string outputPath)
        {
            // ffmpeg -i input.mp4 -filter_complex "aformat=channel_layouts=mono,showwavespic=s=1280x120:draw=full:filter=peak:colors=white:scale=sqrt" -vframes 1 output.png -y
            return await GenerateWaveformWithSizeAsync(inputPath, outputPath, 1280, 120);
        }

        /// <summary>
        /// Draws the audio waveform of inputPath as a single white-on-transparent image of width by
        /// height pixels. It can be limited to a time window and returns the image path, or null.
        /// </summary>
        public static async Task<string?> GenerateWaveformWithSizeAsync(string inputPath, string outputPath, int width, int height, double startSeconds = 0, double durationSeconds = -1)
        {
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return null;

            // Sizes are raised to at least 64 by 20, so a requested width of 30 still produces a
            // 64-pixel-wide image.
            int safeW = Math.Max(width, 64);
            int safeH = Math.Max(height, 20);

            // The semaphore is awaited before the try block, so the Release in finally runs only
            // for a caller that actually holds a slot.
            await _waveformSemaphore.WaitAsync();
            try
            {
                // Use proxy if available for faster decoding
                string decodePath = GetProxyPathIfExists(inputPath) ?? inputPath;

                // A start of zero or less adds no seek and a duration of zero or less adds no
                // limit, so the defaults cover the whole file. Start 12.5 with duration 4 gives
                // "-ss 12.5 -t 4 ", placed before -i as an input seek and limit.
                string seekArgs = "";
                if (startSeconds > 0)
                    seekArgs += $"-ss {startSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} ";
                // Numbers use the invariant culture so that a comma decimal separator never
                // reaches the ffmpeg command line.
                if (durationSeconds > 0)
                    seekArgs += $"-t {durationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} ";

                // aformat downmixes to mono before showwavespic draws it. scale=sqrt lifts quiet
                // passages, draw=full fills each column, and filter=peak plots peaks rather than
                // averages.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-threads 2 {seekArgs}-i \"{decodePath}\" -filter_complex \"aformat=channel_layouts=mono,showwavespic=s={safeW}x{safeH}:draw=full:filter=peak:colors=white:scale=sqrt\" -vframes 1 \"{outputPath}\" -y",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        // Setting PriorityClass throws if the process has already exited or cannot
                        // be changed; the empty catch keeps that from failing the waveform.
                        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        await process.WaitForExitAsync();
                    }
                }

                // Success is judged only by the file existing. The exit code is not read.
                return File.Exists(outputPath) ? outputPath : null;
            }
            catch { return null; }
            finally
            {
                // Releasing in finally returns the slot even when starting the process throws.
                _waveformSemaphore.Release();
            }
        }

        /// <summary>
        /// Extracts the audio track to an MP3 with libmp3lame. It reports progress from 0 to 100
        /// when totalDurationSeconds is given and returns the output path, or null with any partial
        /// file deleted.
        /// </summary>
        public static async Task<string?> ExtractAudioAsync(string inputPath, string outputPath, IProgress<double>? progress = null, double? totalDurationSeconds = null)
        {
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return null;

            try
            {
                // Zero is reported before anything starts. Without totalDurationSeconds, only 0
                // and, on success, 100 are reported.
                progress?.Report(0);

                // Use proxy if available for faster extraction
                string encodePath = GetProxyPathIfExists(inputPath) ?? inputPath;

                // Format: ffmpeg -i input.mp4 -vn -acodec libmp3lame -progress pipe:2 -nostats output.mp3
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-hide_banner -y -threads 2 -i \"{encodePath}\" -vn -acodec libmp3lame -progress pipe:2 -nostats \"{outputPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        // -progress pipe:2 writes key=value progress lines to stderr next to the
                        // normal log. The background reader drains stderr line by line, so ffmpeg
                        // never blocks on a full pipe while it is awaited.
                        var stderrTask = Task.Run(async () =>
                        {
                            while (!process.StandardError.EndOfStream)
                            {
                                var line = await process.StandardError.ReadLineAsync();
                                if (line != null)
                                {
                                    double? sec = ParseFFmpegProgressSeconds(line);
                                    // Example: out_time_ms=30000000 is 30 seconds, and with a
                                    // 60-second total that reports 50. The value is clamped at 99
                                    // until the size check below has passed.
                                    if (sec.HasValue && totalDurationSeconds.HasValue && totalDurationSeconds.Value > 0)
                                    {
                                        double pct = Math.Clamp((sec.Value / totalDurationSeconds.Value) * 100.0, 0, 99);
                                        progress?.Report(pct);
                                    }
                                }
                            }
                        });

                        // Stdout is redirected too, so it is drained to the end alongside stderr
                        // for the same reason.
                        var stdoutTask = process.StandardOutput.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        // Both readers are awaited after exit so no reads on the process streams
                        // are still running when the using block disposes the process.
                        await Task.WhenAll(stderrTask, stdoutTask);
                    }
                }

                // Success if file was created AND has a reasonable size
                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 100)
                {
                    // 100 is reported only when the output passes the size check.
                    progress?.Report(100);
                    return outputPath;
                }

                // Clean up empty/failed output
                if (File.Exists(outputPath))
                {
                    // Output of 100 bytes or less is deleted so it is not taken for a finished
                    // file later. A failed delete is ignored.
                    try { File.Delete(outputPath); } catch { }
                }
                // Null also covers a Process.Start that returned null, since no output file is
                // then written.
                return null;
            }
            catch
            {
                // Clean up on exception
                if (File.Exists(outputPath))
                {
                    try { File.Delete(outputPath); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Parses an FFmpeg "-progress" output line into elapsed seconds.
        /// </summary>
        private static double? ParseFFmpegProgressSeconds(string line)
        {
            // Returns elapsed output seconds for one progress line, or null for every other line,
            // including log text, out_time_us= lines and "N/A" values.
            try
            {
                // Despite its name, ffmpeg writes out_time_ms in microseconds, so 1500000 becomes
                // 1.5 seconds.
                const string msPrefix = "out_time_ms=";
                // StartsWith also blocks "out_time=" lines from matching here, because the two
                // prefixes differ at the ninth character.
                if (line.StartsWith(msPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Value is given in microseconds
                    if (long.TryParse(line.Substring(msPrefix.Length), out long micros))
                        return micros / 1e6;
                }

                // ffmpeg sends both forms in each progress block, so callers usually see two
                // reports for each update.
                const string timePrefix = "out_time=";
                if (line.StartsWith(timePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // "00:00:01.500000" parses as 1.5 seconds. Fractions with up to seven digits
                    // are accepted by TimeSpan.
                    if (TimeSpan.TryParse(line.Substring(timePrefix.Length), out var ts))
                        return ts.TotalSeconds;
                }
            }
            catch { }
            // Reached for non-progress lines and for values that fail to parse.
            return null;
        }

        /// <summary>
        /// Result of the render and concat methods: Success plus, on failure, Details holding
        /// ffmpeg's collected stderr, a fixed message, or an exception message.
        /// </summary>
        public class FFmpegResult
        {
            public bool Success { get; set; }
            /// <summary>
            /// Details stays empty on success; CreateSuccess never sets it.
            /// </summary>
            public string Details { get; set; } = string.Empty;

            public static FFmpegResult CreateSuccess() => new FFmpegResult { Success = true };
            /// <summary>
            /// Render methods pass their whole stderr text here, so Details can be long and include
            /// the progress key=value lines.
            /// </summary>
            public static FFmpegResult CreateError(string details) => new FFmpegResult { Success = false, Details = details };
        }

        #region Render Segment Methods for Timeline->Timeline Rendering

        /// <summary>
        /// Checks if a video file contains an audio stream.
        /// </summary>
        public static async Task<bool> HasAudioAsync(string filePath)
        {
            // Reports whether ffmpeg's description of filePath mentions an audio stream. A missing
            // file or missing ffmpeg returns false without starting a process.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null || !File.Exists(filePath)) return false;

            try
            {
                // With an input and no output, ffmpeg prints the stream list to stderr and exits
                // with an error; only that text is used. -nostdin keeps it from waiting on console
                // input.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-nostdin -i \"{filePath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                // Stays empty when Process.Start returns null, which makes the check below false.
                string output = string.Empty;
                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        // Stderr is read to its end before waiting for exit, so ffmpeg cannot
                        // stall writing to a full pipe.
                        output = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                    }
                }
                
                // If it hasn't "Audio:" listed, we'll mute it or create silent track
                return output.Contains("Audio:", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds an atempo chain whose factors multiply to speed; an empty string means no audio
        /// filter is needed.
        /// </summary>
        public static string BuildAudioSpeedFilter(double speed)
        {
            // Speeds within 0.001 of 1.0 count as normal speed, the same threshold the render
            // methods use before adding setpts.
            if (Math.Abs(speed - 1.0) < 0.001) return "";
            
            var atemposList = new List<string>();
            double s = speed;
            // Each atempo stage is held to the 0.5 to 2.0 range, so large factors are split. For
            // speed 5: 2.0, then s = 2.5, then 2.0, then s = 1.25, giving
            // "atempo=2.0,atempo=2.0,atempo=1.25".
            while (s > 2.0) {
                atemposList.Add("atempo=2.0");
                s /= 2.0;
            }
            // Slow speeds split the same way. For speed 0.2: 0.5, then s = 0.4, then 0.5, then s =
            // 0.8, giving "atempo=0.5,atempo=0.5,atempo=0.8".
            while (s < 0.5) {
                atemposList.Add("atempo=0.5");
                s /= 0.5;
            }
            // A remainder within 0.01 of 1 is dropped. Speed 4.02 leaves s = 1.005, so the chain
            // is exactly 4.0.
            if (Math.Abs(s - 1.0) > 0.01) {
                atemposList.Add("atempo=" + s.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Stages are comma-joined so the result can be placed straight into an -af chain.
            return string.Join(",", atemposList);
        }

        /// <summary>
        /// Gets media information (duration, resolution, FPS, Codec, Bitrate) using FFprobe/FFmpeg.
        /// Returns a tuple of metadata strings.
        /// </summary>
        public static async Task<(string Duration, string Resolution, string FPS, string Codec, string Bitrate)> GetVideoInfoAsync(string filePath)
        {
            // Returns five display strings for a file; any field that cannot be found is
            // "Unknown". Results with a duration are kept in _videoInfoCache, which compares paths
            // case-insensitively.
            if (string.IsNullOrEmpty(filePath))
                return ("Unknown", "Unknown", "Unknown", "Unknown", "Unknown");
            
            // Check cache first
            if (_videoInfoCache.TryGetValue(filePath, out var cachedInfo))
                return cachedInfo;

            // The cache is checked before the semaphore, so two concurrent first requests for the
            // same file can both run a probe.
            string? ffmpegPath = GetFFmpegPath();
            // Files that do not exist are not cached, so a file that appears later is probed on a
            // later call.
            if (ffmpegPath == null || !File.Exists(filePath))
                return ("Unknown", "Unknown", "Unknown", "Unknown", "Unknown");

            // Limit concurrent FFprobe calls
            await _probeSemaphore.WaitAsync();
            // The probe semaphore allows up to four of these ffmpeg runs at once.
            try
            {
                // The same ffmpeg -i trick as HasAudioAsync: the stream summary printed to stderr
                // is parsed, and the exit status is ignored.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-nostdin -i \"{filePath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true // FFmpeg writes info lines to stderr
                };

                string output = string.Empty;
                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        // Only stderr is read; nothing reads the redirected stdout.
                        output = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                    }
                }

                // Each field starts as "Unknown" and is replaced only when its pattern matches.
                string duration = "Unknown";
                string resolution = "Unknown";
                string fps = "Unknown";
                string codec = "Unknown";
                string bitrate = "Unknown";

                // Duration match (e.g., Duration: 00:00:15.12)
                var durMatch = System.Text.RegularExpressions.Regex.Match(output, @"Duration:\s*(\d{2}:\d{2}:\d{2}(\.\d+)?)");
                // The pattern requires two-digit hours, minutes and seconds, so "Duration: N/A"
                // leaves "Unknown", and the result is then not cached.
                if (durMatch.Success) duration = durMatch.Groups[1].Value;

                // Resolution match (e.g., 1920x1080 or 3840x2160)
                var resMatch = System.Text.RegularExpressions.Regex.Match(output, @"(\d{3,5})x(\d{3,5})");
                // Takes the first W x H match anywhere in the output, each side three to five
                // digits. For example, "1920x1080" is kept whole via Groups[0].
                if (resMatch.Success) resolution = resMatch.Groups[0].Value;

                // FPS match (e.g., 30 fps)
                var fpsMatch = System.Text.RegularExpressions.Regex.Match(output, @"(\d+(\.\d+)?) fps");
                // "29.97 fps" becomes "29.97 FPS", the form GetVideoFrameRate strips back to a
                // number.
                if (fpsMatch.Success) fps = fpsMatch.Groups[1].Value + " FPS";

                // Codec match from video stream line (e.g., Stream #0:0: Video: h264 (High))
                var codecMatch = System.Text.RegularExpressions.Regex.Match(output, @"Video: ([^, \n]+)");
                // The first word after "Video: " is uppercased, so "h264 (High)" gives "H264".
                if (codecMatch.Success) codec = codecMatch.Groups[1].Value.ToUpper();

                // Bitrate match (e.g., bitrate: 15320 kb/s)
                var bitrateMatch = System.Text.RegularExpressions.Regex.Match(output, @"bitrate: (\d+) kb/s");
                // The first "bitrate: N kb/s" in the output is used, which ffmpeg prints on the
                // Duration line as the whole-file bitrate.
                if (bitrateMatch.Success)
                {
                    int bitrateKb = int.Parse(bitrateMatch.Groups[1].Value);
                    // 15320 becomes "15.3 Mbps" and 850 stays "850 kb/s". The F1 format uses the
                    // current culture's decimal separator.
                    bitrate = bitrateKb >= 1000 ? $"{bitrateKb / 1000.0:F1} Mbps" : $"{bitrateKb} kb/s";
                }

                // The tuple element names come from the local variable names and match the
                // declared return tuple.
                var result = (duration, resolution, fps, codec, bitrate);
                
                // Cache the result so we don't probe the same file again
                if (duration != "Unknown")
                    _videoInfoCache[filePath] = result;
                
                // Partial results are returned even when they are not cached, for example a known
                // resolution with an unknown duration.
                return result;
            }
            catch
            {
                // Any exception produces the all-"Unknown" tuple, which is not cached.
                return ("Unknown", "Unknown", "Unknown", "Unknown", "Unknown");
            }
            finally
            {
                // The probe slot is released on every path, including exceptions.
                _probeSemaphore.Release();
            }
        }

        /// <summary>
        /// Renders a segment of video from the source file into a standardized clip.
        /// Used when combining video clips on the main timeline.
        /// </summary>
        public static async Task<FFmpegResult> RenderVideoSegmentAsync(
            string inputPath, string outputPath, double start, double duration,
            string? audioPath = null,
            double audioStart = 0.0,
            int? targetWidth = null, int? targetHeight = null, string? lutPath = null, string? extraFilters = null,
            double speed = 1.0,
            IProgress<double>? progress = null,
            string? extraAudioFilters = null,
            int crf = 14, string preset = "fast", int fps = 60, int audioBitrateKbps = 320)
        {
            // Cuts duration seconds of inputPath starting at start, changes its speed, grades it
            // with an optional LUT and extra filters, fits it to the target size, and encodes
            // H.264/AAC at fps. Audio comes from audioPath, the clip's own track, or generated
            // silence.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return FFmpegResult.CreateError("FFmpeg not found.");

            try
            {
                // Source seconds needed to fill duration output seconds. With duration 10 and
                // speed 2, 20 seconds are read and compressed to 10; at speed 0.5, 5 seconds are
                // read and stretched to 10.
                double inputReadDuration = duration * speed;

                // High precision encoding options with high profile and advanced x264 tunings
                string x264Tunings = crf <= 10
                    ? "-profile:v high -x264-params aq-mode=3:aq-strength=1.1"
                    : "-profile:v high -tune film -x264-params bframes=4:b-adapt=2:ref=5:me=umh:subme=8:rc-lookahead=60:qcomp=0.75:aq-mode=3:aq-strength=1.1";
                // Low CRF values of 10 or less get the short parameter set without -tune film;
                // higher values get the full x264 tuning string.
                string videoCodec = $"-c:v libx264 -crf {crf} -preset {preset} {x264Tunings}";
                // BT.709 tags, yuv420p, 48 kHz stereo AAC and faststart. This encoder string is
                // rebuilt the same way in each render method and in ConcatSegmentsAsync.
                string encOpts = $"{videoCodec} -sws_flags lanczos+accurate_rnd+full_chroma_int+full_chroma_inp -pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -movflags +faststart -c:a aac -b:a {audioBitrateKbps}k -ar 48000 -ac 2";

                // If the filters explicitly contain spatial scaling/zooming operations, skip global aspect ratio scaling
                bool hasSpatialFilter = !string.IsNullOrEmpty(extraFilters) && 
                                        (extraFilters.Contains("scale=") || extraFilters.Contains("zoompan=") || extraFilters.Contains("pad=") || extraFilters.Contains("crop="));

                // Filters chain on video
                var vFilters = new List<string>();
                
                // Insert 3D LUT filter first
                if (!string.IsNullOrEmpty(lutPath) && File.Exists(lutPath))
                {
                    string escapedLut = lutPath.Replace("\\", "/").Replace(":", "\\:");
                    vFilters.Add($"lut3d='{escapedLut}'");
                }

                // Add extra filters (grading, color, effects)
                if (!string.IsNullOrEmpty(extraFilters))
                {
                    // Extra filters are inserted as-is and must already be a comma-separated
                    // ffmpeg filter chain.
                    vFilters.Add(extraFilters);
                }

                // The spatial check is a plain substring test, so any occurrence of scale=,
                // zoompan=, pad= or crop= in extraFilters, even inside another filter's name,
                // skips the fit, and the caller's filters must then produce the frame size.
                if (targetWidth.HasValue && targetHeight.HasValue && !hasSpatialFilter)
                {
                    // Scales down to fit inside the target while keeping the aspect ratio, rounds
                    // to even dimensions, then pads with black centred on even offsets. For
                    // example, a 1440x1080 source in 1920x1080 stays 1440x1080 with 240 pixels of
                    // padding on each side.
                    vFilters.Add($"scale={targetWidth.Value}:{targetHeight.Value}:force_original_aspect_ratio=decrease:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={targetWidth.Value}:{targetHeight.Value}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black");
                }
                
                // Square pixels and a constant frame rate give every segment the same SAR and rate
                // before concatenation.
                vFilters.Add($"setsar=1,fps={fps}");

                // setpts=PTS/speed is added only when speed differs from 1, matching the atempo
                // threshold in BuildAudioSpeedFilter.
                if (Math.Abs(speed - 1.0) > 0.001)
                {
                    vFilters.Add("setpts=PTS/" + speed.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                
                // Filter order is LUT, extras, fit, setsar/fps, then setpts.
                string vf = string.Join(",", vFilters);

                // Audio filters
                var aFilters = new List<string>();
                // The speed's atempo chain comes before any extra audio filters in the -af chain.
                string atemposFinal = BuildAudioSpeedFilter(speed);
                if (!string.IsNullOrEmpty(atemposFinal))
                {
                    aFilters.Add(atemposFinal);
                }
                if (!string.IsNullOrEmpty(extraAudioFilters))
                {
                    aFilters.Add(extraAudioFilters);
                }
                
                // The trailing space lets af be placed directly before encOpts even when it is
                // empty.
                string af = aFilters.Count > 0 ? $"-af \"{string.Join(",", aFilters)}\" " : "";

                // Determine if we need to extract audio from video or add silence.
                bool hasAudio = await HasAudioAsync(inputPath);

                // The three branches below choose where audio comes from, in priority order: an
                // external audioPath, the clip's own audio, then generated silence.
                string args;
                // HasAudioAsync has already run above even when this external branch is taken.
                if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                {
                    // External audio has precedence; both streams are trimmed with the -t limit.
                    args = $"-ss {start.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {inputReadDuration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputPath}\" -ss {audioStart.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {inputReadDuration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{audioPath}\" -map 0:v -map 1:a";
                    // The output -t caps the result at duration, and -shortest stops at the
                    // shorter of picture and audio when the external file runs out early.
                    args += $" -vf \"{vf}\" {af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -shortest";
                }
                else if (hasAudio)
                {
                    // Keep original video audio
                    args = $"-ss {start.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {inputReadDuration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputPath}\" -map 0:v -map 0:a";
                    // Maps the video and audio of the single input. There is no -shortest here;
                    // the output -t alone bounds the length.
                    args += $" -vf \"{vf}\" {af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                }
                else
                {
                    // Generate silence for video with no audio stream
                    args = $"-ss {start.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {inputReadDuration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputPath}\" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 -map 0:v -map 1:a -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                    // anullsrc produces endless silence, so the output -t limits and -shortest are
                    // what end the encode.
                    args += $" -vf \"{vf}\" {af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -shortest";
                }

                // The global -progress pipe:2 and -nostats options come after the output path; the
                // progress reader below parses those lines from stderr.
                args += $" \"{outputPath}\" -y -progress pipe:2 -nostats";

                // Only stderr is redirected; it carries both the log and the progress lines.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                string stderrOutput = "";
                // Stays -1 when Process.Start returns null, which makes the result below an error.
                int exitCode = -1;
                // Progress runs 0, then parsed values clamped to 99, then 100.
                progress?.Report(0);

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var stderrLines = new System.Text.StringBuilder();
                        // Stderr is read on a background task that both feeds progress and keeps
                        // the full log for the error result.
                        var progressTask = Task.Run(async () =>
                        {
                            while (!process.StandardError.EndOfStream)
                            {
                                var line = await process.StandardError.ReadLineAsync();
                                if (line != null)
                                {
                                    // Every line, including progress key=value lines, goes into
                                    // the log that becomes Details on failure.
                                    stderrLines.AppendLine(line);
                                    double? sec = ParseFFmpegProgressSeconds(line);
                                    if (sec.HasValue && duration > 0)
                                    {
                                        // Percent is measured against output duration. For
                                        // example, out_time_ms=2500000 with duration 10 reports
                                        // 25.
                                        double pct = Math.Clamp((sec.Value / duration) * 100.0, 0, 99);
                                        progress?.Report(pct);
                                    }
                                }
                            }
                        });

                        // Waiting for exit before awaiting the reader is deadlock-free because the
                        // reader keeps draining stderr meanwhile.
                        await process.WaitForExitAsync();
                        // The reader is awaited before ExitCode and the log are used, so the
                        // StringBuilder is complete when read.
                        await progressTask;
                        exitCode = process.ExitCode;
                        stderrOutput = stderrLines.ToString();
                    }
                }

                // 100 is reported once the process has ended, before success or failure is
                // decided.
                progress?.Report(100);
                // Success needs exit code 0 and a non-empty output file. Otherwise the whole
                // stderr text, or a fixed message when stderr is blank, becomes the error.
                return exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? FFmpegResult.CreateSuccess() : FFmpegResult.CreateError(string.IsNullOrWhiteSpace(stderrOutput) ? "Failed to render video segment." : stderrOutput);
            }
            catch (Exception ex) { return FFmpegResult.CreateError(ex.Message); }
        }

        /// <summary>
        /// Renders a still image into a video segment of specified duration.
        /// Used for hold frames (extended frames) when adding added time.
        /// </summary>
        public static async Task<FFmpegResult> RenderImageSegmentAsync(
            string inputPath, string outputPath, double duration,
            string? audioPath = null,
            double audioStart = 0.0,
            int? targetWidth = null, int? targetHeight = null, string? lutPath = null, string? extraFilters = null,
            double speed = 1.0,
            IProgress<double>? progress = null,
            string? extraAudioFilters = null,
            int crf = 14, string preset = "fast", int fps = 60, int audioBitrateKbps = 320)
        {
            // Holds a still image for duration seconds as a video segment with the same grading,
            // fitting and encoder settings as RenderVideoSegmentAsync.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return FFmpegResult.CreateError("FFmpeg not found.");

            try
            {
                // This value is only used to trim external audio. For example, duration 3 at speed
                // 2 reads 6 seconds of audio, and atempo=2.0 brings it back to 3.
                double inputReadDuration = duration * speed;

                // High precision encoding options with high profile and advanced x264 tunings
                string x264Tunings = crf <= 10
                    ? "-profile:v high -x264-params aq-mode=3:aq-strength=1.1"
                    : "-profile:v high -tune film -x264-params bframes=4:b-adapt=2:ref=5:me=umh:subme=8:rc-lookahead=60:qcomp=0.75:aq-mode=3:aq-strength=1.1";
                string videoCodec = $"-c:v libx264 -crf {crf} -preset {preset} {x264Tunings}";
                string encOpts = $"{videoCodec} -sws_flags lanczos+accurate_rnd+full_chroma_int+full_chroma_inp -pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -movflags +faststart -c:a aac -b:a {audioBitrateKbps}k -ar 48000 -ac 2";

                // If the filters explicitly contain spatial scaling/zooming operations, skip global aspect ratio scaling
                bool hasSpatialFilter = !string.IsNullOrEmpty(extraFilters) && 
                                        (extraFilters.Contains("scale=") || extraFilters.Contains("zoompan=") || extraFilters.Contains("pad=") || extraFilters.Contains("crop="));

                // Filters chain on video
                var vFilters = new List<string>();
                // LUT paths are escaped for the filter graph: backslashes become slashes and
                // colons are backslash-escaped, so C:\grades\look.cube becomes
                // C\:/grades/look.cube.
                if (!string.IsNullOrEmpty(lutPath) && File.Exists(lutPath))
                {
                    string escapedLut = lutPath.Replace("\\", "/").Replace(":", "\\:");
                    vFilters.Add($"lut3d='{escapedLut}'");
                }
                if (!string.IsNullOrEmpty(extraFilters))
                {
                    vFilters.Add(extraFilters);
                }
                // Same fit rule as the video segment: any scale=, zoompan=, pad= or crop= in
                // extraFilters disables it.
                if (targetWidth.HasValue && targetHeight.HasValue && !hasSpatialFilter)
                {
                    vFilters.Add($"scale={targetWidth.Value}:{targetHeight.Value}:force_original_aspect_ratio=decrease:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={targetWidth.Value}:{targetHeight.Value}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black");
                }
                vFilters.Add($"setsar=1,fps={fps}");
                if (Math.Abs(speed - 1.0) > 0.001)
                {
                    vFilters.Add("setpts=PTS/" + speed.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // On a looped image, setpts still changes frame timing, but the output -t below
                // fixes the segment length.
                string vf = string.Join(",", vFilters);
                string vfCmd = $"-vf \"{vf}\" ";

                // Audio filters
                var aFilters = new List<string>();
                string atemposFinal = BuildAudioSpeedFilter(speed);
                if (!string.IsNullOrEmpty(atemposFinal))
                {
                    aFilters.Add(atemposFinal);
                }
                if (!string.IsNullOrEmpty(extraAudioFilters))
                {
                    aFilters.Add(extraAudioFilters);
                }
                string af = aFilters.Count > 0 ? $"-af \"{string.Join(",", aFilters)}\" " : "";

                // -loop 1 repeats the single image endlessly at fps, so the output -t is what ends
                // the segment.
                string args = $"-loop 1 -framerate {fps} -i \"{inputPath}\"";
                // With external audio, the image is input 0 and the audio input 1.
                if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                {
                    // Trim audio to match the segment duration
                    args += $" -ss {audioStart.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {inputReadDuration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{audioPath}\" -map 0:v -map 1:a {vfCmd}{af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -shortest";
                }
                else
                {
                    // This branch replaces args rather than appending to it, putting silence first
                    // as input 0 and the image second, which is why the maps read 1:v and 0:a
                    // here.
                    args = $"-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 -loop 1 -framerate {fps} -i \"{inputPath}\" -map 1:v -map 0:a -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} {vfCmd}{af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -shortest";
                }
                // Global progress options come after the output path, as in the other segment
                // renderers.
                args += $" \"{outputPath}\" -y -progress pipe:2 -nostats";

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                string stderrOutput = "";
                int exitCode = -1;
                progress?.Report(0);

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var stderrLines = new System.Text.StringBuilder();
                        // Same stderr reader as the video segment: logs every line and turns
                        // out_time values into a percentage of duration.
                        var progressTask = Task.Run(async () =>
                        {
                            while (!process.StandardError.EndOfStream)
                            {
                                var line = await process.StandardError.ReadLineAsync();
                                if (line != null)
                                {
                                    stderrLines.AppendLine(line);
                                    double? sec = ParseFFmpegProgressSeconds(line);
                                    if (sec.HasValue && duration > 0)
                                    {
                                        double pct = Math.Clamp((sec.Value / duration) * 100.0, 0, 99);
                                        progress?.Report(pct);
                                    }
                                }
                            }
                        });

                        await process.WaitForExitAsync();
                        await progressTask;
                        exitCode = process.ExitCode;
                        stderrOutput = stderrLines.ToString();
                    }
                }

                // Reported whether or not the encode succeeded.
                progress?.Report(100);
                // Success requires exit code 0 and a non-empty file; otherwise stderr or a fixed
                // message is returned.
                return exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? FFmpegResult.CreateSuccess() : FFmpegResult.CreateError(string.IsNullOrWhiteSpace(stderrOutput) ? "Failed to render image segment." : stderrOutput);
            }
            catch (Exception ex) { return FFmpegResult.CreateError(ex.Message); }
        }

        /// <summary>
        /// Renders a solid color video segment (or 'black' for gaps).
        /// Used for creating gap segments between clips on the timeline.
        /// </summary>
        public static async Task<FFmpegResult> RenderColorSegmentAsync(
            string outputPath, double duration,
            string color,
            string? audioPath = null,
            double audioStart = 0.0,
            int width = 1920, int height = 1080, string? lutPath = null, string? extraFilters = null,
            IProgress<double>? progress = null,
            int crf = 14, string preset = "fast", int fps = 60, int audioBitrateKbps = 320,
            string? extraAudioFilters = null, double speed = 1.0)
        {
            // Renders duration seconds of a solid colour, such as "black" for a timeline gap, at
            // width x height. It uses optional external audio, otherwise silence, with the same
            // encoder settings as the other segments.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return FFmpegResult.CreateError("FFmpeg not found.");

            try
            {
                // High precision encoding options with high profile and advanced x264 tunings
                string x264Tunings = crf <= 10
                    ? "-profile:v high -x264-params aq-mode=3:aq-strength=1.1"
                    : "-profile:v high -tune film -x264-params bframes=4:b-adapt=2:ref=5:me=umh:subme=8:rc-lookahead=60:qcomp=0.75:aq-mode=3:aq-strength=1.1";
                string videoCodec = $"-c:v libx264 -crf {crf} -preset {preset} {x264Tunings}";
                // Identical encoder settings keep gap segments matched to clip segments for the
                // later concat.
                string encOpts = $"{videoCodec} -sws_flags lanczos+accurate_rnd+full_chroma_int+full_chroma_inp -pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -movflags +faststart -c:a aac -b:a {audioBitrateKbps}k -ar 48000 -ac 2";

                // Filters chain on video
                string vf = $"setsar=1,fps={fps}";
                // The LUT replaces the whole default chain with LUT first, then setsar and fps.
                if (!string.IsNullOrEmpty(lutPath) && File.Exists(lutPath))
                {
                    string escapedLut = lutPath.Replace("\\", "/").Replace(":", "\\:");
                    vf = $"lut3d='{escapedLut}',setsar=1,fps={fps}";
                }

                // Unlike the video and image renderers, zoompan= does not count as spatial here;
                // only scale=, pad= and crop= skip the fit.
                bool hasSpatialFilter = !string.IsNullOrEmpty(extraFilters) && 
                                        (extraFilters.Contains("scale=") || extraFilters.Contains("pad=") || extraFilters.Contains("crop="));
                if (!string.IsNullOrEmpty(extraFilters))
                {
                    vf += "," + extraFilters;
                }
                // The colour source is already width x height, so the fit changes nothing unless
                // extraFilters altered the frame size. It ends with another setsar=1.
                if (!hasSpatialFilter)
                {
                    vf += $",scale={width}:{height}:force_original_aspect_ratio=decrease:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={width}:{height}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black,setsar=1";
                }

                string vfCmd = $"-vf \"{vf}\" ";

                // Audio filters
                var aFilters = new List<string>();
                string atemposFinal = BuildAudioSpeedFilter(speed);
                if (!string.IsNullOrEmpty(atemposFinal))
                {
                    aFilters.Add(atemposFinal);
                }
                if (!string.IsNullOrEmpty(extraAudioFilters))
                {
                    aFilters.Add(extraAudioFilters);
                }
                string af = aFilters.Count > 0 ? $"-af \"{string.Join(",", aFilters)}\" " : "";

                // The colour text is placed in the lavfi color source unchanged, so it must be a
                // colour ffmpeg accepts, such as black or 0x202020.
                string args = $"-f lavfi -i color=c={color}:s={width}x{height}:r={fps}";

                // With external audio, the colour source is input 0 and the audio input 1.
                if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                {
                    // Add the audio as the second track and trim it to the duration (scaled by the speed factor to adjust input extraction bounds)
                    double inputReadDuration = duration * (speed > 0 ? speed : 1.0);
                    // A speed of zero or less is read as 1 when sizing the audio read, so the -t
                    // value stays positive.
                    args += $" -ss {audioStart.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {inputReadDuration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{audioPath}\" -map 0:v -map 1:a {vfCmd}{af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -shortest";
                }
                else
                {
                    // Add silent audio track
                    args = $"-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 -f lavfi -i color=c={color}:s={width}x{height}:r={fps} -map 1:v -map 0:a -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} {vfCmd}{af}{encOpts} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -shortest";
                }
                // Output path, overwrite and progress options are added last, as in the other
                // renderers.
                args += $" \"{outputPath}\" -y -progress pipe:2 -nostats";

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                string stderrOutput = "";
                int exitCode = -1;

                // Zero is reported before the process starts, as in the other renderers.
                progress?.Report(0);

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var stderrLines = new System.Text.StringBuilder();
                        var progressTask = Task.Run(async () =>
                        {
                            while (!process.StandardError.EndOfStream)
                            {
                                var line = await process.StandardError.ReadLineAsync();
                                if (line != null)
                                {
                                    stderrLines.AppendLine(line);
                                    double? sec = ParseFFmpegProgressSeconds(line);
                                    if (sec.HasValue && duration > 0)
                                    {
                                        double pct = Math.Clamp((sec.Value / duration) * 100.0, 0, 99);
                                        progress?.Report(pct);
                                    }
                                }
                            }
                        });

                        await process.WaitForExitAsync();
                        await progressTask;
                        exitCode = process.ExitCode;
                        stderrOutput = stderrLines.ToString();
                    }
                }

                progress?.Report(100);
                // Same success rule as the other segment renderers: exit code 0 and a non-empty
                // output file.
                return exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? FFmpegResult.CreateSuccess() : FFmpegResult.CreateError(string.IsNullOrWhiteSpace(stderrOutput) ? "Failed to render color segment." : stderrOutput);
            }
            catch (Exception ex) { return FFmpegResult.CreateError(ex.Message); }
        }

        /// <summary>
        /// Concatenates multiple segment files into a single output file.
        /// Uses FFmpeg's concat filter with re-encoding for seamless joining.
        /// </summary>
        public static async Task<FFmpegResult> ConcatSegmentsAsync(IEnumerable<string> inputFiles, string outputPath, int crf = 14, string preset = "fast", int fps = 60, int audioBitrateKbps = 320, int? targetWidth = null, int? targetHeight = null)
        {
            // Joins segment files in the order given into one re-encoded file through the concat
            // filter. Each input must have both a video and an audio stream, and all videos must
            // share one frame size, which the segment renderers provide.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return FFmpegResult.CreateError("FFmpeg not found.");

            try
            {
                // Missing or zero-byte inputs are dropped without error, so the output can be
                // shorter than the list passed in.
                var inputs = inputFiles.Where(f => File.Exists(f) && new FileInfo(f).Length > 0).ToList();
                // An empty list after filtering is an error rather than an empty output.
                if (inputs.Count == 0) return FFmpegResult.CreateError("No valid segment files to concatenate.");
                // A single segment is copied byte for byte with overwrite, so fps, CRF and size
                // settings are not applied to it.
                if (inputs.Count == 1)
                {
                    // Just copy the single file
                    File.Copy(inputs[0], outputPath, true);
                    return FFmpegResult.CreateSuccess();
                }

                // Build concat filter to avoid demuxer timestamp discontinuities issues
                var inputArgs = new List<string>();
                var vSplits = new List<string>();
                // vSplits holds the per-input filter chains and vRefs the labelled pads that feed
                // concat.
                var vRefs = new List<string>();

                // Normalize SAR, frame rate and pixel format of all segments before concatenating.
                string vBaseFilter = $"setsar=1,fps={fps},format=yuv420p";

                // Each input gets labels v{i} and a{i}, built from its index i.
                for (int i = 0; i < inputs.Count; i++)
                {
                    inputArgs.Add($"-i \"{inputs[i]}\"");
                    // Each input's audio is forced to 48 kHz stereo float so that concat sees
                    // matching audio streams.
                    vSplits.Add($"[{i}:v]{vBaseFilter}[v{i}];[{i}:a]aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo[a{i}]");
                    // concat needs its inputs interleaved in order as video then audio for each
                    // segment, which this ordering provides.
                    vRefs.Add($"[v{i}][a{i}]");
                }

                // Use libx264 to re-encode, ensuring density and consistency without phantom frames
                string x264Tunings = crf <= 10
                    ? "-profile:v high -x264-params aq-mode=3:aq-strength=1.1"
                    : "-profile:v high -tune film -x264-params bframes=4:b-adapt=2:ref=5:me=umh:subme=8:rc-lookahead=60:qcomp=0.75:aq-mode=3:aq-strength=1.1";
                string videoCodec = $"-c:v libx264 -crf {crf} -preset {preset} {x264Tunings}";
                string encOpts = $"{videoCodec} -sws_flags lanczos+accurate_rnd+full_chroma_int+full_chroma_inp -pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -movflags +faststart -c:a aac -b:a {audioBitrateKbps}k -ar 48000 -ac 2";
                // For two inputs this builds
                // "[0:v]…[v0];[0:a]…[a0];[1:v]…[v1];[1:a]…[a1];[v0][a0][v1][a1]concat=n=2:v=1:a=1[v][a]".
                string filterComplex = $"{string.Join(";", vSplits)};{string.Join("", vRefs)}concat=n={inputs.Count}:v=1:a=1[v][a]";

                // All inputs and the whole filter graph go on one command line, so its length
                // grows with the number of segments.
                string args = $"{string.Join(" ", inputArgs)} -filter_complex \"{filterComplex}\" -map \"[v]\" -map \"[a]\" {encOpts} \"{outputPath}\" -y";

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                string errorOutput = "";
                int exitCode = -1;
                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        // No -nostats is passed here, so stderr also carries the periodic stats
                        // lines; all of it is read before waiting for exit.
                        errorOutput = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        exitCode = process.ExitCode;
                    }
                }

                // On failure, Details holds the whole stderr text, or a fixed message when it is
                // blank.
                return exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? FFmpegResult.CreateSuccess() : FFmpegResult.CreateError(string.IsNullOrWhiteSpace(errorOutput) ? "Failed to concatenate video segments." : errorOutput);
            }
            catch (Exception ex) { return FFmpegResult.CreateError(ex.Message); }
        }

        /// <summary>
        /// Maps PX Recorder transition names to FFmpeg xfade filter transition names.
        /// </summary>
        public static string MapToFFmpegTransition(string transitionName)
        {
            // An entry from TransitionCatalog that has a non-empty XfadeName takes priority over
            // the text matching below.
            var def = PeltaTix.Views.TransitionCatalog.Find(transitionName);
            // Both the null-conditional check and the null-forgiving access below rely on def and
            // XfadeName being non-null once this test passes.
            if (!string.IsNullOrEmpty(def?.XfadeName))
            {
                return def!.XfadeName!;
            }

            // Fallback to smart string matching
            string name = (transitionName ?? "fade").ToLowerInvariant().Trim();

            // Checks run top to bottom and the first match wins, so "Fade to Black" becomes
            // fadeblack before the generic fade test can claim it. A null name is treated as
            // "fade".
            if (name.Contains("fade to black") || name.Contains("fade black") || name == "fadeblack") return "fadeblack";
            if (name.Contains("fade to white") || name.Contains("fade white") || name == "fadewhite") return "fadewhite";
            if (name.Contains("fade to color") || name.Contains("fade color") || name == "fadecolor") return "fadecolor";
            // Any remaining name containing "dissolve" or "fade" maps to a plain fade. For
            // example, "Cross Dissolve" becomes fade.
            if (name.Contains("dissolve") || name.Contains("fade")) return "fade";
            
            // Side wipes are tested before corner wipes. "wipe top left" does not contain "wipe
            // left", so corner names still reach their own checks.
            if (name.Contains("wipe left") || name == "wipeleft") return "wipeleft";
            if (name.Contains("wipe right") || name == "wiperight") return "wiperight";
            if (name.Contains("wipe up") || name == "wipeup") return "wipeup";
            if (name.Contains("wipe down") || name == "wipedown") return "wipedown";
            
            // Corner wipes map to ffmpeg's two-letter corner names, tl, tr, bl and br.
            if (name.Contains("wipe top left") || name == "wipetl") return "wipetl";
            if (name.Contains("wipe top right") || name == "wipetr") return "wipetr";
            if (name.Contains("wipe bottom left") || name == "wipebl") return "wipebl";
            if (name.Contains("wipe bottom right") || name == "wipebr") return "wipebr";
            
            // Names are matched in lowercase with spaces, as in "slide left", or as the exact
            // ffmpeg name.
            if (name.Contains("slide left") || name == "slideleft") return "slideleft";
            if (name.Contains("slide right") || name == "slideright") return "slideright";
            if (name.Contains("slide up") || name == "slideup") return "slideup";
            if (name.Contains("slide down") || name == "slidedown") return "slidedown";
            // Any name containing "smooth slide" maps to smoothleft, whatever its direction.
            if (name.Contains("smooth slide") || name == "smoothleft") return "smoothleft";
            
            // zoomin is the only zoom that maps to its own xfade transition.
            if (name.Contains("zoom in") || name == "zoomin") return "zoomin";
            // "Zoom Out" and the bare name "zoom" both fall back to a plain fade.
            if (name.Contains("zoom out") || name == "zoom") return "fade";
            
            // Shape and pixel transitions map one-to-one to xfade names.
            if (name.Contains("circle crop") || name == "circlecrop") return "circlecrop";
            if (name.Contains("rect crop") || name == "rectcrop") return "rectcrop";
            if (name.Contains("radial") || name == "radial") return "radial";
            if (name.Contains("pixelize") || name == "pixelize") return "pixelize";
            
            // Slice transitions are matched only by their ffmpeg names.
            if (name.Contains("hlslice") || name == "hlslice") return "hlslice";
            if (name.Contains("hrslice") || name == "hrslice") return "hrslice";
            if (name.Contains("vuslice") || name == "vuslice") return "vuslice";
            if (name.Contains("vdslice") || name == "vdslice") return "vdslice";
            
            // Any name that matches nothing above becomes fade.
            return "fade";
        }

        /// <summary>
        /// Renders a transition segment between two different media files using FFmpeg's xfade filter.
        /// </summary>
        public static async Task<FFmpegResult> RenderTransitionSegmentAsync(
            string inputA, string inputB,
            double startA, double startB,
            double duration,
            string outputPath,
            int? targetWidth = null,
            int? targetHeight = null, string? lutPath = null,
            string transitionType = "Fade", IProgress<double>? progress = null,
            int crf = 14, string preset = "fast", int fps = 60, int audioBitrateKbps = 320,
            string? extraFiltersA = null, string? extraFiltersB = null, string? lutPathB = null)
        {
            // Renders a segment of exactly duration seconds in which clip A turns into clip B with
            // an xfade transition and a matching audio fade. Each input can be a video or a still
            // image, with its own LUT and extra filters.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return FFmpegResult.CreateError("FFmpeg not found.");

            try
            {
                // Without a target size, the transition is rendered at 1920x1080.
                int w = targetWidth ?? 1920;
                int h = targetHeight ?? 1080;

                // Fit, even-size rounding, padding, crop to exactly w x h, square pixels, fps and
                // yuv420p. xfade requires both inputs to match in size, format and frame rate, so
                // both sides end in this chain.
                string baseFilter = $"scale={w}:{h}:force_original_aspect_ratio=decrease:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={w}:{h}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black,crop={w}:{h},setsar=1,fps={fps},format=yuv420p";
                
                // Extra filters that contain "scale=" replace the base filter's fitting, so they
                // must produce w x h themselves, and only the fps and pixel format follow them.
                // Any other extra filters run before the base filter. Each input's own LUT
                // (lutPath for A, lutPathB for B) grades it first, as in the other segments.
                string toExportRate = $",fps={fps},format=yuv420p";
                // Returns the escaped lut3d filter followed by a trailing comma, or an empty
                // string when no LUT file exists, so the result can be prefixed to any chain.
                string LutFirst(string? lut) => !string.IsNullOrEmpty(lut) && File.Exists(lut) ? $"lut3d='{lut.Replace("\\", "/").Replace(":", "\\:")}'," : "";
                // Extras with "scale=" are trusted to output w x h and get only fps and format
                // appended. For example, "scale=2304:1296,crop=1920:1080" becomes that plus
                // ",fps=60,format=yuv420p". Other extras such as "eq=contrast=1.1" run before the
                // full base filter.
                string vfA = LutFirst(lutPath) + (string.IsNullOrEmpty(extraFiltersA) ? baseFilter : (extraFiltersA.Contains("scale=") ? extraFiltersA + toExportRate : extraFiltersA + "," + baseFilter));
                // Side B follows the same rule with its own extras and its own LUT, lutPathB.
                string vfB = LutFirst(lutPathB) + (string.IsNullOrEmpty(extraFiltersB) ? baseFilter : (extraFiltersB.Contains("scale=") ? extraFiltersB + toExportRate : extraFiltersB + "," + baseFilter));

                string x264Tunings = crf <= 10
                    ? "-profile:v high -x264-params aq-mode=3:aq-strength=1.1"
                    : "-profile:v high -tune film -x264-params bframes=4:b-adapt=2:ref=5:me=umh:subme=8:rc-lookahead=60:qcomp=0.75:aq-mode=3:aq-strength=1.1";
                string videoCodec = $"-c:v libx264 -crf {crf} -preset {preset} {x264Tunings}";
                string encOpts = $"{videoCodec} -sws_flags lanczos+accurate_rnd+full_chroma_int+full_chroma_inp -pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -movflags +faststart -c:a aac -b:a {audioBitrateKbps}k -ar 48000 -ac 2";

                // Images are never probed for audio, which saves a HasAudioAsync process for each
                // still input.
                bool isImgA = SupportedVideoFormats.IsImageFile(inputA);
                bool isImgB = SupportedVideoFormats.IsImageFile(inputB);

                // The two audio probes run one after the other, each starting its own ffmpeg
                // process.
                bool hasAudioA = !isImgA && await HasAudioAsync(inputA);
                bool hasAudioB = !isImgB && await HasAudioAsync(inputB);

                // offset=0 starts the transition on the first frame. Both inputs are trimmed to
                // duration, so the whole segment is the transition. xfade stamps its last frame
                // one frame late, so the frames are renumbered to keep duration × fps of them.
                string xfadeName = MapToFFmpegTransition(transitionType);

                // Build filter complex
                // [0:v] and [1:v]
                string filterComplex = $"[0:v]{vfA}[v0];" +
                                       $"[1:v]{vfB}[v1];" +
                                       $"[v0][v1]xfade=transition={xfadeName}:duration={duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}:offset=0,setpts=N/({fps}*TB),format=yuv420p[vout]";

                // Every branch below adds an [aout] label, so the audio map always points at a
                // filter output.
                string audioMap;
                // With audio on both sides, acrossfade overlaps the two trimmed streams fully.
                // Output length is A plus B minus d, which equals duration when both inputs last
                // duration seconds.
                if (hasAudioA && hasAudioB)
                {
                    filterComplex += $";[0:a]aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo,adelay=0|0[a0];[1:a]aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo,adelay=0|0[a1];[a0][a1]acrossfade=d={duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}[aout]";
                    audioMap = "[aout]";
                }
                else if (hasAudioA)
                {
                    // With audio only on A, that audio fades out across the whole segment,
                    // starting at time 0.
                    filterComplex += $";[0:a]aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo,afade=t=out:st=0:d={duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}[aout]";
                    audioMap = "[aout]";
                }
                else if (hasAudioB)
                {
                    // With audio only on B, that audio fades in from sample 0 across the whole
                    // segment.
                    filterComplex += $";[1:a]aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo,afade=t=in:ss=0:d={duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}[aout]";
                    audioMap = "[aout]";
                }
                else
                {
                    // Silence track
                    filterComplex += $";anullsrc=channel_layout=stereo:sample_rate=48000,atrim=duration={duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}[aout]";
                    // Generated silence is trimmed to duration, so the audio matches the video
                    // length.
                    audioMap = "[aout]";
                }

                // Input files
                // Use -ss to seek per input file rather than seeking in the global timeline (since each clip provides its own path)
                string inputsCmd = isImgA ? $"-loop 1 -framerate {fps} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputA}\"" : $"-ss {startA.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputA}\"";
                // Still images loop at fps for duration seconds; videos are seeked per input with
                // -ss and limited with -t, so A starts at startA and B at startB.
                string inputsCmd2 = isImgB ? $"-loop 1 -framerate {fps} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputB}\"" : $"-ss {startB.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{inputB}\"";
                
                // Both inputs come before -filter_complex, so [0:…] always refers to A and [1:…]
                // to B.
                string args = $"{inputsCmd} {inputsCmd2} " +
                              $"-filter_complex \"{filterComplex}\" -map \"[vout]\" -map \"{audioMap}\" {encOpts} \"{outputPath}\" -y";

                // Progress goes to stderr, where the reader below turns out_time values into a
                // percentage of duration.
                args += $" -progress pipe:2 -nostats";

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                string stderrOutput = "";
                int exitCode = -1;
                progress?.Report(0);

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var stderrLines = new System.Text.StringBuilder();
                        // Same stderr reader as the other renderers: it keeps the full log and
                        // reports progress clamped to 99.
                        var progressTask = Task.Run(async () =>
                        {
                            while (!process.StandardError.EndOfStream)
                            {
                                var line = await process.StandardError.ReadLineAsync();
                                if (line != null)
                                {
                                    stderrLines.AppendLine(line);
                                    double? sec = ParseFFmpegProgressSeconds(line);
                                    if (sec.HasValue && duration > 0)
                                    {
                                        double pct = Math.Clamp((sec.Value / duration) * 100.0, 0, 99);
                                        progress?.Report(pct);
                                    }
                                }
                            }
                        });

                        await process.WaitForExitAsync();
                        await progressTask;
                        exitCode = process.ExitCode;
                        stderrOutput = stderrLines.ToString();
                    }
                }

                progress?.Report(100);
                // Success needs exit code 0 and a non-empty output file; otherwise stderr or a
                // fixed message is returned.
                return exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? FFmpegResult.CreateSuccess() : FFmpegResult.CreateError(string.IsNullOrWhiteSpace(stderrOutput) ? "Failed to render transition segment." : stderrOutput);
            }
            catch (Exception ex) { return FFmpegResult.CreateError(ex.Message); }
        }
        #endregion

        #region Proxy Video Generation

        /// <summary>
        /// Gets the proxy video path for a given source file in AppData.
        /// </summary>
        public static string GetProxyPathForFile(string filePath)
        {
            // Proxies live in Roaming ApplicationData\PX Recoder\Proxies, named by GetFilePathHash
            // plus ".mp4".
            string proxyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder", "Proxies");
            // The hash covers size and last-write time when the file exists, so editing the source
            // gives it a new proxy name, and the old proxy stays on disk.
            string hash = GetFilePathHash(filePath);
            return Path.Combine(proxyDir, hash + ".mp4");
        }

        /// <summary>
        /// Returns the proxy path only when a proxy file larger than 1024 bytes exists; its
        /// duration is not checked here.
        /// </summary>
        public static string? GetProxyPathIfExists(string filePath)
        {
            try
            {
                // Blank paths return null before any hashing or disk access.
                if (string.IsNullOrWhiteSpace(filePath)) return null;
                string expectedProxyPath = GetProxyPathForFile(filePath);
                if (File.Exists(expectedProxyPath))
                {
                    var info = new FileInfo(expectedProxyPath);
                    // Files of 1024 bytes or less are ignored, so a truncated or just-created
                    // proxy is not used for decoding.
                    if (info.Length > 1024) return expectedProxyPath;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Computes the proxy location for filePath and hands both paths to the deduplicating
        /// GetOrCreateProxyAsync.
        /// </summary>
        public static Task<string?> GetOrCreateProxyForFileAsync(string filePath)
        {
            string outputPath = GetProxyPathForFile(filePath);
            return GetOrCreateProxyAsync(filePath, outputPath);
        }

        /// <summary>
        /// Extracts a single thumbnail frame at a specific timecode using FFmpeg.
        /// </summary>
        public static async Task<string?> GenerateThumbnailAtTimeAsync(string inputPath, string outputPath, double timeSeconds, int width = 320)
        {
            // Writes one frame at timeSeconds, scaled to width pixels wide with the aspect ratio
            // kept, and returns the path or null. It shares the two-slot thumbnail semaphore with
            // the strip generator.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return null;

            // Acquired before try, so Release in finally pairs with a successful wait.
            await _thumbnailSemaphore.WaitAsync();
            try
            {
                // Use the fast-decoding proxy video if available to drastically accelerate seek speed
                string decodePath = width < 1280 ? (GetProxyPathIfExists(inputPath) ?? inputPath) : inputPath;

                // -ss before -i seeks the input, and scale=width:-1 picks the height from the
                // aspect ratio.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-threads 2 -ss {timeSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{decodePath}\" -vframes 1 -vf \"scale={width}:-1\" -q:v 2 \"{outputPath}\" -y",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        await process.WaitForExitAsync();
                    }
                }

                // The file's presence alone decides the result; the exit code is not read.
                return File.Exists(outputPath) ? outputPath : null;
            }
            catch { return null; }
            finally
            {
                _thumbnailSemaphore.Release();
            }
        }

        /// <summary>
        /// Extracts multiple evenly-spaced thumbnail frames in a single FFmpeg pass and tiles them side-by-side.
        /// Solves the CPU/IO overhead of making dozens of file reads.
        /// </summary>
        public static async Task<string?> GenerateThumbnailStripAsync(string inputPath, string outputPath, double startOffset, double duration, int count, int thumbWidth)
        {
            // Renders count frames spread evenly across the window from startOffset to startOffset
            // plus duration, tiled left to right into one image, with a single ffmpeg run.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return null;
            // A count below one would give an empty tile grid, so it returns null before any work.
            if (count < 1) return null;

            await _thumbnailSemaphore.WaitAsync();
            try
            {
                // The strip always prefers the 640-pixel proxy when one exists, whatever
                // thumbWidth is.
                string decodePath = GetProxyPathIfExists(inputPath) ?? inputPath;
                // Sample decimals set in ffmpeg fractional rat form "num/den" at 100000 precision boost:
                int num = (int)Math.Round(count * 100000.0);
                // The sampling rate count/duration is written as an exact fraction. Both values
                // are scaled by 100000 and rounded so that fractional durations become whole
                // numbers.
                int den = (int)Math.Round(duration * 100000.0);
                
                // Dividing by the GCD shrinks the fraction. count 10 over 5.0 seconds gives
                // 1000000/500000, then 2/1; count 4 over 7.5 seconds gives 400000/750000, then
                // 8/15.
                int g = Gcd(num, den);
                num /= g;
                den /= g;
                string rateExpr = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1}", num, den);

                // The strip's total width is held near 8192 pixels. count 40 at 240 pixels is
                // 9600, so thumbWidth becomes 204, for 8160 in total.
                if (count * thumbWidth > 8192)
                {
                    // The 32-pixel floor wins for counts above 256, so very long strips can still
                    // exceed 8192 pixels.
                    thumbWidth = Math.Max(32, 8192 / count);
                }

                // The fps filter picks the frames, scale with -2 keeps an even height, and tile
                // arranges count frames in one row. -an and -sn skip audio and subtitles, and
                // -frames:v 1 writes only the tiled image.
                string args = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "-threads 0 -flags2 fast -an -sn -ss {0:F3} -i \"{1}\" -t {2:F3} -vf \"fps={3},scale={4}:-2:flags=fast_bilinear,tile={5}x1\" -frames:v 1 \"{6}\" -y",
                    startOffset, decodePath, duration, rateExpr, thumbWidth, count, outputPath
                );

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                int exitCode = -1;
                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        await process.WaitForExitAsync();
                        exitCode = process.ExitCode;
                    }
                }

                // Unlike the single thumbnail, this also requires exit code 0 and a non-empty
                // file.
                return exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? outputPath : null;
            }
            catch { return null; }
            finally
            {
                _thumbnailSemaphore.Release();
            }
        }

        /// <summary>
        /// Euclid's algorithm. For example, Gcd(1000000, 500000) takes one step and returns 500000,
        /// and Gcd(a, 0) returns a.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            // Each step replaces the pair (a, b) with (b, a mod b) until the remainder is zero.
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// Generates multiple thumbnails from a video file evenly distributed across a specific range.
        /// </summary>
        public static async Task<List<string>> GenerateThumbnailsBatchAsync(string inputPath, string outputDir, double offset, double duration, int count, int width = 160)
        {
            // Frames are made one at a time through GenerateThumbnailAtTimeAsync, so each still
            // waits on the thumbnail semaphore.
            var results = new List<string>();
            // The output folder is created when missing; CreateDirectory also builds any missing
            // parent folders.
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // The range is split into count + 1 steps and frames start at offset itself. With
            // duration 10 and count 4, the step is 2 and times are offset plus 0, 2, 4 and 6.
            double step = duration / (count + 1);
            for (int i = 0; i < count; i++)
            {
                // The last frame falls one step plus a fraction before the end of the range, never
                // on it.
                double time = offset + (i * step);
                // Names are zero-padded to four digits, such as thumb_0003.jpg, so they sort in
                // time order.
                string thumbPath = Path.Combine(outputDir, $"thumb_{i:D4}.jpg");
                string? result = await GenerateThumbnailAtTimeAsync(inputPath, thumbPath, time, width);
                // Failed frames are skipped, so the list can be shorter than count and its file
                // numbers can have gaps.
                if (result != null) results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// Computes a unique hash for a file path + size + modified date to cache proxy files properly.
        /// </summary>
        public static string GetFilePathHash(string filePath)
        {
            // Falls back to the bare path when the file is missing or its details cannot be read.
            string cacheKey = filePath;
            try
            {
                var info = new FileInfo(filePath);
                if (info.Exists)
                {
                    // Example key: "C:\v\a.mp4|104857600|638000000000000000". A change in size or
                    // write time gives a different hash.
                    cacheKey = filePath + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                }
            }
            catch { }

            // MD5 is used only to turn the key into a fixed-length file name: 16 bytes become 32
            // lowercase hex characters.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(cacheKey);
                var hashBytes = md5.ComputeHash(bytes);
                var sb = new System.Text.StringBuilder(hashBytes.Length * 2);
                // Path text is hashed as given, so "C:\A.mp4" and "c:\a.mp4" get different proxy
                // names.
                foreach (var b in hashBytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Retrieves or runs a deduplicated background task to generate low-res proxy videos.
        /// </summary>
        public static Task<string?> GetOrCreateProxyAsync(string inputPath, string outputPath)
        {
            // Concurrent requests for the same inputPath share one task, keyed case-sensitively.
            // The outputPath of the caller whose task was stored is the one used.
            return _activeProxyTasks.GetOrAdd(inputPath, key =>
            {
                // The work runs on the thread pool, and the stored Task is what every concurrent
                // caller awaits.
                return Task.Run(async () =>
                {
                    try
                    {
                        // An existing proxy is reused only if its probed duration is positive;
                        // otherwise it is deleted and re-encoded.
                        if (File.Exists(outputPath))
                        {
                            // This probe goes through GetVideoInfoAsync, so a valid proxy's
                            // metadata is cached after the first check.
                            double probed = await GetDurationSecondsAsync(outputPath);
                            if (probed > 0.0)
                            {
                                return outputPath;
                            }
                            else
                            {
                                // A failed delete is ignored; GenerateProxyVideoAsync later moves
                                // its finished file over this one with overwrite.
                                try { File.Delete(outputPath); } catch { }
                            }
                        }
                        // key is the inputPath that GetOrAdd was called with.
                        return await GenerateProxyVideoAsync(key, outputPath);
                    }
                    catch { return null; }
                    finally
                    {
                        // The entry is removed when the task finishes, so the map holds only jobs
                        // in progress, and a later call checks the disk again.
                        _activeProxyTasks.TryRemove(key, out _);
                    }
                });
            });
        }

        /// <summary>
        /// Generates a low-res 360p ultra-fast proxy video for high-speed decoding.
        /// </summary>
        public static async Task<string?> GenerateProxyVideoAsync(string inputPath, string outputPath)
        {
            // Encodes a 640-pixel-wide H.264/AAC proxy into a temporary file, checks it with a
            // probe, then moves it over outputPath. Returns outputPath, or null on any failure.
            string? ffmpegPath = GetFFmpegPath();
            if (ffmpegPath == null) return null;

            // Only one proxy encode runs at a time across the process; other requests wait here.
            await _proxySemaphore.WaitAsync();
            try
            {
                // The proxy folder is created on first use.
                string? proxyDir = Path.GetDirectoryName(outputPath);
                if (proxyDir != null && !Directory.Exists(proxyDir))
                    Directory.CreateDirectory(proxyDir);

                // Create a temporary output file path. If the target file is actively locked (e.g. read by preview), 
                // FFmpeg would crash or fail, so we encode to a temporary file, probe it, and ATOMICALLY move it over 
                // the target outputPath. This guarantees outputPath is never left in a corrupted zero-duration state.
                string tmpPath = outputPath + ".tmp.mp4";
                
                // Clean up leftover temp files first
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }

                // The temporary name ends in .mp4 (for example abc.mp4.tmp.mp4) because ffmpeg
                // picks the container format from the file extension.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    // Scale to 640px width (360p aspect-ratio aligned) and audio to 128k AAC for perfect preview scrubbing
                    Arguments = $"-threads 2 -i \"{inputPath}\" -vf \"scale=640:-2,setsar=1\" -c:v libx264 -crf 26 -preset ultrafast -tune fastdecode -movflags +faststart -c:a aac -b:a 128k -y \"{tmpPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                // Stays -1 if Process.Start returns null, which sends the method down the failure
                // path.
                int exitCode = -1;
                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        await process.WaitForExitAsync();
                        exitCode = process.ExitCode;
                    }
                }

                // Verify output of both exit code and probed duration
                if (exitCode != 0 || !File.Exists(tmpPath))
                {
                    // A non-zero exit or a missing file deletes any partial temporary file and
                    // returns null.
                    try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                    return null;
                }

                // The probe uses ffmpeg's Duration line, so an output with no readable duration
                // counts as failed even when ffmpeg exited with 0.
                double probedDuration = await GetDurationSecondsAsync(tmpPath);
                if (probedDuration <= 0.0)
                {
                    // Delete corrupt proxy file immediately to prevent video player black-screen loops
                    try { File.Delete(tmpPath); } catch { }
                    // Null here leaves any earlier file at outputPath untouched.
                    return null;
                }

                // Atomically move the fully-encoded, probe-verified temp file over the target proxy file
                File.Move(tmpPath, outputPath, true);

                // If File.Move throws, for example because the target is open elsewhere, the catch
                // returns null and the temporary file stays until the next attempt deletes it.
                return outputPath;
            }
            catch { return null; }
            finally
            {
                _proxySemaphore.Release();
            }
        }
        /// <summary>
        /// Reports whether fileName exists in any folder of this process's PATH. Unlike FindInPath
        /// it ignores the user and machine scopes, does no trimming and returns only a bool.
        /// </summary>
        private static bool IsInPath(string fileName)
        {
            try
            {
                string? path = Environment.GetEnvironmentVariable("PATH");
                if (path == null) return false;
                // Entries are used exactly as written, so quoted or space-padded entries do not
                // match.
                foreach (string dir in path.Split(Path.PathSeparator))
                {
                    if (File.Exists(Path.Combine(dir, fileName))) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region LUT Generation & Encoder Detection

        /// <summary>
        /// Generates a 33x33x33 linear 3D LUT file incorporating color grading values.
        /// </summary>
        public static void GenerateLutFile(
            double[] hues, double[] sats, double[] brights,
            bool curvesEnabled, bool curvesLuma, bool curvesRed,
            double curveLumaStart, double curveLumaEnd,
            double curveRedStart, double curveRedEnd,
            double wheelIntensity,
            double shR, double shG, double shB, double shLuma,
            double midR, double midG, double midB, double midLuma,
            double tintR, double tintG, double tintB, double tintLuma,
            double offR, double offG, double offB, double offLuma,
            double temp, double tint, double exposure, double contrast, double saturation, double vibrance,
            double highlights, double shadows, double whites, double blacks, double brilliance, double clarity,
            double sharpen, double fade,
            string outputPath)
        {
            // Writes a 33x33x33 .cube-style 3D LUT to outputPath by running every grid colour
            // through a fixed chain of grading steps. Most controls are neutral at 0, but
            // saturation is neutral at 100.
            string? dir = Path.GetDirectoryName(outputPath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // ASCII text with overwrite: the file is replaced on every call.
            using (var sw = new StreamWriter(outputPath, false, System.Text.Encoding.ASCII))
            {
                sw.WriteLine("# Created by PX Recorder LUT Filter");
                // The header gives 33 points per axis, so 35937 lines of RGB triples follow.
                sw.WriteLine($"LUT_3D_SIZE {33}");

                // Resolve LUT points
                for (int b = 0; b < 33; b++)
                {
                    // Blue is the outer loop and red the inner one, so red changes fastest, the
                    // line order the LUT_3D_SIZE format expects.
                    for (int g = 0; g < 33; g++)
                    {
                        for (int r = 0; r < 33; r++)
                        {
                            // Grid indices become 0..1 in steps of 1/32; index 16 is 0.5.
                            double red = r / 32.0;
                            double green = g / 32.0;
                            double blue = b / 32.0;

                            // 1. Apply Curves
                            if (curvesEnabled)
                            {
                                // The luma curve maps 0..1 linearly onto start..end percent. With
                                // start 10 and end 90, v becomes 0.1 + 0.8v, so 1.0 becomes 0.9.
                                if (curvesLuma)
                                {
                                    double lStart = curveLumaStart / 100.0;
                                    double lEnd = curveLumaEnd / 100.0;
                                    red = lStart + red * (lEnd - lStart);
                                    green = lStart + green * (lEnd - lStart);
                                    blue = lStart + blue * (lEnd - lStart);
                                }
                                // The red curve applies after the luma curve, so both stack on
                                // red.
                                if (curvesRed)
                                {
                                    double rStart = curveRedStart / 100.0;
                                    double rEnd = curveRedEnd / 100.0;
                                    red = rStart + red * (rEnd - rStart);
                                }
                                // Clamping happens only when curves are enabled. Otherwise the
                                // grid values are already in 0..1.
                                red = Math.Clamp(red, 0.0, 1.0);
                                green = Math.Clamp(green, 0.0, 1.0);
                                blue = Math.Clamp(blue, 0.0, 1.0);
                            }

                            // 2. Apply Color Wheels (Lift, Color Wheels, Brilliance, Tint)
                            double luma = 0.299 * red + 0.587 * green + 0.114 * blue;
                            // Tone weights from Rec. 601 luma L: shadows (1−L)², highlights L²,
                            // and midtones 2L(1−L), which is what remains. At L = 0.5 they are
                            // 0.25, 0.25 and 0.5.
                            double shadowMask = Math.Clamp((1.0 - luma) * (1.0 - luma), 0.0, 1.0);
                            double hiMask = Math.Clamp(luma * luma, 0.0, 1.0);
                            // The three masks always add up to 1, so a colour pushed equally in
                            // all three zones is shifted by exactly that amount.
                            double midMask = Math.Clamp(1.0 - shadowMask - hiMask, 0.0, 1.0);

                            // Shadows Color & Master Luma
                            double wr = shR + (shLuma / 100.0);
                            double wg = shG + (shLuma / 100.0);
                            double wb = shB + (shLuma / 100.0);

                            // Midtones Color & Master Luma
                            double mr = midR + (midLuma / 100.0);
                            double mg = midG + (midLuma / 100.0);
                            double mb = midB + (midLuma / 100.0);

                            // Highlights Tint & Master Luma
                            double hr = tintR + (tintLuma / 100.0);
                            double hg = tintG + (tintLuma / 100.0);
                            double hb = tintB + (tintLuma / 100.0);

                            // Offset Color & Master Luma
                            double of_r = offR + (offLuma / 100.0);
                            double of_g = offG + (offLuma / 100.0);
                            double of_b = offB + (offLuma / 100.0);

                            // Each zone's colour, plus its luma divided by 100, is weighted by its
                            // mask; the offset wheel adds to every tone.
                            double finalOffR = wr * shadowMask + mr * midMask + hr * hiMask + of_r;
                            double finalOffG = wg * shadowMask + mg * midMask + hg * hiMask + of_g;
                            double finalOffB = wb * shadowMask + mb * midMask + hb * hiMask + of_b;

                            // wheelIntensity is a percentage, so 0 turns off all wheel shifts and
                            // 100 applies them in full.
                            red = Math.Clamp(red + finalOffR * (wheelIntensity / 100.0), 0.0, 1.0);
                            green = Math.Clamp(green + finalOffG * (wheelIntensity / 100.0), 0.0, 1.0);
                            blue = Math.Clamp(blue + finalOffB * (wheelIntensity / 100.0), 0.0, 1.0);

                            // 3. Apply Exposure
                            if (Math.Abs(exposure) > 0.0001)
                            {
                                // Positive exposure blends toward white: amount = exposure / 5 ×
                                // 0.6, capped at 0.6. At exposure 5, 0.5 becomes 0.8.
                                if (exposure > 0)
                                {
                                    double amount = Math.Min(0.6, (exposure / 5.0) * 0.6);
                                    red = (red * (1.0 - amount)) + amount;
                                    green = (green * (1.0 - amount)) + amount;
                                    blue = (blue * (1.0 - amount)) + amount;
                                }
                                else
                                {
                                    // Negative exposure scales down by up to 0.8. Exposure −2.5
                                    // gives an amount of 0.4, so 0.5 becomes 0.3.
                                    double amount = Math.Min(0.8, (Math.Abs(exposure) / 5.0) * 0.8);
                                    red = red * (1.0 - amount);
                                    green = green * (1.0 - amount);
                                    blue = blue * (1.0 - amount);
                                }
                            }

                            // 4. Apply Temp & Tint [-100, 100]
                            if (Math.Abs(temp) > 0.0001 || Math.Abs(tint) > 0.0001)
                            {
                                // Temperature and tint shift a mid-grey target on a 0..255 scale,
                                // and the pixel is then blended toward it.
                                double targetR = 128.0;
                                double targetG = 128.0;
                                double targetB = 128.0;

                                if (temp > 0)
                                {
                                    // Temperature 50 moves the target to R 238, G 183, B 78, a
                                    // warm colour.
                                    targetR = Math.Clamp(targetR + temp * 2.2, 0, 255);
                                    targetG = Math.Clamp(targetG + temp * 1.1, 0, 255);
                                    targetB = Math.Clamp(targetB - temp * 1.0, 0, 255);
                                }
                                else if (temp < 0)
                                {
                                    targetB = Math.Clamp(targetB + Math.Abs(temp) * 2.2, 0, 255);
                                    targetG = Math.Clamp(targetG + Math.Abs(temp) * 0.8, 0, 255);
                                    targetR = Math.Clamp(targetR - Math.Abs(temp) * 1.0, 0, 255);
                                }

                                // Tint is applied after temperature to the same target, so both
                                // combine.
                                if (tint > 0)
                                {
                                    targetR = Math.Clamp(targetR + tint * 1.6, 0, 255);
                                    targetB = Math.Clamp(targetB + tint * 1.6, 0, 255);
                                    targetG = Math.Clamp(targetG - tint * 1.1, 0, 255);
                                }
                                else if (tint < 0)
                                {
                                    // Negative tint pushes the target toward green.
                                    targetG = Math.Clamp(targetG + Math.Abs(tint) * 1.9, 0, 255);
                                    targetR = Math.Clamp(targetR - Math.Abs(tint) * 0.85, 0, 255);
                                    targetB = Math.Clamp(targetB - Math.Abs(tint) * 0.85, 0, 255);
                                }

                                // Blend weight = larger magnitude / 100 × 0.6. Temperature 50
                                // gives 0.3; the 0.72 cap is reached only at 120, beyond the ±100
                                // range.
                                double mix = Math.Clamp((Math.Max(Math.Abs(temp), Math.Abs(tint)) / 100.0) * 0.6, 0, 0.72);
                                // With mix 0.3, red becomes 0.7 × red + 0.3 × targetR / 255.
                                red = red * (1.0 - mix) + (targetR / 255.0) * mix;
                                green = green * (1.0 - mix) + (targetG / 255.0) * mix;
                                blue = blue * (1.0 - mix) + (targetB / 255.0) * mix;
                            }

                            // 5. Apply Contrast
                            if (Math.Abs(contrast) > 0.0001)
                            {
                                // Contrast pivots around 0.5 with factor 1 + contrast / 100. At
                                // 50, 0.7 becomes 0.8; at −100, every value becomes 0.5.
                                double cf = 1.0 + contrast / 100.0;
                                red = Math.Clamp((red - 0.5) * cf + 0.5, 0, 1);
                                green = Math.Clamp((green - 0.5) * cf + 0.5, 0, 1);
                                blue = Math.Clamp((blue - 0.5) * cf + 0.5, 0, 1);
                            }

                            // 6. Apply Saturation & Vibrance
                            if (Math.Abs(saturation - 100.0) > 0.0001)
                            {
                                // A factor of saturation / 100 scales each channel's distance from
                                // luma: 0 gives grey and 200 doubles the spread.
                                double sf = saturation / 100.0;
                                double lum = 0.299 * red + 0.587 * green + 0.114 * blue;
                                red = Math.Clamp(lum + (red - lum) * sf, 0, 1);
                                green = Math.Clamp(lum + (green - lum) * sf, 0, 1);
                                blue = Math.Clamp(lum + (blue - lum) * sf, 0, 1);
                            }

                            if (Math.Abs(vibrance) > 0.0001)
                            {
                                // Vibrance scales by 1 − (max − min), so muted colours gain more
                                // than vivid ones.
                                double vibF = vibrance / 100.0;
                                double maxC = Math.Max(red, Math.Max(green, blue));
                                double minC = Math.Min(red, Math.Min(green, blue));
                                double satCur = maxC - minC;
                                // For vibrance 50 and the pixel (0.6, 0.5, 0.4), the spread is
                                // 0.2, so appliedV is 0.4.
                                double appliedV = vibF * (1.0 - satCur);
                                double lum = 0.299 * red + 0.587 * green + 0.114 * blue;
                                red = Math.Clamp(red + (red - lum) * appliedV, 0, 1);
                                green = Math.Clamp(green + (green - lum) * appliedV, 0, 1);
                                blue = Math.Clamp(blue + (blue - lum) * appliedV, 0, 1);
                            }

                            // 7. Edit Settings (Lightroom)
                            if (highlights > 0.0001)
                            {
                                // These tone sliders blend the whole colour toward a constant with
                                // a capped weight, and they use no luma mask, so every tone moves.
                                // Positive highlights blend toward white by up to 0.35.
                                double amount = Math.Min(0.35, (highlights / 100.0) * 0.35);
                                red = red * (1.0 - amount) + 1.0 * amount;
                                green = green * (1.0 - amount) + 1.0 * amount;
                                blue = blue * (1.0 - amount) + 1.0 * amount;
                            }
                            else if (highlights < -0.0001)
                            {
                                double amount = Math.Min(0.4, (Math.Abs(highlights) / 100.0) * 0.4);
                                red = red * (1.0 - amount);
                                green = green * (1.0 - amount);
                                blue = blue * (1.0 - amount);
                            }

                            // Positive shadows blend toward a light grey (0.784) by up to 0.30.
                            if (shadows > 0.0001)
                            {
                                double amount = Math.Min(0.30, (shadows / 100.0) * 0.30);
                                // Each blend here is a convex mix of values in 0..1, so results
                                // stay within 0..1 without clamping.
                                red = red * (1.0 - amount) + 0.784 * amount;
                                green = green * (1.0 - amount) + 0.784 * amount;
                                blue = blue * (1.0 - amount) + 0.784 * amount;
                            }
                            else if (shadows < -0.0001)
                            {
                                // Negative shadows blend toward a near-black (0.059) by up to 0.5.
                                double amount = Math.Min(0.5, (Math.Abs(shadows) / 100.0) * 0.5);
                                red = red * (1.0 - amount) + 0.059 * amount;
                                green = green * (1.0 - amount) + 0.059 * amount;
                                blue = blue * (1.0 - amount) + 0.059 * amount;
                            }

                            // Positive whites blend toward white by up to 0.4; negative whites
                            // scale down by up to 0.45.
                            if (whites > 0.0001)
                            {
                                double amount = Math.Min(0.4, (whites / 100.0) * 0.4);
                                red = red * (1.0 - amount) + 1.0 * amount;
                                green = green * (1.0 - amount) + 1.0 * amount;
                                blue = blue * (1.0 - amount) + 1.0 * amount;
                            }
                            else if (whites < -0.0001)
                            {
                                double amount = Math.Min(0.45, (Math.Abs(whites) / 100.0) * 0.45);
                                red = red * (1.0 - amount);
                                green = green * (1.0 - amount);
                                blue = blue * (1.0 - amount);
                            }

                            // Positive blacks lift toward 0.157 by up to 0.35; negative blacks
                            // scale down by up to 0.55.
                            if (blacks > 0.0001)
                            {
                                double amount = Math.Min(0.35, (blacks / 100.0) * 0.35);
                                red = red * (1.0 - amount) + 0.157 * amount;
                                green = green * (1.0 - amount) + 0.157 * amount;
                                blue = blue * (1.0 - amount) + 0.157 * amount;
                            }
                            else if (blacks < -0.0001)
                            {
                                double amount = Math.Min(0.55, (Math.Abs(blacks) / 100.0) * 0.55);
                                red = red * (1.0 - amount);
                                green = green * (1.0 - amount);
                                blue = blue * (1.0 - amount);
                            }

                            // Positive brilliance blends toward a warm white (1, 0.961, 0.902) by
                            // up to 0.25.
                            if (brilliance > 0.0001)
                            {
                                double amount = Math.Min(0.25, (brilliance / 100.0) * 0.25);
                                red = red * (1.0 - amount) + 1.0 * amount;
                                green = green * (1.0 - amount) + 0.961 * amount;
                                blue = blue * (1.0 - amount) + 0.902 * amount;
                            }
                            else if (brilliance < -0.0001)
                            {
                                // Negative brilliance blends toward a dark blue-grey by up to 0.4.
                                double amount = Math.Min(0.4, (Math.Abs(brilliance) / 100.0) * 0.4);
                                red = red * (1.0 - amount) + 0.078 * amount;
                                green = green * (1.0 - amount) + 0.078 * amount;
                                blue = blue * (1.0 - amount) + 0.098 * amount;
                            }

                            // Clarity adds amount × sin(πv), which is zero at 0 and 1 and largest
                            // at 0.5. Clarity 100 adds 0.15 to a 0.5 value.
                            if (Math.Abs(clarity) > 0.0001)
                            {
                                // Clarity has no cap, so values beyond ±100 scale further, with
                                // the result clamped.
                                double amount = (clarity / 100.0) * 0.15;
                                red = Math.Clamp(red + amount * Math.Sin(red * 3.141592653589793), 0, 1);
                                green = Math.Clamp(green + amount * Math.Sin(green * 3.141592653589793), 0, 1);
                                blue = Math.Clamp(blue + amount * Math.Sin(blue * 3.141592653589793), 0, 1);
                            }

                            // Sharpen blends toward white by up to 0.12; only positive values have
                            // an effect.
                            if (sharpen > 0.0001)
                            {
                                double amount = Math.Min(0.12, (sharpen / 100.0) * 0.12);
                                red = red * (1.0 - amount) + 1.0 * amount;
                                green = green * (1.0 - amount) + 1.0 * amount;
                                blue = blue * (1.0 - amount) + 1.0 * amount;
                            }

                            // Fade blends toward a dark grey (0.235) by up to 0.45, lifting blacks
                            // and lowering whites.
                            if (fade > 0.0001)
                            {
                                double amount = Math.Min(0.45, (fade / 100.0) * 0.45);
                                red = red * (1.0 - amount) + 0.235 * amount;
                                green = green * (1.0 - amount) + 0.235 * amount;
                                blue = blue * (1.0 - amount) + 0.235 * amount;
                            }

                            // 8. Apply HSL (Hue, Saturation, Luminance) Targeted Adjustments
                            RgbToHsl(red, green, blue, out double h, out double s, out double l);
                            
                            // Per-hue adjustments are interpolated from eight anchors. Greys get
                            // hue 0 from RgbToHsl, so they take the first anchor's values.
                            GetHslAdjustments(h, hues, sats, brights, out double dH, out double dS, out double dB);
                            
                            // Adds the hue shift in degrees.
                            double hF = h + dH;
                            // Wraps the hue into 0..360: 350 + 20 becomes 10, and −10 becomes 350.
                            hF -= 360.0 * Math.Floor(hF / 360.0);
                            
                            // Negative dS scales saturation toward 0 and positive dS moves it
                            // toward 1. With s = 0.4, dS −50 gives 0.2 and dS 50 gives 0.7.
                            double sF;
                            if (dS < 0)
                                sF = s * (1.0 + dS / 100.0);
                            else
                                sF = s + (1.0 - s) * (dS / 100.0);
                            sF = Math.Clamp(sF, 0, 1);

                            // Lightness follows the same rule as saturation. dB −100 gives black
                            // and dB 100 gives white.
                            double lF;
                            if (dB < 0)
                                lF = l * (1.0 + dB / 100.0);
                            else
                                lF = l + (1.0 - l) * (dB / 100.0);
                            lF = Math.Clamp(lF, 0, 1);

                            // HslToRgb divides hue by 360 itself, so hF stays in degrees.
                            HslToRgb(hF, sF, lF, out double rOut, out double gOut, out double bOut);

                            // Six fixed decimals with the invariant culture, so a decimal comma
                            // never appears in the file.
                            sw.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F6} {1:F6} {2:F6}", rOut, gOut, bOut));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Standard RGB to HSL conversion: inputs 0..1, hue in degrees 0..360, saturation and
        /// lightness 0..1. Red (1, 0, 0) gives h 0, s 1, l 0.5.
        /// </summary>
        private static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
        {
            double min = Math.Min(r, Math.Min(g, b));
            double max = Math.Max(r, Math.Max(g, b));
            double delta = max - min;

            h = 0;
            s = 0;
            // Lightness is the midpoint of the largest and smallest channel.
            l = (max + min) / 2.0;

            if (delta > 0)
            {
                // The saturation formula depends on which half of the lightness range the colour
                // is in, which keeps s within 0..1.
                if (l < 0.5)
                    s = delta / (max + min);
                else
                    s = delta / (2.0 - max - min);

                // Hue is measured from the largest channel, in sixths of a turn. For blue (0, 0,
                // 1) it is 4, so 4 / 6 × 360 = 240 degrees.
                if (r == max)
                    h = (g - b) / delta + (g < b ? 6.0 : 0.0);
                else if (g == max)
                    h = (b - r) / delta + 2.0;
                else
                    h = (r - g) / delta + 4.0;

                // Converts sixths into a fraction of a full turn before the scaling to degrees
                // below.
                h /= 6.0;
            }
            // For greys (delta 0), h stays 0 and s stays 0.
            h *= 360.0;
        }

        /// <summary>
        /// Returns one channel of HSL to RGB conversion for a hue position t in turns, with p and q
        /// as the low and high channel levels.
        /// </summary>
        private static double HueToRgb(double p, double q, double t)
        {
            // t is wrapped into 0..1 once, enough for the ±1/3 offsets HslToRgb adds.
            if (t < 0) t += 1.0;
            if (t > 1) t -= 1.0;
            // The four ranges form a trapezoid: rising in the first sixth, flat at q until one
            // half, falling until two thirds, then flat at p.
            if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
            return p;
        }

        /// <summary>
        /// Inverse of RgbToHsl, taking hue in degrees. Hue 120, s 1, l 0.5 gives pure green (0, 1,
        /// 0).
        /// </summary>
        private static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
        {
            h /= 360.0;

            // With zero saturation, every channel equals the lightness.
            if (s == 0.0)
            {
                r = g = b = l;
            }
            else
            {
                // q is the brightest channel level and p = 2l − q the darkest; the three channels
                // are sampled a third of a turn apart.
                double q = l < 0.5 ? l * (1.0 + s) : l + s - l * s;
                double p = 2.0 * l - q;

                r = HueToRgb(p, q, h + 1.0 / 3.0);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3.0);
            }
        }

        /// <summary>
        /// Interpolates hue, saturation and brightness deltas between eight hue anchors at 0, 30,
        /// 60, 120, 180, 240, 275 and 315 degrees, wrapping from 315 back to anchor 0. Each array
        /// needs at least eight entries.
        /// </summary>
        private static void GetHslAdjustments(double h, double[] hues, double[] sats, double[] brights, out double dH, out double dS, out double dB)
        {
            // Anchors are unevenly spaced: 30-degree bands first, then 60, 35, 40 and a 45-degree
            // wrap band. Hue 90 lies halfway between anchors 2 and 3.
            if (h < 30)
            {
                double t = h / 30.0;
                dH = Lerp(hues[0], hues[1], t);
                dS = Lerp(sats[0], sats[1], t);
                dB = Lerp(brights[0], brights[1], t);
            }
            else if (h < 60)
            {
                double t = (h - 30.0) / 30.0;
                dH = Lerp(hues[1], hues[2], t);
                dS = Lerp(sats[1], sats[2], t);
                dB = Lerp(brights[1], brights[2], t);
            }
            else if (h < 120)
            {
                double t = (h - 60.0) / 60.0;
                dH = Lerp(hues[2], hues[3], t);
                dS = Lerp(sats[2], sats[3], t);
                dB = Lerp(brights[2], brights[3], t);
            }
            else if (h < 180)
            {
                double t = (h - 120.0) / 60.0;
                dH = Lerp(hues[3], hues[4], t);
                dS = Lerp(sats[3], sats[4], t);
                dB = Lerp(brights[3], brights[4], t);
            }
            else if (h < 240)
            {
                double t = (h - 180.0) / 60.0;
                dH = Lerp(hues[4], hues[5], t);
                dS = Lerp(sats[4], sats[5], t);
                dB = Lerp(brights[4], brights[5], t);
            }
            else if (h < 275)
            {
                // The 240 to 275 band is 35 degrees wide, so hue 257.5 gives t 0.5.
                double t = (h - 240.0) / 35.0;
                dH = Lerp(hues[5], hues[6], t);
                dS = Lerp(sats[5], sats[6], t);
                dB = Lerp(brights[5], brights[6], t);
            }
            else if (h < 315)
            {
                double t = (h - 275.0) / 40.0;
                dH = Lerp(hues[6], hues[7], t);
                dS = Lerp(sats[6], sats[7], t);
                dB = Lerp(brights[6], brights[7], t);
            }
            else
            {
                // The last band blends anchor 7 back into anchor 0, so hue 360 lands on anchor 0,
                // the same as hue 0.
                double t = (h - 315.0) / 45.0;
                dH = Lerp(hues[7], hues[0], t);
                dS = Lerp(sats[7], sats[0], t);
                dB = Lerp(brights[7], brights[0], t);
            }
        }

        /// <summary>
        /// Linear blend: t 0 returns a and t 1 returns b.
        /// </summary>
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }


        /// <summary>
        /// Returns a list of available hardware-accelerated video encoders detected on this system.
        /// </summary>
        public static List<string> GetAvailableVideoEncoders()
        {
            // Once a full test run has succeeded, the same list object is returned on every call,
            // without copying.
            if (_hasCheckedEncoders) return _availableEncoders;

            string? ffmpegPath = GetFFmpegPath();
            // Without ffmpeg, the default list is returned and the flag stays false, so a later
            // call retests.
            if (string.IsNullOrEmpty(ffmpegPath)) return _availableEncoders;

            try
            {
                // libx264 is always first; hardware encoders are added after it only if they pass
                // a test encode.
                var encoders = new List<string> { "libx264" };

                // Test if NVIDIA GPU encoder (NVENC) can run successfully by running a quick test
                if (CanEncoderRun(ffmpegPath, "h264_nvenc"))
                {
                    encoders.Add("h264_nvenc");
                }
                
                // Test AMD GPU encoder (AMF)
                if (CanEncoderRun(ffmpegPath, "h264_amf"))
                {
                    encoders.Add("h264_amf");
                }
                
                // Test Intel GPU encoder (QSV)
                if (CanEncoderRun(ffmpegPath, "h264_qsv"))
                {
                    encoders.Add("h264_qsv");
                }
                
                // Test Microsoft Media Foundation encoder
                if (CanEncoderRun(ffmpegPath, "h264_mf"))
                {
                    encoders.Add("h264_mf");
                }

                // The new list replaces the old one instead of changing it, so a list returned
                // earlier is not modified.
                _availableEncoders = encoders;
                _hasCheckedEncoders = true;
            }
            catch
            {
                // After an exception the flag stays false, so the next call runs the tests again.
                _availableEncoders = new List<string> { "libx264" };
            }

            // The calls to CanEncoderRun block the calling thread for up to four seconds each.
            return _availableEncoders;
        }

        /// <summary>
        /// Encodes one 64x64 black frame with the named encoder to the null muxer. Exit code 0
        /// within four seconds means the encoder exists and the hardware can run it.
        /// </summary>
        private static bool CanEncoderRun(string ffmpegPath, string encoder)
        {
            try
            {
                // Run a very quick null frame encoding test to see if the encoder is available and the GPU supports it
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-f lavfi -i color=c=black:s=64x64:r=1 -c:v {encoder} -frames:v 1 -f null -",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    // A null process counts as the encoder being unavailable.
                    if (process == null) return false;
                    // Wait up to 4 seconds for the test encoder
                    if (!process.WaitForExit(4000))
                    {
                        // On timeout the test process is killed so it does not linger, and the
                        // encoder counts as unavailable.
                        try { process.Kill(); } catch { }
                        return false;
                    }
                    // Any non-zero exit, such as a missing driver or an encoder absent from the
                    // build, gives false.
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion

    }
}
