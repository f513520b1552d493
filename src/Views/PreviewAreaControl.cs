/*
 * Drives the preview area's short demos: effect, filter, transition and text-template previews,
 * plus brief live animations over the real clip. Effect and filter demos go through
 * ApplyClipFilters, using either the selected clip at the playhead or a synthetic clip when none
 * is selected. Transition demos animate two demo scenes on a render-priority DispatcherTimer; each
 * tick turns elapsed wall time into eased progress and branches on words in the transition name.
 * Text demos and live pulses share _liveAnimTimer and _liveAnimStartTime, so each one calls
 * StopLiveAnimation before it creates a new timer. The Show methods also stop the transition timer
 * and clear the other demo names, so one demo name is set at a time.
 */
using PeltaTix.Services;
using PeltaTix.ViewModels;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PeltaTix.Views;

public partial class PreviewAreaControl : UserControl
{
    public void ShowEffectDemo(string? effectName)
    {
        // A null or blank name returns at once and leaves whatever demo is running untouched.
        if (string.IsNullOrWhiteSpace(effectName)) return;
        // A running transition animation is stopped first so its ticks stop moving the demo
        // scenes.
        StopDemoTransitionTimer();
        // With the transition name cleared, DemoTransitionTimer_Tick would also stop itself if it
        // fired again.
        _demoTransitionName = null;
        _demoFilterName = null;
        _demoEffectName = effectName;
        _isDemoActive = true;

        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Hidden;

        // The chain climbs to the enclosing VideoEditorView to reach the timeline. Any missing
        // link gives null, and then only _selectedClipForTransform can supply a clip.
        var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
        // A clip held for transform editing wins over the timeline's selection.
        var clip = _selectedClipForTransform ?? timeline?.SelectedClip;
        if (clip != null)
        {
            // Only show transition demos over clips!
            // For effects and filters, we apply them live over the actual selected clip playing/paused!
            if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Hidden;
            if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Hidden;

            // Filters are rendered at the playhead time, or at the clip's own start when no
            // timeline was found.
            ApplyClipFilters(clip, timeline?.PlayheadSeconds ?? clip.StartSeconds);
        }
        else
        {
            // Fallback: non-live hover preview if no clip is selected
            if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Visible;
            if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Visible;
            if (DemoSceneB != null) DemoSceneB.Visibility = Visibility.Hidden;
            if (DemoDipOverlay != null) DemoDipOverlay.Visibility = Visibility.Hidden;
            if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Hidden;

            // A synthetic clip with neutral 100 scale and opacity, carrying only the effect name;
            // every other setting keeps TimelineClip's defaults.
            var dummyClip = new TimelineClip
            {
                EffectName = effectName,
                Scale = 100.0,
                Opacity = 100.0,
                DurationSeconds = 100.0
            };
            // Time 0 is passed because the synthetic clip starts at 0 and lasts 100 seconds.
            ApplyClipFilters(dummyClip, 0);
        }
    }

    public void ShowTransitionDemo(string? transitionName)
    {
        if (string.IsNullOrWhiteSpace(transitionName)) return;
        // Only one transition timer may exist, because StopDemoTransitionTimer tracks a single
        // field.
        StopDemoTransitionTimer();
        _demoEffectName = null;
        _demoFilterName = null;
        _demoTransitionName = transitionName;
        _isDemoActive = true;

        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Hidden;
        if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Hidden;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Visible;

        // Initialize baseline state for animation loops
        if (DemoSceneA != null)
        {
            // Scene A is reset to full opacity with no offset, scale or rotation, since the
            // previous run may have left any of these mid-animation.
            DemoSceneA.Visibility = Visibility.Visible;
            DemoSceneA.Opacity = 1.0;
            if (DemoTransSceneA != null) { DemoTransSceneA.X = 0; DemoTransSceneA.Y = 0; }
            if (DemoScaleSceneA != null) { DemoScaleSceneA.ScaleX = 1.0; DemoScaleSceneA.ScaleY = 1.0; }
            if (DemoRotateSceneA != null) { DemoRotateSceneA.Angle = 0; }
        }
        if (DemoSceneB != null)
        {
            DemoSceneB.Visibility = Visibility.Visible;
            // Scene B starts transparent. Each tick branch reveals it through opacity, a transform
            // or clip geometry.
            DemoSceneB.Opacity = 0.0;
            // Clearing Clip removes wipe, iris or blinds geometry left by an earlier run.
            DemoSceneB.Clip = null;
            if (DemoTransSceneB != null) { DemoTransSceneB.X = 0; DemoTransSceneB.Y = 0; }
            if (DemoScaleSceneB != null) { DemoScaleSceneB.ScaleX = 1.0; DemoScaleSceneB.ScaleY = 1.0; }
            if (DemoRotateSceneB != null) { DemoRotateSceneB.Angle = 0; }
        }
        if (DemoDipOverlay != null)
        {
            // The dip overlay is hidden and zeroed, because only the black and white branches turn
            // it on.
            DemoDipOverlay.Visibility = Visibility.Hidden;
            DemoDipOverlay.Opacity = 0.0;
        }

        SetPlayerEffectSafely(null);
        ClearEffectsOnAllTrackPlayers();

        // The start time is stamped just before the timer starts, so the first tick measures from
        // here.
        _demoStartTime = DateTime.UtcNow;
        // At 16 ms and Render priority this ticks about 60 times a second. Progress comes from
        // wall time, so a late tick jumps ahead instead of slowing the animation.
        _demoTransitionTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        // A named handler is used so StopDemoTransitionTimer can unsubscribe it.
        _demoTransitionTimer.Tick += DemoTransitionTimer_Tick;
        _demoTransitionTimer.Start();
    }

    public void ShowFilterDemo(string? filterName, object? filterPreset = null)
    {
        // Blank names return with no change, as in the other Show methods.
        if (string.IsNullOrWhiteSpace(filterName)) return;
        StopDemoTransitionTimer();
        _demoEffectName = null;
        _demoTransitionName = null;
        _demoFilterName = filterName;
        _isDemoActive = true;

        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Hidden;

        var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
        // Same clip lookup as the effect demo: the transform-selected clip first, then the
        // timeline selection.
        var clip = _selectedClipForTransform ?? timeline?.SelectedClip;
        if (clip != null)
        {
            // DO NOT hide the video player!
            // We apply the clip's filters to the real playing video!
            if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Hidden;
            if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Hidden;

            // The real clip's own filter values are rendered at the playhead.
            ApplyClipFilters(clip, timeline?.PlayheadSeconds ?? clip.StartSeconds);
        }
        else
        {
            if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Visible;
            if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Visible;
            if (DemoSceneB != null) DemoSceneB.Visibility = Visibility.Hidden;
            if (DemoDipOverlay != null) DemoDipOverlay.Visibility = Visibility.Hidden;
            if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Hidden;

            // This clip has no EffectName. filterName is only stored in _demoFilterName, and the
            // look comes from the preset values below.
            var dummyClip = new TimelineClip
            {
                Scale = 100.0,
                Opacity = 100.0,
                DurationSeconds = 100.0
            };

            // Apply filter parameters from the selected preset
            if (filterPreset is FilterPresetItem preset)
            {
                // Fourteen adjustment values are copied. If filterPreset is null or not a
                // FilterPresetItem, the synthetic clip keeps TimelineClip's default values.
                dummyClip.Temp = preset.Temp;
                dummyClip.Tint = preset.Tint;
                dummyClip.Exposure = preset.Exposure;
                dummyClip.Contrast = preset.Contrast;
                dummyClip.Saturation = preset.Saturation;
                dummyClip.Highlights = preset.Highlights;
                dummyClip.Shadows = preset.Shadows;
                dummyClip.Whites = preset.Whites;
                dummyClip.Blacks = preset.Blacks;
                dummyClip.Brilliance = preset.Brilliance;
                dummyClip.Clarity = preset.Clarity;
                dummyClip.Sharpen = preset.Sharpen;
                dummyClip.Fade = preset.Fade;
                dummyClip.Vignette = preset.Vignette;
            }

            ApplyClipFilters(dummyClip, 0);
        }
    }

    /// <summary>
    /// Plays a text animated demo using a dummy clip built from the template (with timer updates to show live sliding!)
    /// </summary>
    public void ShowTextTemplateDemo(AnimatedTextTemplate? tpl)
    {
        // A null template ends the call before any timer is touched.
        if (tpl == null) return;
        StopDemoTransitionTimer();
        // Both timers are stopped, because this demo drives text through the live-animation timer.
        StopLiveAnimation();
        _demoEffectName = null;
        _demoTransitionName = null;
        _demoFilterName = null;
        _demoTemplate = tpl;
        _isDemoActive = true;

        // The text template demo always uses a synthetic dummy clip
        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Hidden;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Hidden;
        if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Hidden;
        if (DemoSceneB != null) DemoSceneB.Visibility = Visibility.Hidden;
        if (DemoDipOverlay != null) DemoDipOverlay.Visibility = Visibility.Hidden;
        if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Hidden;

        // A 4-second synthetic text clip from 0 s with a 0.8 s entrance. Bold is set only for the
        // exact strings Bold, Black or ExtraBold, and italic only for Italic, since == compares
        // case-sensitively.
        TimelineClip dummyClip = new TimelineClip
        {
            Name = tpl.PreviewText,
            StartSeconds = 0.0,
            DurationSeconds = 4.0,
            Track = "T1",
            TextFontFamily = "Segoe UI",
            TextFontSize = 36,
            TextColor = tpl.Accent,
            TextOpacity = 100.0,
            TextBold = (tpl.FontWeight == "Bold" || tpl.FontWeight == "Black" || tpl.FontWeight == "ExtraBold"),
            TextItalic = (tpl.FontStyle == "Italic"),
            TransitionInType = tpl.TransitionIn,
            TransitionInDuration = 0.8,
            IsAnimatedText = true,
            IsEnabled = true
        };

        // The start time is shared with the tick lambda below, which measures elapsed time from
        // it.
        _liveAnimStartTime = DateTime.UtcNow;
        _liveAnimTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _liveAnimTimer.Tick += (s, e) =>
        {
            // Elapsed wall time is used directly as the playhead on the synthetic clip, which
            // starts at 0.
            double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;

            // Set overlay at playhead elapsed time
            SetTextOverlay(dummyClip, elapsed);

            // The animation runs 2.2 s. It then stops and settles on the frame at 1.2 s, which
            // lies after the 0.8 s entrance window and inside the clip's 4 s span.
            if (elapsed >= 2.2)
            {
                StopLiveAnimation();
                SetTextOverlay(dummyClip, 1.2);
            }
        };
        _liveAnimTimer.Start();
    }

    private void DemoTransitionTimer_Tick(object? sender, EventArgs e)
    {
        // The timer stops itself when the transition name has been cleared by another demo or the
        // canvas is missing.
        if (string.IsNullOrEmpty(_demoTransitionName) || DemoCanvasContainer == null)
        {
            StopDemoTransitionTimer();
            return;
        }

        double elapsed = (DateTime.UtcNow - _demoStartTime).TotalSeconds;
        // Progress p runs 0 to 1 over _demoDurationSeconds. If that value were 1.2, a tick at 0.6
        // s would give p = 0.5, and every tick past 1.2 s gives 1.
        double p = Math.Clamp(elapsed / _demoDurationSeconds, 0.0, 1.0);

        var spec = TransitionEngine.Resolve(_demoTransitionName);
        // Motion branches use the eased step. The dip branches use raw p, so their scene swap
        // happens at exactly half the duration whatever the easing.
        double step = TransitionEngine.ApplyEasing(spec, p);

        // 480 x 270 is used when the frame border is missing or not yet laid out, meaning its size
        // is 50 or less.
        double previewWidth = CanvasFrameBorder != null && CanvasFrameBorder.ActualWidth > 50 ? CanvasFrameBorder.ActualWidth : 480.0;
        double previewHeight = CanvasFrameBorder != null && CanvasFrameBorder.ActualHeight > 50 ? CanvasFrameBorder.ActualHeight : 270.0;

        // Matching is by lowercase substring, and the first matching branch wins. A name
        // containing both "zoom" and "spin" takes the zoom branch, and "wipe left" needs the space
        // to match.
        string name = _demoTransitionName.ToLowerInvariant();

        // 1. Dip-to-Black / Dip-to-White
        if (name.Contains("black"))
        {
            if (DemoDipOverlay != null)
            {
                DemoDipOverlay.Visibility = Visibility.Visible;
                DemoDipOverlay.Background = Brushes.Black;
                // Overlay opacity rises from 0 to 1 in the first half, the scenes swap at p = 0.5,
                // and then it falls back to 0. For example, p = 0.25 and p = 0.75 both give 0.5.
                if (p < 0.5)
                {
                    DemoDipOverlay.Opacity = p * 2.0;
                    if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Visible;
                    if (DemoSceneB != null) DemoSceneB.Visibility = Visibility.Hidden;
                }
                else
                {
                    DemoDipOverlay.Opacity = (1.0 - p) * 2.0;
                    if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Hidden;
                    if (DemoSceneB != null)
                    {
                        DemoSceneB.Visibility = Visibility.Visible;
                        DemoSceneB.Opacity = 1.0;
                    }
                }
            }
        }
        else if (name.Contains("white") || name.Contains("flash"))
        {
            // Same two-phase dip with a white overlay. Names containing "flash" share this branch.
            if (DemoDipOverlay != null)
            {
                DemoDipOverlay.Visibility = Visibility.Visible;
                DemoDipOverlay.Background = Brushes.White;
                if (p < 0.5)
                {
                    DemoDipOverlay.Opacity = p * 2.0;
                    if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Visible;
                    if (DemoSceneB != null) DemoSceneB.Visibility = Visibility.Hidden;
                }
                else
                {
                    DemoDipOverlay.Opacity = (1.0 - p) * 2.0;
                    if (DemoSceneA != null) DemoSceneA.Visibility = Visibility.Hidden;
                    if (DemoSceneB != null)
                    {
                        DemoSceneB.Visibility = Visibility.Visible;
                        DemoSceneB.Opacity = 1.0;
                    }
                }
            }
        }
        // 2. Wipes and Slides (X-Axis)
        else if (name.Contains("wipe left") || (name.Contains("push") && name.Contains("left")))
        {
            // Push moves both scenes together. With step 0.5 and width 480, A sits at -240 and B
            // at +240, so B slides in from the right.
            if (name.Contains("push"))
            {
                if (DemoTransSceneA != null) DemoTransSceneA.X = -step * previewWidth;
                if (DemoTransSceneB != null) DemoTransSceneB.X = (1.0 - step) * previewWidth;
                if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
            }
            else
            {
                // The wipe reveals B through a strip growing from the right edge. Step 0.25 at
                // width 480 gives x = 360 and width 120.
                if (DemoSceneB != null)
                {
                    DemoSceneB.Opacity = 1.0;
                    DemoSceneB.Clip = new RectangleGeometry(new Rect(previewWidth * (1.0 - step), 0, previewWidth * step, previewHeight));
                }
            }
        }
        else if (name.Contains("wipe right") || (name.Contains("push") && name.Contains("right")))
        {
            if (name.Contains("push"))
            {
                // Mirror of push left: A exits to the right while B enters from -width.
                if (DemoTransSceneA != null) DemoTransSceneA.X = step * previewWidth;
                if (DemoTransSceneB != null) DemoTransSceneB.X = -(1.0 - step) * previewWidth;
                if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
            }
            else
            {
                if (DemoSceneB != null)
                {
                    DemoSceneB.Opacity = 1.0;
                    // The reveal strip grows from the left edge to the full width.
                    DemoSceneB.Clip = new RectangleGeometry(new Rect(0, 0, previewWidth * step, previewHeight));
                }
            }
        }
        // 3. Slides (Y-Axis)
        else if (name.Contains("slide up"))
        {
            // A moves up out of frame while B rises from one frame-height below.
            if (DemoTransSceneA != null) DemoTransSceneA.Y = -step * previewHeight;
            if (DemoTransSceneB != null) DemoTransSceneB.Y = (1.0 - step) * previewHeight;
            if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
        }
        else if (name.Contains("slide down"))
        {
            // Mirror of slide up: B comes down from one frame-height above.
            if (DemoTransSceneA != null) DemoTransSceneA.Y = step * previewHeight;
            if (DemoTransSceneB != null) DemoTransSceneB.Y = -(1.0 - step) * previewHeight;
            if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
        }
        // 4. Advanced Clip Geometries (Iris, Blinds, Clock)
        else if (name.Contains("iris"))
        {
            if (DemoSceneB != null)
            {
                DemoSceneB.Opacity = 1.0;
                // The radius is the diagonal over 1.7. At 480 x 270 the diagonal is about 550.7,
                // giving about 324, which exceeds the 275 half-diagonal, so the circle covers the
                // corners from about step 0.85 on.
                double maxR = Math.Sqrt(previewWidth * previewWidth + previewHeight * previewHeight) / 1.7;
                DemoSceneB.Clip = new EllipseGeometry(new Point(previewWidth / 2.0, previewHeight / 2.0), maxR * step, maxR * step);
            }
        }
        else if (name.Contains("blinds") || name.Contains("clock"))
        {
            if (DemoSceneB != null)
            {
                DemoSceneB.Opacity = 1.0;
                // Blinds and clock share one reveal: a full-width rectangle growing down from the
                // top to height * step.
                DemoSceneB.Clip = new RectangleGeometry(new Rect(0, 0, previewWidth, previewHeight * step));
            }
        }
        // 5. Scale and Rotate (Zoom, Split, Spin)
        else if (name.Contains("zoom"))
        {
            if (DemoScaleSceneA != null)
            {
                // A grows from 1 to 1.5 while B grows from 0.5 to 1 and fades in with step.
                double s = 1.0 + step * 0.5;
                DemoScaleSceneA.ScaleX = s;
                DemoScaleSceneA.ScaleY = s;
            }
            if (DemoScaleSceneB != null)
            {
                double s = 0.5 + step * 0.5;
                DemoScaleSceneB.ScaleX = s;
                DemoScaleSceneB.ScaleY = s;
            }
            if (DemoSceneB != null) DemoSceneB.Opacity = step;
        }
        else if (name.Contains("split"))
        {
            if (DemoScaleSceneA != null)
            {
                // Math.Max keeps ScaleX at 0.01 or above, so neither scene collapses to zero width
                // at the ends.
                DemoScaleSceneA.ScaleX = Math.Max(0.01, 1.0 - step);
            }
            if (DemoScaleSceneB != null)
            {
                DemoScaleSceneB.ScaleX = Math.Max(0.01, step);
            }
            if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
        }
        else if (name.Contains("spin") || spec.Rotates)
        {
            // This branch also catches names without "spin" whose spec rotates, but only when no
            // earlier branch matched.
            if (DemoRotateSceneA != null)
            {
                // The spec's rotation is used when its magnitude exceeds 0.1, otherwise 180
                // degrees. A turns from 0 to that angle while B turns from minus that angle to 0.
                DemoRotateSceneA.Angle = step * (Math.Abs(spec.Rotation) > 0.1 ? spec.Rotation : 180.0);
            }
            if (DemoRotateSceneB != null)
            {
                DemoRotateSceneB.Angle = (step - 1.0) * (Math.Abs(spec.Rotation) > 0.1 ? spec.Rotation : 180.0);
            }
            if (DemoSceneB != null) DemoSceneB.Opacity = step;
        }
        // 6. Bounce (parabolic bounce in)
        else if (name.Contains("bounce"))
        {
            // The extra offset is 0 at both ends. At step 0.5 it is sin(pi/2) * 35 * 0.5 = 17.5
            // px.
            double bounceY = Math.Sin(step * Math.PI) * 35.0 * (1.0 - step);
            if (DemoTransSceneB != null)
            {
                // B drops from one frame-height above (step 0) to rest at 0 (step 1), with the
                // bounce offset added on the way.
                DemoTransSceneB.Y = (step - 1.0) * previewHeight + bounceY;
            }
            if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
        }
        // 7. Glitch (sharp horizontal glitch shifts)
        else if (name.Contains("glitch"))
        {
            // The sign flips between +18 and -18 px as sin(elapsed * 45) crosses 0.2. A triangle
            // envelope scales it: 1 at step 0.5 and 0 at both ends, so step 0.25 gives plus or
            // minus 9 px.
            double offset = (Math.Sin(elapsed * 45.0) > 0.2 ? 18.0 : -18.0) * (1.0 - Math.Abs(step - 0.5) * 2.0);
            if (DemoTransSceneA != null) DemoTransSceneA.X = offset;
            if (DemoTransSceneB != null) DemoTransSceneB.X = -offset;
            if (DemoSceneB != null) DemoSceneB.Opacity = step;
        }
        // 8. Whip (super fast x motion)
        else if (name.Contains("whip"))
        {
            // Like push left but over 1.5 widths, so A ends at -720 and B starts at +720 on a 480
            // px frame.
            if (DemoTransSceneA != null) DemoTransSceneA.X = -step * previewWidth * 1.5;
            if (DemoTransSceneB != null) DemoTransSceneB.X = (1.0 - step) * previewWidth * 1.5;
            if (DemoSceneB != null) DemoSceneB.Opacity = 1.0;
        }
        // Fallback simple crossfade
        else
        {
            // Any name no branch matched falls back to a crossfade, fading B in over a fully
            // opaque A.
            if (DemoSceneA != null) DemoSceneA.Opacity = 1.0;
            if (DemoSceneB != null) DemoSceneB.Opacity = step;
        }

        // Clean up at end
        if (p >= 1.0)
        {
            // Since p is clamped, this fires on the first tick at or after _demoDurationSeconds
            // and leaves the final frame on screen.
            StopDemoTransitionTimer();
        }
    }

    private void StopDemoTransitionTimer()
    {
        // Calling this with no timer does nothing. Unsubscribing and nulling the field leave
        // nothing for a later Show method to collide with.
        if (_demoTransitionTimer != null)
        {
            _demoTransitionTimer.Stop();
            _demoTransitionTimer.Tick -= DemoTransitionTimer_Tick;
            _demoTransitionTimer = null;
        }
    }

    /// <summary>
    /// Plays an animated video effect live preview directly over the actual playing/paused video.
    /// </summary>
    public void PlayEffectLiveAnimation(TimelineClip clip, string? effectName)
    {
        // A null clip returns before the previous animation is stopped.
        if (clip == null) return;
        // Any running text or pulse animation is stopped first, since both use _liveAnimTimer.
        StopLiveAnimation();

        // Hide canvas/empty overlays
        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Hidden;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Hidden;

        _liveAnimStartTime = DateTime.UtcNow;

        // Clips on a track whose name starts with "T", or flagged as animated text, get the text
        // pulse. All others get the player pulse.
        if (clip.Track.StartsWith("T") || clip.IsAnimatedText)
        {
            // Text overlay animation loop
            _liveAnimTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(20)
            };
            // The scale is captured once, so every tick computes from the same starting value.
            double origScale = clip.Scale;
            _liveAnimTimer.Tick += (s, e) =>
            {
                double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
                // The pulse lasts 1.5 s.
                double p = Math.Clamp(elapsed / 1.5, 0.0, 1.0);
                
                // One full sine cycle makes scale swing up 15% at p = 0.25, down 15% at p = 0.75
                // and back to base at p = 1. With origScale 100, p = 0.25 gives 1.15.
                double osc = Math.Sin(p * Math.PI * 2);
                double scaleVal = (origScale / 100.0) * (1.0 + 0.150 * osc);
                
                // The group applies scale before translation, so the text's position offset is not
                // itself scaled.
                var stg = new ScaleTransform(scaleVal, scaleVal);
                var trg = new TranslateTransform(clip.TextPositionX, clip.TextPositionY);
                var tg = new TransformGroup();
                tg.Children.Add(stg);
                tg.Children.Add(trg);
                
                if (TextOverlayBorder != null)
                {
                    // The origin is centered so the text pulses about its middle.
                    TextOverlayBorder.RenderTransformOrigin = new Point(0.5, 0.5);
                    TextOverlayBorder.RenderTransform = tg;
                    // The inner text's own transform is cleared so it does not stack on the
                    // border's transform.
                    TextOverlay.RenderTransform = null; // Clear old transforms
                }
                else
                {
                    TextOverlay.RenderTransformOrigin = new Point(0.5, 0.5);
                    TextOverlay.RenderTransform = tg;
                }
                
                if (p >= 1.0)
                {
                    // After stopping, the text is re-rendered at the clip's start time.
                    StopLiveAnimation();
                    // Revert text alignment to original static state
                    SetTextOverlay(clip, clip.StartSeconds);
                }
            };
            _liveAnimTimer.Start();
        }
        else
        {
            // Video/Filter animation loop
            _liveAnimTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(25)
            };
            _liveAnimTimer.Tick += (s, e) =>
            {
                double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
                // The player pulse lasts 1.6 s.
                double p = Math.Clamp(elapsed / 1.6, 0.0, 1.0);

                // A 1.0 -> 1.04 -> 1.0 scale pulse shimmer
                double osc = Math.Sin(p * Math.PI);
                if (PlayerScale != null)
                {
                    double scaleVal = (clip.Scale / 100.0) * (1.0 + 0.04 * osc);
                    // A mirrored clip keeps its negative X scale during the pulse.
                    PlayerScale.ScaleX = clip.IsMirrored ? -scaleVal : scaleVal;
                    PlayerScale.ScaleY = scaleVal;
                }

                // If a color overlay is visible, pulse it too
                if (ColorOverlay != null && ColorOverlay.Visibility == Visibility.Visible)
                {
                    // The base is read from the overlay's current opacity on every tick, so the
                    // factor compounds from tick to tick. The clamp keeps the result between 0.05
                    // and 0.95.
                    double baseOpacity = ColorOverlay.Opacity;
                    ColorOverlay.Opacity = Math.Clamp(baseOpacity * (0.8 + 0.3 * osc), 0.05, 0.95);
                }

                if (p >= 1.0)
                {
                    StopLiveAnimation();
                    // After the pulse, the clip's filters are re-applied and a render refresh is
                    // forced to settle the player.
                    ApplyClipFilters(clip, -1);
                    ForceRefreshRender();
                }
            };
            _liveAnimTimer.Start();
        }
    }

    /// <summary>
    /// Plays an animated text demo sequence using a copy of the clip.
    /// </summary>
    public void PlayTextAnimationDemo(TimelineClip clip, string? specificAnim = null)
    {
        if (clip == null) return;
        StopLiveAnimation();

        // Hide canvas/empty overlays
        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Hidden;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Hidden;

        // The animation runs on a clone, so the entrance overrides below never touch the real
        // clip.
        TimelineClip dummyClip = clip.Clone();
        if (!string.IsNullOrEmpty(specificAnim))
        {
            // The requested animation replaces the clone's entrance type only when one is given.
            dummyClip.TransitionInType = specificAnim;
        }
        // The entrance lasts at least 0.6 s so short ones are still visible.
        dummyClip.TransitionInDuration = Math.Max(0.6, clip.TransitionInDuration);
        dummyClip.IsAnimatedText = true;

        _liveAnimStartTime = DateTime.UtcNow;
        _liveAnimTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _liveAnimTimer.Tick += (s, e) =>
        {
            double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
            // Elapsed time is offset from the clone's start, so the entrance plays from its first
            // frame.
            SetTextOverlay(dummyClip, dummyClip.StartSeconds + elapsed);

            // The demo holds for 1.2 s after the entrance. A 0.5 s entrance is raised to 0.6, so
            // the demo ends at 1.8 s.
            if (elapsed >= dummyClip.TransitionInDuration + 1.2)
            {
                StopLiveAnimation();
                // The final frame is drawn from the original clip, not the clone, which restores
                // its real entrance settings.
                SetTextOverlay(clip, clip.StartSeconds);
            }
        };
        _liveAnimTimer.Start();
    }
}
