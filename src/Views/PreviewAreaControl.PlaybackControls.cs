/*
 * Drives the preview area's playback and view controls: play and pause of the main preview player
 * together with the per-track players, jumps and frame steps, volume and mute, looping, zoom,
 * overlays, a full-screen viewer and a settings menu. Most transport actions first look for a
 * hosting VideoEditorView with a timeline and hand the request to it; only when none is found do
 * they move PreviewPlayer directly. Shared state lives in fields such as _isPlaying, _isMuted,
 * _zoomLevel and _currentAspectRatio. PausePlayback and PlayPlayback are the only methods here
 * that set _isPlaying, and they also stop or start _positionTimer and raise PlaybackStateChanged.
 * ToggleFullScreen opens a modal window with its own MediaElement and timers, pauses inline
 * playback while that window is open, and reconciles position and play state when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PeltaTix.Models;
using PeltaTix.ViewModels;
using System.Linq;

namespace PeltaTix.Views
{
    public partial class PreviewAreaControl : UserControl
    {
        /// <summary>
        /// Maps a playback ratio onto the seek bar. The fill width is the ratio times the track's
        /// rendered width, and the thumb is placed 7 px left of the fill's end. For example, a
        /// ratio of 0.25 on a 400 px track gives a 100 px fill and puts the thumb at x = 93.
        /// </summary>
        private void UpdateSeekBar(double ratio)
        {
            // Clamping keeps a ratio taken from a position past the duration, or a negative one,
            // from giving a negative or overlong fill.
            ratio = Math.Clamp(ratio, 0.0, 1.0);
            if (ModernSeekTrack != null && ModernSeekFill != null && SeekThumb != null)
            {
                double trackWidth = ModernSeekTrack.ActualWidth;
                // ActualWidth is 0 until the track has been laid out. Nothing is changed then, so
                // the bar keeps its previous look until the next call.
                if (trackWidth > 0)
                {
                    double fillWidth = ratio * trackWidth;
                    ModernSeekFill.Width = fillWidth;
                    Canvas.SetLeft(SeekThumb, fillWidth - 7);
                }
            }
        }

        /// <summary>
        /// Pauses PreviewPlayer if it has a source, then every track player that has a source,
        /// whether or not it is visible, and marks each of those false in _trackPlayingStates. It
        /// then resets the icon and indicator, stops the position timer and raises
        /// PlaybackStateChanged with false.
        /// </summary>
        public void PausePlayback()
        {
            if (PreviewPlayer.Source != null)
            {
                PreviewPlayer.Pause();
            }
            foreach (var trackId in GetAllTrackIds())
            {
                MediaElement? trackPlayer = GetTrackPlayer(trackId);
                if (trackPlayer != null && trackPlayer.Source != null)
                {
                    trackPlayer.Pause();
                    _trackPlayingStates[trackId] = false;
                }
            }

            _isPlaying = false;
            if (PlayPauseIcon != null) PlayPauseIcon.Text = "\uE768";
            if (PlayingIndicator != null) PlayingIndicator.Visibility = Visibility.Collapsed;
            _positionTimer?.Stop();
            PlaybackStateChanged?.Invoke(this, false);

        }

        /// <summary>
        /// The counterpart of PausePlayback, but only visible track players with a source are
        /// started. Hidden players stay as they are, and their _trackPlayingStates entries are left
        /// unchanged.
        /// </summary>
        public void PlayPlayback()
        {
            if (PreviewPlayer.Source != null)
            {
                PreviewPlayer.Play();
            }
            foreach (var trackId in GetAllTrackIds())
            {
                MediaElement? trackPlayer = GetTrackPlayer(trackId);
                if (trackPlayer != null && trackPlayer.Source != null && trackPlayer.Visibility == Visibility.Visible)
                {
                    trackPlayer.Play();
                    _trackPlayingStates[trackId] = true;
                }
            }

            _isPlaying = true;
            if (PlayPauseIcon != null) PlayPauseIcon.Text = "\uE769";
            if (PlayingIndicator != null) PlayingIndicator.Visibility = Visibility.Visible;
            // The position timer runs only between this call and PausePlayback, which stops it.
            _positionTimer?.Start();
            PlaybackStateChanged?.Invoke(this, true);

        }

        /// <summary>
        /// An active demo preview is cleared before the toggle. _isPlaying then decides whether to
        /// pause or play.
        /// </summary>
        public void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_isDemoActive)
            {
                ClearDemoPreview();
            }

            if (_isPlaying)
            {
                PausePlayback();
            }
            else
            {
                PlayPlayback();
            }
        }

        /// <summary>
        /// When hosted in an editor with a timeline, the timeline moves its own playhead to the
        /// start. Otherwise PreviewPlayer seeks to zero and the timecode text is reset by hand, and
        /// nothing happens if no media is loaded.
        /// </summary>
        public void GoToStart_Click(object sender, RoutedEventArgs e)
        {
            var editor = FindParent<VideoEditorView>(this);
            if (editor?.TimelineTool?.InnerTimelineControl != null)
            {
                editor.TimelineTool.InnerTimelineControl.GotoStart();
            }
            else
            {
                if (PreviewPlayer.Source == null) return;
                PreviewPlayer.Position = TimeSpan.Zero;
                CurrentTimecode.Text = "00:00:00:00";
            }
        }

        public void GoToEnd_Click(object sender, RoutedEventArgs e)
        {
            var editor = FindParent<VideoEditorView>(this);
            if (editor?.TimelineTool?.InnerTimelineControl != null)
            {
                editor.TimelineTool.InnerTimelineControl.GotoEnd();
            }
            else
            {
                // NaturalDuration has no TimeSpan until the media has opened, so the standalone
                // path does nothing before that.
                if (PreviewPlayer.Source == null || !PreviewPlayer.NaturalDuration.HasTimeSpan) return;
                PreviewPlayer.Position = PreviewPlayer.NaturalDuration.TimeSpan;
            }
        }

        public void StepBack_Click(object sender, RoutedEventArgs e)
        {
            var editor = FindParent<VideoEditorView>(this);
            if (editor?.TimelineTool?.InnerTimelineControl != null)
            {
                var timeline = editor.TimelineTool.InnerTimelineControl;
                // The frame length comes from _timecodeFps, falling back to 30 fps when that is
                // not positive. At 25 fps a step is 0.04 s, and the Max(0, …) turns a step back
                // from 0.02 s into 0.
                double frameSec = 1.0 / (_timecodeFps > 0 ? _timecodeFps : 30.0);
                double newPos = Math.Max(0, timeline.PlayheadSeconds - frameSec);
                timeline.SetPlayheadSeconds(newPos);
            }
            else
            {
                if (PreviewPlayer.Source == null) return;
                // The standalone path uses a fixed 33 ms step, about one frame at 30 fps, whatever
                // _timecodeFps is.
                var newPos = PreviewPlayer.Position - TimeSpan.FromMilliseconds(33);
                PreviewPlayer.Position = newPos < TimeSpan.Zero ? TimeSpan.Zero : newPos;
            }
        }

        public void StepForward_Click(object sender, RoutedEventArgs e)
        {
            var editor = FindParent<VideoEditorView>(this);
            if (editor?.TimelineTool?.InnerTimelineControl != null)
            {
                var timeline = editor.TimelineTool.InnerTimelineControl;
                double frameSec = 1.0 / (_timecodeFps > 0 ? _timecodeFps : 30.0);
                // A maxDuration of 0 or less means no upper clamp. Otherwise, at 30 fps a playhead
                // at 9.98 s with maxDuration 10 steps to about 10.013 s and is clamped to 10.
                double maxDuration = editor.GetTimelineMaxDuration();
                double newPos = timeline.PlayheadSeconds + frameSec;
                if (maxDuration > 0 && newPos > maxDuration)
                    newPos = maxDuration;
                timeline.SetPlayheadSeconds(newPos);
            }
            else
            {
                if (PreviewPlayer.Source == null) return;
                var newPos = PreviewPlayer.Position + TimeSpan.FromMilliseconds(33);
                // If the duration is not yet known, the forward step is not clamped.
                if (PreviewPlayer.NaturalDuration.HasTimeSpan)
                {
                    if (newPos > PreviewPlayer.NaturalDuration.TimeSpan) newPos = PreviewPlayer.NaturalDuration.TimeSpan;
                }
                PreviewPlayer.Position = newPos;
            }
        }

        /// <summary>
        /// Flips mute and restores the player's volume from the slider when unmuting. If hosted,
        /// the editor then refreshes its live preview at the playhead.
        /// </summary>
        public void Mute_Click(object sender, RoutedEventArgs e)
        {
            _isMuted = !_isMuted;
            PreviewPlayer.Volume = _isMuted ? 0 : VolumeSlider.Value;
            MuteIcon.Text = _isMuted ? "\uE74F" : "\uE767";

            var editor = FindParent<VideoEditorView>(this);
            editor?.UpdateLivePreviewAtPlayhead();
        }

        public void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // _masterVolume follows the slider even while muted. The player's own volume changes
            // only when unmuted, and Mute_Click reads the slider again when unmuting.
            _masterVolume = e.NewValue;
            if (PreviewPlayer != null && !_isMuted)
            {
                PreviewPlayer.Volume = e.NewValue;
            }
            var editor = FindParent<VideoEditorView>(this);
            editor?.UpdateLivePreviewAtPlayhead();
        }

        /// <summary>
        /// Only flips _isLooping. When hosted, the new state is shown in the properties panel's
        /// status line.
        /// </summary>
        public void Loop_Click(object sender, RoutedEventArgs e)
        {
            _isLooping = !_isLooping;
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage(_isLooping ? "Preview looping enabled." : "Preview looping disabled.");
        }

        /// <summary>
        /// Does nothing unless hosted in an editor that has a timeline.
        /// </summary>
        public void AddMarker_Click(object sender, RoutedEventArgs e)
        {
            var editor = FindParent<VideoEditorView>(this);
            if (editor?.TimelineTool?.InnerTimelineControl != null)
            {
                editor.TimelineTool.InnerTimelineControl.AddMarkerAtCurrentPlayhead();
            }
        }

        public void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Zoom moves in 0.25 steps up to 4.0. The label shows the truncated percentage, so
            // 1.25 reads "125%", and the canvas frame is laid out again at the new size.
            _zoomLevel = Math.Min(4.0, _zoomLevel + 0.25);
            if (ZoomLevelText != null) ZoomLevelText.Text = $"{(int)(_zoomLevel * 100)}%";
            UpdateCanvasFrameLayout();
        }

        public void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Same stepping as ZoomIn_Click, with a floor of 0.25 ("25%").
            _zoomLevel = Math.Max(0.25, _zoomLevel - 0.25);
            if (ZoomLevelText != null) ZoomLevelText.Text = $"{(int)(_zoomLevel * 100)}%";
            UpdateCanvasFrameLayout();
        }

        public void ResetZoom()
        {
            _zoomLevel = 1.0;
            if (ZoomLevelText != null) ZoomLevelText.Text = "100%";
            UpdateCanvasFrameLayout();
        }

        /// <summary>
        /// Clicking the zoom percentage label returns the zoom to 100%.
        /// </summary>
        public void ZoomLevelText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ResetZoom();
        }

        /// <summary>
        /// Safe margins are tracked in _showSafeMargins and drive the canvas visibility. ToggleGrid
        /// keeps no flag and flips the overlay's own Visibility instead.
        /// </summary>
        public void SafeMargin_Click(object sender, RoutedEventArgs e)
        {
            _showSafeMargins = !_showSafeMargins;
            SafeMarginCanvas.Visibility = _showSafeMargins ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ToggleGrid()
        {
            if (GridOverlay != null)
            {
                GridOverlay.Visibility = GridOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public void ToggleSafeMargins()
        {
            // Reuses the click handler, which ignores its sender and arguments.
            SafeMargin_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Opens a borderless, maximized, topmost modal window that plays the current media from
        /// the current position. The source is PreviewPlayer's Source if set; otherwise, in
        /// timeline mode, the first visible track player with a source provides the source,
        /// position and volume, and the method returns if there is none.
        /// </summary>
        public void ToggleFullScreen()
        {
            var currentSource = PreviewPlayer.Source;
            TimeSpan fsPosition = PreviewPlayer.Position;
            double fsVolume = PreviewPlayer.Volume;
            // The mode is recorded before the fallback search. The Closed handler uses it to
            // decide whether to write the position back to PreviewPlayer.
            bool timelineMode = currentSource == null;

            if (timelineMode)
            {
                // Use the first visible track player for timeline mode
                foreach (var trackId in GetAllTrackIds())
                {
                    MediaElement? trackPlayer = GetTrackPlayer(trackId);
                    if (trackPlayer != null && trackPlayer.Source != null && trackPlayer.Visibility == Visibility.Visible)
                    {
                        currentSource = trackPlayer.Source;
                        fsPosition = trackPlayer.Position;
                        fsVolume = trackPlayer.Volume;
                        break;
                    }
                }

                if (currentSource == null) return;
            }

            var fsWindow = new Window
            {
                Title = "Full Screen Preview",
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Background = Brushes.Black,
                Topmost = true,
                Cursor = Cursors.None
            };

            var root = new Grid();
            // With Manual loaded behavior the element plays only when Play is called, which the
            // window's Loaded handler does. IsMuted copies the inline mute state.
            var me = new MediaElement
            {
                Source = currentSource,
                LoadedBehavior = MediaState.Manual,
                Volume = fsVolume,
                IsMuted = _isMuted,
                Stretch = Stretch.Uniform
            };

            // The seek is applied once the media has opened. Any exception from it is ignored so
            // the window still shows the media.
            me.MediaOpened += (s2, e2) =>
            {
                try { me.Position = fsPosition; } catch { }
            };

            root.Children.Add(me);

            // Progress track
            Grid fsProgressGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 4,
                IsHitTestVisible = false
            };
            // The progress bar is a translucent white track (alpha 68 of 255) with a left-anchored
            // fill. FindResource throws if the PPro_BlueBrush resource cannot be found.
            var seekTrack = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255))
            };
            var seekFill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                Background = (Brush)FindResource("PPro_BlueBrush")
            };
            fsProgressGrid.Children.Add(seekTrack);
            fsProgressGrid.Children.Add(seekFill);
            root.Children.Add(fsProgressGrid);

            // Timecode display
            var timecodeText = new TextBlock
            {
                Text = FormatTimecode(fsPosition),
                Foreground = Brushes.White,
                FontSize = 14,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(16, 0, 0, 12),
                Opacity = 0.8,
                IsHitTestVisible = false
            };
            root.Children.Add(timecodeText);

            // Play/Pause icon overlay
            var stateHint = new TextBlock
            {
                Text = "",
                Foreground = Brushes.White,
                FontSize = 64,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.6,
                IsHitTestVisible = false
            };
            root.Children.Add(stateHint);

            fsWindow.Content = root;

            // fsPlaying records whether inline playback was running and then becomes the
            // full-screen window's own play flag. Inline players are paused so that only the
            // full-screen element plays, and it starts on Loaded if fsPlaying is true.
            bool fsPlaying = _isPlaying;
            if (_isPlaying) PausePlayback();

            // Progress timer
            var fsTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // Every 250 ms the fill and timecode are updated, but only when the duration is known
            // and non-zero, which avoids a division by zero. For example, 30 s into a 120 s clip
            // on a 1600 px track gives a 400 px fill.
            fsTimer.Tick += (s, e) =>
            {
                if (me.NaturalDuration.HasTimeSpan && me.NaturalDuration.TimeSpan.TotalSeconds > 0)
                {
                    double ratio = me.Position.TotalSeconds / me.NaturalDuration.TimeSpan.TotalSeconds;
                    seekFill.Width = ratio * seekTrack.ActualWidth;
                    timecodeText.Text = FormatTimecode(me.Position);
                }
            };
            fsTimer.Start();

            // Hide mouse cursor after inactivity
            DispatcherTimer? cursorTimer = null;
            // Each mouse move shows the arrow and replaces any pending hide timer with a fresh 2 s
            // one, so the cursor disappears 2 s after the last movement.
            fsWindow.MouseMove += (s, e) =>
            {
                fsWindow.Cursor = Cursors.Arrow;
                if (cursorTimer != null) cursorTimer.Stop();
                cursorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                cursorTimer.Tick += (hs, he) =>
                {
                    fsWindow.Cursor = Cursors.None;
                    cursorTimer.Stop();
                };
                cursorTimer.Start();
            };

            // Click to seek
            fsWindow.MouseDown += (s, e) =>
            {
                // A click anywhere maps its horizontal position to a time. Clicking at x = 480 on
                // a 1920 px wide window in a 60 s clip seeks to 15 s. While playing, the progress
                // timer redraws on its next tick; while paused, the display is updated right away.
                if (me.Source == null || !me.NaturalDuration.HasTimeSpan) return;
                var pos = e.GetPosition(root);
                double ratio = Math.Max(0, Math.Min(pos.X / root.ActualWidth, 1.0));
                me.Position = TimeSpan.FromSeconds(ratio * me.NaturalDuration.TimeSpan.TotalSeconds);
                if (!fsPlaying)
                {
                    seekFill.Width = ratio * seekTrack.ActualWidth;
                    timecodeText.Text = FormatTimecode(me.Position);
                }
            };

            // Keyboard shortcuts
            fsWindow.KeyDown += (s, e) =>
            {
                // Space toggles play. Resuming at or past the end restarts from zero. Either way
                // the hint glyph is shown at 0.6 opacity and hidden after 500 ms.
                if (e.Key == Key.Space)
                {
                    if (fsPlaying)
                    {
                        me.Pause();
                        fsPlaying = false;
                        stateHint.Text = "\uE768";
                    }
                    else
                    {
                        if (me.NaturalDuration.HasTimeSpan && me.Position >= me.NaturalDuration.TimeSpan)
                            me.Position = TimeSpan.Zero;
                        me.Play();
                        fsPlaying = true;
                        stateHint.Text = "\uE769";
                    }

                    stateHint.Opacity = 0.6;
                    var hintTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    hintTimer.Tick += (hs, he) =>
                    {
                        stateHint.Opacity = 0;
                        hintTimer.Stop();
                    };
                    hintTimer.Start();
                }
                else if (e.Key == Key.Left)
                {
                    // Left and Right seek by 1 s. The display is redrawn immediately only when
                    // paused, and the ratio divides by 1.0 when the duration is unknown.
                    me.Position -= TimeSpan.FromSeconds(1);
                    if (!fsPlaying)
                    {
                        seekFill.Width = me.Position.TotalSeconds / (me.NaturalDuration.HasTimeSpan ? me.NaturalDuration.TimeSpan.TotalSeconds : 1.0) * seekTrack.ActualWidth;
                        timecodeText.Text = FormatTimecode(me.Position);
                    }
                }
                else if (e.Key == Key.Right)
                {
                    me.Position += TimeSpan.FromSeconds(1);
                    if (!fsPlaying)
                    {
                        seekFill.Width = me.Position.TotalSeconds / (me.NaturalDuration.HasTimeSpan ? me.NaturalDuration.TimeSpan.TotalSeconds : 1.0) * seekTrack.ActualWidth;
                        timecodeText.Text = FormatTimecode(me.Position);
                    }
                }
                else if (e.Key == Key.Up)
                {
                    // Up and Down change only the full-screen element's volume, in steps of 0.1
                    // clamped to 0 to 1. The inline slider and players are not touched.
                    me.Volume = Math.Min(1.0, me.Volume + 0.1);
                }
                else if (e.Key == Key.Down)
                {
                    me.Volume = Math.Max(0.0, me.Volume - 0.1);
                }
                else if (e.Key == Key.F || e.Key == Key.Escape)
                {
                    // Both F and Escape close the window, which runs the Closed handler below.
                    fsWindow.Close();
                }
            };

            fsWindow.Loaded += (s, e) =>
            {
                if (fsPlaying) me.Play();
            };

            // On close, the progress timer stops. Outside timeline mode, the final position is
            // copied back to PreviewPlayer. Inline play state is then brought in line with the
            // last full-screen state, so playback resumes inline if it was still playing in full
            // screen.
            fsWindow.Closed += (s, e) =>
            {
                fsTimer.Stop();
                if (!timelineMode)
                {
                    PreviewPlayer.Position = me.Position;
                }
                if (fsPlaying != _isPlaying)
                {
                    if (!fsPlaying && _isPlaying) PausePlayback();
                    else if (fsPlaying && !_isPlaying) PlayPlayback();
                }
            };

            // ShowDialog blocks this call until the window closes, and the handlers above run
            // while it is open.
            fsWindow.ShowDialog();
        }

        public void FullScreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleFullScreen();
        }

        /// <summary>
        /// Returns the string last given to SetPlaybackQuality. The settings menu passes "Full",
        /// "Half" or "Quarter".
        /// </summary>
        public string CurrentPlaybackQuality
        {
            get => _currentPlaybackQuality;
        }

        public bool IsSafeMarginsVisible
        {
            get => SafeMarginCanvas?.Visibility == Visibility.Visible;
        }

        public bool IsGridVisible
        {
            get => GridOverlay?.Visibility == Visibility.Visible;
        }

        public void ToggleGridOverlay()
        {
            ToggleGrid();
        }

        public void SetAspectRatio(double ratio)
        {
            _currentAspectRatio = ratio;
            // Handed on as a canvas with a 1080 px short side, the sizes CanvasAspectRatioWindow
            // offers, through the editor when hosted so the project resolution follows.
            int w = ratio >= 1.0 ? (int)Math.Round(1080 * ratio) : 1080;
            // Worked sizes: 16/9 gives 1920x1080, 4/3 gives 1440x1080, 1 gives 1080x1080, and 9/16
            // gives 1080x1920.
            int h = ratio >= 1.0 ? 1080 : (int)Math.Round(1080 / ratio);
            // Ratios above 1.5 are named landscape, those below 1 portrait, those in (1, 1.5] such
            // as 4/3 ≈ 1.333 standard, and exactly 1 square.
            string name = ratio > 1.5 ? "16:9 Landscape" : ratio < 1.0 ? "9:16 Portrait" : ratio > 1.0 ? "4:3 Standard" : "1:1 Square";
            var editor = FindParent<VideoEditorView>(this);
            if (editor != null) editor.SetProjectCanvasResolution(w, h, name);
            else SetCanvasAspectRatio(w, h, name);
        }

        /// <summary>
        /// Only stores the value. In this file it is read back by CurrentPlaybackQuality and by the
        /// settings menu's check marks.
        /// </summary>
        public void SetPlaybackQuality(string quality)
        {
            _currentPlaybackQuality = quality;
        }

        /// <summary>
        /// "Fit" resets the player scale to 1. Any other value has "%" stripped and is parsed, so
        /// "150%" scales by 1.5. An unparseable value leaves the scale unchanged, but it is still
        /// stored in _currentZoomLevel. This scale is separate from the _zoomLevel used by the zoom
        /// buttons.
        /// </summary>
        public void SetZoomLevel(string zoom)
        {
            _currentZoomLevel = zoom;
            if (PlayerScale != null)
            {
                if (zoom == "Fit")
                {
                    PlayerScale.ScaleX = 1.0;
                    PlayerScale.ScaleY = 1.0;
                }
                else if (double.TryParse(zoom.Replace("%", ""), out double value))
                {
                    double scale = value / 100.0;
                    PlayerScale.ScaleX = scale;
                    PlayerScale.ScaleY = scale;
                }
            }
        }

        /// <summary>
        /// Builds a fresh context menu on each click, with check marks taken from the current
        /// state. An aspect preset is checked when _currentAspectRatio is within 0.01 of its ratio.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.Style = TryFindResource("ModernContextMenuStyle") as Style;

            // Aspect ratio category
            var formatCategory = new MenuItem { Header = "Aspect Ratio" };
            var aspect169 = new MenuItem
            {
                Header = "16:9 (Widescreen)",
                IsCheckable = true,
                IsChecked = Math.Abs(_currentAspectRatio - (16.0 / 9.0)) < 0.01
            };
            aspect169.Click += (s, args) => SetAspectRatio(16.0 / 9.0);

            var aspect916 = new MenuItem
            {
                Header = "9:16 (Vertical / Shorts)",
                IsCheckable = true,
                IsChecked = Math.Abs(_currentAspectRatio - (9.0 / 16.0)) < 0.01
            };
            aspect916.Click += (s, args) => SetAspectRatio(9.0 / 16.0);

            var aspect11 = new MenuItem
            {
                Header = "1:1 (Square)",
                IsCheckable = true,
                IsChecked = Math.Abs(_currentAspectRatio - 1.0) < 0.01
            };
            aspect11.Click += (s, args) => SetAspectRatio(1.0);

            var aspect43 = new MenuItem
            {
                Header = "4:3 (Standard)",
                IsCheckable = true,
                IsChecked = Math.Abs(_currentAspectRatio - (4.0 / 3.0)) < 0.01
            };
            aspect43.Click += (s, args) => SetAspectRatio(4.0 / 3.0);

            formatCategory.Items.Add(aspect169);
            formatCategory.Items.Add(aspect916);
            formatCategory.Items.Add(aspect11);
            formatCategory.Items.Add(aspect43);

            // Overlays Category
            var overlaysCategory = new MenuItem { Header = "Overlays" };
            var safeMargins = new MenuItem
            {
                Header = "Title / Action Safe Margins",
                IsCheckable = true,
                IsChecked = SafeMarginCanvas?.Visibility == Visibility.Visible
            };
            // Overlay items call the toggle methods rather than reading the item's IsChecked.
            // Their check marks are re-read from overlay visibility the next time the menu is
            // built.
            safeMargins.Click += (s, args) => ToggleSafeMargins();

            var gridOverlay = new MenuItem
            {
                Header = "Grid Overlay (Rule of Thirds)",
                IsCheckable = true,
                IsChecked = GridOverlay?.Visibility == Visibility.Visible
            };
            gridOverlay.Click += (s, args) => ToggleGridOverlay();

            overlaysCategory.Items.Add(safeMargins);
            overlaysCategory.Items.Add(gridOverlay);

            // Playback Category
            var playbackSubmenu = new MenuItem { Header = "Playback Quality" };
            var fullRes = new MenuItem
            {
                Header = "Full Resolution",
                IsCheckable = true,
                IsChecked = _currentPlaybackQuality == "Full"
            };
            fullRes.Click += (s, args) => SetPlaybackQuality("Full");

            var halfRes = new MenuItem
            {
                Header = "1/2 Resolution",
                IsCheckable = true,
                IsChecked = _currentPlaybackQuality == "Half"
            };
            halfRes.Click += (s, args) => SetPlaybackQuality("Half");

            var quarterRes = new MenuItem
            {
                Header = "1/4 Resolution",
                IsCheckable = true,
                IsChecked = _currentPlaybackQuality == "Quarter"
            };
            quarterRes.Click += (s, args) => SetPlaybackQuality("Quarter");

            playbackSubmenu.Items.Add(fullRes);
            playbackSubmenu.Items.Add(halfRes);
            playbackSubmenu.Items.Add(quarterRes);

            var zoomSubmenu = new MenuItem { Header = "Preview Zoom" };
            string[] zoomLevels = { "Fit", "25%", "50%", "75%", "100%", "150%", "200%" };
            foreach (var zoom in zoomLevels)
            {
                var zoomItem = new MenuItem
                {
                    Header = zoom,
                    IsCheckable = true,
                    IsChecked = _currentZoomLevel == zoom
                };
                // Each zoom item's handler captures its own label and passes it as-is to
                // SetZoomLevel.
                var zoomVal = zoom;
                zoomItem.Click += (s, args) => SetZoomLevel(zoomVal);
                zoomSubmenu.Items.Add(zoomItem);
            }

            menu.Items.Add(formatCategory);
            menu.Items.Add(overlaysCategory);
            menu.Items.Add(playbackSubmenu);
            menu.Items.Add(zoomSubmenu);

            // Open context menu on the settings button
            if (sender is Button btn)
            {
                // The menu is shown against the button that raised the click. Any other sender
                // leaves it unopened.
                menu.PlacementTarget = btn;
                menu.IsOpen = true;
            }
        }
    }
}
