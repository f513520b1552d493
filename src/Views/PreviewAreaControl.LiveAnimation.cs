/*
 * Plays short live previews of a transition or filter on a timeline clip inside the preview area,
 * and handles the demo panel's replay, apply and close buttons. Each Play method stops any running
 * animation, hides the demo HUD and canvas, stores a UTC start time in _liveAnimStartTime and
 * starts a DispatcherTimer. Each tick of that timer turns elapsed time into progress and drives
 * either the text overlay or PreviewPlayer and its overlays. When a preview finishes, the tick
 * stops the timer and restores the clip's normal look through SetTextOverlay or ApplyClipFilters.
 * ClearDemoPreview resets the demo fields that the button handlers read and re-renders the current
 * clip, or shows the empty overlay when none is selected.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace PeltaTix.Views;

public partial class PreviewAreaControl
{
    public void PlayTransitionLiveAnimation(TimelineClip clip, string transitionName)
    {
        if (clip == null) return;
        // Stop any running animation first, because _liveAnimTimer is about to be replaced and an
        // old timer left running would keep writing to the same preview elements.
        StopLiveAnimation();

        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Collapsed;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Collapsed;

        _liveAnimStartTime = DateTime.UtcNow;

        // Clips whose Track starts with "T", or animated text clips, are previewed through the
        // text overlay; the transition fields are set on the object returned by Clone rather than
        // on clip.
        if (clip.Track.StartsWith("T") || clip.IsAnimatedText)
        {
            TimelineClip dummyClip = clip.Clone();
            dummyClip.TransitionInType = transitionName;
            dummyClip.TransitionInDuration = 1.0;
            dummyClip.IsAnimatedText = true;
            _liveAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            // Text clips are rendered in the separate TextOverlay, so drive
            // the text overlay's transition.
            _liveAnimTimer.Tick += (s, e) =>
            {
                double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
                SetTextOverlay(dummyClip, elapsed);
                // The text preview runs 1.4 s, which is 0.4 s past the 1.0 s transition duration
                // set above, and then redraws the real clip at its StartSeconds.
                if (elapsed >= 1.4)
                {
                    StopLiveAnimation();
                    SetTextOverlay(clip, clip.StartSeconds);
                }
            };
            _liveAnimTimer.Start();
            return;
        }

        TransitionSpec spec = TransitionEngine.Resolve(transitionName);

        // Falls back to a 480x270 frame when the border is missing or 50 px or smaller in either
        // dimension; transform centres and clip geometry below use these sizes.
        double w = CanvasFrameBorder != null && CanvasFrameBorder.ActualWidth > 50 ? CanvasFrameBorder.ActualWidth : 480;
        double h = CanvasFrameBorder != null && CanvasFrameBorder.ActualHeight > 50 ? CanvasFrameBorder.ActualHeight : 270;
        // The lower-cased name is used for the keyword tests below, so those tests ignore case.
        string tLower = transitionName.ToLowerInvariant();

        _liveAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        _liveAnimTimer.Tick += (s, e) =>
        {
            double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
            double total = 1.2;
            // A fixed 1.2 s run; for example, elapsed 0.6 s gives progress 0.5, which is then
            // passed through the spec's easing.
            double progress = Math.Clamp(elapsed / total, 0, 1);
            double eased = TransitionEngine.ApplyEasing(spec, progress);

            if (PreviewPlayer != null)
            {
                // The group is rebuilt on every tick in the order scale, rotate, translate, and
                // the code below replaces children by index 0, 1 and 2, so that order must stay
                // fixed.
                var tGroup = new TransformGroup();
                tGroup.Children.Add(new ScaleTransform(1.0, 1.0, w / 2, h / 2));
                tGroup.Children.Add(new System.Windows.Media.RotateTransform(0, w / 2, h / 2));
                tGroup.Children.Add(new TranslateTransform(0, 0));

                if (spec.MovesScale)
                {
                    // Scale moves linearly from ScaleFrom to 1; with ScaleFrom 0.5 and eased 0.5
                    // the result is 0.75, and it is never allowed below 0.01.
                    double tScale = spec.ScaleFrom + (1.0 - spec.ScaleFrom) * eased;
                    tGroup.Children[0] = new ScaleTransform(Math.Max(0.01, tScale), Math.Max(0.01, tScale), w / 2, h / 2);
                }
                if (spec.Rotates)
                {
                    // The angle starts at minus Rotation and reaches 0 when eased is 1.
                    double tRot = (1.0 - eased) * -spec.Rotation;
                    tGroup.Children[1] = new System.Windows.Media.RotateTransform(tRot, w / 2, h / 2);
                }

                // Movement is per-axis, along the spec's own direction.
                double dx = 0, dy = 0;
                if (spec.MovesPosition)
                {
                    // A Travel of zero or less means one full frame; with DirX 1, eased 0.25 and w
                    // 480, dx = -1 * 0.75 * 480 = -360.
                    double ps = spec.Travel > 0 ? spec.Travel : 1.0;
                    dx = -spec.DirX * (1.0 - eased) * w * ps;
                    dy = -spec.DirY * (1.0 - eased) * h * ps;
                }
                // Shakes of 0.001 or less are skipped; the fade uses raw progress rather than
                // eased, so it falls linearly.
                if (spec.Shake > 0.001)
                {
                    // decaying shake: full at the start, settling by progress end
                    dx += Math.Sin(elapsed * 120.0) * spec.Shake * (1.0 - progress);
                    dy += Math.Cos(elapsed * 120.0) * spec.Shake * (1.0 - progress);
                }
                tGroup.Children[2] = new TranslateTransform(dx, dy);
                PreviewPlayer.RenderTransform = tGroup;

                // ── REAL CUTS (aperture / wipe) ──────────────────────────────
                // The incoming clip is revealed through an ever-growing window:
                // a circle for the iris family, a growing edge for wipes.
                if (spec.Family == TransitionFamily.Iris || tLower.Contains("iris") || tLower.Contains("circle"))
                {
                    // The radius is 0.55 of the frame diagonal, a little more than half of it, so
                    // the circle covers the corners when eased reaches 1; for 480x270 the diagonal
                    // is about 550.7 and maxR about 302.9.
                    double maxR = Math.Sqrt(w * w + h * h) * 0.55;
                    PreviewPlayer.Clip = new EllipseGeometry(new Point(w / 2, h / 2),
                        Math.Max(0.1, maxR * eased), Math.Max(0.1, maxR * eased));
                }
                else if (spec.Family == TransitionFamily.Wipe || tLower.Contains("wipe") || tLower.Contains("blinds"))
                {
                    // reveal edge follows the spec's own travel direction
                    if (spec.DirX > 0)
                        PreviewPlayer.Clip = new RectangleGeometry(new Rect(w * (1.0 - eased), 0, Math.Max(1, w * eased), h));
                    else if (spec.DirY < 0)
                        PreviewPlayer.Clip = new RectangleGeometry(new Rect(0, 0, w, Math.Max(1, h * eased)));
                    else if (spec.DirY > 0)
                        PreviewPlayer.Clip = new RectangleGeometry(new Rect(0, h * (1.0 - eased), w, Math.Max(1, h * eased)));
                    else
                        PreviewPlayer.Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(1, w * eased), h));
                }
                else
                {
                    // Other families must drop any clip left by an earlier tick or an earlier run.
                    PreviewPlayer.Clip = null;
                }

                double baseOpacity = clip.Opacity / 100.0;
                // Clip Opacity is on a 0–100 scale; with Opacity 80, OpacityFrom 0 and eased 0.5
                // this gives 0.8 * 0.5 = 0.4, clamped to the range 0.05–1.
                double specOpacity = spec.OpacityFrom + (1.0 - spec.OpacityFrom) * eased;
                PreviewPlayer.Opacity = Math.Clamp(baseOpacity * specOpacity, 0.05, 1.0);

                // Blur shrinks from Blur * 0.5 down to 0; the effect is only cleared in the
                // end-of-animation reset.
                if (spec.Blurs && spec.Blur > 0)
                    PreviewPlayer.Effect = new BlurEffect { Radius = spec.Blur * (1.0 - eased) * 0.5 };
            }

            if (tLower.Contains("black") || tLower.Contains("white") || tLower.Contains("flash") || tLower.Contains("cyan") || tLower.Contains("color") || tLower.Contains("leak"))
            {
                if (ExposureOverlay != null)
                {
                    ExposureOverlay.Visibility = Visibility.Visible;
                    // Colour precedence is cyan, then black, then leak or amber, then white as the
                    // default.
                    if (tLower.Contains("cyan")) ExposureOverlay.Background = new SolidColorBrush(Color.FromRgb(0, 212, 255));
                    else if (tLower.Contains("black")) ExposureOverlay.Background = Brushes.Black;
                    else if (tLower.Contains("leak") || tLower.Contains("amber")) ExposureOverlay.Background = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    else ExposureOverlay.Background = Brushes.White;

                    // A sine bell that is 0 at the start and the end and peaks at 0.85 when
                    // progress is 0.5.
                    ExposureOverlay.Opacity = Math.Sin(progress * Math.PI) * 0.85;
                }
            }

            if (progress >= 1.0)
            {
                StopLiveAnimation();
                // Reset the preview player — the cut animation owns
                // PreviewPlayer.Clip while it runs and must not leave it behind.
                if (PreviewPlayer != null)
                {
                    PreviewPlayer.RenderTransform = null;
                    PreviewPlayer.Clip = null;
                    PreviewPlayer.Effect = null;
                    // Opacity goes back to the clip's own value and not to 1.
                    PreviewPlayer.Opacity = clip.Opacity / 100.0;
                }
                if (ExposureOverlay != null) ExposureOverlay.Visibility = Visibility.Collapsed;
                ApplyClipFilters(clip, -1.0);
                ForceRefreshRender();
            }
        };
        _liveAnimTimer.Start();
    }

    public void PlayFilterLiveAnimation(TimelineClip clip, FilterPresetItem preset)
    {
        if (clip == null) return;
        StopLiveAnimation();

        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Collapsed;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Collapsed;

        _liveAnimStartTime = DateTime.UtcNow;

        if (clip.Track.StartsWith("T") || clip.IsAnimatedText)
        {
            _liveAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            _liveAnimTimer.Tick += (s, e) =>
            {
                double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
                double progress = Math.Clamp(elapsed / 0.8, 0, 1); // 0.8s flash pulse
                // The factor 0.6 + 0.4 * sin starts at 0.6, peaks at 1.0 at 0.4 s and returns to
                // 0.6 at 0.8 s.
                TextOverlay.Opacity = (clip.TextOpacity / 100.0) * (0.6 + 0.4 * Math.Sin(progress * Math.PI));

                if (progress >= 1.0)
                {
                    StopLiveAnimation();
                    SetTextOverlay(clip, clip.StartSeconds);
                }
            };
            _liveAnimTimer.Start();
            return;
        }

        // Read once before the timer starts: the visible overlay's current opacity, or 0.45 when
        // it is hidden. This is the target the ramp climbs to.
        double baseOverlayOpacity = ColorOverlay != null && ColorOverlay.Visibility == Visibility.Visible ? ColorOverlay.Opacity : 0.45;
        _liveAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        _liveAnimTimer.Tick += (s, e) =>
        {
            double elapsed = (DateTime.UtcNow - _liveAnimStartTime).TotalSeconds;
            double progress = Math.Clamp(elapsed / 0.35, 0, 1);

            if (ColorOverlay != null && ColorOverlay.Visibility == Visibility.Visible)
            {
                // Over 0.35 s opacity ramps from 0.6 to 1.0 times the base; a base of 0.5 goes
                // from 0.3 to 0.5.
                ColorOverlay.Opacity = baseOverlayOpacity * (0.6 + 0.4 * progress);
            }

            if (progress >= 1.0)
            {
                StopLiveAnimation();
                ApplyClipFilters(clip, -1.0);
                ForceRefreshRender();
            }
        };
        _liveAnimTimer.Start();
    }

    public void StopLiveAnimation()
    {
        // Nulling the field makes repeated calls do nothing, including the call each tick makes
        // from inside its own handler.
        if (_liveAnimTimer != null)
        {
            _liveAnimTimer.Stop();
            _liveAnimTimer = null;
        }
    }

    public void ClearDemoPreview()
    {
        StopDemoTransitionTimer();
        // Clearing these names leaves nothing for the replay and apply handlers to act on until a
        // new demo sets them.
        _demoEffectName = null;
        _demoTransitionName = null;
        _demoFilterName = null;
        _demoTemplate = null;
        _isDemoActive = false;

        if (DemoHUDOverlay != null) DemoHUDOverlay.Visibility = Visibility.Collapsed;
        if (DemoCanvasContainer != null) DemoCanvasContainer.Visibility = Visibility.Collapsed;
        if (DemoDipOverlay != null) DemoDipOverlay.Visibility = Visibility.Collapsed;
        if (DemoSceneB != null)
        {
            DemoSceneB.Visibility = Visibility.Collapsed;
            DemoSceneB.Clip = null;
        }
        var videoEditor = FindParent<VideoEditorView>(this);
        var timelineControl = videoEditor?.TimelineTool?.InnerTimelineControl;

        // _selectedClipForTransform is preferred over the timeline selection; the clip is rendered
        // at the playhead, or at its start when there is no timeline.
        TimelineClip? clipToRevert = _selectedClipForTransform ?? timelineControl?.SelectedClip;
        if (clipToRevert != null)
        {
            if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Collapsed;
            ApplyClipFilters(clipToRevert, timelineControl?.PlayheadSeconds ?? clipToRevert.StartSeconds);
        }
        else
        {
            ApplyClipFilters(null, -1.0);
            if (EmptyOverlay != null) EmptyOverlay.Visibility = Visibility.Visible;
        }
    }

    private void BtnDemoReplay_Click(object sender, RoutedEventArgs e)
    {
        // Replay only handles transition demos; effect, filter and template demos are not
        // replayed.
        if (!string.IsNullOrEmpty(_demoTransitionName))
        {
            ShowTransitionDemo(_demoTransitionName);
        }
    }

    private void BtnDemoApply_Click(object sender, RoutedEventArgs e)
    {
        var videoEditor = FindParent<VideoEditorView>(this);
        var timelineControl = videoEditor?.TimelineTool?.InnerTimelineControl;
        if (timelineControl == null) return;

        // A template takes precedence over every named demo and needs no selected clip.
        if (_demoTemplate != null)
        {
            // Timeline motion template — hand it to the properties panel.
            videoEditor?.PropertiesPanel?.InsertAnimatedTemplate(_demoTemplate);
            ClearDemoPreview();
            return;
        }

        // The preference here is the reverse of ClearDemoPreview: the timeline selection comes
        // first.
        TimelineClip? clipToEdit = timelineControl.SelectedClip ?? _selectedClipForTransform;

        if (clipToEdit == null)
        {
            videoEditor?.PropertiesPanel?.SetStatusMessage("Please select a clip on the timeline first to apply.");
            return;
        }

        // Only one kind is applied, in the order effect, transition, filter; the filter branch
        // only reports a status message.
        if (!string.IsNullOrEmpty(_demoEffectName))
        {
            timelineControl.ApplyEffectToClip(clipToEdit, _demoEffectName);
            videoEditor?.PropertiesPanel?.SetStatusMessage($"Applied effect '{_demoEffectName}' to '{clipToEdit.Name}'.");
        }
        else if (!string.IsNullOrEmpty(_demoTransitionName))
        {
            // RaiseTimelineChanged is called before the clip's transition fields change.
            timelineControl.RaiseTimelineChanged();
            
            clipToEdit.TransitionInType = _demoTransitionName;
            // The duration is capped at half the clip; a 1.5 s clip gets 0.75 s and clips of 2 s
            // or longer get 1.0 s.
            clipToEdit.TransitionInDuration = Math.Min(1.0, clipToEdit.DurationSeconds / 2.0);
            
            timelineControl.RedrawClips();
            timelineControl.SelectTransition(clipToEdit, "In");

            videoEditor?.PropertiesPanel?.SetStatusMessage($"Applied transition '{_demoTransitionName}' to start of '{clipToEdit.Name}'.");
        }
        else if (!string.IsNullOrEmpty(_demoFilterName))
        {
            videoEditor?.PropertiesPanel?.SetStatusMessage($"Filter '{_demoFilterName}' applied to '{clipToEdit.Name}'.");
        }

        // Runs after every branch, including when no demo name is set.
        ClearDemoPreview();
    }

    private void BtnDemoClose_Click(object sender, RoutedEventArgs e)
    {
        ClearDemoPreview();
    }
}
