/*
 * Builds the audio effects submenu and the draggable effect-segment marker for a timeline clip,
 * and loads cached video thumbnail strips and audio waveforms into clip visuals. Effect edits
 * change properties on the clip and then call AudioEffectsEngine.RenderProcessedAudioAsync, whose
 * callback reloads the processed audio through the dispatcher. Thumbnails are cached in a folder
 * named by a hash of the file path, size and write time. A poster image is shown while FFmpeg
 * builds a single strip image, and concurrent requests for the same strip share one generation
 * task through _generatingStrips. PopulateThumbnailsGrid then crops the strip into cells near the
 * visible viewport. Waveforms use two caches keyed by path, segment and size: one holds file paths
 * and one holds decoded images.
 */
using System;
using System.IO;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using PeltaTix.Models;
using PeltaTix.Helpers;
using PeltaTix.Services;
using Forms = System.Windows.Forms;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : System.Windows.Controls.UserControl, ITimelineAudioContext
    {
        // ITimelineAudioContext methods
        public System.Windows.Controls.MenuItem BuildActiveEffectsSubMenu(TimelineClip clip)
        {
            // Each entry pairs a label and a description with a closure that switches off just
            // that one effect on the clip. The closures run later, from the menu click handlers
            // built below.
            var items = new List<(string Name, string Desc, Action Inactivate)>();
            
            // 1. DSP Preset
            string currentPreset = (clip.AudioEffectName ?? "").Trim();
            // A preset counts as active only when it is non-empty, is not "None" in any letter
            // case, and does not contain "Bypass". For example, "Bypass EQ" is treated as inactive
            // and gets no entry.
            if (!string.IsNullOrEmpty(currentPreset) && !currentPreset.Equals("None", StringComparison.OrdinalIgnoreCase) && !currentPreset.Contains("Bypass", StringComparison.OrdinalIgnoreCase))
            {
                items.Add(($"Master Preset: {currentPreset}", "DSP Mastering", () => {
                    // Clearing the preset also resets the segment to offset 0 and duration -1. The
                    // drag code reads any duration of 0 or less as "from the offset to the end of
                    // the clip".
                    clip.AudioEffectName = "None";
                    clip.AudioEffectStartOffset = 0.0;
                    clip.AudioEffectDuration = -1.0;
                }));
            }
            
            // 2. EQ
            if (clip.EqEnabled)
                items.Add(("3-Band Equalizer (EQ)", $"Low: {clip.EqLow:F1}dB, Mid: {clip.EqMid:F1}dB, High: {clip.EqHigh:F1}dB", () => clip.EqEnabled = false));
                
            // 3. Reverb
            if (clip.ReverbEnabled)
                items.Add(("Studio Reverb", $"Mix: {clip.ReverbMix:F0}%, Room: {clip.ReverbRoomSize:F0}%", () => clip.ReverbEnabled = false));
                
            // 4. Echo
            if (clip.EchoEnabled)
                items.Add(("Echo & Delay", $"Delay: {clip.EchoDelayMs:F0}ms, Decay: {clip.EchoDecay:F2}", () => clip.EchoEnabled = false));
                
            // 5. Noise Reduction
            if (clip.NoiseReductionEnabled)
            {
                // A stored value of 0 or below is shown as 20 dB. This only changes the label; the
                // clip's value is left as it is.
                var nrDb = clip.NoiseReductionDb > 0 ? clip.NoiseReductionDb : 20.0;
                items.Add(("Noise Reduction", $"-{nrDb:F1} dB reduction", () => clip.NoiseReductionEnabled = false));
            }

            // 6. Compressor / Gate
            if (clip.CompEnabled)
                items.Add(("Compressor / Gate", $"Thresh: {clip.CompThreshold:F1}dB, Ratio: {clip.CompRatio:F1}:1", () => clip.CompEnabled = false));
                
            // 7. Pitch Shift (non-zero semitones)
            if (Math.Abs(clip.PitchShiftSemi) > 0.05)
                items.Add(("Pitch Shifter", $"{clip.PitchShiftSemi:F1} semitones", () => clip.PitchShiftSemi = 0.0));
                
            // 8. Bass Boost
            if (clip.BassBoost > 0.1)
                items.Add(("Bass Boost", $"+{clip.BassBoost:F1} dB", () => clip.BassBoost = 0.0));
                
            // 9. Treble Boost
            if (clip.TrebleBoost > 0.1)
                items.Add(("Treble Boost", $"+{clip.TrebleBoost:F1} dB", () => clip.TrebleBoost = 0.0));

            // 10. Track VST3 / Direct LV2 Plugins
            var trackSlots = PropertiesPanelControl.GetTrackPluginSlots(clip.Track);
            // Pitch shifts within ±0.05 semitones and boosts of 0.1 dB or less were skipped above,
            // so they never count as active.
            if (trackSlots != null)
            {
                // Disabled slots and slots named "(None)" are skipped, and each remaining slot
                // adds one entry. A track with two enabled plugins therefore adds two items.
                foreach (var slot in trackSlots.Where(s => s.IsEnabled && s.PluginName != "(None)"))
                {
                    var capturedSlot = slot;
                    // The closure sets IsEnabled on the slot object returned for the track, not on
                    // the clip.
                    items.Add(($"VST: {slot.PluginName} (Slot {slot.SlotNumber})", $"Channel {clip.Track}", () => capturedSlot.IsEnabled = false));
                }
            }

            // activeCount chooses between the list-of-effects layout and the quick-preset layout
            // below. It also appears in the header.
            int activeCount = items.Count;

            var subMenu = new System.Windows.Controls.MenuItem
            {
                Header = activeCount > 0 
                    ? $"⚡ Active Effects & Plugins ({activeCount} Active)" 
                    : "⚡ Active Effects (0 Active - Clean Audio)",
                FontWeight = activeCount > 0 ? FontWeights.Bold : FontWeights.Normal
            };

            // With nothing active, the menu offers three presets through ApplyAudioEffectPreset
            // instead of a list. The Noise Suppression item passes 20.0, which matches the -20 dB
            // in its label.
            if (activeCount == 0)
            {
                var cleanItem = new System.Windows.Controls.MenuItem 
                { 
                    Header = "✓ Clean Audio Signal (No active effects)",
                    IsEnabled = false
                };
                subMenu.Items.Add(cleanItem);
                subMenu.Items.Add(new System.Windows.Controls.Separator());
                
                var addVocalFx = new System.Windows.Controls.MenuItem { Header = "+ Enable Vocal Clarity Preset" };
                addVocalFx.Click += (s, e) => ApplyAudioEffectPreset(clip, "Vocal Clarity", 0, 0);
                subMenu.Items.Add(addVocalFx);
                
                var addNoiseSup = new System.Windows.Controls.MenuItem { Header = "+ Enable Noise Reduction (-20 dB)" };
                addNoiseSup.Click += (s, e) => ApplyAudioEffectPreset(clip, "Noise Suppression", 20.0, 0);
                subMenu.Items.Add(addNoiseSup);

                var addReverb = new System.Windows.Controls.MenuItem { Header = "+ Enable Studio Reverb" };
                addReverb.Click += (s, e) => ApplyAudioEffectPreset(clip, "Studio Reverb", 35.0, 50.0);
                subMenu.Items.Add(addReverb);
            }
            else
            {
                foreach (var item in items)
                {
                    var effectMenuItem = new System.Windows.Controls.MenuItem 
                    { 
                        Header = $"✓ {item.Name} ({item.Desc}) — Click to Inactivate",
                        ToolTip = "Click to inactivate/bypass this effect immediately"
                    };
                    // The tuple fields are copied into locals so that each menu item's click
                    // handler uses its own entry's closure and name.
                    var capturedInact = item.Inactivate;
                    var capturedName = item.Name;
                    // The handler disables the effect first, so the render started next works from
                    // the updated clip. Redraw and panel refresh run at once, without waiting for
                    // the render to finish.
                    effectMenuItem.Click += (s, e) => {
                        capturedInact();
                        // The view is looked up at click time. If the control is no longer under a
                        // VideoEditorView, view is null and every view call below is skipped.
                        var view = FindParent<VideoEditorView>(this);
                        AudioEffectsEngine.RenderProcessedAudioAsync(clip, (p) => {
                            // The render callback goes through Dispatcher.Invoke, so the reload
                            // runs on the UI thread even when the callback arrives from another
                            // thread.
                            Dispatcher.Invoke(() => view?.ReloadProcessedAudio(clip));
                        });
                        RedrawClips();
                        view?.UpdateLivePlaybackAudio();
                        view?.PropertiesPanel?.UpdateActiveFXListUI();
                        view?.PropertiesPanel?.UpdateActiveFXTabBadge();
                        view?.PropertiesPanel?.SetStatusMessage($"Inactivated '{capturedName}'.");
                    };
                    subMenu.Items.Add(effectMenuItem);
                }
                
                subMenu.Items.Add(new System.Windows.Controls.Separator());
                
                var inactivateAllMenuItem = new System.Windows.Controls.MenuItem 
                { 
                    Header = "🚫 Inactivate All Audio Effects (Bypass All)",
                    FontWeight = FontWeights.SemiBold
                };
                // This resets the preset through ApplyAudioEffectPreset with "None", then disables
                // every slot of the track, including ones named "(None)". Unlike the single-item
                // handler, it starts no render and no redraw itself, so those depend on what
                // ApplyAudioEffectPreset does.
                inactivateAllMenuItem.Click += (s, e) => {
                    ApplyAudioEffectPreset(clip, "None", 0.0, 0.0);
                    
                    // trackSlots is the list captured when the menu was built, not a fresh lookup
                    // at click time.
                    if (trackSlots != null)
                    {
                        foreach (var slot in trackSlots)
                        {
                            slot.IsEnabled = false;
                        }
                    }
                    
                    var view = FindParent<VideoEditorView>(this);
                    view?.PropertiesPanel?.UpdateActiveFXListUI();
                    view?.PropertiesPanel?.UpdateActiveFXTabBadge();
                    view?.PropertiesPanel?.SetStatusMessage("All active effects inactivated. Audio is clean.");
                };
                subMenu.Items.Add(inactivateAllMenuItem);
            }
            
            // The jump-to-panel item is added in both layouts, after a separator.
            subMenu.Items.Add(new System.Windows.Controls.Separator());
            
            var jumpToPanelItem = new System.Windows.Controls.MenuItem 
            { 
                Header = "⚙\uFE0F Open Active FX Tab in Properties Panel..."
            };
            jumpToPanelItem.Click += (s, e) => {
                FocusActiveFXPanel(clip);
            };
            subMenu.Items.Add(jumpToPanelItem);
            
            return subMenu;
        }

        /// <summary>
        /// Makes the clip the selection, then opens its audio properties in the panel.
        /// FocusAudioPlugins below follows the same steps.
        /// </summary>
        public void FocusTrackMixer(TimelineClip clip)
        {
            SelectedClip = clip;
            var view = FindParent<VideoEditorView>(this);
            view?.PropertiesPanel?.ShowAudioProperties(clip);
        }

        public void FocusAudioPlugins(TimelineClip clip)
        {
            SelectedClip = clip;
            var view = FindParent<VideoEditorView>(this);
            view?.PropertiesPanel?.ShowAudioProperties(clip);
        }

        /// <summary>
        /// A clip counts as static when it has no file path, when its track name starts with "P" or
        /// "T", or when its file is an image. The path check comes first, so IsImageFile is never
        /// called with an empty path.
        /// </summary>
        private bool IsStaticClip(TimelineClip clip)
        {
            if (string.IsNullOrEmpty(clip.FilePath)) return true;
            if (clip.Track.StartsWith("P") || clip.Track.StartsWith("T")) return true;
            return SupportedVideoFormats.IsImageFile(clip.FilePath);
        }

        /// <summary>
        /// The locals declared here act as drag state shared by the closures across mouse events. A
        /// 12-pixel zone at each edge resizes the segment and the middle moves it. effectivePPS is
        /// fixed when this method runs and converts pixel deltas into seconds.
        /// </summary>
        private void SetupEffectDragEvents(System.Windows.Controls.Border markerBorder, TimelineClip clip, double effectivePPS)
        {
            System.Windows.Point dragStartPoint = new System.Windows.Point(0, 0);
            double startOffset = 0.0;
            double startDuration = 0.0;
            string dragMode = "";

            // This handler only sets the cursor from the pointer's position. A second MouseMove
            // handler is attached further down, so both run on every move.
            markerBorder.MouseMove += (s, e) => {
                if (markerBorder.ActualWidth <= 0) return;
                System.Windows.Point pos = e.GetPosition(markerBorder);
                double leftCut = clip.AudioEffectStartOffset >= 0 ? clip.AudioEffectStartOffset : 0.0;
                double dur = clip.AudioEffectDuration > 0.0 ? clip.AudioEffectDuration : (clip.DurationSeconds - leftCut);
                
                if (pos.X >= markerBorder.ActualWidth - 12.0) markerBorder.Cursor = System.Windows.Input.Cursors.SizeWE;
                else if (pos.X <= 12.0) markerBorder.Cursor = System.Windows.Input.Cursors.SizeWE;
                else markerBorder.Cursor = System.Windows.Input.Cursors.Hand;
            };

            // Mouse-down selects the clip and records the pointer and the segment's offset and
            // duration as a baseline. Every later move is computed from this baseline, not step by
            // step.
            markerBorder.MouseLeftButtonDown += (s, e) => {
                if (markerBorder.ActualWidth <= 0) return;
                System.Windows.Point pos = e.GetPosition(markerBorder);

                double leftCut = clip.AudioEffectStartOffset >= 0 ? clip.AudioEffectStartOffset : 0.0;
                
                // Auto-select the clip being edited
                SelectedClip = clip;
                var view = FindParent<VideoEditorView>(this);
                view?.PreviewArea?.SetSelectedClip(clip);
                view?.PropertiesPanel?.ShowAudioProperties(clip);
                RedrawClips();

                dragStartPoint = pos;
                startOffset = leftCut;
                // A non-positive duration resolves to the rest of the clip. For example, a 10 s
                // clip with offset 2 gives a baseline of 8 s.
                startDuration = clip.AudioEffectDuration > 0.0 ? clip.AudioEffectDuration : (clip.DurationSeconds - leftCut);
                // The right zone is tested first. On a marker narrower than 24 px the zones
                // overlap, and the right edge wins: at width 20 and x = 10, 10 ≥ 8 selects
                // "right".
                if (pos.X >= markerBorder.ActualWidth - 12.0) { dragMode = "right"; markerBorder.CaptureMouse(); e.Handled = true; }
                else if (pos.X <= 12.0) { dragMode = "left"; markerBorder.CaptureMouse(); e.Handled = true; }
                else { dragMode = "move"; markerBorder.CaptureMouse(); e.Handled = true; }
            };

            markerBorder.MouseMove += (s, e) => {
                if (markerBorder.ActualWidth <= 0) return;
                System.Windows.Point pos = e.GetPosition(markerBorder);
                // Outside a drag, this handler behaves like the first one and only updates the
                // cursor.
                if (dragMode == "") {
                    if (pos.X >= markerBorder.ActualWidth - 12.0) markerBorder.Cursor = System.Windows.Input.Cursors.SizeWE;
                    else if (pos.X <= 12.0) markerBorder.Cursor = System.Windows.Input.Cursors.SizeWE;
                    else markerBorder.Cursor = System.Windows.Input.Cursors.Hand;
                    return;
                }

                // Edits happen only while this marker holds mouse capture, so moves arriving after
                // capture is lost change nothing.
                if (markerBorder.IsMouseCaptured) {
                    double deltaX = pos.X - dragStartPoint.X;
                    // For example, with 100 px per second, a 50 px drag means 0.5 s.
                    double timeDelta = deltaX / effectivePPS;
                    
                    double leftCut = clip.AudioEffectStartOffset >= 0 ? clip.AudioEffectStartOffset : 0.0;
                    double dur = clip.AudioEffectDuration > 0.0 ? clip.AudioEffectDuration : (clip.DurationSeconds - leftCut);

                    // The right-edge drag keeps the start fixed, holds the length at 0.2 s or
                    // more, and keeps the end within the clip. Baseline 3 s with a delta of -3.5 s
                    // gives -0.5, which is clamped to 0.2.
                    if (dragMode == "right") {
                        double nd = startDuration + timeDelta;
                        if (nd < 0.2) nd = 0.2;
                        if (leftCut + nd > clip.DurationSeconds) nd = clip.DurationSeconds - leftCut;
                        clip.AudioEffectDuration = nd;
                    } else if (dragMode == "left") {
                        // The left-edge drag keeps the end fixed at startOffset + startDuration.
                        // If the segment would shrink below 0.2 s, the start is pinned 0.2 s
                        // before that end. Example: start 2, length 3 (end 5), delta +4 → nl 6, nd
                        // -1 → nl 4.8, nd 0.2.
                        double nl = startOffset + timeDelta;
                        if (nl < 0.0) nl = 0.0;
                        double nd = (startOffset + startDuration) - nl;
                        if (nd < 0.2) { nl = (startOffset + startDuration) - 0.2; nd = 0.2; }
                        clip.AudioEffectStartOffset = nl;
                        clip.AudioEffectDuration = nd;
                    } else if (dragMode == "move") {
                        // A move keeps the current length dur and clamps the start so that the
                        // segment stays between 0 and the clip's DurationSeconds.
                        double nl = startOffset + timeDelta;
                        if (nl < 0.0) nl = 0.0;
                        if (nl + dur > clip.DurationSeconds) nl = clip.DurationSeconds - dur;
                        clip.AudioEffectStartOffset = nl;
                    }
                }
            };

            // Releasing the button ends the drag, redraws, and refreshes the properties panel and
            // live playback.
            markerBorder.MouseLeftButtonUp += (s, e) => {
                if (dragMode != "") {
                    dragMode = "";
                    markerBorder.ReleaseMouseCapture();
                    e.Handled = true;
                    RedrawClips();
                    var view = FindParent<VideoEditorView>(this);
                    view?.PropertiesPanel?.ShowAudioProperties(clip);
                    view?.PropertiesPanel?.SetStatusMessage("Applied audio effect segment trim.");
                    view?.UpdateLivePlaybackAudio();
                    // A render starts only when no file exists at the path AudioEffectsEngine
                    // reports for the clip's current state. An existing file is reused as it is.
                    string expectedPath = AudioEffectsEngine.GetProcessedAudioPath(clip);
                    if (!File.Exists(expectedPath))
                    {
                        AudioEffectsEngine.RenderProcessedAudioAsync(clip, (p) => {
                            Dispatcher.Invoke(() => view?.ReloadProcessedAudio(clip));
                        });
                    }
                }
            };

            var ctxMenu = new ContextMenu();
            // TryFindResource gives null when the style is missing, which leaves the context menu
            // with its default style.
            var themeStyle = TryFindResource("ModernContextMenuStyle") as Style;
            ctxMenu.Style = themeStyle;

            var resetClipMenuItem = new System.Windows.Controls.MenuItem { Header = "Reset Effect to Full Clip Duration" };
            // Restores offset 0 and the -1 "to end of clip" duration, then always starts a fresh
            // render, unlike mouse-up, which renders only when no file exists.
            resetClipMenuItem.Click += (s, e) => {
                clip.AudioEffectStartOffset = 0.0;
                clip.AudioEffectDuration = -1.0;
                RedrawClips();
                var view = FindParent<VideoEditorView>(this);
                AudioEffectsEngine.RenderProcessedAudioAsync(clip, (p) => {
                    Dispatcher.Invoke(() => view?.ReloadProcessedAudio(clip));
                });
                view?.PropertiesPanel?.ShowAudioProperties(clip);
                view?.PropertiesPanel?.SetStatusMessage("Effect reset to full clip.");
                view?.UpdateLivePlaybackAudio();
            };
            ctxMenu.Items.Add(resetClipMenuItem);

            var removeEffectMenuItem = new System.Windows.Controls.MenuItem { Header = "Remove Effect" };
            removeEffectMenuItem.Click += (s, e) => {
                // Removing the effect is the same call as choosing the "None" preset, with both
                // numbers set to 0.
                ApplyAudioEffectPreset(clip, "None", 0, 0);
            };
            ctxMenu.Items.Add(removeEffectMenuItem);

            markerBorder.ContextMenu = ctxMenu;
        }

        public void FitClipToCanvas(TimelineClip clip, bool fillScreen)
        {
            // Fill uses 125% scale and fit uses 100%. Position and both rotations are reset before
            // the preview refresh, so the refresh uses the new values.
            clip.Scale = fillScreen ? 125.0 : 100.0;
            clip.TextPositionX = 0;
            clip.TextPositionY = 0;
            clip.Rotation = 0;
            clip.TextRotation = 0;
            
            var view = FindParent<VideoEditorView>(this);
            if (view != null)
            {
                view.PreviewArea?.SetSelectedClip(clip);
                view.PreviewArea?.ForceRefreshRender();
                view.PropertiesPanel?.SetStatusMessage($"Clip '{clip.Name}' {(fillScreen ? "filled canvas" : "fitted to canvas")}.");
            }
        }

        /// <summary>
        /// Walks up the visual tree recursively and returns the first ancestor of type T. It
        /// returns null when it reaches the root without finding one.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            DependencyObject? parentObject = System.Windows.Media.VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            T? parent = parentObject as T;
            if (parent != null) return parent;
            return FindParent<T>(parentObject);
        }

        /// <summary>
        /// Builds a cache folder name that changes when the file changes on disk.
        /// </summary>
        private static string GetFilePathHash(string filePath)
        {
            string keyRaw = filePath;
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    // When the file exists, its length and UTC write ticks are added to the key,
                    // so an edited file gets a new folder. A missing file, or an exception from
                    // FileInfo, leaves the key as the path alone.
                    keyRaw = filePath + "|" + fileInfo.Length.ToString() + "|" + fileInfo.LastWriteTimeUtc.Ticks.ToString();
                }
            }
            catch { }

            // MD5 turns the key into 16 bytes, which become 32 lowercase hex characters, giving a
            // fixed-length name for the folder.
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(keyRaw);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                var sb = new System.Text.StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Chooses the frame count from the clip's duration, with inclusive upper bounds. Exactly
        /// 2.0 s gives 4 frames, 45 s gives 28, and anything over 180 s gives 48.
        /// </summary>
        private static int GetThumbCount(TimelineClip clip, double clipPixelWidth = 0)
        {
            double d = clip.DurationSeconds;
            if (d <= 2.0) return 4;
            if (d <= 6.0) return 8;
            if (d <= 15.0) return 14;
            if (d <= 30.0) return 20;
            if (d <= 60.0) return 28;
            if (d <= 180.0) return 36;
            return 48;
        }

        /// <summary>
        /// Shows one frame as a placeholder while the strip is generated. The frame is taken 0.05 s
        /// after the source start at 320 px and saved once per cache folder. Any failure is
        /// swallowed, leaving the canvas as it was.
        /// </summary>
        private async Task ShowPosterPlaceholderAsync(TimelineClip clip, System.Windows.Controls.Canvas thumbsCanvas, string outDir)
        {
            try
            {
                string posterPath = System.IO.Path.Combine(outDir, "poster.jpg");
                if (!File.Exists(posterPath))
                {
                    string? genPoster = await FFmpegHelper.GenerateThumbnailAtTimeAsync(clip.FilePath, posterPath, clip.SourceStartSeconds + 0.05, 320);
                    // A null result from FFmpegHelper means no poster was produced, so nothing is
                    // shown.
                    if (genPoster == null) return;
                }

                // Decoding runs on the thread pool. OnLoad reads the whole file at once, and
                // Freeze lets the bitmap be used on the UI thread.
                BitmapImage? bmi = await Task.Run(() =>
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri(posterPath);
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        bi.EndInit();
                        bi.Freeze();
                        return bi;
                    }
                    catch { return null; }
                });

                if (bmi == null) return;

                await Dispatcher.InvokeAsync(() =>
                {
                    // If the canvas already has children, for example cells from a strip that
                    // arrived first, the poster is not added over them.
                    if (thumbsCanvas.Children.Count > 0) return;

                    var img = new System.Windows.Controls.Image
                    {
                        Source = bmi,
                        Width = thumbsCanvas.Width,
                        Height = thumbsCanvas.Height,
                        Stretch = Stretch.UniformToFill,
                        Opacity = 0.9
                    };
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                    thumbsCanvas.Children.Add(img);
                });
            }
            catch { }
        }

        /// <summary>
        /// Looks the strip up in memory first, then on disk, and only then generates it with
        /// FFmpeg, showing the poster meanwhile. The decoded strip is stored in memory, then
        /// cropped into cells on the UI thread.
        /// </summary>
        private async void LoadVideoThumbnailsAsync(TimelineClip clip, System.Windows.Controls.Canvas thumbsCanvas, int count, int thumbW, int thumbH)
        {
            if (count < 1) return;

            if (!Directory.Exists(_thumbCacheDir)) Directory.CreateDirectory(_thumbCacheDir);
            double startOffset = clip.SourceStartSeconds;
            // The in-memory key uses the raw path and current-culture formatting of the numbers.
            // The disk folder instead uses the hash, which includes file size and write time.
            string cacheKey = $"strip_{clip.FilePath}_{startOffset}_{clip.DurationSeconds}_{count}_{thumbW}";
            // The cached list holds one image, the whole strip. It is cast back to BitmapSource
            // because the list stores ImageSource.
            if (_videoThumbImageCache.TryGetValue(cacheKey, out var cachedStrip) && cachedStrip != null && cachedStrip.Count > 0)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // ActualWidth is used once layout has run; before that, the canvas's set Width
                    // is used.
                    double stripWidth = thumbsCanvas.ActualWidth > 0 ? thumbsCanvas.ActualWidth : thumbsCanvas.Width;
                    PopulateThumbnailsGrid((BitmapSource)cachedStrip[0], thumbsCanvas, clip, count, stripWidth, thumbH);
                });
                return;
            }

            string key = GetFilePathHash(clip.FilePath);
            string outDir = System.IO.Path.Combine(_thumbCacheDir, key);
            if (!System.IO.Directory.Exists(outDir)) System.IO.Directory.CreateDirectory(outDir);

            string stripPath = System.IO.Path.Combine(outDir, $"strip_{startOffset}_{clip.DurationSeconds}_{count}_{thumbW}.png");
            string? resultStrip = null;
            if (System.IO.File.Exists(stripPath))
            {
                resultStrip = stripPath;
            }
            else
            {
                // The placeholder is awaited before generation starts, so the poster can appear
                // while the strip is being built.
                await ShowPosterPlaceholderAsync(clip, thumbsCanvas, outDir);
                Task<string?>? genTask = null;
                // The lock makes the check and the insert atomic. Two clips with the same file and
                // segment then await one FFmpeg run instead of starting two.
                lock (_generatingStrips)
                {
                    if (!_generatingStrips.TryGetValue(stripPath, out genTask) || genTask == null)
                    {
                        genTask = FFmpegHelper.GenerateThumbnailStripAsync(clip.FilePath, stripPath, startOffset, clip.DurationSeconds, count, thumbW);
                        _generatingStrips[stripPath] = genTask;
                    }
                }
                // The shared task is awaited outside the lock. Each awaiting caller removes the
                // entry afterwards, so a later request can start a new generation.
                resultStrip = await genTask;
                lock (_generatingStrips)
                {
                    _generatingStrips.Remove(stripPath);
                }
            }

            // A null result or a missing file ends the method quietly, and any poster that was
            // shown stays in place.
            if (resultStrip == null || !System.IO.File.Exists(resultStrip)) return;

            var bmiStrip = await Task.Run<BitmapImage?>(() =>
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(resultStrip);
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
                catch { return null; }
            });

            if (bmiStrip == null) return;

            // The strip is stored before the cells are built, so later redraws with the same key
            // take the fast path above.
            _videoThumbImageCache[cacheKey] = new List<ImageSource> { bmiStrip };

            double currentStripWidth = thumbsCanvas.ActualWidth > 0 ? thumbsCanvas.ActualWidth : thumbsCanvas.Width;
            await Dispatcher.InvokeAsync(() =>
            {
                PopulateThumbnailsGrid(bmiStrip, thumbsCanvas, clip, count, currentStripWidth, thumbH);
            });
        }

        /// <summary>
        /// Treats the strip as count frames of equal width placed side by side. It fills the clip's
        /// width with 16:9 cells, each showing the frame nearest to its time, but only within 350
        /// px of the visible viewport. Clearing first also removes the poster.
        /// </summary>
        private void PopulateThumbnailsGrid(BitmapSource bmi, System.Windows.Controls.Canvas thumbsCanvas, TimelineClip clip, int count, double availableStripWidth, int thumbH)
        {
            thumbsCanvas.Children.Clear();
            if (bmi == null || count < 1) return;

            double stripWidth = availableStripWidth;
            double stripHeight = thumbH;
            
            // For example, a height of 45 gives round(45 × 16 / 9) = 80 px per cell. A result
            // below 10 falls back to 40.
            double idealCellWidth = Math.Round(stripHeight * 16.0 / 9.0);
            if (idealCellWidth < 10.0) idealCellWidth = 40.0;

            // The clip's global X is StartSeconds × this value, so it has to match the scale used
            // to lay out the clips.
            double effectivePPS = _pixelsPerSecond * _zoomLevel;

            // Integer division drops leftover columns. For example, 1930 px over 8 frames gives
            // 241 px per frame, and the last 2 px are never used.
            int thumbPixelWidth = bmi.PixelWidth / count;
            int thumbPixelHeight = bmi.PixelHeight;

            double offset = MainScrollViewer?.HorizontalOffset ?? 0;
            // Before the scroll viewer has been laid out, a width of 1200 is assumed.
            double visibleW = (MainScrollViewer != null && MainScrollViewer.ActualWidth > 0) ? MainScrollViewer.ActualWidth : 1200.0;
            double visibleGlobalLeft = offset;
            double visibleGlobalRight = offset + visibleW;
            
            double clipGlobalXStart = clip.StartSeconds * effectivePPS;
            // The viewport is converted to clip-local coordinates with a 350 px margin on each
            // side. Example: offset 1000, width 800, clip at X 1000 → local range 0 to
            // min(stripWidth, 1150).
            double localViewStart = Math.Max(0.0, visibleGlobalLeft - 350.0 - clipGlobalXStart);
            double localViewEnd = Math.Min(stripWidth, visibleGlobalRight + 350.0 - clipGlobalXStart);

            // A clip lying entirely outside the margined viewport gets no cells.
            if (localViewStart >= localViewEnd) return;

            // Snapping to multiples of the cell width keeps the cells at the same places whatever
            // the scroll position.
            double gridSnapStart = Math.Floor(localViewStart / idealCellWidth) * idealCellWidth;
            double currentX = Math.Max(0.0, gridSnapStart);

            while (currentX < Math.Min(stripWidth, localViewEnd))
            {
                double timeAtX = currentX / effectivePPS;
                
                // Maps time to a frame across count - 1 steps. Example: 10 s clip, 8 frames, 5 s →
                // round(0.5 × 7) = 4, since Math.Round rounds 3.5 to even. The clamps below handle
                // times past the clip's end.
                int idx = (int)Math.Round((timeAtX / clip.DurationSeconds) * (count - 1));
                if (idx < 0) idx = 0;
                if (idx >= count) idx = count - 1;

                // Any exception while building a cell is swallowed, so that cell is skipped and
                // the loop goes on to the next one.
                try
                {
                    int pixelX = idx * thumbPixelWidth;
                    int clampedWidth = thumbPixelWidth;
                    if (pixelX + clampedWidth > bmi.PixelWidth)
                        clampedWidth = bmi.PixelWidth - pixelX;
                        
                    // A frame that starts at or past the strip's right edge ends the loop.
                    if (clampedWidth <= 0) break;

                    var cropRect = new Int32Rect(pixelX, 0, clampedWidth, thumbPixelHeight);
                    var cropped = new CroppedBitmap(bmi, cropRect);

                    double cellW = idealCellWidth;
                    // The last cell is trimmed so it does not extend past the strip width.
                    if (currentX + cellW > stripWidth) cellW = stripWidth - currentX;

                    if (cellW > 0)
                    {
                        var img = new System.Windows.Controls.Image
                        {
                            Source = cropped,
                            Width = cellW,
                            Height = stripHeight,
                            Stretch = Stretch.UniformToFill,
                            SnapsToDevicePixels = true
                        };
                        // Cells use low-quality scaling, while the poster image uses high quality.
                        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.LowQuality);

                        var border = new Border
                        {
                            Width = cellW,
                            Height = stripHeight,
                            BorderThickness = new Thickness(0),
                            BorderBrush = Brushes.Transparent,
                            Background = Brushes.Black,
                            Child = img,
                            SnapsToDevicePixels = true
                        };
                        // Cells are placed at their snapped X, so they line up with the grid
                        // computed above.
                        System.Windows.Controls.Canvas.SetLeft(border, currentX);
                        System.Windows.Controls.Canvas.SetTop(border, 0.0);
                        thumbsCanvas.Children.Add(border);
                    }
                }
                catch { }

                currentX += idealCellWidth;
            }
        }

        /// <summary>
        /// Loads a waveform image from memory, then from a known file, and otherwise has FFmpeg
        /// draw one at the clamped size.
        /// </summary>
        private async void LoadAudioWaveformAsync(TimelineClip clip, System.Windows.Controls.Image waveformImg, int pixelWidth, int pixelHeight)
        {
            if (!System.IO.Directory.Exists(_thumbCacheDir)) System.IO.Directory.CreateDirectory(_thumbCacheDir);
            
            // Width is clamped to 512–3840 and height to 20–120. For example, a 200 px request is
            // drawn at 512 px.
            int fw = Math.Max(512, Math.Min(3840, pixelWidth));
            int fh = Math.Max(20, Math.Min(120, pixelHeight));
            double sourceStart = clip.SourceStartSeconds;
            double sourceLength = clip.DurationSeconds;
            
            // Invariant F2 keeps keys the same across locales: 12.345 becomes "12.35" everywhere.
            string startStr = sourceStart.ToString("F2", CultureInfo.InvariantCulture);
            string lenStr = sourceLength.ToString("F2", CultureInfo.InvariantCulture);
            string key = GetFilePathHash(clip.FilePath);
            string waveformKey = clip.FilePath + "_" + startStr + "_" + lenStr + "_" + fw.ToString() + "_" + fh.ToString() + "_w";
            // The file name includes the hash, start, length and width but not the height, while
            // the memory key includes the height.
            string destPath = System.IO.Path.Combine(_thumbCacheDir, $"waveform_w_{key}_{startStr}_{lenStr}_{fw}.png");

            // A decoded image already in memory is applied at once, with no file access.
            if (_waveformImageCache.TryGetValue(waveformKey, out var cachedImg))
            {
                waveformImg.Source = cachedImg;
                return;
            }

            string? resultPath = null;
            // A remembered path is used only if its file still exists; otherwise the waveform is
            // generated again.
            if (_waveformCache.TryGetValue(waveformKey, out string? cachedPath) && System.IO.File.Exists(cachedPath))
                resultPath = cachedPath;
            else
            {
                string? res = await FFmpegHelper.GenerateWaveformWithSizeAsync(clip.FilePath, destPath, fw, fh, sourceStart, sourceLength);
                // A null result leaves the image's current source in place.
                if (res == null) return;
                resultPath = res;
                _waveformCache[waveformKey] = resultPath;
            }

            if (!System.IO.File.Exists(resultPath)) return;

            try
            {
                // Unlike the strip, this bitmap is decoded inline rather than on the thread pool,
                // then frozen and cached for later calls.
                var bmi = new BitmapImage();
                bmi.BeginInit();
                bmi.UriSource = new Uri(resultPath);
                bmi.CacheOption = BitmapCacheOption.OnLoad;
                bmi.EndInit();
                bmi.Freeze();
                _waveformImageCache[waveformKey] = bmi;

                // The image source is set through the dispatcher, since waveformImg is a UI
                // element.
                await Dispatcher.InvokeAsync(() =>
                {
                    waveformImg.Source = bmi;
                });
            }
            catch { }
        }

    }
}
