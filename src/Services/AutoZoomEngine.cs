using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PeltaTix.Helpers;
using PeltaTix.Models;

namespace PeltaTix.Services
{
    /// <summary>
    /// One sample of the zoom: the time in recorded seconds, the zoom factor, and the point zoomed
    /// toward as a fraction (0..1) of the captured area.
    /// </summary>
    public readonly record struct ZoomKeyframe(double Time, double Zoom, double CenterX, double CenterY);

    /// <summary>
    /// Cursor-following auto-zoom for a recording. While it runs it watches clicks (a global mouse
    /// hook) and the cursor: a click inside the captured area zooms in toward it, the view then
    /// follows the cursor if asked, and after the idle time without clicks or movement it zooms
    /// back out. The effect sets the easing of each zoom change. The zoom is logged as keyframes,
    /// which ApplyAsync renders onto the finished video.
    /// </summary>
    public class AutoZoomEngine
    {
        private const double LogInterval = 0.1;

        private readonly object _sync = new object();
        private readonly double _areaX, _areaY, _areaW, _areaH;
        private readonly Func<double> _clock;
        private readonly List<ZoomKeyframe> _keyframes = new List<ZoomKeyframe>();

        private double _factor = 1.3;
        private double _speed = 0.16;
        private double _idleResetSeconds = 2.5;
        private bool _followCursor = true;
        private AutoZoomEffect _effect;
        private bool _enabled;

        private double _zoom = 1.0, _fromZoom = 1.0, _targetZoom = 1.0;
        private double _transitionStart, _transitionDuration = 0.75;
        private double _cx = 0.5, _cy = 0.5, _targetCx = 0.5, _targetCy = 0.5;
        private double _lastTime, _lastActivity, _lastCursorX = double.NaN, _lastCursorY = double.NaN;
        private double _lastLogTime = double.NegativeInfinity;
        private ZoomKeyframe? _pending;

        private MouseHookHelper? _mouseHook;
        private Timer? _timer;
        private bool _running;

        /// <summary>When set, a ripple is shown at each click so it is recorded.</summary>
        public bool ShowClickRipple { get; set; }

        /// <param name="clock">Recorded seconds so far, paused time excluded.</param>
        public AutoZoomEngine(double areaX, double areaY, double areaWidth, double areaHeight, Func<double> clock)
        {
            _areaX = areaX;
            _areaY = areaY;
            _areaW = Math.Max(1, areaWidth);
            _areaH = Math.Max(1, areaHeight);
            _clock = clock;
            _keyframes.Add(new ZoomKeyframe(0, 1.0, 0.5, 0.5));
            _lastLogTime = 0;
        }

        /// <summary>
        /// Switching off zooms back out with the current effect; the engine keeps logging so the
        /// way out is recorded too.
        /// </summary>
        public bool IsEnabled
        {
            get { lock (_sync) return _enabled; }
            set
            {
                lock (_sync) _enabled = value;
                if (value && _running) StartMouseHook();
            }
        }

        public IReadOnlyList<ZoomKeyframe> Keyframes
        {
            get { lock (_sync) return _keyframes.ToArray(); }
        }

        /// <summary>True when some part of the recording is zoomed in.</summary>
        public bool HasZoom
        {
            get { lock (_sync) return _keyframes.Exists(k => k.Zoom > 1.001); }
        }

        public void UpdateConfig(double factor, double speed, double idleResetSeconds, bool followCursor, AutoZoomEffect effect)
        {
            lock (_sync)
            {
                _factor = Math.Max(1.0, factor);
                _speed = Math.Clamp(speed, 0.01, 1.0);
                _idleResetSeconds = Math.Max(0.1, idleResetSeconds);
                _followCursor = followCursor;
                _effect = effect;
                if (_targetZoom > 1.0 && _targetZoom != _factor) SetTarget(_factor, _lastTime);
            }
        }

        public void SetEffect(AutoZoomEffect effect)
        {
            lock (_sync) _effect = effect;
        }

        public void Start()
        {
            _running = true;
            if (IsEnabled) StartMouseHook();
            _timer ??= new Timer(_ => Tick(), null, 0, 33);
        }

        public void Stop()
        {
            _running = false;
            _timer?.Dispose();
            _timer = null;
            if (_mouseHook != null)
            {
                var hook = _mouseHook;
                _mouseHook = null;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(hook.Dispose));
            }
            lock (_sync)
            {
                if (_pending.HasValue) _keyframes.Add(_pending.Value);
                _pending = null;
            }
        }

        private void StartMouseHook()
        {
            // The low-level hook needs a thread with a message loop, so it lives on the UI thread.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_mouseHook != null || !_running) return;
                _mouseHook = new MouseHookHelper();
                _mouseHook.MouseClicked += (s, p) =>
                {
                    if (Click(p.X, p.Y, _clock()) && ShowClickRipple) ShowRipple(p.X, p.Y);
                };
                _mouseHook.Start();
            }));
        }

        private void Tick()
        {
            try
            {
                var p = WindowHelper.GetMousePosition();
                Update(_clock(), p.X, p.Y);
            }
            catch { }
        }

        /// <summary>
        /// A click at a screen point (physical pixels). Returns false when the engine is off or the
        /// click is outside the captured area.
        /// </summary>
        public bool Click(double screenX, double screenY, double time)
        {
            lock (_sync)
            {
                if (!_enabled) return false;
                double nx = (screenX - _areaX) / _areaW;
                double ny = (screenY - _areaY) / _areaH;
                if (nx < 0 || nx > 1 || ny < 0 || ny > 1) return false;

                _lastActivity = time;
                _targetCx = nx;
                _targetCy = ny;
                if (_zoom <= 1.001)
                {
                    // Zooming in from the full view starts at the click, not at the old center.
                    _cx = nx;
                    _cy = ny;
                }
                if (_targetZoom != _factor) SetTarget(_factor, time);
                return true;
            }
        }

        /// <summary>
        /// Advances the zoom to the given time with the cursor at a screen point (physical pixels)
        /// and logs it.
        /// </summary>
        public void Update(double time, double cursorX, double cursorY)
        {
            lock (_sync)
            {
                double dt = Math.Max(0, time - _lastTime);
                _lastTime = time;

                bool moved = !double.IsNaN(_lastCursorX) && (Math.Abs(cursorX - _lastCursorX) > 2 || Math.Abs(cursorY - _lastCursorY) > 2);
                _lastCursorX = cursorX;
                _lastCursorY = cursorY;

                if (_targetZoom > 1.0 && _followCursor)
                {
                    double nx = (cursorX - _areaX) / _areaW;
                    double ny = (cursorY - _areaY) / _areaH;
                    if (nx >= 0 && nx <= 1 && ny >= 0 && ny <= 1)
                    {
                        _targetCx = nx;
                        _targetCy = ny;
                        if (moved) _lastActivity = time;
                    }
                }

                if (_targetZoom > 1.0 && (!_enabled || time - _lastActivity > _idleResetSeconds))
                {
                    SetTarget(1.0, time);
                }

                double progress = _transitionDuration <= 0 ? 1 : Math.Clamp((time - _transitionStart) / _transitionDuration, 0, 1);
                _zoom = Math.Max(1.0, _fromZoom + (_targetZoom - _fromZoom) * Ease(_effect, progress));

                // The speed is the share of the remaining distance covered per 1/60 s.
                double k = 1 - Math.Pow(1 - _speed, dt * 60);
                _cx += (_targetCx - _cx) * k;
                _cy += (_targetCy - _cy) * k;

                Log(new ZoomKeyframe(time, _zoom, _cx, _cy));
            }
        }

        private void SetTarget(double zoom, double time)
        {
            _fromZoom = _zoom;
            _targetZoom = zoom;
            _transitionStart = time;
            _transitionDuration = Math.Clamp(0.12 / _speed, 0.15, 3.0) * _effect switch
            {
                AutoZoomEffect.PunchInSnap => 0.4,
                AutoZoomEffect.WhipPan => 0.5,
                AutoZoomEffect.DirectSwift => 0.6,
                AutoZoomEffect.CinematicGlide => 1.4,
                AutoZoomEffect.GentleDrift => 1.8,
                _ => 1.0
            };
        }

        /// <summary>
        /// Keeps a sample when the zoom or center changed. Before the first change after a still
        /// stretch the last still sample is kept too, so interpolation holds the still part.
        /// </summary>
        private void Log(ZoomKeyframe kf)
        {
            if (kf.Time - _lastLogTime < LogInterval) return;
            _lastLogTime = kf.Time;
            var last = _keyframes[_keyframes.Count - 1];
            bool changed = Math.Abs(kf.Zoom - last.Zoom) > 0.002 || Math.Abs(kf.CenterX - last.CenterX) > 0.002 || Math.Abs(kf.CenterY - last.CenterY) > 0.002;
            if (changed)
            {
                if (_pending.HasValue) _keyframes.Add(_pending.Value);
                _keyframes.Add(kf);
                _pending = null;
            }
            else
            {
                _pending = kf;
            }
        }

        /// <summary>Progress 0..1 of a zoom change shaped by the effect.</summary>
        public static double Ease(AutoZoomEffect effect, double p)
        {
            p = Math.Clamp(p, 0, 1);
            switch (effect)
            {
                case AutoZoomEffect.SmoothSpring:
                    return 1 - Math.Exp(-7 * p) * Math.Cos(p * Math.PI * 1.5);
                case AutoZoomEffect.CinematicGlide:
                    return 0.5 - 0.5 * Math.Cos(Math.PI * p);
                case AutoZoomEffect.PunchInSnap:
                    return p >= 1 ? 1 : 1 - Math.Pow(2, -10 * p);
                case AutoZoomEffect.ElasticBounce:
                    return p <= 0 ? 0 : p >= 1 ? 1 : Math.Pow(2, -10 * p) * Math.Sin((p * 10 - 0.75) * (2 * Math.PI / 3)) + 1;
                case AutoZoomEffect.WhipPan:
                    return p < 0.5 ? 16 * Math.Pow(p, 5) : 1 - Math.Pow(-2 * p + 2, 5) / 2;
                case AutoZoomEffect.GentleDrift:
                    return p < 0.5 ? 2 * p * p : 1 - Math.Pow(-2 * p + 2, 2) / 2;
                case AutoZoomEffect.PulseFocus:
                    const double c1 = 2.5, c3 = c1 + 1;
                    return 1 + c3 * Math.Pow(p - 1, 3) + c1 * Math.Pow(p - 1, 2);
                case AutoZoomEffect.CurvedArcDolly:
                    return p < 0.5 ? 4 * p * p * p : 1 - Math.Pow(-2 * p + 2, 3) / 2;
                case AutoZoomEffect.StagedStep:
                    double s = Math.Min(p * 3, 3);
                    double step = Math.Floor(s), f = s - step;
                    return Math.Min(1, (step + f * f * (3 - 2 * f)) / 3);
                default:
                    return p;
            }
        }

        private void ShowRipple(double x, double y)
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var overlay = new PeltaTix.Views.MouseClickOverlay();
                    var window = System.Windows.Application.Current?.MainWindow;
                    var source = window != null ? System.Windows.PresentationSource.FromVisual(window) : null;
                    double sx = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                    double sy = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                    overlay.MoveTo(x / sx, y / sy);
                    overlay.Show();
                }
                catch { }
            }));
        }

        /// <summary>
        /// The zoompan filter that plays the keyframes back: zoom and center are interpolated
        /// linearly between keyframes and held before the first and after the last.
        /// </summary>
        public static string BuildZoomFilter(IReadOnlyList<ZoomKeyframe> keyframes, int width, int height, int fps)
        {
            string z = Piecewise(keyframes, k => k.Zoom);
            string cx = Piecewise(keyframes, k => k.CenterX);
            string cy = Piecewise(keyframes, k => k.CenterY);
            return $"zoompan=z='max(1,{z})':x='clip(({cx})*iw-iw/zoom/2,0,iw-iw/zoom)':y='clip(({cy})*ih-ih/zoom/2,0,ih-ih/zoom)':d=1:s={width}x{height}:fps={fps}";
        }

        private static string Piecewise(IReadOnlyList<ZoomKeyframe> k, Func<ZoomKeyframe, double> value)
        {
            static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
            // Halved by time into nested ifs: ffmpeg's parser takes only about a hundred terms in
            // a row, while the nesting stays log2 of the keyframe count.
            string Span(int lo, int hi)
            {
                if (hi - lo > 1) return $"if(lt(it,{N(k[(lo + hi) / 2].Time)}),{Span(lo, (lo + hi) / 2)},{Span((lo + hi) / 2, hi)})";
                double t0 = k[lo].Time, t1 = k[hi].Time, v0 = value(k[lo]), v1 = value(k[hi]);
                return t1 <= t0 ? N(v1) : $"({N(v0)}+{N(v1 - v0)}*clip((it-{N(t0)})/{N(t1 - t0)},0,1))";
            }
            return k.Count == 1 ? N(value(k[0])) : Span(0, k.Count - 1);
        }

        /// <summary>
        /// Renders the keyframed zoom onto a finished video at its own size and frame rate. The
        /// audio is copied unchanged.
        /// </summary>
        public static async Task<FFmpegHelper.FFmpegResult> ApplyAsync(string inputPath, string outputPath, IReadOnlyList<ZoomKeyframe> keyframes, int width, int height, int fps)
        {
            string? ffmpegPath = FFmpegHelper.GetFFmpegPath();
            if (ffmpegPath == null) return FFmpegHelper.FFmpegResult.CreateError("FFmpeg not found.");
            if (keyframes == null || keyframes.Count == 0) return FFmpegHelper.FFmpegResult.CreateError("No zoom keyframes.");

            // The expressions grow with the recording, so the filter goes through a script file
            // rather than the command line.
            string scriptPath = Path.Combine(Path.GetTempPath(), "px_zoom_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(scriptPath, BuildZoomFilter(keyframes, width - width % 2, height - height % 2, fps));
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-hide_banner -y -i \"{inputPath}\" -filter_script:v \"{scriptPath}\" -map 0:v:0 -map 0:a? -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p -c:a copy -movflags +faststart \"{outputPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                using var process = Process.Start(startInfo);
                if (process == null) return FFmpegHelper.FFmpegResult.CreateError("FFmpeg could not be started.");
                string errorOutput = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                return process.ExitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0
                    ? FFmpegHelper.FFmpegResult.CreateSuccess()
                    : FFmpegHelper.FFmpegResult.CreateError(errorOutput);
            }
            catch (Exception ex)
            {
                return FFmpegHelper.FFmpegResult.CreateError(ex.Message);
            }
            finally
            {
                try { File.Delete(scriptPath); } catch { }
            }
        }
    }
}
