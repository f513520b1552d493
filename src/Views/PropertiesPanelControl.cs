/*
 * Builds and manages the Active FX view of the properties panel for the clip currently held in
 * _loadedClip. GetActiveEffectsList reads a clip's effect fields and its track's plugin slots, and
 * turns each engaged one into an ActiveEffectInfo holding display text and a DeactivateAction
 * closure that resets that effect. UpdateActiveFXListUI renders those entries as cards, or shows a
 * no-clip or empty-state panel with quick-enable buttons. Every button ends in
 * ApplyActiveFxChange, which redraws the timeline, updates live playback, schedules a debounced
 * render and rebuilds the list. All handlers read _loadedClip when they run, so nothing changes
 * until a clip is loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        public event RoutedEventHandler ExportRequested;

        /// <summary>
        /// Returns one entry per engaged effect, in a fixed order: master preset, EQ, reverb, echo,
        /// noise reduction, compressor, pitch, bass, treble, then enabled track plugin slots in the
        /// order GetTrackPluginSlots yields them. A null clip gives an empty list rather than null,
        /// so callers can always read Count. Each DeactivateAction closes over the clip or slot
        /// object itself, not over _loadedClip, so invoking it later still resets the clip it was
        /// built for.
        /// </summary>
        public List<ActiveEffectInfo> GetActiveEffectsList(TimelineClip clip)
        {
            var active = new List<ActiveEffectInfo>();
            if (clip == null) return active;

            // A null preset name becomes an empty string and is trimmed, so " None " and null are
            // both treated as no preset.
            string effectName = (clip.AudioEffectName ?? "").Trim();
            // The master preset counts as active unless the name is empty, equals "None" in any
            // letter case, or contains "Bypass" anywhere in any case. For example, "none" and
            // "Full Bypass" are both skipped.
            if (!string.IsNullOrEmpty(effectName) &&
                !effectName.Equals("None", StringComparison.OrdinalIgnoreCase) &&
                !effectName.Contains("Bypass", StringComparison.OrdinalIgnoreCase))
            {
                // Reports a region only when the effect duration is above 0.05 s and shorter than
                // the clip; otherwise the whole clip is reported. Example: offset 1.5, duration
                // 2.0 on a 10 s clip gives "Region: 1.5s - 3.5s". A duration of -1 or 0.05 exactly
                // falls to "Scope: Entire Clip".
                string scope = clip.AudioEffectDuration > 0.05 &&
                               clip.AudioEffectDuration < clip.DurationSeconds
                               ? $"Region: {clip.AudioEffectStartOffset:F1}s - {clip.AudioEffectStartOffset + clip.AudioEffectDuration:F1}s"
                               : "Scope: Entire Clip";
                active.Add(new ActiveEffectInfo
                {
                    Id = "MasterPreset",
                    Name = $"Master Effect: {effectName}",
                    Category = "Master Preset",
                    Details = scope,
                    Icon = "✨",
                    DeactivateAction = () =>
                    {
                        // Deactivation resets the name to "None", which the check above treats as
                        // no preset. It also sets offset 0 and duration -1, so a later preset
                        // defaults back to whole-clip scope.
                        clip.AudioEffectName = "None";
                        clip.AudioEffectStartOffset = 0;
                        clip.AudioEffectDuration = -1;
                    }
                });
            }

            // The following toggles are listed purely by their enabled flag, whatever their
            // parameter values are, so an enabled EQ with all bands at 0 dB still counts.
            if (clip.EqEnabled)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "EQ",
                    Name = "Equalizer (3-Band EQ)",
                    Category = "Frequency Filter",
                    Details = $"Low: {clip.EqLow:F1} dB | Mid: {clip.EqMid:F1} dB | High: {clip.EqHigh:F1} dB",
                    Icon = "🎚️",
                    DeactivateAction = () => clip.EqEnabled = false
                });
            }

            if (clip.ReverbEnabled)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "Reverb",
                    Name = "Studio Reverb Space",
                    Category = "Acoustic Simulation",
                    Details = $"Dry/Wet Mix: {clip.ReverbMix:F0}% | Room Size: {clip.ReverbRoomSize:F0}%",
                    Icon = "🏛️",
                    DeactivateAction = () => clip.ReverbEnabled = false
                });
            }

            if (clip.EchoEnabled)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "Echo",
                    Name = "Echo & Delay",
                    Category = "Time Modulation",
                    Details = $"Delay Time: {clip.EchoDelayMs:F0} ms | Feedback: {clip.EchoDecay:F2}",
                    Icon = "🔁",
                    DeactivateAction = () => clip.EchoEnabled = false
                });
            }

            // Only this entry applies a display fallback. A non-positive NoiseReductionDb is shown
            // as 20 dB, so NoiseReductionDb = 0 displays "Spectral Reduction: -20.0 dB". The clip
            // value itself is not changed.
            if (clip.NoiseReductionEnabled)
            {
                double level = clip.NoiseReductionDb > 0 ? clip.NoiseReductionDb : 20.0;
                active.Add(new ActiveEffectInfo
                {
                    Id = "NoiseReduction",
                    Name = "Background Noise Suppression",
                    Category = "Denoise & Gate",
                    Details = $"Spectral Reduction: -{level:F1} dB",
                    Icon = "🔇",
                    DeactivateAction = () => clip.NoiseReductionEnabled = false
                });
            }

            if (clip.CompEnabled)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "Compressor",
                    Name = "Studio Dynamics Compressor",
                    Category = "Dynamic Leveler",
                    Details = $"Threshold: {clip.CompThreshold:F1} dB | Ratio: {clip.CompRatio:F1}:1",
                    Icon = "📻",
                    DeactivateAction = () => clip.CompEnabled = false
                });
            }

            // Pitch has no enabled flag, so any shift beyond ±0.05 semitones counts. -0.04 is
            // ignored, while -2 is listed as "Shift: -2.0 semitones". Deactivating sets it back to
            // exactly 0.
            if (Math.Abs(clip.PitchShiftSemi) > 0.05)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "Pitch",
                    Name = "Pitch Tuning & Shifter",
                    Category = "Voice & Pitch Mod",
                    Details = $"Shift: {clip.PitchShiftSemi:F1} semitones",
                    Icon = "🎵",
                    DeactivateAction = () => clip.PitchShiftSemi = 0
                });
            }

            // Only positive boosts above 0.1 dB are listed, so a negative (cut) value never
            // appears here. The same rule applies to treble below.
            if (clip.BassBoost > 0.1)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "BassBoost",
                    Name = "Bass Boost",
                    Category = "Low Frequency EQ",
                    Details = $"Boost: +{clip.BassBoost:F1} dB (120 Hz)",
                    Icon = "🎸",
                    DeactivateAction = () => clip.BassBoost = 0
                });
            }

            if (clip.TrebleBoost > 0.1)
            {
                active.Add(new ActiveEffectInfo
                {
                    Id = "TrebleBoost",
                    Name = "Treble Boost",
                    Category = "High Frequency EQ",
                    Details = $"Boost: +{clip.TrebleBoost:F1} dB (6000 Hz)",
                    Icon = "🔔",
                    DeactivateAction = () => clip.TrebleBoost = 0
                });
            }

            // Plugin inserts belong to the clip's track rather than the clip, so deactivating one
            // here disables it for every clip on that track.
            var slots = GetTrackPluginSlots(clip.Track);
            if (slots != null)
            {
                foreach (var slot in slots)
                {
                    // A slot must be enabled and have a plugin other than the "(None)" placeholder
                    // to be listed. The slot number keeps the Id unique across slots.
                    if (slot.IsEnabled && slot.PluginName != "(None)")
                    {
                        // The closure holds this exact slot object, so the card's button later
                        // disables the same instance the list was built from.
                        var capturedSlot = slot;
                        active.Add(new ActiveEffectInfo
                        {
                            Id = $"Slot_{slot.SlotNumber}",
                            Name = $"Track Insert #{slot.SlotNumber}: {slot.PluginName}",
                            Category = $"VST Plugin ({slot.PluginType})",
                            Details = $"Track: {clip.Track} | Dry/Wet: {slot.DryWet:F0}%",
                            Icon = "🔌",
                            DeactivateAction = () => capturedSlot.IsEnabled = false
                        });
                    }
                }
            }

            return active;
        }

        /// <summary>
        /// Derives the count by rebuilding the full effects list, so the badge always matches what
        /// GetActiveEffectsList would render. Example: three engaged effects give "⚡ Active FX (3)"
        /// and "3 Active". With no clip loaded, both read zero.
        /// </summary>
        public void UpdateActiveFXTabBadge()
        {
            // The named elements can be null if this runs before the control's content is in
            // place, so each one is checked before use.
            if (TabActiveFX == null) return;
            int count = _loadedClip != null ? GetActiveEffectsList(_loadedClip).Count : 0;
            TabActiveFX.Content = count > 0
                ? $"⚡ Active FX ({count})"
                : "Active FX (0)";

            if (TxtActiveFXBadge != null)
                TxtActiveFXBadge.Text = $"{count} Active";
        }

        /// <summary>
        /// Rebuilds the whole list from scratch on each call. Clearing first keeps repeated calls
        /// from stacking duplicate cards. There are three outcomes: a notice when no clip is
        /// loaded, an empty-state panel with quick-enable buttons when nothing is engaged, or one
        /// card per active effect.
        /// </summary>
        public void UpdateActiveFXListUI()
        {
            if (ActiveFXListContainer == null) return;
            ActiveFXListContainer.Children.Clear();

            // The badge is refreshed before any early return, so it stays in step even in the
            // no-clip and empty branches.
            UpdateActiveFXTabBadge();

            if (_loadedClip == null)
            {
                // FindResource throws if a key such as PPro_SurfaceRaisedBrush is missing from the
                // resource lookup, so these brush keys must exist for the panel to render.
                var noClipBorder = new Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("PPro_SurfaceRaisedBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PPro_BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 4, 0, 10)
                };
                var noClipStack = new StackPanel();
                noClipStack.Children.Add(new TextBlock
                {
                    Text = "ℹ️ No Clip Selected",
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_BlueBrush"),
                    Margin = new Thickness(0, 0, 0, 4)
                });
                noClipStack.Children.Add(new TextBlock
                {
                    Text = "Select an audio or video clip on the timeline to inspect and manage its active effects.",
                    FontSize = 10,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextSecondaryBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
                noClipBorder.Child = noClipStack;
                ActiveFXListContainer.Children.Add(noClipBorder);
                return;
            }

            var activeList = GetActiveEffectsList(_loadedClip);
            if (activeList.Count == 0)
            {
                // The empty state uses fixed colours instead of theme resources, with a
                // translucent fill and a solid border of the same hue.
                var emptyBorder = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(35, 16, 185, 129)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(16, 185, 129)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 4, 0, 12)
                };
                var emptyStack = new StackPanel();

                var emptyHeader = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                emptyHeader.Children.Add(new TextBlock
                {
                    Text = "✓",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(52, 211, 153)),
                    Margin = new Thickness(0, 0, 6, 0)
                });
                emptyHeader.Children.Add(new TextBlock
                {
                    Text = "No Active Audio Effects (Clean Audio)",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(52, 211, 153))
                });
                emptyStack.Children.Add(emptyHeader);

                // A Bengali-language line sits beside the English text below. Both are static
                // strings.
                var emptyBengali = new TextBlock
                {
                    Text = "এই ক্লিপে কোনো অডিও ইফেক্ট সক্রিয় নেই। অডিও একদম ন্যাচারাল এবং ক্লিন চলছে।",
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextPrimaryBrush"),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                emptyStack.Children.Add(emptyBengali);

                emptyStack.Children.Add(new TextBlock
                {
                    Text = "The audio signal is completely clean with 0 DSP filters applied. You can quickly enable any processor below:",
                    FontSize = 10,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextSecondaryBrush"),
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                });

                var quickActions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 2, 0, 0) };

                var btnQuickEQ = new Button
                {
                    Content = "+ Enable EQ",
                    Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Background = (System.Windows.Media.Brush)FindResource("PPro_SurfaceRaisedBrush"),
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextPrimaryBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PPro_BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Quick-action handlers read _loadedClip at click time, not when the button was
                // built. A full rebuild replaces these buttons after every change anyway.
                btnQuickEQ.Click += (s, e) =>
                {
                    _loadedClip.EqEnabled = true;
                    ApplyActiveFxChange("Equalizer (EQ) enabled.");
                };
                quickActions.Children.Add(btnQuickEQ);

                var btnQuickDenoise = new Button
                {
                    Content = "+ Enable Denoise (-20 dB)",
                    Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Background = (System.Windows.Media.Brush)FindResource("PPro_SurfaceRaisedBrush"),
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextPrimaryBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PPro_BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Denoise sets an explicit 20 dB level alongside the flag, matching the value the
                // list would show as its fallback.
                btnQuickDenoise.Click += (s, e) =>
                {
                    _loadedClip.NoiseReductionEnabled = true;
                    _loadedClip.NoiseReductionDb = 20.0;
                    ApplyActiveFxChange("Noise Reduction (-20 dB) enabled.");
                };
                quickActions.Children.Add(btnQuickDenoise);

                var btnQuickReverb = new Button
                {
                    Content = "+ Enable Reverb",
                    Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Background = (System.Windows.Media.Brush)FindResource("PPro_SurfaceRaisedBrush"),
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextPrimaryBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PPro_BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Reverb is enabled with a 30% mix and a 50% room size instead of whatever values
                // the clip held before.
                btnQuickReverb.Click += (s, e) =>
                {
                    _loadedClip.ReverbEnabled = true;
                    _loadedClip.ReverbMix = 30.0;
                    _loadedClip.ReverbRoomSize = 50.0;
                    ApplyActiveFxChange("Studio Reverb enabled.");
                };
                quickActions.Children.Add(btnQuickReverb);

                var btnQuickPreset = new Button
                {
                    Content = "+ Vocal Clarity Preset",
                    Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Background = (System.Windows.Media.Brush)FindResource("PPro_SurfaceRaisedBrush"),
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextPrimaryBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PPro_BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // The preset sets a master name plus EQ and compressor values in one step, so
                // afterwards three separate cards appear. The region offset and duration are left
                // as they were, so the preset's reported scope depends on the clip's existing
                // values.
                btnQuickPreset.Click += (s, e) =>
                {
                    _loadedClip.AudioEffectName = "Vocal Clarity";
                    _loadedClip.EqEnabled = true;
                    _loadedClip.EqLow = -3.0;
                    _loadedClip.EqMid = 3.5;
                    _loadedClip.EqHigh = 2.0;
                    _loadedClip.CompEnabled = true;
                    _loadedClip.CompThreshold = -18.0;
                    _loadedClip.CompRatio = 2.5;
                    ApplyActiveFxChange("Vocal Clarity preset activated.");
                };
                quickActions.Children.Add(btnQuickPreset);

                emptyStack.Children.Add(quickActions);
                emptyBorder.Child = emptyStack;
                ActiveFXListContainer.Children.Add(emptyBorder);
                return;
            }

            // One card per entry: a header grid with icon, name and status badge in the star
            // column and the deactivate button in the auto column, followed by a category and
            // details row.
            foreach (var item in activeList)
            {
                var cardBorder = new Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("PPro_SurfaceRaisedBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PPro_BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var cardStack = new StackPanel();

                var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var titleStack = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                titleStack.Children.Add(new TextBlock
                {
                    Text = item.Icon,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                titleStack.Children.Add(new TextBlock
                {
                    Text = item.Name,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextPrimaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });

                var activeBadge = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(40, 16, 185, 129)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(16, 185, 129)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                activeBadge.Child = new TextBlock
                {
                    Text = "ACTIVE / সক্রিয়",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(52, 211, 153))
                };
                titleStack.Children.Add(activeBadge);
                Grid.SetColumn(titleStack, 0);
                headerGrid.Children.Add(titleStack);

                var btnCardDeactivate = new Button
                {
                    Content = "Inactivate / নিষ্ক্রিয়",
                    Height = 22,
                    Padding = new Thickness(8, 0, 8, 0),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(80, 239, 68, 68)),
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(254, 202, 202)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(185, 28, 28)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"Click to inactivate {item.Name} on this clip"
                };

                // The action and name are copied into locals so each button's handler keeps its
                // own entry's values.
                var capturedAction = item.DeactivateAction;
                var capturedName = item.Name;
                // Running the action mutates the clip or slot. ApplyActiveFxChange then rebuilds
                // the list, which discards this card and drops it if the effect is no longer
                // engaged.
                btnCardDeactivate.Click += (s, e) =>
                {
                    capturedAction();
                    ApplyActiveFxChange($"Inactivated '{capturedName}'.");
                };
                Grid.SetColumn(btnCardDeactivate, 1);
                headerGrid.Children.Add(btnCardDeactivate);

                cardStack.Children.Add(headerGrid);

                var detailsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                detailsStack.Children.Add(new TextBlock
                {
                    Text = $"[{item.Category}]  ",
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_BlueBrush")
                });
                detailsStack.Children.Add(new TextBlock
                {
                    Text = item.Details,
                    FontSize = 10,
                    Foreground = (System.Windows.Media.Brush)FindResource("PPro_TextSecondaryBrush")
                });
                cardStack.Children.Add(detailsStack);

                cardBorder.Child = cardStack;
                ActiveFXListContainer.Children.Add(cardBorder);
            }
        }

        /// <summary>
        /// Central path after any effect change. With no loaded clip it does nothing at all, not
        /// even the status message.
        /// </summary>
        private void ApplyActiveFxChange(string statusMsg)
        {
            if (_loadedClip != null)
            {
                // The editor is found through the visual parent chain. If none is found, the
                // null-conditional calls skip the timeline redraw and live playback update, but
                // the render scheduling and panel refresh below still run.
                var parentEditor = FindParent<VideoEditorView>(this);
                if (parentEditor?.TimelineTool?.InnerTimelineControl != null)
                {
                    parentEditor.TimelineTool.InnerTimelineControl.RedrawClips();
                }
                parentEditor?.UpdateLivePlaybackAudio();
                // The render is debounced, so rapid successive changes lead to one background
                // render instead of one per click.
                ScheduleAudioFxRender(_loadedClip);

                UpdateAudioEffectsUI();
                UpdateAudioPluginUI();
                // UpdateActiveFXListUI below also refreshes the badge, so the badge is updated
                // twice on this path.
                UpdateActiveFXTabBadge();
                UpdateActiveFXListUI();
                SetStatusMessage(statusMsg);
            }
        }

        /// <summary>
        /// Resets the same fields the individual DeactivateActions reset, then disables every
        /// plugin slot on the clip's track, including slots whose plugin is "(None)". All fields
        /// are set before one shared ApplyActiveFxChange, so only one refresh and one render are
        /// triggered.
        /// </summary>
        private void BtnBypassAllActiveFX_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select a clip first.");
                return;
            }

            _loadedClip.AudioEffectName = "None";
            _loadedClip.EqEnabled = false;
            _loadedClip.ReverbEnabled = false;
            _loadedClip.EchoEnabled = false;
            _loadedClip.NoiseReductionEnabled = false;
            _loadedClip.CompEnabled = false;
            _loadedClip.PitchShiftSemi = 0;
            _loadedClip.BassBoost = 0;
            _loadedClip.TrebleBoost = 0;
            _loadedClip.AudioEffectStartOffset = 0;
            _loadedClip.AudioEffectDuration = -1;

            var slots = GetTrackPluginSlots(_loadedClip.Track);
            if (slots != null)
            {
                foreach (var slot in slots)
                {
                    slot.IsEnabled = false;
                }
            }

            ApplyActiveFxChange("All audio effects inactivated (Bypass All). Audio is completely clean.");
        }

        /// <summary>
        /// Re-reads the loaded clip's current state, which picks up changes made to it elsewhere
        /// without going through ApplyActiveFxChange.
        /// </summary>
        private void BtnRefreshActiveFX_Click(object sender, RoutedEventArgs e)
        {
            UpdateActiveFXListUI();
            SetStatusMessage("Active effects list refreshed.");
        }

        /// <summary>
        /// LoadClipProperties runs before the tab is shown and the list is rebuilt, so the list
        /// reflects whatever that call leaves in _loadedClip. The tab is made visible before being
        /// checked, and panel visibilities are refreshed before the list rebuild.
        /// </summary>
        public void FocusActiveFXTab(TimelineClip clip)
        {
            LoadClipProperties(clip);
            if (TabActiveFX != null)
            {
                TabActiveFX.Visibility = Visibility.Visible;
                TabActiveFX.IsChecked = true;
            }

            RefreshPanelVisibilities();
            UpdateActiveFXListUI();
        }

        /// <summary>
        /// Debounces offline rendering with a single lazily created DispatcherTimer. Stop followed
        /// by Start restarts the 120 ms countdown on each call. For example, five changes 50 ms
        /// apart produce one render about 120 ms after the last change.
        /// </summary>
        private void ScheduleAudioFxRender(TimelineClip clip)
        {
            if (clip == null) return;
            if (_audioFxDebounceTimer == null)
            {
                _audioFxDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(120)
                };
                // The handler is attached only once, inside the lazy creation, so repeated
                // scheduling never adds duplicate Tick handlers.
                _audioFxDebounceTimer.Tick += (s, e) =>
                {
                    // Stopping on the first tick makes the timer fire once per burst instead of
                    // repeating every 120 ms.
                    _audioFxDebounceTimer.Stop();
                    // The render targets whichever clip is loaded when the timer fires, not the
                    // clip passed to this method. The method's argument only gates scheduling
                    // through its null check.
                    if (_loadedClip != null)
                    {
                        var target = _loadedClip;
                        PeltaTix.Helpers.AudioEffectsEngine.RenderProcessedAudioAsync(target, (path) =>
                        {
                            // The completion callback is marshalled onto the control's dispatcher,
                            // so the editor reload runs on the UI thread whichever thread the
                            // callback arrives on.
                            Dispatcher.InvokeAsync(() =>
                            {
                                var parentEditor = FindParent<VideoEditorView>(this);
                                if (parentEditor != null && target != null)
                                {
                                    parentEditor.ReloadProcessedAudio(target);
                                }
                            });
                        });
                    }
                };
            }
            _audioFxDebounceTimer.Stop();
            _audioFxDebounceTimer.Start();
        }

        /// <summary>
        /// A frozen brush is immutable, so it can be shared and used across threads without WPF
        /// change tracking.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Treats the app as light-themed when the AppBackgroundColor resource is a Color with all
        /// three channels strictly above 200. Example: (240, 240, 240) gives true, while (200, 230,
        /// 230) gives false. A missing resource, a non-Color value or no Application.Current all
        /// give false.
        /// </summary>
        private static bool IsLightModeGlobal()
        {
            if (Application.Current?.Resources["AppBackgroundColor"] is Color c)
                return c.R > 200 && c.G > 200 && c.B > 200;
            return false;
        }
    }
}
