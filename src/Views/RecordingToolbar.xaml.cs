/*
 * Runs the floating bar shown during a recording. Its buttons only raise events for an owner to
 * handle, while the public Set and Update methods move themselves onto the UI thread and change
 * the timer text, icons and title. On load the window places itself near the bottom of the primary
 * screen, applies the capture-exclusion choice from MainViewModel, and opens a microphone capture
 * and a system-audio loopback capture used only to measure loudness. Both capture callbacks feed
 * one combined peak, which is throttled and posted to the UI thread to animate the level bars. A
 * one-second timer copies the view model's byte count into the size label, and closing the window
 * stops the timer and disposes both captures.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.IO;
using NAudio.Wave;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class RecordingToolbar : Window
    {
        /// <summary>
        /// Microphone capture used only for the level meter; it is null before
        /// StartAudioMonitoring, when opening the device failed, and after StopAudioMonitoring.
        /// </summary>
        private WaveInEvent? _waveIn;
        /// <summary>
        /// Set by SetFilePath; while it is null or empty every size tick returns before touching
        /// the label, although the size itself comes from the view model.
        /// </summary>
        private string? _currentFilePath;
        private DispatcherTimer? _sizeTimer;
        private double _lastPeak = 0.0;
        /// <summary>
        /// Command value passed to ShowWindow in MinimizeToolbar.
        /// </summary>
        private const int SW_MINIMIZE = 6;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Each button handler below raises one of these with the toolbar as sender and
        /// EventArgs.Empty; clicking changes no icon here, since the shown state changes only when
        /// one of the public Set methods is called.
        /// </summary>
        public event EventHandler? StopRequested;
        public event EventHandler? PauseResumeRequested;
        public event EventHandler? WebcamToggleRequested;
        public event EventHandler? ScreenshotRequested;
        public event EventHandler? FullScreenScreenshotRequested;
        public event EventHandler? RegionScreenshotRequested;
        public event EventHandler? SoundToggleRequested;
        public event EventHandler? MicToggleRequested;
        public event EventHandler? MouseFeedbackToggleRequested;
        public event EventHandler? AutoZoomToggleRequested;
        public event EventHandler? DrawingToggleRequested;

        /// <summary>
        /// Frozen once and shared by every toolbar instance as the enabled colour of the auto-zoom
        /// and mouse-feedback icons; a frozen brush is read-only and may be used from any thread.
        /// </summary>
        static readonly System.Windows.Media.SolidColorBrush ActiveAccentBrush = CreateFrozenBrush("#00D4FF");
        private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(string hex)
        {
            var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Time of the last level-meter dispatch; both capture callbacks check it, so the UI gets
        /// about one bar update every 33 ms.
        /// </summary>
        private System.DateTime _lastVisualUpdate = DateTime.MinValue;

        public RecordingToolbar()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Closing releases both audio devices and stops the size timer, so neither keeps
            // calling into a closed window.
            Closed += (s, e) => {
                StopAudioMonitoring();
                _sizeTimer?.Stop();
            };
            
            // Setup Timer for File Size
            _sizeTimer = new DispatcherTimer();
            // The timer starts here, before Loaded; ticks that arrive before a path and a
            // MainViewModel DataContext are set do nothing.
            _sizeTimer.Interval = TimeSpan.FromSeconds(1);
            _sizeTimer.Tick += SizeTimer_Tick;
            _sizeTimer.Start();

            // Handle MouseDown for dragging and double-click to minimize
            this.MouseDown += (s, e) => {
                // A double click minimizes instead of starting a drag; DragMove is only valid
                // while the left button is held, hence the second check.
                if (e.ClickCount == 2)
                {
                    MinimizeToolbar();
                }
                else if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };
            
            // Save position when moved
            this.LocationChanged += (s, e) => {
                // Every move writes the new position into the view model; with any other
                // DataContext the position is not kept.
                if (this.DataContext is MainViewModel vm)
                {
                    vm.ToolbarX = this.Left;
                    vm.ToolbarY = this.Top;
                }
            };
        }

        /// <summary>
        /// Applies the same double-click-or-drag rule as the window's own MouseDown handler, for
        /// the element wired to it in XAML.
        /// </summary>
        private void MainBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                MinimizeToolbar();
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        
        protected override void OnStateChanged(EventArgs e)
        {
            // Ignore Maximized state entirely
            if (WindowState == WindowState.Maximized)
            {
                // Setting the state back to Normal raises a state change again, which then takes
                // the Normal branch below.
                WindowState = WindowState.Normal;
            }

            if (WindowState == WindowState.Minimized)
            {
                ShowInTaskbar = true; // Show only when minimized
            }
            else if (WindowState == WindowState.Normal)
            {
                // Hide after restore (asynchronously to avoid flicker)
                Dispatcher.BeginInvoke(new Action(() => 
                {
                    ShowInTaskbar = false;
                    // Topmost and Activate bring the restored bar back in front of other windows
                    // and give it focus.
                    Topmost = true;
                    Activate();
                }), DispatcherPriority.Normal);
            }
            base.OnStateChanged(e);
        }
        
        private void MinimizeToolbar()
        {
            // The taskbar button is turned on before minimizing, because otherwise a minimized
            // toolbar would have no taskbar button to click.
            ShowInTaskbar = true;
            // Force minimize using Windows API to bypass WPF state machine
            var helper = new WindowInteropHelper(this);
            ShowWindow(helper.Handle, SW_MINIMIZE);
            // Assigning WindowState after the native call keeps WPF's recorded state in step with
            // the native minimize.
            WindowState = WindowState.Minimized;
        }
        
        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            MinimizeToolbar();
        }

        /// <summary>
        /// Only stores the path; SizeTimer_Tick uses it as an on/off switch and never opens the
        /// file.
        /// </summary>
        public void SetFilePath(string path)
        {
            _currentFilePath = path;
        }

        /// <summary>
        /// Names the capture mode the toolbar serves in its title, which shows while it is
        /// minimized to the taskbar.
        /// </summary>
        public void SetMode(PeltaTix.Models.RecordingMode mode)
        {
            Title = "Recording - " + mode;
        }

        public void UpdateTimer(string time)
        {
            // Callable from any thread: off the UI thread the call posts itself again through the
            // dispatcher and returns at once, so the text changes later, in posting order.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateTimer(time)));
                return;
            }
            TimerText.Text = time;
        }

        public void SetPaused(bool isPaused)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetPaused(isPaused)));
                return;
            }

            // Use icons: Pause (\uE769) when Recording (so you can click to pause), Play (\uE768) when Paused (so you can click to resume)
            PauseIcon.Text = isPaused ? "\uE768" : "\uE769"; 
        }

        /// <summary>
        /// Runs on the UI thread once a second and shows the size the recording service has
        /// written so far; the output file itself exists only after stop.
        /// </summary>
        private void SizeTimer_Tick(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentFilePath) || DataContext is not MainViewModel vm) return;

            // The segments are still being written, so reading their length can fail. A failed
            // tick keeps the last shown value.
            try
            {
                // Example: 5,242,880 recorded bytes divide to 5.0, and the "F1" format shows one
                // decimal, so the label reads 5.0.
                double mb = vm.RecordedBytes / (1024.0 * 1024.0);
                SizeText.Text = mb.ToString("F1");
            }
            catch { }
        }

        /// <summary>
        /// Each source is opened in its own try, so a missing or busy microphone does not stop
        /// system-audio monitoring, and the reverse; a source that fails is disposed and left null.
        /// </summary>
        private void StartAudioMonitoring()
        {
            // Microphone
            try
            {
                _waveIn = new WaveInEvent();
                // 44.1 kHz mono with NAudio's default 16-bit samples, which is the
                // two-bytes-per-sample layout that WaveIn_DataAvailable decodes.
                _waveIn.WaveFormat = new WaveFormat(44100, 1);
                _waveIn.DataAvailable += WaveIn_DataAvailable;
                _waveIn.StartRecording();
            }
            catch (Exception)
            {
                // Mic might be in use or not available
                try { _waveIn?.Dispose(); } catch { }
                _waveIn = null;
            }

            // System Audio (Loopback)
            try
            {
                // Loopback capture records what the default output device plays;
                // Wasapi_DataAvailable reads its buffers as 32-bit floats.
                _wasapiCapture = new WasapiLoopbackCapture();
                _wasapiCapture.DataAvailable += Wasapi_DataAvailable;
                _wasapiCapture.StartRecording();
            }
            catch (Exception)
            {
                try { _wasapiCapture?.Dispose(); } catch { }
                _wasapiCapture = null;
            }
        }

        /// <summary>
        /// Each step has its own try and uses null-conditional calls, so stopping works when a
        /// source never started, failed to open, or was already stopped.
        /// </summary>
        private void StopAudioMonitoring()
        {
            try { _waveIn?.StopRecording(); } catch { }
            try { _waveIn?.Dispose(); _waveIn = null; } catch { }

            try { _wasapiCapture?.StopRecording(); } catch { }
            try { _wasapiCapture?.Dispose(); _wasapiCapture = null; } catch { }
        }

        private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            try 
            {
                // Calculate peak amplitude (Mono 16-bit)
                float max = 0;
                // Reads little-endian 16-bit samples two bytes at a time, low byte first; bytes
                // 0x00 then 0x80 give -32768, which scales to -1.0 and counts as a peak of 1.0.
                for (int i = 0; i < e.BytesRecorded; i += 2)
                {
                    short sample = (short)((e.Buffer[i + 1] << 8) | e.Buffer[i]);
                    var sample32 = sample / 32768f;
                    if (sample32 < 0) sample32 = -sample32;
                    if (sample32 > max) max = sample32;
                }
                
                // This runs on the capture's callback thread, not the UI thread, so the peak is
                // stored in a field and the drawing is posted later.
                _micPeak = max;
                UpdateCombinedVisualizer();
            }
            catch { }
        }

        private void Wasapi_DataAvailable(object? sender, WaveInEventArgs e)
        {
            try
            {
                float max = 0;
                // WaveBuffer views the same bytes as floats; dividing the byte count by 4 gives
                // the float count, and samples from all channels are scanned together.
                var buffer = new WaveBuffer(e.Buffer);
                int samples = e.BytesRecorded / 4;
                for (int i = 0; i < samples; i++)
                {
                    var sample = Math.Abs(buffer.FloatBuffer[i]);
                    if (sample > max) max = sample;
                }

                _sysPeak = max;
                UpdateCombinedVisualizer();
            }
            catch { }
        }

        private void UpdateCombinedVisualizer()
        {
            // Combine: whichever is louder dominates the animation height
            float combinedPeak = Math.Max(_micPeak, _sysPeak);
            
            if (combinedPeak > 1.0f) combinedPeak = 1.0f; // Cap

            _lastPeak = combinedPeak;
            
            // Throttle to ~30 FPS
            if ((DateTime.Now - _lastVisualUpdate).TotalMilliseconds < 33)
                return;
                
            // Calls that arrive inside the 33 ms window return after storing the peak, so the
            // value drawn is the one current when the next call gets through.
            _lastVisualUpdate = DateTime.Now;
            
            // Posting to the application dispatcher moves the bar changes onto the UI thread;
            // combinedPeak is a local float, so the posted action keeps this call's value.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => 
            {
                try { UpdateVisualizer(combinedPeak); } catch { }
            }));
        }

        private static readonly Random _rnd = new Random();
        private void UpdateVisualizer(float level)
        {
            // Update bar heights based on level
            // Level is 0.0 to 1.0 roughly
            
            foreach (var item in AudioBars.Items)
            {
                // Only Rectangle items in AudioBars are animated; each moves 40% of the way toward
                // its target per update, so a bar at 4 aiming at 8 becomes 5.6.
                if (item is System.Windows.Shapes.Rectangle bar)
                {
                    // Randomize height slightly for "liveliness"
                    // Base height + (Level * Factor * Random)
                    double targetHeight = 3 + (level * 25 * (0.5 + _rnd.NextDouble()));
                    // Example: level 0.2 with a random draw of 0.5 gives 3 + 0.2 × 25 × 1.0 = 8;
                    // level 1.0 gives 15.5 to 40.5, which is always clipped to 14, and silence
                    // targets 3.
                    if (targetHeight > 14) targetHeight = 14; // Max height limit
                    
                    // Smooth transition
                    bar.Height = bar.Height + (targetHeight - bar.Height) * 0.4;
                }
            }
        }

        private void PauseResumeButton_Click(object sender, RoutedEventArgs e)
        {
            PauseResumeRequested?.Invoke(this, EventArgs.Empty);
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            StopRequested?.Invoke(this, EventArgs.Empty);
        }

        private void WebcamButton_Click(object sender, RoutedEventArgs e)
        {
            WebcamToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MicButton_Click(object sender, RoutedEventArgs e)
        {
            MicToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            ScreenshotRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MouseFeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            MouseFeedbackToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        private void AutoZoomButton_Click(object sender, RoutedEventArgs e)
        {
            AutoZoomToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enabled shows the shared accent brush at full opacity and disabled falls back to white
        /// at 0.6, the same pair that SetMouseFeedbackEnabled uses.
        /// </summary>
        public void SetAutoZoomEnabled(bool isEnabled)
        {
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetAutoZoomEnabled(isEnabled)));
                return;
            }
            AutoZoomIcon.Foreground = isEnabled ? ActiveAccentBrush : System.Windows.Media.Brushes.White;
            AutoZoomIcon.Opacity = isEnabled ? 1.0 : 0.6;
        }

        public void SetSoundMuted(bool isMuted)
        {
             if(!Dispatcher.CheckAccess())
             {
                 Dispatcher.BeginInvoke(new Action(() => SetSoundMuted(isMuted)));
                 return;
             }
             // Fluent Icons: Mute (\uE74F), Speaker (\uE767)
             SoundIcon.Text = isMuted ? "\uE74F" : "\uE767";
        }
        
        public void SetMicMuted(bool isMuted)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetMicMuted(isMuted)));
                return;
            }
            // Using distinct icons for state to be highly visible
            // Microphone (\uE720) vs MicOff (\uE1D6)
            MicIcon.Text = isMuted ? "\uE1D6" : "\uE720";
            MicIcon.Foreground = isMuted ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.White;
        }

        public void SetMouseFeedbackEnabled(bool isEnabled)
        {
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetMouseFeedbackEnabled(isEnabled)));
                return;
            }
            MouseIcon.Foreground = isEnabled ? ActiveAccentBrush : System.Windows.Media.Brushes.White;
            MouseIcon.Opacity = isEnabled ? 1.0 : 0.6;
        }

        private void SoundButton_Click(object sender, RoutedEventArgs e)
        {
            SoundToggleRequested?.Invoke(this, EventArgs.Empty);
        }


        private void FullScreenScreenshot_Click(object sender, RoutedEventArgs e)
        {
             FullScreenScreenshotRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RegionScreenshot_Click(object sender, RoutedEventArgs e)
        {
             RegionScreenshotRequested?.Invoke(this, EventArgs.Empty);
        }

        private void DrawingToggle_Click(object sender, RoutedEventArgs e)
        {
            DrawingToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loopback capture for system audio; like _waveIn, it stays null if opening fails.
        /// </summary>
        private WasapiLoopbackCapture? _wasapiCapture;
        /// <summary>
        /// Latest peaks in the range 0 to 1 from the microphone and from system audio, written by
        /// their capture callbacks and combined by UpdateCombinedVisualizer; each keeps its last
        /// value while its source sends no data.
        /// </summary>
        private float _micPeak = 0;
        private float _sysPeak = 0;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Uses ActualWidth and ActualHeight, which are known by Loaded; for example, on a
            // 1920-wide primary screen a 400-wide bar gets Left 760, and Top sits 10 units above
            // the work area's bottom edge.
            Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 10;

            // Exclude the toolbar from capture unless the user chose to record it.
            try
            {
                // Exclusion stays on when the DataContext is not MainViewModel.
                bool captureToolbar = false;
                if (this.DataContext is PeltaTix.ViewModels.MainViewModel vm)
                {
                    captureToolbar = vm.CaptureToolbar;
                }
                PeltaTix.Helpers.WindowCaptureHelper.SetExcludeFromCapture(this, !captureToolbar);
            }
            catch { }

            // Start Audio Monitoring
            try
            {
                // Audio monitoring starts here on load and is stopped by the Closed handler set in
                // the constructor.
                StartAudioMonitoring();
            }
            catch (Exception) { } 
        }
    }
}
