/*
 * Builds a WPF ContextMenu for one timeline clip. It picks one of four layouts (audio, picture,
 * text or video) from the clip's track name and file type, then fills it with MenuItems whose
 * Click lambdas call editing methods of the same partial class. Each lambda captures the clip
 * passed in, so a click acts on that clip instance. Commands without a clip argument, such as cut,
 * copy, delete and grouping, work through selection and clipboard fields instead. Headers and
 * check marks show the clip's values at build time, and the caller is left to open the returned
 * menu.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Build modern context menu for any timeline clip.
        /// </summary>
        public ContextMenu BuildClipContextMenu(TimelineClip clip)
        {
            // A new ContextMenu is created on every call, so the volume, fade, speed and duration
            // headers and every check mark reflect the clip at the moment this method runs.
            // Nothing here updates an existing menu in place, so a menu kept open across a change
            // shows stale values until it is built again.
            var menu = new ContextMenu();
            // TryFindResource searches this control's resource tree and the application resources,
            // and returns null when the key is absent. The as cast then also yields null, which
            // leaves the menu on its default WPF style instead of throwing.
            menu.Style = TryFindResource("ModernContextMenuStyle") as Style;

            // Text detection runs first, and every later flag is gated on !isText. A text clip
            // therefore never falls into the audio or picture layout, even if its track name
            // begins with A or P.
            bool isText = IsTextClip(clip);
            // A clip counts as audio when its track name begins with "A" or its file path is one
            // SupportedVideoFormats reports as audio. clip.Track must be non-null because
            // StartsWith is called on it. For example, a clip on track "V1" whose file is an audio
            // file still gets the audio layout.
            bool isAudioClip = !isText && (clip.Track.StartsWith("A") || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsAudioFile(clip.FilePath)));
            // Picture is tested only after audio has been ruled out, so a clip on a "P" track that
            // holds an audio file gets the audio layout. An image file on track "V2" gets the
            // picture layout. A null or empty FilePath skips both file checks and leaves only the
            // track prefix to decide.
            bool isPictureClip = !isText && !isAudioClip && (clip.Track.StartsWith("P") || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsImageFile(clip.FilePath)));
            // Video is the fallback: any clip that is not text, audio or picture. That includes a
            // clip with no file path on a track whose name starts with neither A nor P. For every
            // clip exactly one of the four flags is true.
            bool isVideoClip = !isText && !isAudioClip && !isPictureClip;

            // The four branches are mutually exclusive and tested in the same order as the flags.
            // The final else covers the video case, so isVideoClip itself is never read.
            if (isAudioClip)
            {
                // The bold first entry is the main panel for this clip type. Like several items
                // below, it calls an existing routed event handler with this as sender and a new,
                // empty RoutedEventArgs, so the handler receives no clip argument.
                var propsItem = new MenuItem { Header = "⚡ Open Active FX & Plugins Panel...", FontWeight = FontWeights.SemiBold };
                propsItem.Click += (s, ev) => AudioMasteringEditor_Click(this, new RoutedEventArgs());
                menu.Items.Add(propsItem);

                // BuildActiveEffectsSubMenu returns a single item that becomes the second entry
                // here. It is added only in the audio and video layouts, not for pictures or text.
                menu.Items.Add(BuildActiveEffectsSubMenu(clip));

                // This item calls the same handler as the bold first item,
                // AudioMasteringEditor_Click, so both entries open through one code path.
                var masteringItem = new MenuItem { Header = "🎚️ Open Audio Mastering & FX Panel (FX & EQ)" };
                masteringItem.Click += (s, ev) => AudioMasteringEditor_Click(this, new RoutedEventArgs());
                menu.Items.Add(masteringItem);

                var mixerItem = new MenuItem { Header = "🎛️ Open Multi-Track Audio Mixer" };
                // The mixer opens through its routed handler with no clip argument, so it does not
                // depend on which clip was right-clicked.
                mixerItem.Click += (s, ev) => AudioMixer_Click(this, new RoutedEventArgs());
                menu.Items.Add(mixerItem);

                var pluginsItem = new MenuItem { Header = "🔌 Open VST & Audio Plugins Rack" };
                // Unlike the panel handlers above, ShowVstHostWindow receives the captured clip
                // directly.
                pluginsItem.Click += (s, ev) => ShowVstHostWindow(clip);
                menu.Items.Add(pluginsItem);

                menu.Items.Add(new Separator());

                // The header prints the current Volume as a whole percentage, so 141.4 shows as
                // "141%". On this scale 100 means unity gain and 0 means silence, as the presets
                // below use it.
                var volItem = new MenuItem { Header = $"🔊 Volume, Gain & Normalization ({(clip.Volume):0}%)" };
                var volSliderItem = new MenuItem { Header = "Adjust Volume / Gain Dialog..." };
                // The volume dialog goes through EditAudioProperty_Click without the clip. The
                // video layout's "Adjust Volume..." uses the same handler.
                volSliderItem.Click += (s, ev) => EditAudioProperty_Click(this, new RoutedEventArgs());
                volItem.Items.Add(volSliderItem);

                volItem.Items.Add(new Separator());

                // The item is checked when Volume lies within 1 point of 100, so 99.5 and 100.6
                // both show the check. WPF also flips IsChecked on a checkable item when it is
                // clicked, but that only changes this menu instance. The clip itself changes
                // through ApplyAudioVolume.
                var resetVolItem = new MenuItem { Header = "Reset Volume to 100% (Unity Gain, 0 dB)", IsCheckable = true, IsChecked = Math.Abs(clip.Volume - 100.0) < 1.0 };
                resetVolItem.Click += (s, ev) => ApplyAudioVolume(clip, 100.0);
                volItem.Items.Add(resetVolItem);

                // The percentages are linear amplitude factors for the stated decibel gains, using
                // 100 × 10^(dB/20). For +3 dB that is 141.25, passed as 141. For +6 dB it is
                // 199.5, passed as 200. For +12 dB it is 398.1, passed as 400.
                var boost3Item = new MenuItem { Header = "Boost +3 dB (141%)" };
                boost3Item.Click += (s, ev) => ApplyAudioVolume(clip, 141.0);
                volItem.Items.Add(boost3Item);

                var boost6Item = new MenuItem { Header = "Boost +6 dB (200%)" };
                boost6Item.Click += (s, ev) => ApplyAudioVolume(clip, 200.0);
                volItem.Items.Add(boost6Item);

                var boost12Item = new MenuItem { Header = "Boost +12 dB (400%)" };
                boost12Item.Click += (s, ev) => ApplyAudioVolume(clip, 400.0);
                volItem.Items.Add(boost12Item);

                // Reductions use the same formula with negative gain. For -3 dB it gives 70.8,
                // passed as 71. For -6 dB it gives 50.1, passed as 50. For -12 dB it gives 25.1,
                // passed as 25. Every preset sets an absolute volume, not a step relative to the
                // current one.
                var red3Item = new MenuItem { Header = "Reduce -3 dB (71%)" };
                red3Item.Click += (s, ev) => ApplyAudioVolume(clip, 71.0);
                volItem.Items.Add(red3Item);

                var red6Item = new MenuItem { Header = "Reduce -6 dB (50%)" };
                red6Item.Click += (s, ev) => ApplyAudioVolume(clip, 50.0);
                volItem.Items.Add(red6Item);

                var red12Item = new MenuItem { Header = "Reduce -12 dB (25%)" };
                red12Item.Click += (s, ev) => ApplyAudioVolume(clip, 25.0);
                volItem.Items.Add(red12Item);

                volItem.Items.Add(new Separator());

                var normItem = new MenuItem { Header = "📊 Peak Normalization" };
                // NormalizeAudioClip takes the target peak as a linear fraction of full scale, not
                // in decibels. A peak of 0 dB corresponds to 1.0.
                var norm0Item = new MenuItem { Header = "Normalize Peak to 0.0 dB (Max Headroom)" };
                norm0Item.Click += (s, ev) => NormalizeAudioClip(clip, 1.0);
                normItem.Items.Add(norm0Item);

                var normM1Item = new MenuItem { Header = "Normalize Peak to -1.0 dB (Broadcast True Peak)" };
                // These fractions come from 10^(dB/20): -1 dB gives 0.8913, -3 dB gives 0.7079 and
                // -6 dB gives 0.5012. A new target level needs its factor worked out the same way,
                // because passing a decibel number would be read as a linear fraction.
                normM1Item.Click += (s, ev) => NormalizeAudioClip(clip, 0.8913);
                normItem.Items.Add(normM1Item);

                var normM3Item = new MenuItem { Header = "Normalize Peak to -3.0 dB (Standard Video/Music)" };
                normM3Item.Click += (s, ev) => NormalizeAudioClip(clip, 0.7079);
                normItem.Items.Add(normM3Item);

                var normM6Item = new MenuItem { Header = "Normalize Peak to -6.0 dB (Background / Podcast)" };
                normM6Item.Click += (s, ev) => NormalizeAudioClip(clip, 0.5012);
                normItem.Items.Add(normM6Item);

                volItem.Items.Add(normItem);

                volItem.Items.Add(new Separator());

                // The clip counts as muted when Volume is at or below 0.001, or when the clip is
                // disabled. A disabled clip at full volume therefore shows the "Unmute" label with
                // a check mark.
                var muteItem = new MenuItem { Header = clip.Volume <= 0.001 || !clip.IsEnabled ? "Unmute Audio Clip" : "Mute Audio Clip", IsCheckable = true, IsChecked = clip.Volume <= 0.001 || !clip.IsEnabled };
                muteItem.Click += (s, ev) =>
                {
                    // The mute test is read again from the clip when the item is clicked, not
                    // taken from the value used for the label. Unmuting always restores 100
                    // percent rather than any earlier level, and muting sets 0. IsEnabled is not
                    // touched in this lambda.
                    if (clip.Volume <= 0.001 || !clip.IsEnabled) ApplyAudioVolume(clip, 100.0);
                    else ApplyAudioVolume(clip, 0.0);
                };
                volItem.Items.Add(muteItem);

                menu.Items.Add(volItem);

                // Both fade lengths are printed with one decimal, so values 0.5 and 2 appear as
                // "In: 0.5s, Out: 2.0s".
                var fadeItem = new MenuItem { Header = $"🎚️ Audio Fades (In: {clip.FadeInDuration:F1}s, Out: {clip.FadeOutDuration:F1}s)" };
                // The custom fade dialog goes through ApplyClipFade_Click without the clip. The
                // video layout's "Fade In / Out..." item calls the same handler.
                var customFadeItem = new MenuItem { Header = "Custom Fade In / Out Dialog..." };
                customFadeItem.Click += (s, ev) => ApplyClipFade_Click(this, new RoutedEventArgs());
                fadeItem.Items.Add(customFadeItem);

                fadeItem.Items.Add(new Separator());

                var fadeIn05Item = new MenuItem { Header = "Fade In: 0.5s (Fast)" };
                // Each fade-in preset passes the clip's FadeOutDuration as read at click time, so
                // changing the fade-in keeps the existing fade-out. The three presets set the in
                // length to 0.5, 1.0 and 2.0 seconds.
                fadeIn05Item.Click += (s, ev) => ApplyClipFades(clip, 0.5, clip.FadeOutDuration);
                fadeItem.Items.Add(fadeIn05Item);

                var fadeIn1Item = new MenuItem { Header = "Fade In: 1.0s (Standard)" };
                fadeIn1Item.Click += (s, ev) => ApplyClipFades(clip, 1.0, clip.FadeOutDuration);
                fadeItem.Items.Add(fadeIn1Item);

                var fadeIn2Item = new MenuItem { Header = "Fade In: 2.0s (Smooth)" };
                fadeIn2Item.Click += (s, ev) => ApplyClipFades(clip, 2.0, clip.FadeOutDuration);
                fadeItem.Items.Add(fadeIn2Item);

                fadeItem.Items.Add(new Separator());

                var fadeOut05Item = new MenuItem { Header = "Fade Out: 0.5s (Fast)" };
                // The fade-out presets mirror the fade-in ones. They keep FadeInDuration as read
                // at click time and set only the out length.
                fadeOut05Item.Click += (s, ev) => ApplyClipFades(clip, clip.FadeInDuration, 0.5);
                fadeItem.Items.Add(fadeOut05Item);

                var fadeOut1Item = new MenuItem { Header = "Fade Out: 1.0s (Standard)" };
                fadeOut1Item.Click += (s, ev) => ApplyClipFades(clip, clip.FadeInDuration, 1.0);
                fadeItem.Items.Add(fadeOut1Item);

                var fadeOut2Item = new MenuItem { Header = "Fade Out: 2.0s (Smooth)" };
                fadeOut2Item.Click += (s, ev) => ApplyClipFades(clip, clip.FadeInDuration, 2.0);
                fadeItem.Items.Add(fadeOut2Item);

                fadeItem.Items.Add(new Separator());

                // Sets both fade lengths to 1.0 second in a single call.
                var fadeBothItem = new MenuItem { Header = "Crossfade / Both In & Out: 1.0s" };
                fadeBothItem.Click += (s, ev) => ApplyClipFades(clip, 1.0, 1.0);
                fadeItem.Items.Add(fadeBothItem);

                var removeFadeItem = new MenuItem { Header = "Remove All Fades" };
                // Passing zero for both lengths clears the fades on this clip.
                removeFadeItem.Click += (s, ev) => ApplyClipFades(clip, 0, 0);
                fadeItem.Items.Add(removeFadeItem);

                menu.Items.Add(fadeItem);

                // --- Audio Effects & DSP ---
                string activeFxName = string.IsNullOrEmpty(clip.AudioEffectName) || clip.AudioEffectName == "None" ? "None" : clip.AudioEffectName;
                // A null, empty or literal "None" effect name appears as "None" in the header. Any
                // other stored name, such as "HallReverb", is printed as it stands.
                var audioFxMenu = new MenuItem { Header = $"✨ Audio Effects & DSP (Active: {activeFxName})" };

                var claritySubItem = new MenuItem { Header = "🎙️ Vocal Clarity & Speech Enhance" };
                // Each DSP preset is chosen by a string key passed to ApplyAudioDspEffectPreset.
                // The key differs from the visible header, so relabelling an item changes nothing.
                // A changed key, however, must still match what that method recognizes.
                claritySubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "VocalClarity");
                audioFxMenu.Items.Add(claritySubItem);

                var denoiseSubItem = new MenuItem { Header = "🔇 Background Noise Suppression (-20 dB)" };
                denoiseSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "NoiseSuppression");
                audioFxMenu.Items.Add(denoiseSubItem);

                var compSubItem = new MenuItem { Header = "📻 Studio Compressor & Limiter (Leveler)" };
                compSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "CompLimLeveler");
                audioFxMenu.Items.Add(compSubItem);

                var bassSubItem = new MenuItem { Header = "🎸 Bass Boost (+6 dB Low EQ)" };
                bassSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "ResonantLowEQ");
                audioFxMenu.Items.Add(bassSubItem);

                var trebleSubItem = new MenuItem { Header = "🔔 Treble Boost (+6 dB High EQ)" };
                trebleSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "PresenceHighEQ");
                audioFxMenu.Items.Add(trebleSubItem);

                var reverbRoomSubItem = new MenuItem { Header = "🏛️ Studio Reverb (Warm Room)" };
                reverbRoomSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "WarmRoomReverb");
                audioFxMenu.Items.Add(reverbRoomSubItem);

                var reverbHallSubItem = new MenuItem { Header = "🌌 Cathedral / Large Hall Reverb" };
                reverbHallSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "HallReverb");
                audioFxMenu.Items.Add(reverbHallSubItem);

                var delaySubItem = new MenuItem { Header = "🔁 Echo / Delay (300ms)" };
                delaySubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "Echo300msDelay");
                audioFxMenu.Items.Add(delaySubItem);

                var pitchDownSubItem = new MenuItem { Header = "🤖 Deep Male Pitch Voice (-4 st)" };
                pitchDownSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "DeepMalePitch");
                audioFxMenu.Items.Add(pitchDownSubItem);

                var pitchUpSubItem = new MenuItem { Header = "🐿️ Helium / High Pitch Voice (+5 st)" };
                pitchUpSubItem.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "HeliumPitch");
                audioFxMenu.Items.Add(pitchUpSubItem);

                audioFxMenu.Items.Add(new Separator());

                var scopeMenu = new MenuItem { Header = "⏱️ Timeline Scope & Active Region" };
                var scopeWholeItem = new MenuItem { Header = "Apply Effect to Entire Clip" };
                // A span of 0 is the whole-clip case. The next two items pass 3.0 and 5.0 seconds,
                // measured from the playhead as their labels say.
                scopeWholeItem.Click += (s, ev) => ApplyAudioScope_Click(clip, 0);
                scopeMenu.Items.Add(scopeWholeItem);

                var scope3sItem = new MenuItem { Header = "Apply Effect for 3.0s from Playhead" };
                scope3sItem.Click += (s, ev) => ApplyAudioScope_Click(clip, 3.0);
                scopeMenu.Items.Add(scope3sItem);

                var scope5sItem = new MenuItem { Header = "Apply Effect for 5.0s from Playhead" };
                scope5sItem.Click += (s, ev) => ApplyAudioScope_Click(clip, 5.0);
                scopeMenu.Items.Add(scope5sItem);

                var scopeInPointItem = new MenuItem { Header = "Set Effect In-Point at Playhead" };
                // The in-point and out-point items call separate methods with the clip and no time
                // value. Any position they use has to come from inside those methods.
                scopeInPointItem.Click += (s, ev) => SetAudioScopeIn_Click(clip);
                scopeMenu.Items.Add(scopeInPointItem);

                var scopeOutPointItem = new MenuItem { Header = "Set Effect Out-Point at Playhead" };
                scopeOutPointItem.Click += (s, ev) => SetAudioScopeOut_Click(clip);
                scopeMenu.Items.Add(scopeOutPointItem);

                audioFxMenu.Items.Add(scopeMenu);
                audioFxMenu.Items.Add(new Separator());

                var clearAudioFxItem = new MenuItem { Header = "🚫 Bypass / Remove All Audio Effects" };
                // The audio layout clears effects through ClearAudioFxPreset. The video layout's
                // remove item further down instead sends the key "None" to
                // ApplyAudioDspEffectPreset.
                clearAudioFxItem.Click += (s, ev) => ClearAudioFxPreset(clip);
                audioFxMenu.Items.Add(clearAudioFxItem);

                menu.Items.Add(audioFxMenu);

                // --- Stereo Panning & Headphone Balance Control ---
                var panItem = new MenuItem { Header = $"🎧 Stereo Panning ({(clip.AudioPan == 0 ? "Center" : (clip.AudioPan < 0 ? $"{Math.Abs(clip.AudioPan):0}% Left" : $"{clip.AudioPan:0}% Right"))})" };

                // AudioPan runs from -100 (full left) to 100 (full right). The header above prints
                // the magnitude with a side, so -35 shows "35% Left" and 62.4 shows "62% Right".
                // Center is checked for any value strictly between -1 and 1.
                var pCenterItem = new MenuItem { Header = "Pan Center (Balanced 0%)", IsCheckable = true, IsChecked = Math.Abs(clip.AudioPan) < 1 };
                pCenterItem.Click += (s, ev) => ApplyPanPreset(clip, 0.0);
                panItem.Items.Add(pCenterItem);

                // Left is checked at -99 or lower and Right at 99 or higher. Because these ranges
                // and the Center range do not overlap, at most one of the three pan items is
                // checked.
                var pLeftItem = new MenuItem { Header = "Pan 100% Left", IsCheckable = true, IsChecked = clip.AudioPan <= -99 };
                pLeftItem.Click += (s, ev) => ApplyPanPreset(clip, -100.0);
                panItem.Items.Add(pLeftItem);

                var pRightItem = new MenuItem { Header = "Pan 100% Right", IsCheckable = true, IsChecked = clip.AudioPan >= 99 };
                pRightItem.Click += (s, ev) => ApplyPanPreset(clip, 100.0);
                panItem.Items.Add(pRightItem);

                menu.Items.Add(panItem);

                // Each audio keyframe kind has its own method that takes the clip and works at the
                // playhead. The video layout instead adds volume keyframes through the generic
                // AddKeyframeAtPlayhead with the kind "Volume".
                var audioKeyMenu = new MenuItem { Header = "📍 Audio Keyframes" };
                var addVolKeyItem = new MenuItem { Header = "Add Volume Keyframe at Playhead" };
                addVolKeyItem.Click += (s, ev) => AddVolumeKeyframeAtPlayhead(clip);
                audioKeyMenu.Items.Add(addVolKeyItem);

                var addPanKeyItem = new MenuItem { Header = "Add Audio Pan Keyframe at Playhead" };
                addPanKeyItem.Click += (s, ev) => AddAudioPanKeyframeAtPlayhead(clip);
                audioKeyMenu.Items.Add(addPanKeyItem);

                var addFxMixKeyItem = new MenuItem { Header = "Add Effect Mix Keyframe at Playhead (100%)" };
                // This keyframe's method takes only the clip. The 100% in the label is not passed
                // from here.
                addFxMixKeyItem.Click += (s, ev) => AddAudioMixKeyframeAtPlayhead(clip);
                audioKeyMenu.Items.Add(addFxMixKeyItem);

                var addEqKeyItem = new MenuItem { Header = "Add EQ Keyframe at Playhead" };
                addEqKeyItem.Click += (s, ev) => AddAudioEqKeyframeAtPlayhead(clip);
                audioKeyMenu.Items.Add(addEqKeyItem);

                var addReverbKeyItem = new MenuItem { Header = "Add Reverb Keyframe at Playhead" };
                addReverbKeyItem.Click += (s, ev) => AddAudioReverbKeyframeAtPlayhead(clip);
                audioKeyMenu.Items.Add(addReverbKeyItem);

                var addPitchKeyItem = new MenuItem { Header = "Add Pitch Shift Keyframe at Playhead" };
                addPitchKeyItem.Click += (s, ev) => AddAudioPitchKeyframeAtPlayhead(clip);
                audioKeyMenu.Items.Add(addPitchKeyItem);

                audioKeyMenu.Items.Add(new Separator());

                var clearAudioKeyItem = new MenuItem { Header = "Clear All Audio Keyframes" };
                // Audio keyframes are cleared through ClearClipAudioKeyframes. The other layouts
                // use ClearClipKeyframes.
                clearAudioKeyItem.Click += (s, ev) => ClearClipAudioKeyframes(clip);
                audioKeyMenu.Items.Add(clearAudioKeyItem);

                menu.Items.Add(audioKeyMenu);
                menu.Items.Add(new Separator());

                // Speed is printed with up to two decimals and no trailing zeros, so 1.0 shows
                // "1x" and 0.75 shows "0.75x". InputGestureText only displays the shortcut; it
                // does not bind the key.
                var speedItem = new MenuItem { Header = $"⏱️ Speed & Duration ({(clip.Speed):0.##}x)", InputGestureText = "Ctrl+R" };
                var speedPropsItem = new MenuItem { Header = "Speed & Curves Dialog...", InputGestureText = "Ctrl+R" };
                // The speed dialog takes no clip argument, so it does not depend on the
                // right-clicked clip.
                speedPropsItem.Click += (s, ev) => ShowSpeedControlDialog();
                speedItem.Items.Add(speedPropsItem);
                
                speedItem.Items.Add(new Separator());

                // speeds and speedLabels are parallel arrays read by the same index, so they must
                // keep the same length and order. Adding a speed means adding its label at the
                // same position, or the loop pairs the wrong text with a value or runs past the
                // shorter array.
                double[] speeds = new double[] { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 4.0 };
                string[] speedLabels = new string[] { "0.25x (Super Slow)", "0.5x (Slow Motion)", "0.75x", "1.0x (Normal Speed)", "1.25x", "1.5x (Fast)", "2.0x (Double Speed)", "4.0x (Hyper Speed)" };
                for (int i = 0; i < speeds.Length; i++)
                {
                    // The value and label are copied into variables declared inside the loop body,
                    // so each Click lambda captures its own copy. Capturing speeds[i] directly
                    // would read i at click time. By then the loop has ended with i equal to
                    // speeds.Length, which is outside the array.
                    double spd = speeds[i];
                    string label = speedLabels[i];
                    // The 0.05 tolerance lets a speed of 1.02 check the 1.0x item. The presets
                    // differ by at least 0.25, so at most one is checked. A speed such as 3.0
                    // checks none.
                    var speedOpt = new MenuItem { Header = label, IsCheckable = true, IsChecked = Math.Abs(clip.Speed - spd) < 0.05 };
                    speedOpt.Click += (s, ev) => ChangeClipSpeed(clip, spd);
                    speedItem.Items.Add(speedOpt);
                }
                menu.Items.Add(speedItem);

                // Split, trim, cut, copy, paste and delete take no clip argument. They work on the
                // selection or the playhead, which need not be the right-clicked clip.
                var splitItem = new MenuItem { Header = "✂️ Split at Playhead", InputGestureText = "Ctrl+B" };
                splitItem.Click += (s, ev) => SplitSelectedClipAtPlayhead();
                menu.Items.Add(splitItem);

                // Split All applies across tracks rather than to the selection. It appears in the
                // audio, picture and video layouts.
                var splitAllItem = new MenuItem { Header = "Split All Tracks at Playhead", InputGestureText = "Ctrl+Shift+B" };
                splitAllItem.Click += (s, ev) => SplitAllTracksAtPlayhead();
                menu.Items.Add(splitAllItem);

                // The Q and W texts are display only, like every InputGestureText here. Any real
                // key handling has to live elsewhere.
                var rippleTrimStartItem = new MenuItem { Header = "Ripple Trim Start to Playhead", InputGestureText = "Q" };
                rippleTrimStartItem.Click += (s, ev) => RippleTrimStartToPlayhead();
                menu.Items.Add(rippleTrimStartItem);

                var rippleTrimEndItem = new MenuItem { Header = "Ripple Trim End to Playhead", InputGestureText = "W" };
                rippleTrimEndItem.Click += (s, ev) => RippleTrimEndToPlayhead();
                menu.Items.Add(rippleTrimEndItem);

                menu.Items.Add(new Separator());

                var cutItem = new MenuItem { Header = "Cut", InputGestureText = "Ctrl+X" };
                cutItem.Click += (s, ev) => CutSelectedClips();
                menu.Items.Add(cutItem);

                var copyItem = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
                copyItem.Click += (s, ev) => CopySelectedClips();
                menu.Items.Add(copyItem);

                // Paste is enabled when either the single clipboard slot or the clipboard list
                // holds something. _clipboardClips must be non-null for the Count check to run.
                var pasteItem = new MenuItem { Header = "Paste", InputGestureText = "Ctrl+V", IsEnabled = _clipboardClip != null || _clipboardClips.Count > 0 };
                pasteItem.Click += (s, ev) => PasteClips();
                menu.Items.Add(pasteItem);

                var dupItem = new MenuItem { Header = "Duplicate Clip", InputGestureText = "Ctrl+D" };
                // Duplicate is the one clipboard-area command that receives the captured clip
                // instead of acting on the selection.
                dupItem.Click += (s, ev) => DuplicateClip(clip);
                menu.Items.Add(dupItem);

                menu.Items.Add(new Separator());

                var captionsMenu = new MenuItem { Header = "💬 Captions & Speech AI" };
                var autoCaptionsItem = new MenuItem { Header = "Generate Auto Captions..." };
                // Both speech items pass the clip to their dialogs. They appear only in the audio
                // and video layouts.
                autoCaptionsItem.Click += (s, ev) => ShowAutoCaptionsDialog(clip);
                captionsMenu.Items.Add(autoCaptionsItem);

                var sttItem = new MenuItem { Header = "Speech-to-Text Transcript..." };
                sttItem.Click += (s, ev) => ShowSpeechToTextDialog(clip);
                captionsMenu.Items.Add(sttItem);

                menu.Items.Add(captionsMenu);
                menu.Items.Add(new Separator());

                // The check mark mirrors IsEnabled at build time. The actual change happens in
                // ToggleClipEnable.
                var enableItem = new MenuItem { Header = "Enable / Disable Clip", InputGestureText = "D", IsCheckable = true, IsChecked = clip.IsEnabled };
                enableItem.Click += (s, ev) => ToggleClipEnable(clip);
                menu.Items.Add(enableItem);

                // The grouping items are exclusive. A clip already in an active group gets only
                // Ungroup. Otherwise Group appears only when two or more clips are selected, and a
                // lone ungrouped clip gets neither.
                if (IsClipInActiveGroup(clip))
                {
                    var ungroupItem = new MenuItem { Header = "Ungroup Clips", InputGestureText = "Ctrl+Shift+G" };
                    ungroupItem.Click += (s, ev) => UngroupSelectedClips();
                    menu.Items.Add(ungroupItem);
                }
                else if (_selectedClips.Count > 1)
                {
                    var groupItem = new MenuItem { Header = "Group Selected Clips", InputGestureText = "Ctrl+G" };
                    groupItem.Click += (s, ev) => GroupSelectedClips();
                    menu.Items.Add(groupItem);
                }

                var moveAudioTrackMenu = new MenuItem { Header = "Move to Track" };
                // GetTracksOfSameType returns candidate track names for the clip's track, and the
                // clip's own track is skipped below. For example, with tracks "A1" and "A2" and
                // the clip on "A1", one item is added, labelled by GetTrackDisplayName("A2").
                var targetAudioTracks = GetTracksOfSameType(clip.Track);
                foreach (var tName in targetAudioTracks)
                {
                    if (tName != clip.Track)
                    {
                        var menuItem = new MenuItem { Header = GetTrackDisplayName(tName) };
                        // The track name is copied before the lambda captures it, so each item
                        // moves the clip to its own target track.
                        string capturedTrack = tName;
                        menuItem.Click += (s, ev) => MoveClipToTrack(clip, capturedTrack);
                        moveAudioTrackMenu.Items.Add(menuItem);
                    }
                }
                // If no other track of this type exists, a disabled placeholder keeps the submenu
                // from opening empty. It also appears when GetTracksOfSameType returns nothing at
                // all.
                if (moveAudioTrackMenu.Items.Count == 0)
                {
                    moveAudioTrackMenu.Items.Add(new MenuItem { Header = "(No other audio tracks)", IsEnabled = false });
                }
                menu.Items.Add(moveAudioTrackMenu);

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete", InputGestureText = "Del" };
                // Delete acts on the selection, not on the captured clip.
                deleteItem.Click += (s, ev) => DeleteSelectedClips();
                menu.Items.Add(deleteItem);

                var rippleDeleteItem = new MenuItem { Header = "Ripple Delete", InputGestureText = "Shift+Del" };
                // Ripple Delete uses the same method with ripple set to true by name. The plain
                // Delete above relies on the parameter's default.
                rippleDeleteItem.Click += (s, ev) => DeleteSelectedClips(ripple: true);
                menu.Items.Add(rippleDeleteItem);
            }
            else if (isPictureClip)
            {
                // The picture layout begins with the image properties panel and color grading.
                // Both handlers get only this and a new RoutedEventArgs.
                var imageItem = new MenuItem { Header = "🖼️ Open Image Properties & Framing", FontWeight = FontWeights.SemiBold };
                imageItem.Click += (s, ev) => OpenImagePropertiesPanel_Click(this, new RoutedEventArgs());
                menu.Items.Add(imageItem);

                var colorItem = new MenuItem { Header = "🎨 Open Color Grading & Lumetri" };
                colorItem.Click += (s, ev) => ColorGrading_Click(this, new RoutedEventArgs());
                menu.Items.Add(colorItem);

                menu.Items.Add(new Separator());

                var transformMenu = new MenuItem { Header = "📐 Transform & Canvas Framing" };
                var fitItem = new MenuItem { Header = "Fit to Canvas (Scale 100%)", InputGestureText = "F" };
                // ApplyImagePreset receives a first value followed by three zeros here. Fit passes
                // 1.0 and Fill passes 1.33, so they differ only in that first argument.
                fitItem.Click += (s, ev) => ApplyImagePreset(clip, 1.0, 0.0, 0.0, 0.0);
                transformMenu.Items.Add(fitItem);

                var fillItem = new MenuItem { Header = "Fill Canvas (Crop to Screen)" };
                fillItem.Click += (s, ev) => ApplyImagePreset(clip, 1.33, 0.0, 0.0, 0.0);
                transformMenu.Items.Add(fillItem);

                transformMenu.Items.Add(new Separator());

                var flipHorizItem = new MenuItem { Header = "Flip Horizontal (Mirror)" };
                // Flip and both rotations go through routed handlers without the clip. The
                // counter-clockwise item uses Rotate270_Click.
                flipHorizItem.Click += (s, ev) => FlipImageHorizontal_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(flipHorizItem);

                var rotateCwItem = new MenuItem { Header = "Rotate 90° Clockwise" };
                rotateCwItem.Click += (s, ev) => RotateImage90_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(rotateCwItem);

                var rotateCcwItem = new MenuItem { Header = "Rotate 90° Counter-Clockwise" };
                rotateCcwItem.Click += (s, ev) => Rotate270_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(rotateCcwItem);

                transformMenu.Items.Add(new Separator());

                var resetTransItem = new MenuItem { Header = "Reset Transforms (Position, Scale & Rotation)" };
                // Reset passes exactly the same arguments as Fit to Canvas, so the two items have
                // the same effect.
                resetTransItem.Click += (s, ev) => ApplyImagePreset(clip, 1.0, 0.0, 0.0, 0.0);
                transformMenu.Items.Add(resetTransItem);

                menu.Items.Add(transformMenu);

                // Duration Settings
                var durationItem = new MenuItem { Header = $"⏱️ Photo Duration ({(clip.DurationSeconds):F1}s)" };
                // The dialog item goes through OpenClipPropertiesPanel_Click, the same handler
                // used by the text layout's typography and duration items and the video layout's
                // main item.
                var durDialogItem = new MenuItem { Header = "Change Photo Duration Dialog..." };
                durDialogItem.Click += (s, ev) => OpenClipPropertiesPanel_Click(this, new RoutedEventArgs());
                durationItem.Items.Add(durDialogItem);

                durationItem.Items.Add(new Separator());

                // Durations and labels are parallel arrays matched by index, like the speed arrays
                // in the audio and video layouts.
                double[] durValues = { 1.0, 2.0, 3.0, 5.0, 10.0 };
                string[] durLabels = { "1.0 Second", "2.0 Seconds", "3.0 Seconds (Standard)", "5.0 Seconds", "10.0 Seconds" };
                for (int i = 0; i < durValues.Length; i++)
                {
                    double dVal = durValues[i];
                    string dLabel = durLabels[i];
                    // The presets are at least 1 second apart and the tolerance is 0.1. So a
                    // 3.05-second photo checks "3.0 Seconds" and a 4-second photo checks none.
                    var durOpt = new MenuItem { Header = dLabel, IsCheckable = true, IsChecked = Math.Abs(clip.DurationSeconds - dVal) < 0.1 };
                    durOpt.Click += (s, ev) => 
                    {
                        // The duration is assigned directly on the clip, without going through a
                        // helper method. RenderTimeline then redraws so the new length shows, and
                        // the status line reports it with one decimal, for example "Image duration
                        // set to 5.0 seconds".
                        clip.DurationSeconds = dVal;
                        RenderTimeline();
                        SetStatus($"Image duration set to {dVal:F1} seconds", "theme-active");
                    };
                    durationItem.Items.Add(durOpt);
                }
                menu.Items.Add(durationItem);

                var motionItem = new MenuItem { Header = "🎥 Pan & Zoom (Ken Burns Effect)" };
                var zoomInItem = new MenuItem { Header = "Slow Zoom In (Center)" };
                // Zoom in and zoom out differ only in the order of their first two arguments, 1.0
                // and 1.4. The other four arguments are zero in both.
                zoomInItem.Click += (s, ev) => ApplyKenBurnsPreset(clip, 1.0, 1.4, 0.0, 0.0, 0.0, 0.0);
                motionItem.Items.Add(zoomInItem);

                var zoomOutItem = new MenuItem { Header = "Slow Zoom Out" };
                zoomOutItem.Click += (s, ev) => ApplyKenBurnsPreset(clip, 1.4, 1.0, 0.0, 0.0, 0.0, 0.0);
                motionItem.Items.Add(zoomOutItem);

                var panLRItem = new MenuItem { Header = "Pan Left to Right" };
                // The two pan presets pass 1.25 as both of the first two arguments and swap the
                // signs of the 120 offsets in the third and fifth positions.
                panLRItem.Click += (s, ev) => ApplyKenBurnsPreset(clip, 1.25, 1.25, -120.0, 0.0, 120.0, 0.0);
                motionItem.Items.Add(panLRItem);

                var panRLItem = new MenuItem { Header = "Pan Right to Left" };
                panRLItem.Click += (s, ev) => ApplyKenBurnsPreset(clip, 1.25, 1.25, 120.0, 0.0, -120.0, 0.0);
                motionItem.Items.Add(panRLItem);

                motionItem.Items.Add(new Separator());

                var resetMotionItem = new MenuItem { Header = "Reset Motion (Static Photo)" };
                // Reset passes 1.0, 1.0 and four zeros.
                resetMotionItem.Click += (s, ev) => ApplyKenBurnsPreset(clip, 1.0, 1.0, 0.0, 0.0, 0.0, 0.0);
                motionItem.Items.Add(resetMotionItem);

                menu.Items.Add(motionItem);

                var colorMenu = new MenuItem { Header = "🎨 Color Grading & Filters" };
                var lumetriItem = new MenuItem { Header = "Adjust Color / Lumetri..." };
                // This item goes through ApplyImageFilter_Click. The top "Open Color Grading"
                // entry and the video layout's "Adjust Color" use ColorGrading_Click instead.
                lumetriItem.Click += (s, ev) => ApplyImageFilter_Click(this, new RoutedEventArgs());
                colorMenu.Items.Add(lumetriItem);

                colorMenu.Items.Add(new Separator());

                var cinematicItem = new MenuItem { Header = "Teal & Orange (Cinematic)" };
                // Filter presets are chosen by string keys. The picture and video layouts send the
                // same six keys, with shorter labels in the video case.
                cinematicItem.Click += (s, ev) => ApplyImageFilterPreset(clip, "CinematicTealOrange");
                colorMenu.Items.Add(cinematicItem);

                var warmItem = new MenuItem { Header = "Golden Hour (Warm)" };
                warmItem.Click += (s, ev) => ApplyImageFilterPreset(clip, "GoldenHour");
                colorMenu.Items.Add(warmItem);

                var coldItem = new MenuItem { Header = "Nordic Cold (Cool)" };
                coldItem.Click += (s, ev) => ApplyImageFilterPreset(clip, "NordicCold");
                colorMenu.Items.Add(coldItem);

                var noirItem = new MenuItem { Header = "Film Noir (Black & White)" };
                noirItem.Click += (s, ev) => ApplyImageFilterPreset(clip, "FilmNoir");
                colorMenu.Items.Add(noirItem);

                var cyberpunkItem = new MenuItem { Header = "Cyberpunk (Vivid Neon)" };
                cyberpunkItem.Click += (s, ev) => ApplyImageFilterPreset(clip, "Cyberpunk");
                colorMenu.Items.Add(cyberpunkItem);

                var vintageItem = new MenuItem { Header = "Retro 70s (Vintage Film)" };
                vintageItem.Click += (s, ev) => ApplyImageFilterPreset(clip, "Retro70s");
                colorMenu.Items.Add(vintageItem);

                colorMenu.Items.Add(new Separator());

                var resetColorItem = new MenuItem { Header = "Reset Color to Neutral Original" };
                // Resetting to neutral uses its own method that takes the clip, not a filter key.
                resetColorItem.Click += (s, ev) => ResetClipColorGrading(clip);
                colorMenu.Items.Add(resetColorItem);

                menu.Items.Add(colorMenu);

                var aiMenu = new MenuItem { Header = "✨ Visual AI Tools" };
                var removeBgItem = new MenuItem { Header = "Remove Background (AI)" };
                // Background removal and upscaling use routed handlers without the clip. In the
                // video layout the same two handlers sit inside the transform submenu.
                removeBgItem.Click += (s, ev) => RemoveBackground_Click(this, new RoutedEventArgs());
                aiMenu.Items.Add(removeBgItem);

                var upscaleItem = new MenuItem { Header = "Enhance Visuals / Upscale" };
                upscaleItem.Click += (s, ev) => UpscaleVideo_Click(this, new RoutedEventArgs());
                aiMenu.Items.Add(upscaleItem);

                menu.Items.Add(aiMenu);

                var transMenu = new MenuItem { Header = "🎞️ Transitions" };
                var fi = new MenuItem { Header = "Add Fade In (1.0s)" };
                // Transitions are chosen by string keys. The labels say 1.0 second, but no length
                // is passed from here.
                fi.Click += (s, ev) => ApplyTransitionPreset(clip, "FadeIn");
                transMenu.Items.Add(fi);
                var fo = new MenuItem { Header = "Add Fade Out (1.0s)" };
                fo.Click += (s, ev) => ApplyTransitionPreset(clip, "FadeOut");
                transMenu.Items.Add(fo);
                var dis = new MenuItem { Header = "Add Dissolve In (1.0s)" };
                dis.Click += (s, ev) => ApplyTransitionPreset(clip, "DissolveIn");
                transMenu.Items.Add(dis);
                var sli = new MenuItem { Header = "Add Slide In (1.0s)" };
                sli.Click += (s, ev) => ApplyTransitionPreset(clip, "SlideIn");
                transMenu.Items.Add(sli);
                var slo = new MenuItem { Header = "Add Slide Out (1.0s)" };
                slo.Click += (s, ev) => ApplyTransitionPreset(clip, "SlideOut");
                transMenu.Items.Add(slo);
                transMenu.Items.Add(new Separator());
                var clrTrans = new MenuItem { Header = "Clear Transitions on Clip" };
                // Clearing transitions takes the clip, so it acts on the right-clicked clip rather
                // than the selection.
                clrTrans.Click += (s, ev) => ClearClipTransitions(clip);
                transMenu.Items.Add(clrTrans);

                menu.Items.Add(transMenu);

                var keyMenu = new MenuItem { Header = "📍 Motion & Opacity Keyframes" };
                var addKPos = new MenuItem { Header = "Add Position Keyframe at Playhead" };
                // The generic keyframe method receives the kind as a string: "Position", "Scale",
                // "Rotation" or "Opacity", with "Volume" added in the video layout.
                addKPos.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Position");
                keyMenu.Items.Add(addKPos);
                var addKScale = new MenuItem { Header = "Add Scale Keyframe at Playhead" };
                addKScale.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Scale");
                keyMenu.Items.Add(addKScale);
                var addKRot = new MenuItem { Header = "Add Rotation Keyframe at Playhead" };
                addKRot.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Rotation");
                keyMenu.Items.Add(addKRot);
                var addKOp = new MenuItem { Header = "Add Opacity Keyframe at Playhead" };
                addKOp.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Opacity");
                keyMenu.Items.Add(addKOp);
                keyMenu.Items.Add(new Separator());
                var clrKeys = new MenuItem { Header = "Clear All Keyframes on Clip" };
                // This clears through ClearClipKeyframes, as the text and video layouts also do.
                clrKeys.Click += (s, ev) => ClearClipKeyframes(clip);
                keyMenu.Items.Add(clrKeys);

                menu.Items.Add(keyMenu);
                menu.Items.Add(new Separator());

                // From here the picture layout repeats the audio layout's editing tail: split,
                // ripple trim, clipboard, enable, grouping, move and delete. It uses the same
                // handlers and shortcut texts.
                var splitItem = new MenuItem { Header = "✂️ Split at Playhead", InputGestureText = "Ctrl+B" };
                splitItem.Click += (s, ev) => SplitSelectedClipAtPlayhead();
                menu.Items.Add(splitItem);

                var splitAllItem = new MenuItem { Header = "Split All Tracks at Playhead", InputGestureText = "Ctrl+Shift+B" };
                splitAllItem.Click += (s, ev) => SplitAllTracksAtPlayhead();
                menu.Items.Add(splitAllItem);

                var rippleTrimStartItem = new MenuItem { Header = "Ripple Trim Start to Playhead", InputGestureText = "Q" };
                rippleTrimStartItem.Click += (s, ev) => RippleTrimStartToPlayhead();
                menu.Items.Add(rippleTrimStartItem);

                var rippleTrimEndItem = new MenuItem { Header = "Ripple Trim End to Playhead", InputGestureText = "W" };
                rippleTrimEndItem.Click += (s, ev) => RippleTrimEndToPlayhead();
                menu.Items.Add(rippleTrimEndItem);

                menu.Items.Add(new Separator());

                var cutItem = new MenuItem { Header = "Cut", InputGestureText = "Ctrl+X" };
                cutItem.Click += (s, ev) => CutSelectedClips();
                menu.Items.Add(cutItem);

                var copyItem = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
                copyItem.Click += (s, ev) => CopySelectedClips();
                menu.Items.Add(copyItem);

                // The paste item is enabled by the same clipboard rule as in the audio layout.
                var pasteItem = new MenuItem { Header = "Paste", InputGestureText = "Ctrl+V", IsEnabled = _clipboardClip != null || _clipboardClips.Count > 0 };
                pasteItem.Click += (s, ev) => PasteClips();
                menu.Items.Add(pasteItem);

                var dupItem = new MenuItem { Header = "Duplicate Clip", InputGestureText = "Ctrl+D" };
                dupItem.Click += (s, ev) => DuplicateClip(clip);
                menu.Items.Add(dupItem);

                menu.Items.Add(new Separator());

                var enableItem = new MenuItem { Header = "Enable / Disable Clip", InputGestureText = "D", IsCheckable = true, IsChecked = clip.IsEnabled };
                enableItem.Click += (s, ev) => ToggleClipEnable(clip);
                menu.Items.Add(enableItem);

                // The grouping choice follows the same three cases as in the audio layout.
                if (IsClipInActiveGroup(clip))
                {
                    var ungroupItem = new MenuItem { Header = "Ungroup Clips", InputGestureText = "Ctrl+Shift+G" };
                    ungroupItem.Click += (s, ev) => UngroupSelectedClips();
                    menu.Items.Add(ungroupItem);
                }
                else if (_selectedClips.Count > 1)
                {
                    var groupItem = new MenuItem { Header = "Group Selected Clips", InputGestureText = "Ctrl+G" };
                    groupItem.Click += (s, ev) => GroupSelectedClips();
                    menu.Items.Add(groupItem);
                }

                // The move list is built the same way as for audio clips. Only the placeholder
                // text differs.
                var movePicTrackMenu = new MenuItem { Header = "Move to Track" };
                var targetPicTracks = GetTracksOfSameType(clip.Track);
                foreach (var tName in targetPicTracks)
                {
                    if (tName != clip.Track)
                    {
                        var menuItem = new MenuItem { Header = GetTrackDisplayName(tName) };
                        string capturedTrack = tName;
                        menuItem.Click += (s, ev) => MoveClipToTrack(clip, capturedTrack);
                        movePicTrackMenu.Items.Add(menuItem);
                    }
                }
                if (movePicTrackMenu.Items.Count == 0)
                {
                    movePicTrackMenu.Items.Add(new MenuItem { Header = "(No other picture tracks)", IsEnabled = false });
                }
                menu.Items.Add(movePicTrackMenu);

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete", InputGestureText = "Del" };
                deleteItem.Click += (s, ev) => DeleteSelectedClips();
                menu.Items.Add(deleteItem);

                var rippleDeleteItem = new MenuItem { Header = "Ripple Delete", InputGestureText = "Shift+Del" };
                rippleDeleteItem.Click += (s, ev) => DeleteSelectedClips(ripple: true);
                menu.Items.Add(rippleDeleteItem);
            }
            else if (isText)
            {
                // The text layout has no speed, audio or color items. It offers editing,
                // alignment, duration, animation presets and keyframes, followed by the shared
                // editing tail.
                var editItem = new MenuItem { Header = "✍️ Edit Text Content & Style...", FontWeight = FontWeights.SemiBold };
                editItem.Click += (s, ev) => OpenTextEditor_Click(this, new RoutedEventArgs());
                menu.Items.Add(editItem);

                var typoItem = new MenuItem { Header = "🎨 Open Typography & Text Styling" };
                // Despite the typography label, this item opens the same clip properties handler
                // as the duration dialog below.
                typoItem.Click += (s, ev) => OpenClipPropertiesPanel_Click(this, new RoutedEventArgs());
                menu.Items.Add(typoItem);

                menu.Items.Add(new Separator());

                var alignMenu = new MenuItem { Header = "📐 Text Alignment & Placement" };
                var alignCenter = new MenuItem { Header = "Center Alignment (Middle)" };
                // Alignment is passed to ApplyTextAlignment as one of five strings: "Center",
                // "Top", "Bottom", "Left" or "Right".
                alignCenter.Click += (s, ev) => ApplyTextAlignment(clip, "Center");
                alignMenu.Items.Add(alignCenter);
                var alignTop = new MenuItem { Header = "Top Header Alignment" };
                alignTop.Click += (s, ev) => ApplyTextAlignment(clip, "Top");
                alignMenu.Items.Add(alignTop);
                var alignBottom = new MenuItem { Header = "Bottom Subtitle Alignment" };
                alignBottom.Click += (s, ev) => ApplyTextAlignment(clip, "Bottom");
                alignMenu.Items.Add(alignBottom);
                var alignLeft = new MenuItem { Header = "Left Alignment" };
                alignLeft.Click += (s, ev) => ApplyTextAlignment(clip, "Left");
                alignMenu.Items.Add(alignLeft);
                var alignRight = new MenuItem { Header = "Right Alignment" };
                alignRight.Click += (s, ev) => ApplyTextAlignment(clip, "Right");
                alignMenu.Items.Add(alignRight);
                alignMenu.Items.Add(new Separator());
                var alignReset = new MenuItem { Header = "Reset Position & Scale (Default)" };
                // Reset goes through ApplyTextPreset with "Default", the same method the animation
                // presets use, rather than through ApplyTextAlignment.
                alignReset.Click += (s, ev) => ApplyTextPreset(clip, "Default");
                alignMenu.Items.Add(alignReset);

                menu.Items.Add(alignMenu);

                // Duration Settings
                var durationItem = new MenuItem { Header = $"⏱️ Text Duration ({(clip.DurationSeconds):F1}s)" };
                // The text duration submenu is built like the photo one, with the same five
                // presets and tolerance. Only the header and status text differ.
                var durDialogItem = new MenuItem { Header = "Change Text Duration Dialog..." };
                durDialogItem.Click += (s, ev) => OpenClipPropertiesPanel_Click(this, new RoutedEventArgs());
                durationItem.Items.Add(durDialogItem);

                durationItem.Items.Add(new Separator());

                double[] durValues = { 1.0, 2.0, 3.0, 5.0, 10.0 };
                string[] durLabels = { "1.0 Second", "2.0 Seconds", "3.0 Seconds (Standard)", "5.0 Seconds", "10.0 Seconds" };
                for (int i = 0; i < durValues.Length; i++)
                {
                    double dVal = durValues[i];
                    string dLabel = durLabels[i];
                    // At most one preset is checked, and a 4-second text clip checks none.
                    var durOpt = new MenuItem { Header = dLabel, IsCheckable = true, IsChecked = Math.Abs(clip.DurationSeconds - dVal) < 0.1 };
                    durOpt.Click += (s, ev) => 
                    {
                        clip.DurationSeconds = dVal;
                        RenderTimeline();
                        // For example, choosing the 2-second preset sets DurationSeconds to 2.0,
                        // redraws the timeline and reports "Text duration set to 2.0 seconds".
                        SetStatus($"Text duration set to {dVal:F1} seconds", "theme-active");
                    };
                    durationItem.Items.Add(durOpt);
                }
                menu.Items.Add(durationItem);

                var animMenu = new MenuItem { Header = "🎬 Text Animations & Kinetic Presets" };
                
                var animTypewriterItem = new MenuItem { Header = "Typewriter In Effect" };
                // Animation presets are string keys. The "Slide Up & Pop" label maps to
                // "BounceIn", and "Static" is the no-animation key.
                animTypewriterItem.Click += (s, ev) => ApplyTextPreset(clip, "Typewriter");
                animMenu.Items.Add(animTypewriterItem);

                var animFadeItem = new MenuItem { Header = "Smooth Fade In / Out" };
                animFadeItem.Click += (s, ev) => ApplyTextPreset(clip, "FadeInOut");
                animMenu.Items.Add(animFadeItem);

                var animBounceItem = new MenuItem { Header = "Slide Up & Pop" };
                animBounceItem.Click += (s, ev) => ApplyTextPreset(clip, "BounceIn");
                animMenu.Items.Add(animBounceItem);

                var animKineticItem = new MenuItem { Header = "Kinetic Bounce Loop" };
                animKineticItem.Click += (s, ev) => ApplyTextPreset(clip, "KineticBounce");
                animMenu.Items.Add(animKineticItem);

                animMenu.Items.Add(new Separator());

                var animStaticItem = new MenuItem { Header = "Static Text (No Animation)" };
                animStaticItem.Click += (s, ev) => ApplyTextPreset(clip, "Static");
                animMenu.Items.Add(animStaticItem);

                menu.Items.Add(animMenu);

                var keyMenu = new MenuItem { Header = "📍 Position & Scale Keyframes" };
                var addKPos = new MenuItem { Header = "Add Position Keyframe at Playhead" };
                // Text clips use the same four generic keyframe kinds as pictures.
                addKPos.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Position");
                keyMenu.Items.Add(addKPos);
                var addKScale = new MenuItem { Header = "Add Scale Keyframe at Playhead" };
                addKScale.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Scale");
                keyMenu.Items.Add(addKScale);
                var addKRot = new MenuItem { Header = "Add Rotation Keyframe at Playhead" };
                addKRot.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Rotation");
                keyMenu.Items.Add(addKRot);
                var addKOp = new MenuItem { Header = "Add Opacity Keyframe at Playhead" };
                addKOp.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Opacity");
                keyMenu.Items.Add(addKOp);
                keyMenu.Items.Add(new Separator());
                var clrKeys = new MenuItem { Header = "Clear All Keyframes on Clip" };
                clrKeys.Click += (s, ev) => ClearClipKeyframes(clip);
                keyMenu.Items.Add(clrKeys);

                menu.Items.Add(keyMenu);
                menu.Items.Add(new Separator());

                // The text layout's tail has no "Split All Tracks" item, unlike the other three
                // layouts.
                var splitItem = new MenuItem { Header = "✂️ Split at Playhead", InputGestureText = "Ctrl+B" };
                splitItem.Click += (s, ev) => SplitSelectedClipAtPlayhead();
                menu.Items.Add(splitItem);

                var rippleTrimStartItem = new MenuItem { Header = "Ripple Trim Start to Playhead", InputGestureText = "Q" };
                rippleTrimStartItem.Click += (s, ev) => RippleTrimStartToPlayhead();
                menu.Items.Add(rippleTrimStartItem);

                var rippleTrimEndItem = new MenuItem { Header = "Ripple Trim End to Playhead", InputGestureText = "W" };
                rippleTrimEndItem.Click += (s, ev) => RippleTrimEndToPlayhead();
                menu.Items.Add(rippleTrimEndItem);

                menu.Items.Add(new Separator());

                var cutItem = new MenuItem { Header = "Cut", InputGestureText = "Ctrl+X" };
                cutItem.Click += (s, ev) => CutSelectedClips();
                menu.Items.Add(cutItem);

                var copyItem = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
                copyItem.Click += (s, ev) => CopySelectedClips();
                menu.Items.Add(copyItem);

                var pasteItem = new MenuItem { Header = "Paste", InputGestureText = "Ctrl+V", IsEnabled = _clipboardClip != null || _clipboardClips.Count > 0 };
                pasteItem.Click += (s, ev) => PasteClips();
                menu.Items.Add(pasteItem);

                var dupItem = new MenuItem { Header = "Duplicate Clip", InputGestureText = "Ctrl+D" };
                dupItem.Click += (s, ev) => DuplicateClip(clip);
                menu.Items.Add(dupItem);

                menu.Items.Add(new Separator());

                var enableItem = new MenuItem { Header = "Enable / Disable Clip", InputGestureText = "D", IsCheckable = true, IsChecked = clip.IsEnabled };
                enableItem.Click += (s, ev) => ToggleClipEnable(clip);
                menu.Items.Add(enableItem);

                // The same grouping cases apply to text clips.
                if (IsClipInActiveGroup(clip))
                {
                    var ungroupItem = new MenuItem { Header = "Ungroup Clips", InputGestureText = "Ctrl+Shift+G" };
                    ungroupItem.Click += (s, ev) => UngroupSelectedClips();
                    menu.Items.Add(ungroupItem);
                }
                else if (_selectedClips.Count > 1)
                {
                    var groupItem = new MenuItem { Header = "Group Selected Clips", InputGestureText = "Ctrl+G" };
                    groupItem.Click += (s, ev) => GroupSelectedClips();
                    menu.Items.Add(groupItem);
                }

                // Text clips can move only to tracks GetTracksOfSameType returns for their track
                // name.
                var moveTextTrackMenu = new MenuItem { Header = "Move to Track" };
                var targetTextTracks = GetTracksOfSameType(clip.Track);
                foreach (var tName in targetTextTracks)
                {
                    if (tName != clip.Track)
                    {
                        var menuItem = new MenuItem { Header = GetTrackDisplayName(tName) };
                        string capturedTrack = tName;
                        menuItem.Click += (s, ev) => MoveClipToTrack(clip, capturedTrack);
                        moveTextTrackMenu.Items.Add(menuItem);
                    }
                }
                if (moveTextTrackMenu.Items.Count == 0)
                {
                    moveTextTrackMenu.Items.Add(new MenuItem { Header = "(No other text tracks)", IsEnabled = false });
                }
                menu.Items.Add(moveTextTrackMenu);

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete", InputGestureText = "Del" };
                deleteItem.Click += (s, ev) => DeleteSelectedClips();
                menu.Items.Add(deleteItem);

                var rippleDeleteItem = new MenuItem { Header = "Ripple Delete", InputGestureText = "Shift+Del" };
                rippleDeleteItem.Click += (s, ev) => DeleteSelectedClips(ripple: true);
                menu.Items.Add(rippleDeleteItem);
            }
            else
            {
                // The video layout is the fallback branch. Its main item opens the clip properties
                // panel.
                var propsItem = new MenuItem { Header = "🎥 Open Video Properties & Effect Controls", FontWeight = FontWeights.SemiBold };
                propsItem.Click += (s, ev) => OpenClipPropertiesPanel_Click(this, new RoutedEventArgs());
                menu.Items.Add(propsItem);

                var vColorItem = new MenuItem { Header = "🎨 Open Color Grading & Lumetri" };
                vColorItem.Click += (s, ev) => ColorGrading_Click(this, new RoutedEventArgs());
                menu.Items.Add(vColorItem);

                var vAudioItem = new MenuItem { Header = "⚡ Open Video Audio FX & Mastering" };
                // This item opens the same mastering handler as the audio layout's first two
                // entries.
                vAudioItem.Click += (s, ev) => AudioMasteringEditor_Click(this, new RoutedEventArgs());
                menu.Items.Add(vAudioItem);

                var vPluginsItem = new MenuItem { Header = "⚡ Open Active FX & Plugins Panel..." };
                // This item opens the VST host for the clip. The similarly titled item in the
                // audio layout opens AudioMasteringEditor_Click instead.
                vPluginsItem.Click += (s, ev) => ShowVstHostWindow(clip);
                menu.Items.Add(vPluginsItem);

                // The active-effects submenu here is the same one the audio layout adds.
                menu.Items.Add(BuildActiveEffectsSubMenu(clip));

                menu.Items.Add(new Separator());

                var splitItem = new MenuItem { Header = "Split at Playhead", InputGestureText = "Ctrl+B" };
                splitItem.Click += (s, ev) => SplitSelectedClipAtPlayhead();
                menu.Items.Add(splitItem);

                var splitAllItem = new MenuItem { Header = "Split All Tracks at Playhead", InputGestureText = "Ctrl+Shift+B" };
                splitAllItem.Click += (s, ev) => SplitAllTracksAtPlayhead();
                menu.Items.Add(splitAllItem);

                var rippleTrimStartItem = new MenuItem { Header = "Ripple Trim Start to Playhead", InputGestureText = "Q" };
                rippleTrimStartItem.Click += (s, ev) => RippleTrimStartToPlayhead();
                menu.Items.Add(rippleTrimStartItem);

                var rippleTrimEndItem = new MenuItem { Header = "Ripple Trim End to Playhead", InputGestureText = "W" };
                rippleTrimEndItem.Click += (s, ev) => RippleTrimEndToPlayhead();
                menu.Items.Add(rippleTrimEndItem);

                // Freeze frame and scene-cut detection take the clip and appear only in this
                // layout.
                var freezeItem = new MenuItem { Header = "Freeze Frame at Playhead" };
                freezeItem.Click += (s, ev) => FreezeFrameAtPlayhead(clip);
                menu.Items.Add(freezeItem);

                var sceneCutItem = new MenuItem { Header = "Split Scenes (Cut Detection)..." };
                sceneCutItem.Click += (s, ev) => ShowSceneCutDetectionDialog(clip);
                menu.Items.Add(sceneCutItem);

                menu.Items.Add(new Separator());

                // Unlike the audio layout, this header does not show the current speed. The preset
                // loop below otherwise uses the same values, labels and tolerance.
                var speedItem = new MenuItem { Header = "Speed & Duration", InputGestureText = "Ctrl+R" };
                var speedPropsItem = new MenuItem { Header = "Speed & Curves Dialog...", InputGestureText = "Ctrl+R" };
                speedPropsItem.Click += (s, ev) => ShowSpeedControlDialog();
                speedItem.Items.Add(speedPropsItem);
                
                speedItem.Items.Add(new Separator());

                double[] speeds = new double[] { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 4.0 };
                string[] speedLabels = new string[] { "0.25x (Super Slow)", "0.5x (Slow Motion)", "0.75x", "1.0x (Normal Speed)", "1.25x", "1.5x (Fast)", "2.0x (Double Speed)", "4.0x (Hyper Speed)" };
                for (int i = 0; i < speeds.Length; i++)
                {
                    double spd = speeds[i];
                    string label = speedLabels[i];
                    // The 0.05 tolerance works as it does in the audio layout, so at most one
                    // speed is checked.
                    var speedOpt = new MenuItem { Header = label, IsCheckable = true, IsChecked = Math.Abs(clip.Speed - spd) < 0.05 };
                    speedOpt.Click += (s, ev) => ChangeClipSpeed(clip, spd);
                    speedItem.Items.Add(speedOpt);
                }
                menu.Items.Add(speedItem);

                var videoAudioMenu = new MenuItem { Header = "🔊 Audio (Embedded Video Audio)" };
                
                var extractItem = new MenuItem { Header = "Extract Audio to Separate Track" };
                // Audio extraction passes the clip to a dialog.
                extractItem.Click += (s, ev) => ShowAudioExtractionMuxingDialog(clip);
                videoAudioMenu.Items.Add(extractItem);

                // Muted here means only a Volume at or below 0.001. IsEnabled is not considered,
                // unlike in the audio layout.
                bool isVidMuted = clip.Volume <= 0.001;
                var muteVidItem = new MenuItem { Header = isVidMuted ? "Unmute Video Audio" : "Mute Video Audio", IsCheckable = true, IsChecked = isVidMuted };
                // The lambda uses the isVidMuted value computed when the menu was built. The click
                // sets 100 if the clip was muted then, and 0 otherwise, whatever the volume is at
                // click time.
                muteVidItem.Click += (s, ev) =>
                {
                    if (isVidMuted) ApplyAudioVolume(clip, 100.0);
                    else ApplyAudioVolume(clip, 0.0);
                };
                videoAudioMenu.Items.Add(muteVidItem);

                videoAudioMenu.Items.Add(new Separator());

                // The video volume items sit directly in this submenu, while the audio layout
                // nests them under one header that shows the percentage.
                var volItem = new MenuItem { Header = "Adjust Volume..." };
                volItem.Click += (s, ev) => EditAudioProperty_Click(this, new RoutedEventArgs());
                videoAudioMenu.Items.Add(volItem);

                var resetVolItem = new MenuItem { Header = "Reset Volume to 100% (Unity Gain)" };
                resetVolItem.Click += (s, ev) => ApplyAudioVolume(clip, 100.0);
                videoAudioMenu.Items.Add(resetVolItem);

                // The gain presets use the same decibel-to-percent values as the audio layout,
                // without the ±12 dB items.
                var volGainMenu = new MenuItem { Header = "Quick Volume Gain" };
                var boost3Item = new MenuItem { Header = "Boost +3 dB (141%)" };
                boost3Item.Click += (s, ev) => ApplyAudioVolume(clip, 141.0);
                volGainMenu.Items.Add(boost3Item);
                var boost6Item = new MenuItem { Header = "Boost +6 dB (200%)" };
                boost6Item.Click += (s, ev) => ApplyAudioVolume(clip, 200.0);
                volGainMenu.Items.Add(boost6Item);
                var red3Item = new MenuItem { Header = "Reduce -3 dB (71%)" };
                red3Item.Click += (s, ev) => ApplyAudioVolume(clip, 71.0);
                volGainMenu.Items.Add(red3Item);
                var red6Item = new MenuItem { Header = "Reduce -6 dB (50%)" };
                red6Item.Click += (s, ev) => ApplyAudioVolume(clip, 50.0);
                volGainMenu.Items.Add(red6Item);
                videoAudioMenu.Items.Add(volGainMenu);

                // These use the same normalization fractions as the audio layout, without the -6
                // dB target.
                var normItem = new MenuItem { Header = "Normalize Audio" };
                var norm0Item = new MenuItem { Header = "Peak 0.0 dB (Max Headroom)" };
                norm0Item.Click += (s, ev) => NormalizeAudioClip(clip, 1.0);
                normItem.Items.Add(norm0Item);
                var normM1Item = new MenuItem { Header = "Peak -1.0 dB (Broadcast True Peak)" };
                normM1Item.Click += (s, ev) => NormalizeAudioClip(clip, 0.8913);
                normItem.Items.Add(normM1Item);
                var normM3Item = new MenuItem { Header = "Peak -3.0 dB (Standard Video)" };
                normM3Item.Click += (s, ev) => NormalizeAudioClip(clip, 0.7079);
                normItem.Items.Add(normM3Item);
                videoAudioMenu.Items.Add(normItem);

                videoAudioMenu.Items.Add(new Separator());

                var fadeMenuItem = new MenuItem { Header = "Fade In / Out..." };
                fadeMenuItem.Click += (s, ev) => ApplyClipFade_Click(this, new RoutedEventArgs());
                videoAudioMenu.Items.Add(fadeMenuItem);

                // Enhance goes through the EnhanceAudio_Click routed handler without the clip. It
                // is separate from the "NoiseSuppression" preset key in the submenu below.
                var denoiseItem = new MenuItem { Header = "Enhance Audio (Noise Suppression)" };
                denoiseItem.Click += (s, ev) => EnhanceAudio_Click(this, new RoutedEventArgs());
                videoAudioMenu.Items.Add(denoiseItem);

                var fxMenu = new MenuItem { Header = "Audio DSP Effects" };
                var clarityFx = new MenuItem { Header = "🎙️ Vocal Clarity" };
                clarityFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "VocalClarity");
                fxMenu.Items.Add(clarityFx);
                var denoiseFx = new MenuItem { Header = "🔇 Noise Suppression (-20 dB)" };
                denoiseFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "NoiseSuppression");
                fxMenu.Items.Add(denoiseFx);
                var compFx = new MenuItem { Header = "📻 Compressor & Limiter" };
                compFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "CompLimLeveler");
                fxMenu.Items.Add(compFx);
                var bassFx = new MenuItem { Header = "🎸 Bass Boost (+6 dB)" };
                bassFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "ResonantLowEQ");
                fxMenu.Items.Add(bassFx);
                var trebleFx = new MenuItem { Header = "🔔 Treble Boost (+6 dB)" };
                trebleFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "PresenceHighEQ");
                fxMenu.Items.Add(trebleFx);
                var reverbFx = new MenuItem { Header = "🏛️ Studio Reverb" };
                reverbFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "WarmRoomReverb");
                fxMenu.Items.Add(reverbFx);
                var clearFx = new MenuItem { Header = "🚫 Remove Audio Effects" };
                // Removal here sends the key "None" to the preset method.
                clearFx.Click += (s, ev) => ApplyAudioDspEffectPreset(clip, "None");
                fxMenu.Items.Add(clearFx);
                videoAudioMenu.Items.Add(fxMenu);

                menu.Items.Add(videoAudioMenu);

                // The transform presets reuse ApplyImagePreset with the same values as the picture
                // layout, so Reset again matches Fit.
                var transformMenu = new MenuItem { Header = "Transform & Canvas" };
                var fitVidItem = new MenuItem { Header = "Fit to Canvas (Scale 100%)", InputGestureText = "F" };
                fitVidItem.Click += (s, ev) => ApplyImagePreset(clip, 1.0, 0.0, 0.0, 0.0);
                transformMenu.Items.Add(fitVidItem);
                var fillVidItem = new MenuItem { Header = "Fill Canvas (Crop to Screen)" };
                fillVidItem.Click += (s, ev) => ApplyImagePreset(clip, 1.33, 0.0, 0.0, 0.0);
                transformMenu.Items.Add(fillVidItem);
                var flipHVidItem = new MenuItem { Header = "Flip Horizontal (Mirror)" };
                flipHVidItem.Click += (s, ev) => FlipImageHorizontal_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(flipHVidItem);
                var rotCwVidItem = new MenuItem { Header = "Rotate 90° Clockwise" };
                rotCwVidItem.Click += (s, ev) => RotateImage90_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(rotCwVidItem);
                var rotCcwVidItem = new MenuItem { Header = "Rotate 90° Counter-Clockwise" };
                rotCcwVidItem.Click += (s, ev) => Rotate270_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(rotCcwVidItem);
                var resetTransVidItem = new MenuItem { Header = "Reset Transforms (Position & Scale)" };
                resetTransVidItem.Click += (s, ev) => ApplyImagePreset(clip, 1.0, 0.0, 0.0, 0.0);
                transformMenu.Items.Add(resetTransVidItem);
                transformMenu.Items.Add(new Separator());
                var removeBgVidItem = new MenuItem { Header = "Remove Background (AI)" };
                removeBgVidItem.Click += (s, ev) => RemoveBackground_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(removeBgVidItem);
                var upscaleVidItem = new MenuItem { Header = "Enhance Visuals" };
                upscaleVidItem.Click += (s, ev) => UpscaleVideo_Click(this, new RoutedEventArgs());
                transformMenu.Items.Add(upscaleVidItem);

                menu.Items.Add(transformMenu);

                var colorMenu = new MenuItem { Header = "Color Grading" };
                var adjColorItem = new MenuItem { Header = "Adjust Color / Lumetri..." };
                // Adjust Color goes through ColorGrading_Click, the same handler as the second
                // top-level video item.
                adjColorItem.Click += (s, ev) => ColorGrading_Click(this, new RoutedEventArgs());
                colorMenu.Items.Add(adjColorItem);
                colorMenu.Items.Add(new Separator());
                var tealCinemaVid = new MenuItem { Header = "Teal & Orange (Cinematic Look)" };
                tealCinemaVid.Click += (s, ev) => ApplyImageFilterPreset(clip, "CinematicTealOrange");
                colorMenu.Items.Add(tealCinemaVid);
                var warmVidMenu = new MenuItem { Header = "Golden Hour (Warm)" };
                warmVidMenu.Click += (s, ev) => ApplyImageFilterPreset(clip, "GoldenHour");
                colorMenu.Items.Add(warmVidMenu);
                var coldVidMenu = new MenuItem { Header = "Nordic Cold (Cool)" };
                coldVidMenu.Click += (s, ev) => ApplyImageFilterPreset(clip, "NordicCold");
                colorMenu.Items.Add(coldVidMenu);
                var noirVidMenu = new MenuItem { Header = "Film Noir (B&W)" };
                noirVidMenu.Click += (s, ev) => ApplyImageFilterPreset(clip, "FilmNoir");
                colorMenu.Items.Add(noirVidMenu);
                var cyberVidMenu = new MenuItem { Header = "Cyberpunk (Neon)" };
                cyberVidMenu.Click += (s, ev) => ApplyImageFilterPreset(clip, "Cyberpunk");
                colorMenu.Items.Add(cyberVidMenu);
                var retroVidMenu = new MenuItem { Header = "Retro 70s (Vintage)" };
                retroVidMenu.Click += (s, ev) => ApplyImageFilterPreset(clip, "Retro70s");
                colorMenu.Items.Add(retroVidMenu);
                colorMenu.Items.Add(new Separator());
                var resetColVidMenu = new MenuItem { Header = "Reset Color to Neutral Original" };
                resetColVidMenu.Click += (s, ev) => ResetClipColorGrading(clip);
                colorMenu.Items.Add(resetColVidMenu);
                menu.Items.Add(colorMenu);

                var captionsMenu = new MenuItem { Header = "Captions & Speech" };
                var autoCaptionsVidMenu = new MenuItem { Header = "Generate Auto Captions..." };
                // These are the same speech dialogs as in the audio layout, and they take the
                // clip.
                autoCaptionsVidMenu.Click += (s, ev) => ShowAutoCaptionsDialog(clip);
                captionsMenu.Items.Add(autoCaptionsVidMenu);
                var sttVidMenu = new MenuItem { Header = "Speech-to-Text Transcript..." };
                sttVidMenu.Click += (s, ev) => ShowSpeechToTextDialog(clip);
                captionsMenu.Items.Add(sttVidMenu);
                menu.Items.Add(captionsMenu);

                var transMenu = new MenuItem { Header = "Transitions" };
                var fiVidMenu = new MenuItem { Header = "Add Fade In (1.0s)" };
                // The video layout sends the same transition keys as the picture layout.
                fiVidMenu.Click += (s, ev) => ApplyTransitionPreset(clip, "FadeIn");
                transMenu.Items.Add(fiVidMenu);
                var foVidMenu = new MenuItem { Header = "Add Fade Out (1.0s)" };
                foVidMenu.Click += (s, ev) => ApplyTransitionPreset(clip, "FadeOut");
                transMenu.Items.Add(foVidMenu);
                var disVidMenu = new MenuItem { Header = "Add Dissolve In (1.0s)" };
                disVidMenu.Click += (s, ev) => ApplyTransitionPreset(clip, "DissolveIn");
                transMenu.Items.Add(disVidMenu);
                var sliVidMenu = new MenuItem { Header = "Add Slide In (1.0s)" };
                sliVidMenu.Click += (s, ev) => ApplyTransitionPreset(clip, "SlideIn");
                transMenu.Items.Add(sliVidMenu);
                var sloVidMenu = new MenuItem { Header = "Add Slide Out (1.0s)" };
                sloVidMenu.Click += (s, ev) => ApplyTransitionPreset(clip, "SlideOut");
                transMenu.Items.Add(sloVidMenu);
                transMenu.Items.Add(new Separator());
                var clrTransVidMenu = new MenuItem { Header = "Clear Transitions on Clip" };
                clrTransVidMenu.Click += (s, ev) => ClearClipTransitions(clip);
                transMenu.Items.Add(clrTransVidMenu);
                menu.Items.Add(transMenu);

                var keyMenu = new MenuItem { Header = "Keyframes" };
                var addKVol = new MenuItem { Header = "Add Volume Keyframe at Playhead" };
                // Volume keyframes for video use the generic method with "Volume", while the pan
                // keyframe uses the audio-specific method.
                addKVol.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Volume");
                keyMenu.Items.Add(addKVol);
                var addKPan = new MenuItem { Header = "Add Audio Pan Keyframe at Playhead" };
                addKPan.Click += (s, ev) => AddAudioPanKeyframeAtPlayhead(clip);
                keyMenu.Items.Add(addKPan);
                var addKPos = new MenuItem { Header = "Add Position Keyframe at Playhead" };
                addKPos.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Position");
                keyMenu.Items.Add(addKPos);
                var addKScale = new MenuItem { Header = "Add Scale Keyframe at Playhead" };
                addKScale.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Scale");
                keyMenu.Items.Add(addKScale);
                var addKRot = new MenuItem { Header = "Add Rotation Keyframe at Playhead" };
                addKRot.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Rotation");
                keyMenu.Items.Add(addKRot);
                var addKOp = new MenuItem { Header = "Add Opacity Keyframe at Playhead" };
                addKOp.Click += (s, ev) => AddKeyframeAtPlayhead(clip, "Opacity");
                keyMenu.Items.Add(addKOp);
                keyMenu.Items.Add(new Separator());
                var clrKeys = new MenuItem { Header = "Clear All Keyframes on Clip" };
                clrKeys.Click += (s, ev) => ClearClipKeyframes(clip);
                keyMenu.Items.Add(clrKeys);
                menu.Items.Add(keyMenu);

                menu.Items.Add(new Separator());

                var cutItem = new MenuItem { Header = "Cut", InputGestureText = "Ctrl+X" };
                cutItem.Click += (s, ev) => CutSelectedClips();
                menu.Items.Add(cutItem);

                var copyItem = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
                copyItem.Click += (s, ev) => CopySelectedClips();
                menu.Items.Add(copyItem);

                // The paste item follows the same clipboard rule as the other layouts.
                var pasteItem = new MenuItem { Header = "Paste", InputGestureText = "Ctrl+V", IsEnabled = _clipboardClip != null || _clipboardClips.Count > 0 };
                pasteItem.Click += (s, ev) => PasteClips();
                menu.Items.Add(pasteItem);

                var dupItem = new MenuItem { Header = "Duplicate Clip", InputGestureText = "Ctrl+D" };
                dupItem.Click += (s, ev) => DuplicateClip(clip);
                menu.Items.Add(dupItem);

                menu.Items.Add(new Separator());

                var enableItem = new MenuItem { Header = "Enable / Disable Clip", InputGestureText = "D", IsCheckable = true, IsChecked = clip.IsEnabled };
                enableItem.Click += (s, ev) => ToggleClipEnable(clip);
                menu.Items.Add(enableItem);

                // The grouping item comes before the compound-clip item in this layout.
                if (IsClipInActiveGroup(clip))
                {
                    var ungroupItem = new MenuItem { Header = "Ungroup Clips", InputGestureText = "Ctrl+Shift+G" };
                    ungroupItem.Click += (s, ev) => UngroupSelectedClips();
                    menu.Items.Add(ungroupItem);
                }
                else if (_selectedClips.Count > 1)
                {
                    var groupItem = new MenuItem { Header = "Group Selected Clips", InputGestureText = "Ctrl+G" };
                    groupItem.Click += (s, ev) => GroupSelectedClips();
                    menu.Items.Add(groupItem);
                }

                // --- Nested Compound Clip Editing ---
                if (clip.CompoundClips != null && clip.CompoundClips.Count > 0)
                {
                    // A clip with a non-empty CompoundClips list offers Decompose, and a null or
                    // empty list offers Create. Both handlers receive no clip argument.
                    var decomposeItem = new MenuItem { Header = "Decompose Compound Clip" };
                    decomposeItem.Click += (s, ev) => DecomposeCompoundClip_Click(this, new RoutedEventArgs());
                    menu.Items.Add(decomposeItem);
                }
                else
                {
                    var createCompoundItem = new MenuItem { Header = "Create Compound Clip" };
                    createCompoundItem.Click += (s, ev) => CreateCompoundClip_Click(this, new RoutedEventArgs());
                    menu.Items.Add(createCompoundItem);
                }

                // Select All is offered only in the video layout.
                var selectAllItem = new MenuItem { Header = "Select All Clips", InputGestureText = "Ctrl+A" };
                selectAllItem.Click += (s, ev) => SelectAllClips();
                menu.Items.Add(selectAllItem);
                menu.Items.Add(new Separator());

                var moveVidTrackMenu = new MenuItem { Header = "Move to Track" };
                // Video clips can move only to tracks GetTracksOfSameType returns for their track
                // name.
                var targetVidTracks = GetTracksOfSameType(clip.Track);
                foreach (var tName in targetVidTracks)
                {
                    if (tName != clip.Track)
                    {
                        var menuItem = new MenuItem { Header = GetTrackDisplayName(tName) };
                        string capturedTrack = tName;
                        menuItem.Click += (s, ev) => MoveClipToTrack(clip, capturedTrack);
                        moveVidTrackMenu.Items.Add(menuItem);
                    }
                }
                if (moveVidTrackMenu.Items.Count == 0)
                {
                    // The placeholder names video tracks. It appears when every returned track is
                    // the clip's own track.
                    moveVidTrackMenu.Items.Add(new MenuItem { Header = "(No other video tracks)", IsEnabled = false });
                }
                menu.Items.Add(moveVidTrackMenu);

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete", InputGestureText = "Del" };
                deleteItem.Click += (s, ev) => DeleteSelectedClips();
                menu.Items.Add(deleteItem);

                var rippleDeleteItem = new MenuItem { Header = "Ripple Delete", InputGestureText = "Shift+Del" };
                // As in the other layouts, Ripple Delete is the last entry.
                rippleDeleteItem.Click += (s, ev) => DeleteSelectedClips(ripple: true);
                menu.Items.Add(rippleDeleteItem);
            }

            // All four branches reach this return, so the method always returns a non-null menu,
            // even when its Style is null.
            return menu;
        }
    }
}
