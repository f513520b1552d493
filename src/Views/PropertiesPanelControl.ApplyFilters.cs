/*
 * Drives the properties panel's colour filter presets, its wheel-scroll routing, caption editing
 * and styling, and the audio mixer readout. Most handlers look up the enclosing VideoEditorView
 * with FindParent and reach its timeline control. They change TimelineClip objects, then ask the
 * timeline to redraw or the preview area to re-render. State shared across handlers is _loadedClip
 * (the clip being edited), _selectedFilterPreset, and the _isUpdatingUI flag. That flag is raised
 * while the code itself writes to sliders, so that value-changed handlers which test it return
 * without writing back. Filter changes always pass through ApplyFilterPresetToClip first, which
 * rewrites the clip and the sliders, before the preview is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

// Project Namespaces
using PeltaTix.ViewModels;
using PeltaTix.Services;
using PeltaTix.Models;
using PeltaTix.Views;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        // ============================================
        // [CATEGORY 1] FILTERS / PRESETS & SLIDER CONTROL
        // ============================================

        public void ApplyFilterPresetByName(TimelineClip targetClip, string name, double intensity = 1.0)
        {
            // A name that resolves to no preset, or a null clip, makes the call do nothing at all,
            // including no status message.
            var preset = GetFilterPresetByName(name);
            if (preset != null && targetClip != null)
            {
                // When the intensity slider exists, its percentage wins over the intensity
                // argument; a slider at 75 gives 0.75 even if the caller passed 1.0.
                double actualIntensity = (FilterIntensitySlider != null) ? (FilterIntensitySlider.Value / 100.0) : intensity;
                ApplyFilterPresetToClip(targetClip, preset, actualIntensity);
                
                // The editor and timeline may both be absent; every later call is null-conditional
                // so the clip is still changed even without a live preview.
                var parentEditor = FindParent<VideoEditorView>(this);
                var timelineCont = parentEditor?.TimelineTool?.InnerTimelineControl;
                // The preview is evaluated at the playhead, or at the clip's own start when there
                // is no timeline. The filters are pushed first, then a forced render and a
                // playhead preview update, so the animation starts from the new values.
                parentEditor?.PreviewArea?.ApplyClipFilters(targetClip, timelineCont?.PlayheadSeconds ?? targetClip.StartSeconds);
                parentEditor?.PreviewArea?.ForceRefreshRender();
                parentEditor?.UpdateLivePreviewAtPlayhead();
                parentEditor?.PreviewArea?.PlayFilterLiveAnimation(targetClip, preset);
                
                timelineCont?.UpdateClipVisualLabel(targetClip);
                SetStatusMessage($"Filter '{preset.Name}' applied to '{targetClip.Name}'. Live preview active.");
            }
        }

        private void FilterIntensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Set while code writes the slider itself (preset apply, reset), so programmatic moves
            // never trigger a second apply.
            if (_isUpdatingUI) return;
            
            if (TxtFilterIntensity != null)
            {
                TxtFilterIntensity.Text = $"{(int)e.NewValue}%";
            }
            
            var parentEditor = FindParent<VideoEditorView>(this);
            var timeline = parentEditor?.TimelineTool?.InnerTimelineControl;
            
            TimelineClip targetClip = null;
            // Only clips whose track name starts with "V" or "P" can take a filter. The target is
            // picked in priority order: the loaded clip, then the timeline's selected clip, then a
            // clip under the playhead.
            if (_loadedClip != null && (_loadedClip.Track.StartsWith("V") || _loadedClip.Track.StartsWith("P")))
            {
                 targetClip = _loadedClip;
            }
            else if (timeline?.SelectedClip != null && (timeline.SelectedClip.Track.StartsWith("V") || timeline.SelectedClip.Track.StartsWith("P")))
            {
                 targetClip = timeline.SelectedClip;
            }
            else if (timeline != null)
            {
                // The playhead test is inclusive at both ends, so at a cut point the first
                // matching clip in ClipsList order wins. If nothing is under the playhead, the
                // first eligible clip anywhere on the timeline is used, which may lie far from the
                // playhead.
                targetClip = timeline.ClipsList.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P")) && timeline.PlayheadSeconds >= c.StartSeconds && timeline.PlayheadSeconds <= (c.StartSeconds + c.DurationSeconds)) 
                           ?? timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P"));
            }

            // Dragging the slider before any preset is chosen only updates the percentage label.
            if (_selectedFilterPreset != null && targetClip != null)
            {
                // Each slider step re-scales the preset from its full values, not from the clip's
                // current ones, so repeated drags do not compound. For example, 50% followed by
                // 80% leaves the clip at 0.8 times the preset.
                ApplyFilterPresetToClip(targetClip, _selectedFilterPreset, e.NewValue / 100.0);
                parentEditor?.PreviewArea?.ApplyClipFilters(targetClip, timeline?.PlayheadSeconds ?? targetClip.StartSeconds);
                parentEditor?.PreviewArea?.ForceRefreshRender();
                parentEditor?.UpdateLivePreviewAtPlayhead();
            }
        }

        private void ResetFilterPreset_Click(object sender, RoutedEventArgs e)
        {
            var parentEditor = FindParent<VideoEditorView>(this);
            var timeline = parentEditor?.TimelineTool?.InnerTimelineControl;
            
            // Unlike the intensity handler, reset has no playhead fallback; without a loaded or
            // selected V/P clip, no clip's preview filters are re-applied.
            TimelineClip targetClip = null;
            if (_loadedClip != null && (_loadedClip.Track.StartsWith("V") || _loadedClip.Track.StartsWith("P")))
            {
                 targetClip = _loadedClip;
            }
            else if (timeline?.SelectedClip != null && (timeline.SelectedClip.Track.StartsWith("V") || timeline.SelectedClip.Track.StartsWith("P")))
            {
                 targetClip = timeline.SelectedClip;
            }

            // Colour controls are reset before the preset is cleared, so the neutral values are in
            // place when the preview is re-applied below.
            ResetColorControls_Click(sender, e);
            
            _selectedFilterPreset = null;
            // Clears the selection highlight on every preset item, not just the previously
            // selected one.
            if (_allFilterPresets != null)
            {
                foreach (var p in _allFilterPresets)
                {
                    p.IsSelected = false;
                }
            }
            
            if (FilterIntensitySlider != null)
            {
                // The flag keeps FilterIntensitySlider_ValueChanged from running its target lookup
                // while the slider returns to 100. The label is written here by hand because that
                // handler will not do it.
                _isUpdatingUI = true;
                FilterIntensitySlider.Value = 100;
                if (TxtFilterIntensity != null) TxtFilterIntensity.Text = "100%";
                _isUpdatingUI = false;
            }

            if (targetClip != null && parentEditor != null)
            {
                parentEditor.PreviewArea?.ApplyClipFilters(targetClip, timeline?.PlayheadSeconds ?? targetClip.StartSeconds);
            }

            if (parentEditor != null)
            {
                // The demo preview is cleared whenever an editor exists, even when no clip was
                // found to re-filter.
                parentEditor.PreviewArea?.ClearDemoPreview();
            }
            parentEditor?.UpdateLivePreviewAtPlayhead();
            SetStatusMessage("Filter preset reset to neutral original.");
        }

        private void ApplyFilterPresetToClip(TimelineClip targetClip, FilterPresetItem preset, double intensity)
        {
            if (targetClip == null) return;
            // Applying a preset makes the target the panel's loaded clip, so later slider edits
            // and reset act on the same clip.
            _loadedClip = targetClip;
            // Held true across the slider writes below, so change handlers that test it do not
            // treat those writes as user edits.
            _isUpdatingUI = true;

            if (targetClip.Keyframes != null && targetClip.Keyframes.Count > 0)
            {
                // Drops keyframes on exactly the fourteen properties written below, leaving the
                // clip with only the static preset values for them. Keyframes on other properties
                // are kept.
                targetClip.Keyframes.RemoveAll(k => 
                    k.Property == "Temp" || 
                    k.Property == "Tint" || 
                    k.Property == "Exposure" || 
                    k.Property == "Contrast" || 
                    k.Property == "Saturation" || 
                    k.Property == "Highlights" || 
                    k.Property == "Shadows" || 
                    k.Property == "Whites" || 
                    k.Property == "Blacks" || 
                    k.Property == "Brilliance" || 
                    k.Property == "Clarity" || 
                    k.Property == "Sharpen" || 
                    k.Property == "Fade" || 
                    k.Property == "Vignette");
            }

            // Most properties scale linearly from zero. For example, preset Contrast 20 at
            // intensity 0.5 gives 10, and intensity 0 gives 0 for each of them.
            targetClip.Temp = preset.Temp * intensity;
            targetClip.Tint = preset.Tint * intensity;
            targetClip.Exposure = preset.Exposure * intensity;
            targetClip.Contrast = preset.Contrast * intensity;
            // Saturation is the exception: it is blended around 100 rather than 0. A preset
            // Saturation of 140 at intensity 0.5 gives 100 + 40 × 0.5 = 120, and intensity 0 gives
            // 100.
            targetClip.Saturation = 100 + (preset.Saturation - 100) * intensity;
            targetClip.Highlights = preset.Highlights * intensity;
            targetClip.Shadows = preset.Shadows * intensity;
            targetClip.Whites = preset.Whites * intensity;
            targetClip.Blacks = preset.Blacks * intensity;
            targetClip.Brilliance = preset.Brilliance * intensity;
            targetClip.Clarity = preset.Clarity * intensity;
            targetClip.Sharpen = preset.Sharpen * intensity;
            targetClip.Fade = preset.Fade * intensity;
            targetClip.Vignette = preset.Vignette * intensity;

            // Each slider and its label mirror the clip value. Text is truncated to an integer,
            // for example 12.9 shows as "12"; Exposure alone keeps one decimal.
            if (TempSlider != null) { TempSlider.Value = targetClip.Temp; if (TempText != null) TempText.Text = $"{(int)targetClip.Temp}"; }
            if (TintSlider != null) { TintSlider.Value = targetClip.Tint; if (TintText != null) TintText.Text = $"{(int)targetClip.Tint}"; }
            if (ExposureSlider != null) { ExposureSlider.Value = targetClip.Exposure; if (ExposureText != null) ExposureText.Text = $"{targetClip.Exposure:F1}"; }
            if (ContrastSlider != null) { ContrastSlider.Value = targetClip.Contrast; if (ContrastText != null) ContrastText.Text = $"{(int)targetClip.Contrast}"; }
            if (SaturationSlider != null) { SaturationSlider.Value = targetClip.Saturation; if (SaturationText != null) SaturationText.Text = $"{(int)targetClip.Saturation}"; }
            if (HighlightsSlider != null) { HighlightsSlider.Value = targetClip.Highlights; if (HighlightsText != null) HighlightsText.Text = $"{(int)targetClip.Highlights}"; }
            if (ShadowsSlider != null) { ShadowsSlider.Value = targetClip.Shadows; if (ShadowsText != null) ShadowsText.Text = $"{(int)targetClip.Shadows}"; }
            if (WhitesSlider != null) { WhitesSlider.Value = targetClip.Whites; if (WhitesText != null) WhitesText.Text = $"{(int)targetClip.Whites}"; }
            if (BlacksSlider != null) { BlacksSlider.Value = targetClip.Blacks; if (BlacksText != null) BlacksText.Text = $"{(int)targetClip.Blacks}"; }
            if (BrillianceSlider != null) { BrillianceSlider.Value = targetClip.Brilliance; if (BrillianceText != null) BrillianceText.Text = $"{(int)targetClip.Brilliance}"; }
            if (ClaritySlider != null) { ClaritySlider.Value = targetClip.Clarity; if (ClarityText != null) ClarityText.Text = $"{(int)targetClip.Clarity}"; }
            if (SharpenSlider != null) { SharpenSlider.Value = targetClip.Sharpen; if (SharpenText != null) SharpenText.Text = $"{(int)targetClip.Sharpen}"; }
            if (FadeSlider != null) { FadeSlider.Value = targetClip.Fade; if (FadeText != null) FadeText.Text = $"{(int)targetClip.Fade}"; }
            if (VignetteSlider != null) { VignetteSlider.Value = targetClip.Vignette; if (VignetteText != null) VignetteText.Text = $"{(int)targetClip.Vignette}"; }

            // Cleared before raising ClipPropertyChanged, so listeners that read or write the
            // panel see normal, non-updating state.
            _isUpdatingUI = false;
            ClipPropertyChanged?.Invoke(this, targetClip);
            FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl?.UpdateClipVisualLabel(targetClip);
        }

        private void UpdateInfoPanel()
        {
            var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
            if (timeline != null && InfoDuration != null && InfoTool != null)
            {
                // The total duration is the latest clip end on any track, and 0 on an empty
                // timeline.
                double maxEnd = 0.0;
                foreach (var clip in timeline.ClipsList)
                {
                    double end = clip.StartSeconds + clip.DurationSeconds;
                    if (end > maxEnd) maxEnd = end;
                }
                var ts = TimeSpan.FromSeconds(maxEnd);
                // The last field treats about 33.3 ms as a frame. For example, 500 ms gives 15 and
                // 999 ms gives 30, so it ranges from 0 to 30. Hours come from TimeSpan.Hours, so
                // the whole-day part is not shown.
                InfoDuration.Text = string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", ts.Hours, ts.Minutes, ts.Seconds, (int)(ts.Milliseconds / 33.3));
                InfoTool.Text = timeline.ActiveTool + " Tool";
            }
        }

        // --- [MOUSE WHEEL & SCROLL DELEGATION] ---
        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // An unhandled wheel event over a list is consumed and re-raised as a plain MouseWheel
            // event on the nearest ScrollViewer ancestor. This keeps the list from swallowing the
            // wheel.
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                // The search starts at the list's parent, so only ancestors are considered. If the
                // walk reaches a non-UIElement or the root first, the wheel is consumed and
                // nothing scrolls.
                var parent = VisualTreeHelper.GetParent((DependencyObject)sender) as UIElement;
                while (parent != null && !(parent is ScrollViewer))
                    parent = VisualTreeHelper.GetParent(parent) as UIElement;
                
                parent?.RaiseEvent(eventArg);
            }
        }

        private void PropertiesMainScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (PropertiesMainScrollViewer == null) return;

            try
            {
                // Walks up from the element under the mouse toward the main scroll viewer. It
                // looks for the first nested scrollable area, which receives the wheel in
                // preference to the panel.
                DependencyObject current = e.OriginalSource as DependencyObject;
                ScrollViewer targetNestedViewer = null;

                while (current != null && current != PropertiesMainScrollViewer)
                {
                    if (current is ScrollViewer sv && sv != PropertiesMainScrollViewer)
                    {
                        targetNestedViewer = sv;
                        break;
                    }

                    // For a ListBox, the ScrollViewer inside its template is the target, found by
                    // a depth-first search of its visuals.
                    if (current is ListBox lb)
                    {
                        targetNestedViewer = FindVisualChild<ScrollViewer>(lb);
                        break;
                    }

                    // A multi-line text box keeps the wheel for itself: the handler returns
                    // without marking it handled.
                    if (current is TextBox txt && txt.AcceptsReturn && txt.LineCount > 1)
                    {
                        return;
                    }

                    // VisualTreeHelper.GetParent only accepts Visual or Visual3D, so content
                    // elements such as text runs climb through their logical or content parent
                    // instead.
                    if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    {
                        current = VisualTreeHelper.GetParent(current);
                    }
                    else if (current is FrameworkContentElement fce)
                    {
                        current = fce.Parent ?? LogicalTreeHelper.GetParent(current);
                    }
                    else if (current is ContentElement ce)
                    {
                        current = ContentOperations.GetParent(ce) ?? LogicalTreeHelper.GetParent(current);
                    }
                    else
                    {
                        current = LogicalTreeHelper.GetParent(current);
                    }
                }

                // A nested viewer that can move by 1 px or less is treated as not scrollable, and
                // the wheel goes to the main panel.
                if (targetNestedViewer != null && targetNestedViewer.ScrollableHeight > 1)
                {
                    // The 0.5 px tolerance treats a viewer at or near its top or bottom edge as
                    // exhausted in that direction. The wheel then chains to the main panel instead
                    // of being eaten by a nested list that cannot move.
                    bool canScrollUp = e.Delta > 0 && targetNestedViewer.VerticalOffset > 0.5;
                    bool canScrollDown = e.Delta < 0 && targetNestedViewer.VerticalOffset < (targetNestedViewer.ScrollableHeight - 0.5);

                    if (canScrollUp || canScrollDown)
                    {
                        // Nested areas move 0.4 px per wheel unit. A standard notch of Delta 120
                        // scrolls down 48 px, and the result is clamped to the nested range.
                        double noff = targetNestedViewer.VerticalOffset - (e.Delta * 0.4);
                        noff = Math.Max(0, Math.Min(targetNestedViewer.ScrollableHeight, noff));
                        targetNestedViewer.ScrollToVerticalOffset(noff);
                        e.Handled = true;
                        return;
                    }
                }

                // The main panel moves faster, 0.65 px per unit. Delta −120 scrolls down 78 px,
                // clamped between 0 and ScrollableHeight.
                double offset = -e.Delta * 0.65;
                double newOffset = (double)(PropertiesMainScrollViewer?.VerticalOffset ?? 0) + offset;
                if (newOffset < 0) newOffset = 0;
                if (PropertiesMainScrollViewer != null && newOffset > PropertiesMainScrollViewer.ScrollableHeight) 
                    newOffset = PropertiesMainScrollViewer.ScrollableHeight;
                
                PropertiesMainScrollViewer?.ScrollToVerticalOffset(newOffset);
                e.Handled = true;
            }
            catch { }
        }

        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            // Pre-order depth-first search in child order: a matching child is returned before its
            // own descendants or later siblings are searched. It returns null when nothing
            // matches.
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild) return typedChild;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        // ============================================
        // [CATEGORY 2] SMART TIMELINE CAPTIONS / SUBTITLES
        // ============================================

        private static string FormatSecondsToTimecode(double seconds)
        {
            // Negative times clamp to zero. Minutes come from TotalMinutes, so they pass 59
            // instead of rolling into hours: 3725.5 s gives "62:05.50".
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            int centiseconds = (ts.Milliseconds / 10);
            return $"{(int)ts.TotalMinutes:D2}:{ts.Seconds:D2}.{centiseconds:D2}";
        }

        private string GetSelectedCaptionColor()
        {
            // Maps the combo box's displayed text to a hex colour. No selection or any unlisted
            // name yields white.
            string colorCode = (CaptionColorSelect?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "White";
            return colorCode switch
            {
                "Yellow" => "#FFFF00",
                "Cyan" => "#00FFFF",
                "Red" => "#FF3B30",
                "Green" => "#34C759",
                _ => "#FFFFFF"
            };
        }

        private void CaptionsEditList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = CaptionsEditList?.SelectedItem as CaptionItem;
            if (selected != null && selected.LinkedClip != null)
            {
                var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
                if (timeline != null)
                {
                    // The playhead is moved and the clip selected before redrawing, so the redraw
                    // shows both; the panel then loads that caption clip's properties.
                    timeline.SetPlayheadSeconds(selected.LinkedClip.StartSeconds);
                    timeline.SelectedClip = selected.LinkedClip;
                    timeline.RedrawClips();
                    LoadClipProperties(selected.LinkedClip);
                    SetStatusMessage($"Jumped to caption at {FormatSecondsToTimecode(selected.LinkedClip.StartSeconds)}.");
                }
            }
        }

        private void CaptionGoogleApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (CaptionApiKeyWatermark != null)
            {
                // The hint text shows only while the key box is empty.
                CaptionApiKeyWatermark.Visibility = string.IsNullOrEmpty(CaptionGoogleApiKeyBox?.Password) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Saved on every change, each keystroke included. The value is trimmed, and an empty
            // string is passed when the box or password is null.
            WhisperCaptionService.SaveGoogleApiKey(CaptionGoogleApiKeyBox?.Password?.Trim() ?? "");
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the link in the default handler;
                // Process.Start cannot launch a URL directly without it. On failure the event
                // stays unhandled and nothing is reported.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch (Exception)
            {
            }
        }

        private void CaptionText_Changed(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox txt)
            {
                // Each caption row's DataContext is its CaptionItem. The typed text becomes the
                // linked clip's Name, which is what the timeline draws, so the redraw shows the
                // edit at once.
                var item = txt.DataContext as CaptionItem;
                if (item != null && item.LinkedClip != null)
                {
                    item.LinkedClip.Name = txt.Text;
                    var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
                    timeline?.RedrawClips();
                }
            }
        }

        private void CaptionSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (StatusText != null) SetStatusMessage($"Caption Font Size updated to {e.NewValue:F0} pt.");
            
            // Size applies to every clip on track "T1", not only the selected caption, and
            // overwrites any per-clip size.
            var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                foreach (var clip in timeline.ClipsList.Where(c => c.Track == "T1"))
                {
                    clip.TextFontSize = e.NewValue;
                }
                timeline.RedrawClips();
            }
        }

        private void CaptionColorSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CaptionColorSelect != null && StatusText != null)
            {
                // The status message uses the displayed name, while clips receive the hex form
                // from GetSelectedCaptionColor. Both read the same selected item, and both default
                // to white.
                string col = (CaptionColorSelect.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "White";
                SetStatusMessage($"Caption Font Color updated to {col}.");
                
                string hexCol = GetSelectedCaptionColor();
                var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
                if (timeline != null)
                {
                    foreach (var clip in timeline.ClipsList.Where(c => c.Track == "T1"))
                    {
                        clip.TextColor = hexCol;
                    }
                    timeline.RedrawClips();
                }
            }
        }

        private void CaptionBgOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (StatusText != null) SetStatusMessage($"Caption Background Opacity updated to {e.NewValue:F0}%.");
        }

        private void BtnResetCaptionStyle_Click(object sender, RoutedEventArgs e)
        {
            // Only the controls are reset here; any change handlers attached to them carry the
            // values to clips. The status message written last is this one, after any they post.
            if (CaptionSizeSlider != null) CaptionSizeSlider.Value = 24.0;
            if (CaptionColorSelect != null) CaptionColorSelect.SelectedIndex = 0;
            if (CaptionBgOpacitySlider != null) CaptionBgOpacitySlider.Value = 50.0;
            SetStatusMessage("Caption Style reset to defaults.");
        }

        // ============================================
        // [CATEGORY 3] AUDIO MIXER UI WRAPPERS
        // ============================================

        private static string FormatBalanceText(double bal)
        {
            // Values within ±1 of zero read as centre; others are truncated. For example, −35.7
            // gives "L 35" and 12.9 gives "R 12".
            if (Math.Abs(bal) < 1.0) return "C";
            if (bal < 0) return $"L {(int)Math.Abs(bal)}";
            return $"R {(int)bal}";
        }

        public void UpdateAudioMixerUI()
        {
            // Returns early when called during another UI write. The try/finally below makes sure
            // the flag is cleared even if a control update throws.
            if (_isUpdatingUI) return;
            var parentEditor = FindParent<VideoEditorView>(this);
            var timeline = parentEditor?.TimelineTool?.InnerTimelineControl;
            if (timeline == null) return;

            _isUpdatingUI = true;
            try
            {
                double vol = timeline.MasterVolumeDb;
                double bal = timeline.MasterBalance;
                bool mMute = timeline.MasterMuted;

                if (SliderVolMaster != null) SliderVolMaster.Value = vol;
                // Non-negative gains get an explicit plus sign; the value is truncated, so −3.8 dB
                // shows "-3 dB".
                if (TxtVolMaster != null) TxtVolMaster.Text = $"{(vol >= 0 ? "+" : "")}{(int)vol} dB";
                
                if (SliderBalMaster != null) SliderBalMaster.Value = bal;
                if (TxtBalMaster != null) TxtBalMaster.Text = FormatBalanceText(bal);
                
                if (BtnMuteMaster != null)
                {
                    BtnMuteMaster.Background = mMute ? (TryFindResource("PPro_RedBrush") as Brush ?? Brushes.Red) : (TryFindResource("PPro_SurfaceRaisedBrush") as Brush ?? Brushes.DimGray);
                    BtnMuteMaster.Foreground = mMute ? Brushes.White : (TryFindResource("PPro_TextSecondaryBrush") as Brush ?? Brushes.LightGray);
                }

                if (VuMeterMaster != null)
                {
                    // The meter shows linear gain scaled by 60 and clamped to 0–100. 0 dB gives
                    // 60, −20 dB gives 6, and +6 dB gives about 119.7, clamped to 100. A muted
                    // master shows 0.
                    double vPercent = mMute ? 0.0 : Math.Clamp(Math.Pow(10, vol / 20.0) * 60.0, 0.0, 100.0);
                    VuMeterMaster.Value = vPercent;
                }

                // Read once for all tracks; any soloed track makes every non-soloed track count as
                // silent on its meter.
                bool anySolo = timeline.HasAnySoloTrack();

                void UpdateTrackMixerUI(
                    string trackName, Slider sVol, TextBlock tVol, Slider sBal, TextBlock tBal, 
                    Button bMute, Button bSolo, ProgressBar vuMeter)
                {
                    // Only tracks whose letter matches the timeline's current column prefix
                    // resolve to a number; a prefix other than "A" means "V". With prefix "A",
                    // "V1" leaves isMatch false and trackNum 0. Volume and balance are then read
                    // for track 0, and mute, solo and meter state read as off.
                    string prefix = timeline.MuteSoloColPrefix == "A" ? "A" : "V";
                    int trackNum = 0;
                    bool isMatch = false;
                    if (trackName.StartsWith("V") && prefix == "V")
                    {
                        isMatch = int.TryParse(trackName.Substring(1), out trackNum);
                    }
                    else if (trackName.StartsWith("A") && prefix == "A")
                    {
                        isMatch = int.TryParse(trackName.Substring(1), out trackNum);
                    }

                    double tVolDb = timeline.GetTrackVolumeDb(trackNum);
                    double tBalVal = timeline.GetTrackBalance(trackNum);
                    // Lock state comes from the Tag of the mute or solo button parsed as a
                    // TrackState; either one being Locked locks both. Without a mute button the
                    // track counts as unlocked.
                    bool isLocked = bMute != null ? ((Enum.TryParse(bMute.Tag?.ToString(), out TimelineToolDiag.TrackState ms) && ms == TimelineToolDiag.TrackState.Locked) || (Enum.TryParse(bSolo?.Tag?.ToString(), out TimelineToolDiag.TrackState ss) && ss == TimelineToolDiag.TrackState.Locked)) : false;

                    if (sVol != null) sVol.Value = tVolDb;
                    if (tVol != null) tVol.Text = $"{(tVolDb >= 0 ? "+" : "")}{(int)tVolDb} dB";
                    if (sBal != null) sBal.Value = tBalVal;
                    if (tBal != null) tBal.Text = FormatBalanceText(tBalVal);
                    
                    if (bMute != null)
                    {
                        bool isMuted = isMatch ? timeline.IsTrackMuted(trackNum) : false;
                        bMute.IsEnabled = !isLocked;
                        bMute.Opacity = isLocked ? 0.4 : 1.0;
                        // Locked buttons are disabled, faded to 40% and drawn in the neutral
                        // colours whatever their state. Otherwise a muted track is red with white
                        // text, and a soloed track is gold with black text.
                        bMute.Background = isLocked ? (TryFindResource("PPro_SurfaceRaisedBrush") as Brush ?? Brushes.DimGray) : (isMuted ? (TryFindResource("PPro_RedBrush") as Brush ?? Brushes.Red) : (TryFindResource("PPro_SurfaceRaisedBrush") as Brush ?? Brushes.DimGray));
                        bMute.Foreground = isLocked ? (TryFindResource("PPro_TextSecondaryBrush") as Brush ?? Brushes.DimGray) : (isMuted ? Brushes.White : (TryFindResource("PPro_TextSecondaryBrush") as Brush ?? Brushes.LightGray));
                    }

                    if (bSolo != null)
                    {
                        bool isSoloed = isMatch ? timeline.IsTrackSoloed(trackNum) : false;
                        bSolo.IsEnabled = !isLocked;
                        bSolo.Opacity = isLocked ? 0.4 : 1.0;
                        bSolo.Background = isLocked ? (TryFindResource("PPro_SurfaceRaisedBrush") as Brush ?? Brushes.DimGray) : (isSoloed ? Brushes.Gold : (TryFindResource("PPro_SurfaceRaisedBrush") as Brush ?? Brushes.DimGray));
                        bSolo.Foreground = isLocked ? (TryFindResource("PPro_TextSecondaryBrush") as Brush ?? Brushes.DimGray) : (isSoloed ? Brushes.Black : (TryFindResource("PPro_TextSecondaryBrush") as Brush ?? Brushes.LightGray));
                    }

                    if (vuMeter != null)
                    {
                        // Effective mute: the track is muted itself, or another track is soloed
                        // while this one is not. The meter uses the same dB-to-percent mapping as
                        // the master.
                        bool effMute = isMatch ? (timeline.IsTrackMuted(trackNum) || (anySolo && !timeline.IsTrackSoloed(trackNum))) : false;
                        double linGain = Math.Pow(10, tVolDb / 20.0); 
                        double vPercent = effMute ? 0.0 : Math.Clamp(linGain * 60.0, 0.0, 100.0); 
                        vuMeter.Value = vPercent;
                    }
                }

                // The five panel strips are fixed; each strip's name determines which timeline
                // track it reflects.
                UpdateTrackMixerUI("V1", SliderVolV1, TxtVolV1, SliderBalV1, TxtBalV1, BtnMuteV1, BtnSoloV1, VuMeter_V1);
                UpdateTrackMixerUI("V2", SliderVolV2, TxtVolV2, SliderBalV2, TxtBalV2, BtnMuteV2, BtnSoloV2, VuMeter_V2);
                UpdateTrackMixerUI("A1", SliderVolA1, TxtVolA1, SliderBalA1, TxtBalA1, BtnMuteA1, BtnSoloA1, VuMeter_A1);
                UpdateTrackMixerUI("A2", SliderVolA2, TxtVolA2, SliderBalA2, TxtBalA2, BtnMuteA2, BtnSoloA2, VuMeter_A2);
                UpdateTrackMixerUI("A3", SliderVolA3, TxtVolA3, SliderBalA3, TxtBalA3, BtnMuteA3, BtnSoloA3, VuMeter_A3);

                // The clip section reflects _loadedClip, whatever its track. With no loaded clip,
                // only the name changes and the section is dimmed to half opacity, so the sliders
                // keep their last values.
                if (_loadedClip != null)
                {
                    if (TxtSelectedClipAudioName != null) TxtSelectedClipAudioName.Text = $"{_loadedClip.Name} ({_loadedClip.Track})";
                    if (SliderClipVolume != null) SliderClipVolume.Value = _loadedClip.Volume;
                    if (TxtClipVolume != null) TxtClipVolume.Text = $"{(int)_loadedClip.Volume}%";
                    if (SliderClipPan != null) SliderClipPan.Value = _loadedClip.AudioPan;
                    if (TxtClipPan != null) TxtClipPan.Text = FormatBalanceText(_loadedClip.AudioPan);
                    if (SliderClipFadeIn != null) SliderClipFadeIn.Value = _loadedClip.FadeInDuration;
                    if (TxtClipFadeIn != null) TxtClipFadeIn.Text = $"{_loadedClip.FadeInDuration:F1}s";
                    if (SliderClipFadeOut != null) SliderClipFadeOut.Value = _loadedClip.FadeOutDuration;
                    if (TxtClipFadeOut != null) TxtClipFadeOut.Text = $"{_loadedClip.FadeOutDuration:F1}s";
                    if (SectionClipAudioProps != null) SectionClipAudioProps.Opacity = 1.0;
                }
                else
                {
                    if (TxtSelectedClipAudioName != null) TxtSelectedClipAudioName.Text = "No Clip Selected";
                    if (SectionClipAudioProps != null) SectionClipAudioProps.Opacity = 0.5;
                }
            }
            finally
            {
                _isUpdatingUI = false;
            }
        }
    }
}
