/*
 * Builds and handles the right-click menus for clips on the timeline. AttachClipContextMenu builds
 * a new menu in code for one clip, picks its items by clip kind, and sets it on the clip's view;
 * its lambdas capture that clip object. The many sender-based handlers below find their target
 * through TryGetClipFromMenuOwner, which falls back to the shared _selectedClip field, and then
 * call editing operations on this same partial class. Some items in both groups act on the current
 * selection or the playhead instead of on a specific clip. Clearing audio keyframes follows a
 * fixed order: RaiseTimelineChanged, removal, RedrawClips, a keyframe-button refresh, then
 * FlushUndoState.
 */
using PeltaTix.Models;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Resolves which clip a menu click refers to by checking the sender in a fixed order: the
        /// placement target of the sender's own ContextMenu, the sender's DataContext, its Tag, and
        /// its direct Parent's DataContext. The first TimelineClip found wins. When none match, the
        /// result is _selectedClip, so a click can act on the selected clip rather than on the one
        /// that was right-clicked.
        /// </summary>
        private TimelineClip? TryGetClipFromMenuOwner(object? source)
        {
            // A sender that is not a FrameworkElement, including null, skips every check and goes
            // straight to the _selectedClip fallback.
            if (source is FrameworkElement fe)
            {
                // This reads the ContextMenu property of the sender itself, so it matches only
                // when the sender is the element that owns the menu, not a MenuItem inside it.
                if (fe.ContextMenu?.PlacementTarget is FrameworkElement ut && ut.DataContext is TimelineClip c) return c;
                if (fe.DataContext is TimelineClip c1) return c1;
                if (fe.Tag is TimelineClip t) return t;
                // Only one level of Parent is examined. A clip bound on a grandparent or higher is
                // not found here and the call falls through to the selection.
                if (fe.Parent is FrameworkElement p && p.DataContext is TimelineClip c2) return c2;
            }
            // This can be null when nothing is selected. Every caller in this file uses an "is
            // TimelineClip clip" pattern, so a null result makes the handler do nothing at all,
            // with no message to the user.
            return _selectedClip;
        }
        /// <summary>
        /// Builds a complete context menu for one clip and assigns it to that clip's view. Every
        /// lambda closes over the clip argument, so the finished menu keeps acting on that exact
        /// object for as long as it stays attached. Items that call Selected-style methods act on
        /// the current selection instead. The view must be a FrameworkElement, because the final
        /// cast throws otherwise.
        /// </summary>
        private void AttachClipContextMenu(TimelineClip clip, UIElement view)
        {
            // A new menu is built on each call and replaces any menu the view already had. Calling
            // this again for the same view discards the old items and their captured clip.
            var cm = new System.Windows.Controls.ContextMenu();
            // FindResource throws when the key cannot be found. The pattern check only guards
            // against a resource of the wrong type, so "ContextMenuStyle" has to be reachable from
            // this control's resources.
            if (FindResource("ContextMenuStyle") is Style ctxStyle) cm.Style = ctxStyle;

            // Text clips get the menu headed TEXT OVERLAY, and clips on audio tracks get the AUDIO
            // menu. Every other clip gets the VIDEO menu. A new clip kind needs its own branch
            // before the final else.
            if (IsTextClip(clip))
            {
                // The header is a TextBlock rather than a plain string, so that weight, size,
                // padding and colour can be set here without a separate style.
                var headerText = new System.Windows.Controls.TextBlock
                {
                    Text = "TEXT OVERLAY (1)",
                    FontWeight = System.Windows.FontWeights.Bold,
                    FontSize = 11,
                    Padding = new System.Windows.Thickness(8, 8, 8, 4),
                    Foreground = System.Windows.SystemColors.ActiveCaptionTextBrush
                };
                // The disabled MenuItem shows the header but cannot be clicked or run, which lets
                // it act as a title for the menu.
                var headerItem = new System.Windows.Controls.MenuItem { Header = headerText, IsEnabled = false };
                cm.Items.Add(headerItem);
                cm.Items.Add(new System.Windows.Controls.Separator());

                // These four text-menu items use routed ApplicationCommands instead of Click
                // handlers. Their effect comes from whatever CommandBinding handles the command
                // along the route. In WPF a MenuItem whose command has no binding that can execute
                // is shown disabled.
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "✂ Split", ToolTip = "Divide the clip into separated segments at playhead", Command = ApplicationCommands.Cut });
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "📋 Copy", ToolTip = "Copy text properties to clipboard", Command = ApplicationCommands.Copy });
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "📋 Paste", ToolTip = "Paste clips from clipboard to playhead on their respective rows", Command = ApplicationCommands.Paste });
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "⊙ Duplicate", ToolTip = "Create an exact copy in the empty space right after the clip", Command = ApplicationCommands.New });

                var miToggle = new System.Windows.Controls.MenuItem { Header = "⏸ Pause/Resume Clip", ToolTip = "Temporarily mute and disable clip processing" };
                // ToggleSelectedClipEnabled works on the selection, not on the captured clip.
                // Right-clicking a clip that is not selected can therefore toggle a different one.
                miToggle.Click += (_, _) => ToggleSelectedClipEnabled();
                cm.Items.Add(miToggle);

                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "⚌ Group", ToolTip = "Group clips to automatically move and transform together", Command = ApplicationCommands.NotACommand });

                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "✕ Delete", ToolTip = "Remove the selected clip", Command = ApplicationCommands.Delete });
                var miRipple = new System.Windows.Controls.MenuItem { Header = "⌫ Ripple Delete", ToolTip = "Remove clip and shift subsequent clips backwards" };
                // Like the toggle above, this ripple delete acts on the selected clip, not on the
                // clip this menu was built for.
                miRipple.Click += (_, _) => RippleDeleteSelectedClip();
                cm.Items.Add(miRipple);

                cm.Items.Add(new System.Windows.Controls.Separator());
                // This bold item has neither a Click handler nor a Command. It works only as a
                // section label for the items that follow it.
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "✨ Text Motion", ToolTip = "Preset text animations", FontWeight = System.Windows.FontWeights.Bold });
                
                var itemProps = new System.Windows.Controls.MenuItem { Header = "🛠 Transform Properties", ToolTip = "Open text motion parameters" };
                // Both of these panel items pass the captured clip, so they open the panel for
                // this clip whatever the selection is.
                itemProps.Click += (_, _) => FocusTransformProperties(clip);
                cm.Items.Add(itemProps);
                var itemColor = new System.Windows.Controls.MenuItem { Header = "◐ Color Grade", ToolTip = "Open text color panel" };
                itemColor.Click += (_, _) => FocusColorGrading(clip);
                cm.Items.Add(itemColor);
            }
            else if (clip.Track.StartsWith("A"))
            {
                // Reached when the clip is not a text clip and its Track starts with an uppercase
                // "A". The comparison is case-sensitive, so "a1" falls through to the VIDEO menu.
                // A null Track would throw on this check.
                var headerText = new System.Windows.Controls.TextBlock
                {
                    Text = "AUDIO",
                    FontWeight = System.Windows.FontWeights.Bold,
                    FontSize = 11,
                    Padding = new System.Windows.Thickness(8, 8, 8, 4),
                    Foreground = System.Windows.SystemColors.ActiveCaptionTextBrush
                };
                var headerItem = new System.Windows.Controls.MenuItem { Header = headerText, IsEnabled = false };
                cm.Items.Add(headerItem);
                cm.Items.Add(new System.Windows.Controls.Separator());

                // As in the text menu, split, copy, paste, duplicate and delete here depend on
                // command bindings elsewhere in the element tree, while pause, ripple delete and
                // the audio tools below are wired directly to methods.
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "✂ Split", ToolTip = "Divide the clip into separated segments at playhead", Command = ApplicationCommands.Cut });
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "📋 Copy", ToolTip = "Copy timeline clips to clipboard", Command = ApplicationCommands.Copy });
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "📋 Paste", ToolTip = "Paste clips from clipboard to playhead on their respective rows", Command = ApplicationCommands.Paste });
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "⊙ Duplicate", ToolTip = "Create an exact copy in the empty space right after the clip", Command = ApplicationCommands.New });

                var miToggle = new System.Windows.Controls.MenuItem { Header = "⏸ Pause/Resume Clip", ToolTip = "Temporarily mute and disable clip processing" };
                miToggle.Click += (_, _) => ToggleSelectedClipEnabled();
                cm.Items.Add(miToggle);

                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "⚌ Group", ToolTip = "Group clips to automatically move and transform together", Command = ApplicationCommands.NotACommand });

                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "✕ Delete", ToolTip = "Remove the selected clip", Command = ApplicationCommands.Delete });
                var miRipple = new System.Windows.Controls.MenuItem { Header = "⌫ Ripple Delete", ToolTip = "Remove clip and shift subsequent clips backwards" };
                miRipple.Click += (_, _) => RippleDeleteSelectedClip();
                cm.Items.Add(miRipple);

                cm.Items.Add(new System.Windows.Controls.Separator());
                // This plain item heads the audio tool list that follows. It has no handler.
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "🎵 Audio Tools" });

                var miExtract = new System.Windows.Controls.MenuItem { Header = "✂ Extract Audio...", ToolTip = "Extract audio from clip to separate track" };
                // Extraction uses the captured clip, not the selection.
                miExtract.Click += (_, _) => ExtractAudioFromClip(clip);
                cm.Items.Add(miExtract);
                // Volume... goes through the routed Properties command. The direct
                // PromptAdjustVolume call appears only in the sender-based handlers further down.
                cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "🔊 Volume...", ToolTip = "Open audio adjustments popup", Command = ApplicationCommands.Properties });
                var itemPreset100 = new System.Windows.Controls.MenuItem { Header = "🔊 Set 100%", ToolTip = "Reset volume to 100%" };
                // Sets an absolute level of 100, on the same scale the relative presets below
                // multiply.
                itemPreset100.Click += (_, _) => SetClipVolume(clip, 100.0);
                cm.Items.Add(itemPreset100);
                var itemPresetPlus3 = new System.Windows.Controls.MenuItem { Header = "🔊 +3 dB", ToolTip = "Preset volume gain +3 dB" };
                // The multiplier is read from clip.Volume when the item is clicked, not when the
                // menu is built. 1.41 is about 10^(3/20), so +3 dB: a clip at 80 goes to 112.8.
                // Any clamping of the result is left to SetClipVolume.
                itemPresetPlus3.Click += (_, _) => SetClipVolume(clip, clip.Volume * 1.41);
                cm.Items.Add(itemPresetPlus3);
                var itemPresetPlus6 = new System.Windows.Controls.MenuItem { Header = "🔊 +6 dB", ToolTip = "Preset volume gain +6 dB" };
                // 2.0 is about 10^(6/20), so +6 dB: a clip at 50 becomes 100.
                itemPresetPlus6.Click += (_, _) => SetClipVolume(clip, clip.Volume * 2.0);
                cm.Items.Add(itemPresetPlus6);
                var itemPresetMinus3 = new System.Windows.Controls.MenuItem { Header = "🔉 -3 dB", ToolTip = "Preset volume reduction -3 dB" };
                // 0.71 is about 10^(-3/20), so -3 dB. Applying +3 and then -3 multiplies by 1.41 ×
                // 0.71 = 1.0011, so a clip at 100 ends at about 100.11 rather than exactly 100.
                itemPresetMinus3.Click += (_, _) => SetClipVolume(clip, clip.Volume * 0.71);
                cm.Items.Add(itemPresetMinus3);
                var itemPresetMinus6 = new System.Windows.Controls.MenuItem { Header = "🔉 -6 dB", ToolTip = "Preset volume reduction -6 dB" };
                // 0.5 halves the level, about -6 dB. Because each step multiplies the current
                // value, repeated clicks compound: 100, then 50, then 25.
                itemPresetMinus6.Click += (_, _) => SetClipVolume(clip, clip.Volume * 0.5);
                cm.Items.Add(itemPresetMinus6);
                var itemNormAdv = new System.Windows.Controls.MenuItem { Header = "✨ Normalize & Duck Ambient Sound", ToolTip = "Detect voice speech pauses and remove them aggressively (<300ms) while softening ambient noise during speech using Whisper Speech Probability gating" };
                // Opens the enhancement prompt for the captured clip. Everything it does past that
                // point is handled inside PromptEnhanceAudio.
                itemNormAdv.Click += (_, _) => PromptEnhanceAudio(clip);
                cm.Items.Add(itemNormAdv);

                var itemNorm0 = new System.Windows.Controls.MenuItem { Header = "🔈 Normalize 0dB", ToolTip = "Normalize peak loudness to 0dB" };
                // The four normalize items differ only in the target level passed, in dB: 0, -1,
                // -3 and -6. 0 is the loudest of the four targets.
                itemNorm0.Click += (_, _) => NormalizeClipAudio(clip, 0.0);
                cm.Items.Add(itemNorm0);
                var itemNorm1 = new System.Windows.Controls.MenuItem { Header = "🔈 Normalize -1dB", ToolTip = "Normalize peak loudness to -1dB" };
                itemNorm1.Click += (_, _) => NormalizeClipAudio(clip, -1.0);
                cm.Items.Add(itemNorm1);
                var itemNorm3 = new System.Windows.Controls.MenuItem { Header = "🔈 Normalize -3dB", ToolTip = "Normalize peak loudness to -3dB" };
                itemNorm3.Click += (_, _) => NormalizeClipAudio(clip, -3.0);
                cm.Items.Add(itemNorm3);
                var itemNorm6 = new System.Windows.Controls.MenuItem { Header = "🔈 Normalize -6dB", ToolTip = "Normalize peak loudness to -6dB" };
                itemNorm6.Click += (_, _) => NormalizeClipAudio(clip, -6.0);
                cm.Items.Add(itemNorm6);
                var itemMute = new System.Windows.Controls.MenuItem { Header = "🔇 Mute / Unmute", ToolTip = "Toggle between muted and 100% volume" };
                // Toggles on the current volume and not on any stored mute flag, so the outcome
                // depends only on clip.Volume at the moment of the click.
                itemMute.Click += (_, _) =>
                {
                    // Any level at or below 0.001 counts as muted, which covers volumes that are
                    // tiny but not exactly zero after repeated -6 dB steps.
                    if (clip.Volume <= 0.001)
                    {
                        SetClipVolume(clip, 100.0);
                        // Unmuting also sets IsEnabled to true, so a clip that was paused comes
                        // back active as well as audible.
                        clip.IsEnabled = true;
                        return;
                    }
                    // Muting does not record the previous volume. A clip at 60 that is muted and
                    // then unmuted comes back at 100, not 60.
                    SetClipVolume(clip, 0.0);
                };
                cm.Items.Add(itemMute);

                var itemFadePrompt = new System.Windows.Controls.MenuItem { Header = "🌊 Fade In / Out...", ToolTip = "Customize fade in and fade out durations" };
                // Opens the dialog for the captured clip. The fixed presets below set the
                // durations directly without asking.
                itemFadePrompt.Click += (_, _) => PromptFadeInOut(clip);
                cm.Items.Add(itemFadePrompt);
                var itemFade05 = new System.Windows.Controls.MenuItem { Header = "🌊 0.5s Audio Fades", ToolTip = "Apply 0.5s audio fade in and out" };
                // The 0.5, 1.0 and 2.0 second presets each set only the fade-in and pass the
                // clip's current FadeOutDuration back in, read at click time, so the fade-out
                // stays as it was.
                itemFade05.Click += (_, _) => SetClipFades(clip, 0.5, clip.FadeOutDuration);
                cm.Items.Add(itemFade05);
                var itemFade1 = new System.Windows.Controls.MenuItem { Header = "🌊 1.0s Audio Fades", ToolTip = "Apply 1.0s audio fade in and out" };
                itemFade1.Click += (_, _) => SetClipFades(clip, 1.0, clip.FadeOutDuration);
                cm.Items.Add(itemFade1);
                var itemFade2 = new System.Windows.Controls.MenuItem { Header = "🌊 2.0s Audio Fades", ToolTip = "Apply 2.0s audio fade in and out" };
                itemFade2.Click += (_, _) => SetClipFades(clip, 2.0, clip.FadeOutDuration);
                cm.Items.Add(itemFade2);
                var itemFadeOut05 = new System.Windows.Controls.MenuItem { Header = "◀ 0.5s Fade Out", ToolTip = "Apply 0.5s audio fade out" };
                // These three set only the fade-out and pass the current FadeInDuration back
                // unchanged, in the mirror pattern of the items above.
                itemFadeOut05.Click += (_, _) => SetClipFades(clip, clip.FadeInDuration, 0.5);
                cm.Items.Add(itemFadeOut05);
                var itemFadeOut1 = new System.Windows.Controls.MenuItem { Header = "◀ 1.0s Fade Out", ToolTip = "Apply 1.0s audio fade out" };
                itemFadeOut1.Click += (_, _) => SetClipFades(clip, clip.FadeInDuration, 1.0);
                cm.Items.Add(itemFadeOut1);
                var itemFadeOut2 = new System.Windows.Controls.MenuItem { Header = "◀ 2.0s Fade Out", ToolTip = "Apply 2.0s audio fade out" };
                itemFadeOut2.Click += (_, _) => SetClipFades(clip, clip.FadeInDuration, 2.0);
                cm.Items.Add(itemFadeOut2);
                var itemFadeBoth = new System.Windows.Controls.MenuItem { Header = "▶◀ Fade In & Out (1s)", ToolTip = "Apply 1.0s fade-in and 1.0s fade-out" };
                // Sets both durations in a single SetClipFades call, so the two fades change
                // together.
                itemFadeBoth.Click += (_, _) => SetClipFades(clip, 1.0, 1.0);
                cm.Items.Add(itemFadeBoth);
                var itemFadeNone = new System.Windows.Controls.MenuItem { Header = "✖ Remove Fades", ToolTip = "Clear audio fade in and fade out" };
                // Zero for both durations removes both fades in one call.
                itemFadeNone.Click += (_, _) => SetClipFades(clip, 0.0, 0.0);
                cm.Items.Add(itemFadeNone);

                var itemEnhance = new System.Windows.Controls.MenuItem { Header = "🔊 Vocal Clarity", ToolTip = "High-pass + EQ boost for clearer vocals" };
                // Each effect item picks its preset by the exact name string passed to
                // ApplyAudioEffectPreset, plus two numbers. Only Bass Boost, Treble Boost, Studio
                // Reverb and Echo / Delay pass nonzero numbers; every other preset, including
                // "None", passes 0 and 0.
                itemEnhance.Click += (_, _) => ApplyAudioEffectPreset(clip, "Vocal Clarity", 0, 0);
                cm.Items.Add(itemEnhance);
                var itemDenoise = new System.Windows.Controls.MenuItem { Header = "🔊 Noise Suppression", ToolTip = "Low-pass filter + downward expander to remove background hiss/rumble" };
                itemDenoise.Click += (_, _) => ApplyAudioEffectPreset(clip, "Noise Suppression", 0, 0);
                cm.Items.Add(itemDenoise);
                var itemComp = new System.Windows.Controls.MenuItem { Header = "🔊 Compressor & Limiter", ToolTip = "Apply dynamic range compression and soft limiting" };
                itemComp.Click += (_, _) => ApplyAudioEffectPreset(clip, "Compressor & Limiter", 0, 0);
                cm.Items.Add(itemComp);
                var itemBass = new System.Windows.Controls.MenuItem { Header = "🔊 Bass Boost", ToolTip = "Boost low frequencies by +6dB" };
                // Bass and Treble share the same numeric arguments. Only the name string tells
                // them apart.
                itemBass.Click += (_, _) => ApplyAudioEffectPreset(clip, "Bass Boost", 6, 0);
                cm.Items.Add(itemBass);
                var itemTreble = new System.Windows.Controls.MenuItem { Header = "🔊 Treble Boost", ToolTip = "Boost high frequencies by +6dB" };
                itemTreble.Click += (_, _) => ApplyAudioEffectPreset(clip, "Treble Boost", 6, 0);
                cm.Items.Add(itemTreble);
                var itemReverb = new System.Windows.Controls.MenuItem { Header = "🔊 Studio Reverb", ToolTip = "Apply studio space reverb" };
                // Studio Reverb passes 35 and 50, while Cathedral Reverb below passes zeros, so
                // the two reverbs differ in their arguments as well as their names.
                itemReverb.Click += (_, _) => ApplyAudioEffectPreset(clip, "Studio Reverb", 35, 50);
                cm.Items.Add(itemReverb);
                var itemCathedral = new System.Windows.Controls.MenuItem { Header = "🔊 Cathedral Reverb", ToolTip = "Apply large hall reverb (Dual Cathedral impulse response)" };
                itemCathedral.Click += (_, _) => ApplyAudioEffectPreset(clip, "Cathedral Reverb", 0, 0);
                cm.Items.Add(itemCathedral);
                var itemDelay = new System.Windows.Controls.MenuItem { Header = "🔊 Echo / Delay", ToolTip = "Apply reverb with small room space" };
                itemDelay.Click += (_, _) => ApplyAudioEffectPreset(clip, "Echo / Delay", 300, 0.4);
                cm.Items.Add(itemDelay);
                var itemDeep = new System.Windows.Controls.MenuItem { Header = "🔊 Deep Voice", ToolTip = "Apply -30% pitch shift" };
                itemDeep.Click += (_, _) => ApplyAudioEffectPreset(clip, "Deep Voice", 0, 0);
                cm.Items.Add(itemDeep);
                var itemHelium = new System.Windows.Controls.MenuItem { Header = "🔊 Helium Voice", ToolTip = "Apply +40% pitch shift" };
                itemHelium.Click += (_, _) => ApplyAudioEffectPreset(clip, "Helium Voice", 0, 0);
                cm.Items.Add(itemHelium);
                var itemApplyAll = new System.Windows.Controls.MenuItem { Header = "🌐 Apply To Entire Clip", ToolTip = "Apply effects across the entire clip duration" };
                // Start offset 0 with a duration of -1. The from-playhead item below treats any
                // stored duration of zero or less as having no fixed length.
                itemApplyAll.Click += (_, _) => SetAudioEffectScope(clip, 0, -1);
                cm.Items.Add(itemApplyAll);
                var itemScope3 = new System.Windows.Controls.MenuItem { Header = "⏱️ Apply To First 3 Seconds", ToolTip = "Apply effects starting from clip start for 3s" };
                // The offset is the playhead's position inside the clip, clamped to the range 0 to
                // DurationSeconds. For a clip that starts at 10 s and lasts 8 s, with the playhead
                // at 13 s, the offset is 3 and the scope is 3 s long. With the playhead at 16.5 s
                // the offset is 6.5 and the length is min(3, 1.5) = 1.5. A playhead before the
                // clip gives offset 0.
                itemScope3.Click += (_, _) => {
                    double liveOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));
                    SetAudioEffectScope(clip, liveOffset, Math.Min(3, clip.DurationSeconds - liveOffset));
                };
                cm.Items.Add(itemScope3);
                var itemScope5 = new System.Windows.Controls.MenuItem { Header = "⏱️ Apply To First 5 Seconds", ToolTip = "Apply effects starting from clip start for 5s" };
                // Same clamping as the 3-second item. For an 8 s clip with the playhead 5 s in,
                // the length is min(5, 3) = 3. With the playhead past the clip's end the offset
                // becomes 8 and the length becomes 0.
                itemScope5.Click += (_, _) => {
                    double liveOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));
                    SetAudioEffectScope(clip, liveOffset, Math.Min(5, clip.DurationSeconds - liveOffset));
                };
                cm.Items.Add(itemScope5);
                var itemScopePlayhead = new System.Windows.Controls.MenuItem { Header = "⏱️ Apply From Playhead", ToolTip = "Apply effects from playhead to end of clip" };
                // The start is the clamped playhead offset. The length depends on whether a
                // positive AudioEffectDuration is already stored.
                itemScopePlayhead.Click += (_, _) => {
                    double liveOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));
                    // With no stored length, the scope runs to the clip's end but is never shorter
                    // than 1 s: for an 8 s clip with the offset at 7.5, it is max(1, 0.5) = 1. A
                    // positive stored length, such as 3 from an earlier preset, is kept and moved
                    // to start at the playhead.
                    double liveDuration = clip.AudioEffectDuration <= 0 ? Math.Max(1.0, clip.DurationSeconds - liveOffset) : clip.AudioEffectDuration;
                    SetAudioEffectScope(clip, liveOffset, liveDuration);
                };
                cm.Items.Add(itemScopePlayhead);
                var itemReverse = new System.Windows.Controls.MenuItem { Header = "⏱️ Apply From Beginning", ToolTip = "Apply effects from clip start to playhead" };
                // Keeps the current scope start and stretches the length so the scope ends at the
                // playhead.
                itemReverse.Click += (_, _) => {
                    double liveOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));
                    // This only acts when the playhead is past the current start. With the start
                    // at 2 s and the playhead 5 s into the clip, the scope becomes 2 to 5 s, a
                    // length of 3. A playhead at or before the start leaves the scope as it is.
                    if (liveOffset > clip.AudioEffectStartOffset)
                    {
                        SetAudioEffectScope(clip, clip.AudioEffectStartOffset, liveOffset - clip.AudioEffectStartOffset);
                    }
                };
                cm.Items.Add(itemReverse);
                var itemEffectNone = new System.Windows.Controls.MenuItem { Header = "✖ Remove Audio Effects", ToolTip = "Clear audio effect settings" };
                // The "None" preset with zero arguments goes through the same call as the effect
                // presets. It does not change the scope set by the items above.
                itemEffectNone.Click += (_, _) => ApplyAudioEffectPreset(clip, "None", 0, 0);
                cm.Items.Add(itemEffectNone);
                var itemPanCenter = new System.Windows.Controls.MenuItem { Header = "⏱️ Pan: Center (0)", ToolTip = "Reset audio panning to center" };
                // Pan is passed on a scale from -100 to 100, with 0 as centre. The sender-based
                // pan handlers below use the same three values.
                itemPanCenter.Click += (_, _) => SetClipPan(clip, 0);
                cm.Items.Add(itemPanCenter);
                var itemPanLeft = new System.Windows.Controls.MenuItem { Header = "⏱️ Pan: Left (-1.0)", ToolTip = "Set audio panning to full left" };
                itemPanLeft.Click += (_, _) => SetClipPan(clip, -100);
                cm.Items.Add(itemPanLeft);
                var itemPanRight = new System.Windows.Controls.MenuItem { Header = "⏱️ Pan: Right (+1.0)", ToolTip = "Set audio panning to full right" };
                itemPanRight.Click += (_, _) => SetClipPan(clip, 100);
                cm.Items.Add(itemPanRight);
                var itemKfVol = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Volume at Playhead" };
                // Each keyframe item names the property by string and keys it at the playhead, as
                // the headers say. The strings must match the names that the clear item below
                // filters on, or cleared keyframes would be left behind.
                itemKfVol.Click += (_, _) => AddKeyframeToClip(clip, "Volume");
                cm.Items.Add(itemKfVol);
                var itemKfPan = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Pan at Playhead" };
                itemKfPan.Click += (_, _) => AddKeyframeToClip(clip, "AudioPan");
                cm.Items.Add(itemKfPan);
                var itemKfFx = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Audio FX Mix at Playhead" };
                // The effect-mix keyframe is the only one built here with the four-argument form,
                // passing null and 100.0 in addition to the clip and property name.
                itemKfFx.Click += (_, _) => AddKeyframeToClip(clip, "AudioEffectMix", null, 100.0);
                cm.Items.Add(itemKfFx);
                var itemKfEq = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: EQ Sweep at Playhead" };
                // One click makes three separate AddKeyframeToClip calls, one for each EQ band, so
                // the low, mid and high bands each get their own keyframe at the same playhead
                // time.
                itemKfEq.Click += (_, _) => {
                    AddKeyframeToClip(clip, "EqLow");
                    AddKeyframeToClip(clip, "EqMid");
                    AddKeyframeToClip(clip, "EqHigh");
                };
                cm.Items.Add(itemKfEq);
                var itemKfReverb = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Reverb Mix at Playhead" };
                itemKfReverb.Click += (_, _) => AddKeyframeToClip(clip, "ReverbMix");
                cm.Items.Add(itemKfReverb);
                var itemKfPitch = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Voice Pitch Shift at Playhead" };
                itemKfPitch.Click += (_, _) => AddKeyframeToClip(clip, "PitchShiftSemi");
                cm.Items.Add(itemKfPitch);
                var itemClearKf = new System.Windows.Controls.MenuItem { Header = "🗑 Clear Audio Keyframes" };
                // RaiseTimelineChanged runs before the removal, so anything it triggers still sees
                // the keyframes as they were. FlushUndoState runs last, after the redraw and the
                // button refresh.
                itemClearKf.Click += (_, _) => {
                    RaiseTimelineChanged();
                    // Removes only the eight audio properties that this menu can key. Visual
                    // keyframes such as Scale or TextOpacity stay. The same list appears in
                    // ClipMenu_ClearAudioKfs_Click and the two must be changed together.
                    clip.Keyframes.RemoveAll(k => k.Property == "Volume" || k.Property == "AudioPan" ||
                                                  k.Property == "AudioEffectMix" || k.Property == "EqLow" ||
                                                  k.Property == "EqMid" || k.Property == "EqHigh" ||
                                                  k.Property == "ReverbMix" || k.Property == "PitchShiftSemi");
                    RedrawClips();
                    // Looks for the enclosing VideoEditorView up the tree. Without one, or with no
                    // PropertiesPanel, the removal and redraw still happen, but the button refresh
                    // and the undo flush are skipped.
                    var editor = FindParent<VideoEditorView>(this);
                    editor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                    if (editor != null) editor.FlushUndoState();
                };
                cm.Items.Add(itemClearKf);

                var itemSpeedCurveA = new System.Windows.Controls.MenuItem { Header = "📈 Speed Curve & Ramp...", ToolTip = "Edit variable speed curve keyframes for this clip" };
                // The speed-curve prompt is the last item of the audio menu and uses the captured
                // clip.
                itemSpeedCurveA.Click += (_, _) => PromptSpeedCurve(clip);
                cm.Items.Add(itemSpeedCurveA);
            }
            else
            {
                // This final branch serves every clip that is neither a text clip nor on a track
                // starting with "A".
                var headerText = new System.Windows.Controls.TextBlock
                {
                    Text = "VIDEO",
                    FontWeight = System.Windows.FontWeights.Bold,
                    FontSize = 11,
                    Padding = new System.Windows.Thickness(8, 8, 8, 4),
                    Foreground = System.Windows.SystemColors.ActiveCaptionTextBrush
                };
                var headerItem = new System.Windows.Controls.MenuItem { Header = headerText, IsEnabled = false };
                cm.Items.Add(headerItem);
                cm.Items.Add(new System.Windows.Controls.Separator());

                // Unlike the text and audio menus, the VIDEO menu wires every item to a Click
                // handler and uses no routed commands, so its items do not depend on command
                // bindings to be enabled.
                var itemSplit = new System.Windows.Controls.MenuItem { Header = "✂ Split" };
                itemSplit.Click += (_, _) => SplitClipAtPlayhead();
                cm.Items.Add(itemSplit);

                var itemSplitAllTr = new System.Windows.Controls.MenuItem { Header = "✂ Split Across All Tracks" };
                // Splits every track at the playhead, not just this clip. Plain Split above works
                // from the current selection and playhead.
                itemSplitAllTr.Click += (_, _) => SplitAllTracksAtPlayhead();
                cm.Items.Add(itemSplitAllTr);

                var itemTrimL = new System.Windows.Controls.MenuItem { Header = "⇤ Ripple Trim Clip Start to PH" };
                // Both ripple trims read the playhead and the selection and take no clip argument.
                itemTrimL.Click += (_, _) => RippleTrimStartToPlayhead();
                cm.Items.Add(itemTrimL);

                var itemTrimR = new System.Windows.Controls.MenuItem { Header = "⇥ Ripple Trim Clip End to PH" };
                itemTrimR.Click += (_, _) => RippleTrimEndToPlayhead();
                cm.Items.Add(itemTrimR);

                var itemCut = new System.Windows.Controls.MenuItem { Header = "✂ Cut" };
                // Cut works on the selection, in the same way as Delete and Ripple Delete further
                // down.
                itemCut.Click += (_, _) => CutSelectedClip();
                cm.Items.Add(itemCut);

                var itemCopy = new System.Windows.Controls.MenuItem { Header = "■ Copy" };
                // The MenuItem that was clicked is passed on as the sender, so
                // BtnTimelineCopy_Click receives a menu item rather than a toolbar button.
                itemCopy.Click += (s, e) => BtnTimelineCopy_Click(s, e);
                cm.Items.Add(itemCopy);

                var itemPaste = new System.Windows.Controls.MenuItem { Header = "■ Paste" };
                itemPaste.Click += (_, _) => PasteClipboardClips();
                cm.Items.Add(itemPaste);

                var itemDup = new System.Windows.Controls.MenuItem { Header = "⊞ Duplicate" };
                // Duplicate is given the captured clip, so it copies the right-clicked clip even
                // if another one is selected.
                itemDup.Click += (_, _) => DuplicateClip(clip);
                cm.Items.Add(itemDup);

                var itemCaptions = new System.Windows.Controls.MenuItem { Header = "📝 Generate Captions..." };
                // Both the caption and transcript prompts are opened for the captured clip.
                itemCaptions.Click += (_, _) => PromptGenerateCaptions(clip);
                cm.Items.Add(itemCaptions);

                var itemTranscript = new System.Windows.Controls.MenuItem { Header = "📝 Read Transcript..." };
                itemTranscript.Click += (_, _) => PromptTranscript(clip);
                cm.Items.Add(itemTranscript);

                var itemEnable = new System.Windows.Controls.MenuItem { Header = "🔁 Pause/Resume Clip" };
                itemEnable.Click += (_, _) => ToggleSelectedClipEnabled();
                cm.Items.Add(itemEnable);

                cm.Items.Add(new System.Windows.Controls.Separator());

                var itemUngroup = new System.Windows.Controls.MenuItem { Header = "⚠ Ungroup" };
                // Group and Ungroup both act on the current multi-selection, whichever clip was
                // right-clicked.
                itemUngroup.Click += (_, _) => UngroupSelectedClips();
                cm.Items.Add(itemUngroup);

                var itemGroup = new System.Windows.Controls.MenuItem { Header = "⚌ Group" };
                itemGroup.Click += (_, _) => GroupSelectedClips();
                cm.Items.Add(itemGroup);

                var itemDelete = new System.Windows.Controls.MenuItem { Header = "✕ Delete" };
                itemDelete.Click += (_, _) => DeleteSelectedClip();
                cm.Items.Add(itemDelete);

                var itemRipple = new System.Windows.Controls.MenuItem { Header = "⌫ Ripple Delete" };
                itemRipple.Click += (_, _) => RippleDeleteSelectedClip();
                cm.Items.Add(itemRipple);

                cm.Items.Add(new System.Windows.Controls.Separator());

                var itemProps = new System.Windows.Controls.MenuItem { Header = "■ Transform Clip" };
                itemProps.Click += (_, _) => FocusTransformProperties(clip);
                cm.Items.Add(itemProps);

                var itemColor = new System.Windows.Controls.MenuItem { Header = "◐ Color Grade" };
                itemColor.Click += (_, _) => FocusColorGrading(clip);
                cm.Items.Add(itemColor);

                var itemFit = new System.Windows.Controls.MenuItem { Header = "⬚ Fit to Canvas" };
                // The boolean picks the mode: false for Fit to Canvas and true for Fill Canvas.
                // The same pairing is used in the handlers below.
                itemFit.Click += (_, _) => FitClipToCanvas(clip, false);
                cm.Items.Add(itemFit);

                var itemFill = new System.Windows.Controls.MenuItem { Header = "⬛ Fill Canvas" };
                itemFill.Click += (_, _) => FitClipToCanvas(clip, true);
                cm.Items.Add(itemFill);

                var itemFlip = new System.Windows.Controls.MenuItem { Header = "⇋ Flip Horizontal" };
                itemFlip.Click += (_, _) => FlipClipHorizontal(clip);
                cm.Items.Add(itemFlip);

                var itemRot90 = new System.Windows.Controls.MenuItem { Header = "↻ Rotate 90°" };
                // The signed angle picks the direction: 90 for clockwise and -90 for the opposite
                // way. How the angle combines with any existing rotation is decided in RotateClip.
                itemRot90.Click += (_, _) => RotateClip(clip, 90.0);
                cm.Items.Add(itemRot90);

                var itemRot270 = new System.Windows.Controls.MenuItem { Header = "↺ Rotate -90°" };
                itemRot270.Click += (_, _) => RotateClip(clip, -90.0);
                cm.Items.Add(itemRot270);

                var itemResetTf = new System.Windows.Controls.MenuItem { Header = "⟲ Reset Transform" };
                itemResetTf.Click += (_, _) => ResetClipTransforms(clip);
                cm.Items.Add(itemResetTf);

                var itemDuration = new System.Windows.Controls.MenuItem { Header = "⏱ Change Duration..." };
                itemDuration.Click += (_, _) => PromptChangeClipDuration(clip);
                cm.Items.Add(itemDuration);

                var itemKbZoomIn = new System.Windows.Controls.MenuItem { Header = "🎞 Ken Burns: Zoom In" };
                // Each Ken Burns item passes a mode string. "Static" is passed the same way as the
                // motion modes.
                itemKbZoomIn.Click += (_, _) => ApplyKenBurnsMotion(clip, "ZoomIn");
                cm.Items.Add(itemKbZoomIn);

                var itemKbZoomOut = new System.Windows.Controls.MenuItem { Header = "🎞 Ken Burns: Zoom Out" };
                itemKbZoomOut.Click += (_, _) => ApplyKenBurnsMotion(clip, "ZoomOut");
                cm.Items.Add(itemKbZoomOut);

                var itemKbPanLr = new System.Windows.Controls.MenuItem { Header = "🎞 Ken Burns: Pan Left to Right" };
                itemKbPanLr.Click += (_, _) => ApplyKenBurnsMotion(clip, "PanLeftToRight");
                cm.Items.Add(itemKbPanLr);

                var itemKbPanRl = new System.Windows.Controls.MenuItem { Header = "🎞 Ken Burns: Pan Right to Left" };
                itemKbPanRl.Click += (_, _) => ApplyKenBurnsMotion(clip, "PanRightToLeft");
                cm.Items.Add(itemKbPanRl);

                var itemKbStatic = new System.Windows.Controls.MenuItem { Header = "🎞 Ken Burns: Static" };
                itemKbStatic.Click += (_, _) => ApplyKenBurnsMotion(clip, "Static");
                cm.Items.Add(itemKbStatic);

                var itemAdjustColor = new System.Windows.Controls.MenuItem { Header = "◐ Adjust Color..." };
                itemAdjustColor.Click += (_, _) => PromptAdjustColor(clip);
                cm.Items.Add(itemAdjustColor);

                var itemFilterTeal = new System.Windows.Controls.MenuItem { Header = "🎨 Filter: Teal Orange" };
                // Filters are applied through the editor's properties panel at strength 1.0. When
                // no VideoEditorView ancestor or panel is found, the null-conditional calls make
                // the click do nothing.
                itemFilterTeal.Click += (_, _) => FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Teal Orange", 1.0);
                cm.Items.Add(itemFilterTeal);

                var itemFilterGolden = new System.Windows.Controls.MenuItem { Header = "🎨 Filter: Golden Hour" };
                itemFilterGolden.Click += (_, _) => FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Golden Hour", 1.0);
                cm.Items.Add(itemFilterGolden);

                var itemFilterNordic = new System.Windows.Controls.MenuItem { Header = "🎨 Filter: Nordic Cold" };
                itemFilterNordic.Click += (_, _) => FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Nordic Cold", 1.0);
                cm.Items.Add(itemFilterNordic);

                var itemFilterNoir = new System.Windows.Controls.MenuItem { Header = "🎨 Filter: Film Noir" };
                itemFilterNoir.Click += (_, _) => FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Film Noir", 1.0);
                cm.Items.Add(itemFilterNoir);

                var itemFilterCyber = new System.Windows.Controls.MenuItem { Header = "🎨 Filter: Cyberpunk" };
                itemFilterCyber.Click += (_, _) => FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Cyberpunk", 1.0);
                cm.Items.Add(itemFilterCyber);

                var itemFilterRetro = new System.Windows.Controls.MenuItem { Header = "🎨 Filter: Retro 70s" };
                itemFilterRetro.Click += (_, _) => FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Retro 70s", 1.0);
                cm.Items.Add(itemFilterRetro);

                var itemResetColor = new System.Windows.Controls.MenuItem { Header = "✖ Reset Color" };
                itemResetColor.Click += (_, _) => ResetClipColor(clip);
                cm.Items.Add(itemResetColor);

                var itemRemoveBg = new System.Windows.Controls.MenuItem { Header = "✂ Remove Background..." };
                itemRemoveBg.Click += (_, _) => PromptRemoveBackground(clip);
                cm.Items.Add(itemRemoveBg);

                var itemEnhanceVis = new System.Windows.Controls.MenuItem { Header = "✨ Enhance Visuals..." };
                itemEnhanceVis.Click += (_, _) => PromptEnhanceVisuals(clip);
                cm.Items.Add(itemEnhanceVis);

                var itemTrFadeInOut = new System.Windows.Controls.MenuItem { Header = "🌗 Transition: Fade In & Out" };
                // The boolean is true on the "In & Out" items and false on the "In" items. Every
                // transition here is added with a duration of 1.0.
                itemTrFadeInOut.Click += (_, _) => AddTransitionToClip(clip, "Fade", true, 1.0);
                cm.Items.Add(itemTrFadeInOut);

                var itemTrFadeIn = new System.Windows.Controls.MenuItem { Header = "🌗 Transition: Fade In" };
                itemTrFadeIn.Click += (_, _) => AddTransitionToClip(clip, "Fade", false, 1.0);
                cm.Items.Add(itemTrFadeIn);

                var itemTrDissolve = new System.Windows.Controls.MenuItem { Header = "🌗 Transition: Dissolve" };
                itemTrDissolve.Click += (_, _) => AddTransitionToClip(clip, "Dissolve", true, 1.0);
                cm.Items.Add(itemTrDissolve);

                var itemTrSlideInOut = new System.Windows.Controls.MenuItem { Header = "🌗 Transition: Slide In & Out" };
                itemTrSlideInOut.Click += (_, _) => AddTransitionToClip(clip, "Slide", true, 1.0);
                cm.Items.Add(itemTrSlideInOut);

                var itemTrSlideIn = new System.Windows.Controls.MenuItem { Header = "🌗 Transition: Slide In" };
                itemTrSlideIn.Click += (_, _) => AddTransitionToClip(clip, "Slide", false, 1.0);
                cm.Items.Add(itemTrSlideIn);

                var itemTrClear = new System.Windows.Controls.MenuItem { Header = "✖ Clear Transitions" };
                itemTrClear.Click += (_, _) => ClearClipTransitions(clip);
                cm.Items.Add(itemTrClear);

                var itemKfX = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Position X at Playhead" };
                // The video menu keys the properties named TextPositionX, Scale, TextRotation and
                // TextOpacity, the same strings used by the text-menu keyframe handlers.
                itemKfX.Click += (_, _) => AddKeyframeToClip(clip, "TextPositionX");
                cm.Items.Add(itemKfX);

                var itemKfScale = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Scale at Playhead" };
                itemKfScale.Click += (_, _) => AddKeyframeToClip(clip, "Scale");
                cm.Items.Add(itemKfScale);

                var itemKfRotation = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Rotation at Playhead" };
                itemKfRotation.Click += (_, _) => AddKeyframeToClip(clip, "TextRotation");
                cm.Items.Add(itemKfRotation);

                var itemKfOpacity = new System.Windows.Controls.MenuItem { Header = "🔑 Add Keyframe: Opacity at Playhead" };
                itemKfOpacity.Click += (_, _) => AddKeyframeToClip(clip, "TextOpacity");
                cm.Items.Add(itemKfOpacity);

                var itemKfClear = new System.Windows.Controls.MenuItem { Header = "🗑 Clear Keyframes" };
                // ClearClipKeyframes is a separate call from the audio-only removal above, and it
                // is the only clear item this video menu offers.
                itemKfClear.Click += (_, _) => ClearClipKeyframes(clip);
                cm.Items.Add(itemKfClear);
            }

            ((FrameworkElement)view).ContextMenu = cm;
        }
        /// <summary>
        /// These expression-bodied handlers ignore sender entirely and act on the selection and
        /// playhead, so they never call TryGetClipFromMenuOwner.
        /// </summary>
        private void ClipMenu_Split_Click(object sender, RoutedEventArgs e) => SplitClipAtPlayhead();
        private void ClipMenu_SplitAllTracks_Click(object sender, RoutedEventArgs e) => SplitAllTracksAtPlayhead();
        private void ClipMenu_TrimStart_Click(object sender, RoutedEventArgs e) => RippleTrimStartToPlayhead();
        private void ClipMenu_TrimEnd_Click(object sender, RoutedEventArgs e) => RippleTrimEndToPlayhead();
        private void ClipMenu_Freeze_Click(object sender, RoutedEventArgs e) => FreezeSelectedClipAtPlayhead();
        /// <summary>
        /// From here on, each handler that needs a particular clip resolves it first. If no clip is
        /// found, and nothing is selected, the click does nothing.
        /// </summary>
        private void ClipMenu_DetectScenes_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptSplitScenes(clip);
        }
        private void ClipMenu_SpeedCurve_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptSpeedCurve(clip);
        }
        private void ClipMenu_ExtractAudio_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ExtractAudioFromClip(clip);
        }
        private void ClipMenu_AdjustVolume_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptAdjustVolume(clip);
        }
        /// <summary>
        /// These volume handlers use the same absolute value and multipliers as the built menu:
        /// 100, ×1.41, ×2.0, ×0.71 and ×0.5. Each is read from the clip's current Volume at click
        /// time.
        /// </summary>
        private void ClipMenu_Volume_100_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, 100.0);
        }
        private void ClipMenu_Volume_Plus3_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 1.41);
        }
        private void ClipMenu_Volume_Plus6_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 2.0);
        }
        private void ClipMenu_Volume_Minus3_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 0.71);
        }
        private void ClipMenu_Volume_Minus6_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 0.5);
        }
        /// <summary>
        /// The sender-based normalize handlers cover targets of 0, -1 and -3 dB.
        /// </summary>
        private void ClipMenu_Normalize0_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) NormalizeClipAudio(clip, 0.0);
        }
        private void ClipMenu_NormalizeMinus1_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) NormalizeClipAudio(clip, -1.0);
        }
        private void ClipMenu_NormalizeMinus3_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) NormalizeClipAudio(clip, -3.0);
        }
        /// <summary>
        /// Opens the fade dialog for the resolved clip. No fixed-duration fade handlers exist in
        /// the sender-based set.
        /// </summary>
        private void ClipMenu_FadeInOutPrompt_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptFadeInOut(clip);
        }
        private void ClipMenu_EnhanceAudio_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptEnhanceAudio(clip);
        }
        /// <summary>
        /// These pass sender and e on unchanged, so the implementations see the original menu item
        /// and event.
        /// </summary>
        private void ClipMenu_AudioEnhance_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioEnhance_Click_Impl(sender, e);
        private void ClipMenu_AudioDenoise_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioDenoise_Click_Impl(sender, e);
        private void ClipMenu_AudioComp_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioComp_Click_Impl(sender, e);
        private void ClipMenu_AudioBass_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioBass_Click_Impl(sender, e);
        private void ClipMenu_AudioTreble_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioTreble_Click_Impl(sender, e);
        private void ClipMenu_AudioReverb_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioReverb_Click_Impl(sender, e);
        private void ClipMenu_AudioNone_Click(object sender, RoutedEventArgs e) => ClipMenu_AudioNone_Click_Impl(sender, e);

        /// <summary>
        /// Same -100 to 100 pan scale as the built menu, written here as double literals.
        /// </summary>
        private void ClipMenu_CenterPan_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipPan(clip, 0.0);
        }
        private void ClipMenu_LeftPan_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipPan(clip, -100.0);
        }
        private void ClipMenu_RightPan_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipPan(clip, 100.0);
        }
        private void ClipMenu_KfVol_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "Volume");
        }
        private void ClipMenu_KfPan_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "AudioPan");
        }
        /// <summary>
        /// Uses the same four-argument form as the built menu's effect-mix keyframe item.
        /// </summary>
        private void ClipMenu_KfFx_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "AudioEffectMix", null, 100.0);
        }
        /// <summary>
        /// All three bands are keyed only when a clip resolves. Otherwise none of the three calls
        /// is made.
        /// </summary>
        private void ClipMenu_KfEq_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                AddKeyframeToClip(clip, "EqLow");
                AddKeyframeToClip(clip, "EqMid");
                AddKeyframeToClip(clip, "EqHigh");
            }
        }
        private void ClipMenu_KfReverb_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "ReverbMix");
        }
        private void ClipMenu_KfPitch_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "PitchShiftSemi");
        }
        /// <summary>
        /// Mirrors the built menu's clear-audio-keyframes lambda step for step, with the same eight
        /// property names in the same order of calls.
        /// </summary>
        private void ClipMenu_ClearAudioKfs_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                // As in the lambda, the change notice comes before the removal and FlushUndoState
                // comes last, so both paths behave the same way.
                RaiseTimelineChanged();
                clip.Keyframes.RemoveAll(k =>
                    k.Property == "Volume" || k.Property == "AudioPan" ||
                    k.Property == "AudioEffectMix" || k.Property == "EqLow" ||
                    k.Property == "EqMid" || k.Property == "EqHigh" ||
                    k.Property == "ReverbMix" || k.Property == "PitchShiftSemi"
                );
                RedrawClips();
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                if (editor != null) editor.FlushUndoState();
            }
        }
        /// <summary>
        /// Selection-based handlers: sender is ignored and none of them resolve a clip.
        /// </summary>
        private void ClipMenu_PauseResume_Click(object sender, RoutedEventArgs e) => ToggleSelectedClipEnabled();
        private void ClipMenu_Ungroup_Click(object sender, RoutedEventArgs e) => UngroupSelectedClips();
        private void ClipMenu_Group_Click(object sender, RoutedEventArgs e) => GroupSelectedClips();
        private void ClipMenu_Delete_Click(object sender, RoutedEventArgs e) => DeleteSelectedClip();
        private void ClipMenu_RippleDelete_Click(object sender, RoutedEventArgs e) => RippleDeleteSelectedClip();

        /// <summary>
        /// These three pass sender and e on unchanged to their implementations.
        /// </summary>
        private void ClipMenu_TransformProps_Click(object sender, RoutedEventArgs e) => ClipMenu_TransformProps_Click_Impl(sender, e);

        private void ClipMenu_TextProps_Click(object sender, RoutedEventArgs e) => ClipMenu_TextProps_Click_Impl(sender, e);

        private void ClipMenu_ColorGrade_Click(object sender, RoutedEventArgs e) => ClipMenu_ColorGrade_Click_Impl(sender, e);

        /// <summary>
        /// Fit and Fill share FitClipToCanvas and differ only in the boolean.
        /// </summary>
        private void ClipMenu_FitCanvas_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FitClipToCanvas(clip, false);
        }
        private void ClipMenu_FillCanvas_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FitClipToCanvas(clip, true);
        }
        private void ClipMenu_FlipHoriz_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FlipClipHorizontal(clip);
        }
        private void ClipMenu_Rotate90_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) RotateClip(clip, 90.0);
        }
        private void ClipMenu_Rotate270_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) RotateClip(clip, -90.0);
        }
        private void ClipMenu_ResetTransform_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ResetClipTransforms(clip);
        }
        private void ClipMenu_ChangeDuration_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptChangeClipDuration(clip);
        }
        /// <summary>
        /// The Ken Burns handlers pass the same mode strings as the built menu.
        /// </summary>
        private void ClipMenu_KBZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyKenBurnsMotion(clip, "ZoomIn");
        }
        private void ClipMenu_KBZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyKenBurnsMotion(clip, "ZoomOut");
        }
        private void ClipMenu_KBPanLeftToRight_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyKenBurnsMotion(clip, "PanLeftToRight");
        }
        private void ClipMenu_KBPanRightToLeft_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyKenBurnsMotion(clip, "PanRightToLeft");
        }
        private void ClipMenu_KBStatic_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyKenBurnsMotion(clip, "Static");
        }
        private void ClipMenu_AdjustColor_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptAdjustColor(clip);
        }
        /// <summary>
        /// The six filter-preset handlers each find the editor after a clip resolves and apply the
        /// named preset at 1.0. A missing editor or panel makes them do nothing.
        /// </summary>
        private void FilterPreset_TealOrange_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<Views.VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Teal Orange", 1.0);
            }
        }
        private void FilterPreset_GoldenHour_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<Views.VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Golden Hour", 1.0);
            }
        }
        private void FilterPreset_NordicCold_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<Views.VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Nordic Cold", 1.0);
            }
        }
        private void FilterPreset_FilmNoir_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<Views.VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Film Noir", 1.0);
            }
        }
        private void FilterPreset_Cyberpunk_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<Views.VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Cyberpunk", 1.0);
            }
        }
        private void FilterPreset_Retro70s_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<Views.VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Retro 70s", 1.0);
            }
        }
        private void ClipMenu_ResetColor_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ResetClipColor(clip);
        }
        private void ClipMenu_RemoveBackground_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptRemoveBackground(clip);
        }
        private void ClipMenu_EnhanceVisuals_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptEnhanceVisuals(clip);
        }
        /// <summary>
        /// Same transition arguments as the built menu: the type name, the in-and-out flag and 1.0.
        /// </summary>
        private void ClipMenu_FadeInOut_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Fade", true, 1.0);
        }
        private void ClipMenu_FadeIn_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Fade", false, 1.0);
        }
        private void ClipMenu_Dissolve_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Dissolve", true, 1.0);
        }
        private void ClipMenu_SlideInOut_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Slide", true, 1.0);
        }
        private void ClipMenu_SlideIn_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Slide", false, 1.0);
        }
        private void ClipMenu_ClearTransitions_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ClearClipTransitions(clip);
        }

        /// <summary>
        /// Opens the effects panel for the resolved clip and then tries to press a browse button as
        /// if the user had clicked it.
        /// </summary>
        private void ClipMenu_FocusVisualFX_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                FocusActiveFXPanel(clip);
                // Searches the visual tree under this control, not the whole window, for a Button
                // whose content text contains "Browse FX" or "Fx". Contains is case-sensitive, so
                // content that reads "FX" alone does not match "Fx".
                var browseBtn = FindVisualChild<System.Windows.Controls.Button>(this, b => b.Content?.ToString()?.Contains("Browse FX") == true || b.Content?.ToString()?.Contains("Fx") == true);
                // RaiseEvent with ClickEvent runs the button's Click handlers but not any Command
                // bound to it. If no button matched, nothing is raised.
                browseBtn?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
            }
        }
        /// <summary>
        /// Same Volume and AudioPan keyframes as ClipMenu_KfVol_Click and ClipMenu_KfPan_Click.
        /// </summary>
        private void ClipMenu_AudKfVol_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "Volume");
        }
        private void ClipMenu_AudKfPan_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "AudioPan");
        }
        /// <summary>
        /// These text keyframe handlers key TextPositionX, Scale, TextRotation and TextOpacity on
        /// the resolved clip.
        /// </summary>
        private void ClipMenu_KfTextX_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextPositionX");
        }
        private void ClipMenu_KfTextScale_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "Scale");
        }
        private void ClipMenu_KfTextRotation_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextRotation");
        }
        private void ClipMenu_KfTextOpacity_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextOpacity");
        }
        private void ClipMenu_ClearKfs_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ClearClipKeyframes(clip);
        }
        /// <summary>
        /// Text-menu handlers that act on the selection and playhead. Copy passes its menu-item
        /// sender on to BtnTimelineCopy_Click.
        /// </summary>
        private void TxtMenu_Split_Click(object sender, RoutedEventArgs e) => SplitClipAtPlayhead();
        private void TxtMenu_TrimStart_Click(object sender, RoutedEventArgs e) => RippleTrimStartToPlayhead();
        private void TxtMenu_TrimEnd_Click(object sender, RoutedEventArgs e) => RippleTrimEndToPlayhead();
        private void TxtMenu_Cut_Click(object sender, RoutedEventArgs e) => CutSelectedClip();
        private void TxtMenu_Copy_Click(object sender, RoutedEventArgs e) => BtnTimelineCopy_Click(sender, e);
        private void TxtMenu_Paste_Click(object sender, RoutedEventArgs e) => PasteClipboardClips();
        /// <summary>
        /// Duplicate resolves a clip first, unlike the other text-menu edit handlers around it.
        /// </summary>
        private void TxtMenu_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) DuplicateClip(clip);
        }
        private void TxtMenu_PauseResume_Click(object sender, RoutedEventArgs e) => ToggleSelectedClipEnabled();
        private void TxtMenu_Ungroup_Click(object sender, RoutedEventArgs e) => UngroupSelectedClips();
        private void TxtMenu_Group_Click(object sender, RoutedEventArgs e) => GroupSelectedClips();
        private void TxtMenu_Delete_Click(object sender, RoutedEventArgs e) => DeleteSelectedClip();
        private void TxtMenu_RippleDelete_Click(object sender, RoutedEventArgs e) => RippleDeleteSelectedClip();
        /// <summary>
        /// Both this handler and TxtMenu_ColorRadial_Click open the text properties for the
        /// resolved clip.
        /// </summary>
        private void TxtMenu_TransformProps_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FocusTextProperties(clip);
        }
        private void TxtMenu_ColorRadial_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FocusTextProperties(clip);
        }
        /// <summary>
        /// Alignment is chosen by string: "Center", "Top", "Bottom", "Left", "Right" or "Reset".
        /// The handler names say more than the strings, such as TopCenter for "Top".
        /// </summary>
        private void TxtMenu_AlignCenter_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AlignTextClip(clip, "Center");
        }
        private void TxtMenu_AlignTopCenter_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AlignTextClip(clip, "Top");
        }
        private void TxtMenu_AlignBottomCenter_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AlignTextClip(clip, "Bottom");
        }
        private void TxtMenu_AlignLeftMiddle_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AlignTextClip(clip, "Left");
        }
        private void TxtMenu_AlignRightMiddle_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AlignTextClip(clip, "Right");
        }
        private void TxtMenu_AlignReset_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AlignTextClip(clip, "Reset");
        }
        private void TxtMenu_ChangeDuration_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptChangeClipDuration(clip);
        }
        /// <summary>
        /// Animation presets are chosen by name, and "None" is passed the same way as the others.
        /// </summary>
        private void TxtMenu_AnimTypewriter_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetTextAnimationPreset(clip, "Typewriter");
        }
        private void TxtMenu_AnimFade_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetTextAnimationPreset(clip, "Fade");
        }
        private void TxtMenu_AnimSlideUp_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetTextAnimationPreset(clip, "SlideUp");
        }
        private void TxtMenu_AnimBounce_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetTextAnimationPreset(clip, "Bounce");
        }
        private void TxtMenu_AnimNone_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetTextAnimationPreset(clip, "None");
        }
        /// <summary>
        /// Same four keyframe property strings as the ClipMenu_ and VidMenu_ text-keyframe
        /// handlers.
        /// </summary>
        private void TxtMenu_KfX_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextPositionX");
        }
        private void TxtMenu_KfScale_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "Scale");
        }
        private void TxtMenu_KfRotation_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextRotation");
        }
        private void TxtMenu_KfOpacity_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextOpacity");
        }
        private void TxtMenu_KfClear_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ClearClipKeyframes(clip);
        }
        /// <summary>
        /// Image-menu handlers that act on the selection and playhead, in the same pattern as the
        /// text and video groups.
        /// </summary>
        private void ImgMenu_Split_Click(object sender, RoutedEventArgs e) => SplitClipAtPlayhead();
        private void ImgMenu_TrimStart_Click(object sender, RoutedEventArgs e) => RippleTrimStartToPlayhead();
        private void ImgMenu_TrimEnd_Click(object sender, RoutedEventArgs e) => RippleTrimEndToPlayhead();
        private void ImgMenu_Cut_Click(object sender, RoutedEventArgs e) => CutSelectedClip();
        private void ImgMenu_Copy_Click(object sender, RoutedEventArgs e) => BtnTimelineCopy_Click(sender, e);
        private void ImgMenu_Paste_Click(object sender, RoutedEventArgs e) => PasteClipboardClips();
        private void ImgMenu_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) DuplicateClip(clip);
        }
        private void ImgMenu_PauseResume_Click(object sender, RoutedEventArgs e) => ToggleSelectedClipEnabled();
        private void ImgMenu_Ungroup_Click(object sender, RoutedEventArgs e) => UngroupSelectedClips();
        private void ImgMenu_Group_Click(object sender, RoutedEventArgs e) => GroupSelectedClips();
        private void ImgMenu_Delete_Click(object sender, RoutedEventArgs e) => DeleteSelectedClip();
        private void ImgMenu_RippleDelete_Click(object sender, RoutedEventArgs e) => RippleDeleteSelectedClip();
        private void ImgMenu_TransformProps_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FocusTransformProperties(clip);
        }
        private void ImgMenu_ColorGrade_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FocusColorGrading(clip);
        }
        /// <summary>
        /// Opens the audio effects panel for the resolved clip. FocusActiveFXPanel, on the next
        /// handler, is the visual counterpart.
        /// </summary>
        private void ImgMenu_AudioFX_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FocusAudioEffectsPanel(clip);
        }
        private void ImgMenu_VisualFX_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FocusActiveFXPanel(clip);
        }
        /// <summary>
        /// Video-menu handlers that act on the selection and playhead. Split All Tracks and Freeze
        /// appear here and in the ClipMenu_ group.
        /// </summary>
        private void VidMenu_Split_Click(object sender, RoutedEventArgs e) => SplitClipAtPlayhead();
        private void VidMenu_SplitAllTracks_Click(object sender, RoutedEventArgs e) => SplitAllTracksAtPlayhead();
        private void VidMenu_TrimStart_Click(object sender, RoutedEventArgs e) => RippleTrimStartToPlayhead();
        private void VidMenu_TrimEnd_Click(object sender, RoutedEventArgs e) => RippleTrimEndToPlayhead();
        private void VidMenu_Freeze_Click(object sender, RoutedEventArgs e) => FreezeSelectedClipAtPlayhead();
        /// <summary>
        /// Scene detection runs through a prompt for the resolved clip.
        /// </summary>
        private void VidMenu_AutoSplit_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptSplitScenes(clip);
        }
        private void VidMenu_SpeedCurve_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptSpeedCurve(clip);
        }
        private void VidMenu_ExtractAudio_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ExtractAudioFromClip(clip);
        }
        private void VidMenu_AdjustVolume_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptAdjustVolume(clip);
        }
        /// <summary>
        /// Same volume values as the other groups: 100 absolute, then ×1.41, ×2.0, ×0.71 and ×0.5
        /// of the current level.
        /// </summary>
        private void VidMenu_Volume_100_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, 100.0);
        }
        private void VidMenu_Volume_Plus3_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 1.41);
        }
        private void VidMenu_Volume_Plus6_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 2.0);
        }
        private void VidMenu_Volume_Minus3_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 0.71);
        }
        private void VidMenu_Volume_Minus6_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) SetClipVolume(clip, clip.Volume * 0.5);
        }
        private void VidMenu_Normalize0_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) NormalizeClipAudio(clip, 0.0);
        }
        private void VidMenu_NormalizeMinus1_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) NormalizeClipAudio(clip, -1.0);
        }
        private void VidMenu_NormalizeMinus3_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) NormalizeClipAudio(clip, -3.0);
        }
        /// <summary>
        /// This VidMenu_ fade handler opens the fade dialog. The _Model handlers further down add
        /// Fade transitions instead.
        /// </summary>
        private void VidMenu_FadeInOut_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptFadeInOut(clip);
        }
        private void VidMenu_EnhanceAudio_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptEnhanceAudio(clip);
        }
        /// <summary>
        /// These pass sender and e on unchanged to their implementations.
        /// </summary>
        private void VidMenu_AudioEnhance_Click(object sender, RoutedEventArgs e) => VidMenu_AudioEnhance_Click_Impl(sender, e);
        private void VidMenu_AudioDenoise_Click(object sender, RoutedEventArgs e) => VidMenu_AudioDenoise_Click_Impl(sender, e);
        private void VidMenu_AudioComp_Click(object sender, RoutedEventArgs e) => VidMenu_AudioComp_Click_Impl(sender, e);
        private void VidMenu_AudioBass_Click(object sender, RoutedEventArgs e) => VidMenu_AudioBass_Click_Impl(sender, e);
        private void VidMenu_AudioTreble_Click(object sender, RoutedEventArgs e) => VidMenu_AudioTreble_Click_Impl(sender, e);
        private void VidMenu_AudioReverb_Click(object sender, RoutedEventArgs e) => VidMenu_AudioReverb_Click_Impl(sender, e);
        private void VidMenu_AudioNone_Click(object sender, RoutedEventArgs e) => VidMenu_AudioNone_Click_Impl(sender, e);
        private void VidMenu_SetFitCanvas_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FitClipToCanvas(clip, false);
        }
        private void VidMenu_FillCanvas_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FitClipToCanvas(clip, true);
        }
        private void VidMenu_FlipHoriz_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) FlipClipHorizontal(clip);
        }
        private void VidMenu_Rotate90_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) RotateClip(clip, 90.0);
        }
        private void VidMenu_Rotate270_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) RotateClip(clip, -90.0);
        }
        private void VidMenu_ResetTransform_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ResetClipTransforms(clip);
        }
        private void VidMenu_RemoveBackground_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptRemoveBackground(clip);
        }
        private void VidMenu_EnhanceVisuals_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptEnhanceVisuals(clip);
        }
        private void VidMenu_AdjustColor_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptAdjustColor(clip);
        }
        /// <summary>
        /// Same editor lookup and 1.0 strength as the other filter handlers. Nothing happens
        /// without an editor or a panel.
        /// </summary>
        private void VidMenu_FilterTeal_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Teal Orange", 1.0);
            }
        }
        private void VidMenu_FilterGolden_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Golden Hour", 1.0);
            }
        }
        private void VidMenu_FilterNordicCold_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Nordic Cold", 1.0);
            }
        }
        private void VidMenu_FilterFilmNoir_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Film Noir", 1.0);
            }
        }
        private void VidMenu_FilterCyberpunk_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Cyberpunk", 1.0);
            }
        }
        private void VidMenu_FilterRetro70s_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.ApplyFilterPresetByName(clip, "Retro 70s", 1.0);
            }
        }
        private void VidMenu_ClearColor_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ResetClipColor(clip);
        }
        /// <summary>
        /// Both the caption and transcript prompts run for the resolved clip.
        /// </summary>
        private void VidMenu_GenerateCaptions_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptGenerateCaptions(clip);
        }
        private void VidMenu_ReadTranscript_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) PromptTranscript(clip);
        }
        /// <summary>
        /// The _Model handlers add transitions with the same arguments as the built menu: true for
        /// In &amp; Out, false for In, and a 1.0 duration.
        /// </summary>
        private void VidMenu_FadeInOut_Model_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Fade", true, 1.0);
        }
        private void VidMenu_FadeIn_Model_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Fade", false, 1.0);
        }
        private void VidMenu_Dissolve_Model_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Dissolve", true, 1.0);
        }
        private void VidMenu_SlideInOut_Model_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Slide", true, 1.0);
        }
        private void VidMenu_SlideIn_Model_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddTransitionToClip(clip, "Slide", false, 1.0);
        }
        private void VidMenu_ClearTransitions_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ClearClipTransitions(clip);
        }
        /// <summary>
        /// Keyframe handlers that key the audio and text properties on the resolved clip, under the
        /// same property strings as the other groups.
        /// </summary>
        private void VidMenu_KfVol_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "Volume");
        }
        private void VidMenu_KfPan_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "AudioPan");
        }
        private void VidMenu_KfTextX_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextPositionX");
        }
        private void VidMenu_KfTextScale_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "Scale");
        }
        private void VidMenu_KfTextRotation_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextRotation");
        }
        private void VidMenu_KfTextOpacity_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) AddKeyframeToClip(clip, "TextOpacity");
        }
        /// <summary>
        /// Clears keyframes through ClearClipKeyframes, not through the eight-property audio
        /// filter.
        /// </summary>
        private void VidMenu_ClearKfs_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ClearClipKeyframes(clip);
        }
    }
}
