/*
 * Connects the timeline, properties panel and preview area. Selecting a clip or editing its
 * properties moves the playhead, reloads panels, reapplies filters and text overlays, and
 * recomputes every audio level. A level is clip volume (or its Volume keyframes) times a fade
 * factor, times the track and master dB faders converted to linear gain, times the preview's
 * MasterVolumeFactor, clamped to 0..1. The _audioPlayerPool, _audioClipsCache, _lastAudioClip and
 * _audioPlayingStates dictionaries share player keys such as "A1" or "V1_FX". Compound clips are
 * resolved at one time or flattened into timeline-relative clones. Missing media paths are
 * repaired on project load, with an optional folder prompt.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using PeltaTix.Services;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        /// <summary>
        /// Picks the clip whose filters the preview should show. The selected clip wins only if it
        /// is on a V or P track, the playhead lies within its bounds, it is enabled, and its track
        /// is not hidden. Otherwise each enabled clip in _trackClipsCache under a V or P key is a
        /// candidate. Candidates are sorted by track name, descending and case-insensitive, so V1,
        /// V2 and P1 order as V2, V1, P1. The first candidate with an active filter or colour is
        /// returned, else the first in that order. The result is null when there is no candidate.
        /// </summary>
        private TimelineClip? GetActiveVisualClipForFilters(TimelineContainerControl? timeline, double playheadSeconds)
        {
            // Always prioritize the manually selected clip if it's on a video track
            if (timeline?.SelectedClip is TimelineClip selectedClip)
            {
                // Only the first letter of the track name decides whether a clip counts as visual
                // here.
                if (selectedClip.Track.StartsWith("V") || selectedClip.Track.StartsWith("P"))
                {
                    // Both bounds are inclusive, so a clip from 10s lasting 5s still matches at
                    // exactly 15s.
                    if (playheadSeconds >= selectedClip.StartSeconds && playheadSeconds <= selectedClip.StartSeconds + selectedClip.DurationSeconds)
                    {
                        if (selectedClip.IsEnabled && !timeline.IsTrackHidden(selectedClip.Track))
                        {
                            return selectedClip;
                        }
                    }
                }
            }

            // The cache entries are taken as they stand; the playhead is not checked against these
            // clips.
            var activeClips = new List<TimelineClip>();
            foreach (var kvp in _trackClipsCache)
            {
                var clip = kvp.Value;
                // The filter tests the dictionary key, not clip.Track, and skips null entries.
                if (clip != null && (kvp.Key.StartsWith("V") || kvp.Key.StartsWith("P")) && clip.IsEnabled)
                {
                    activeClips.Add(clip);
                }
            }

            // Nothing visual is enabled, so there is no clip to attach filters to.
            if (activeClips.Count == 0) return null;

            // Track priority descending (V2 is above V1, PiP above V2)
            activeClips.Sort((a, b) => string.Compare(b.Track, a.Track, StringComparison.OrdinalIgnoreCase));

            // Find top-most clip that has an active color filter or FX effect
            foreach (var clip in activeClips)
            {
                // The first hit in sort order wins, so a filtered lower track beats an unfiltered
                // higher one.
                if (TimelineContainerControl.HasActiveFilterOrColor(clip))
                {
                    return clip;
                }
            }

            // If no active clip has FX/filters, default to the top-most visual clip
            // This allows adding a NEW effect to an untouched clip!
            return activeClips[0];
        }

        /// <summary>
        /// Runs when the timeline selection changes; clip is null on deselect, and the null still
        /// flows into LoadClipProperties, SetSelectedClip and ApplyClipFilters. The playhead move
        /// must come first, because every later call reads innerTimeline.PlayheadSeconds.
        /// </summary>
        private void Timeline_SelectedClipChanged(object? sender, TimelineClip? clip)
        {
            var innerTimeline = TimelineTool?.InnerTimelineControl;

            // Snap timeline playhead to the first frame of the newly selected clip (frame-perfect trim/splice syncing)
            // but only if the playhead is not already within the clip's boundaries (so we don't reset manual moves inside the clip)
            if (clip != null && innerTimeline != null)
            {
                // Unlike GetActiveVisualClipForFilters, the end bound here is exclusive, so a
                // playhead at exactly start+duration counts as outside.
                double currentChecked = innerTimeline.PlayheadSeconds;
                // Example: a clip at 10s lasting 0.6s gets the playhead at 10 + min(0.5, 0.3) =
                // 10.3s. A 4s clip gets 10.5s. A playhead already at 11s inside the 4s clip is
                // left alone.
                if (currentChecked < clip.StartSeconds || currentChecked >= (clip.StartSeconds + clip.DurationSeconds))
                {
                    innerTimeline.SetPlayheadSeconds(clip.StartSeconds + Math.Min(0.5, clip.DurationSeconds / 2.0));
                }
            }

            // Loads the properties panel from the clip, then refreshes the mixer so its faders
            // match the new selection.
            PropertiesPanel?.LoadClipProperties(clip);
            PropertiesPanel?.UpdateAudioMixerUI();

            // Display transform handles for Text clips
            if (clip != null && (clip.Track.StartsWith("T") || clip.IsAnimatedText))
            {
                // Falls back to the clip's own start when no timeline is available.
                PreviewArea?.SetTextOverlay(clip, innerTimeline?.PlayheadSeconds ?? clip.StartSeconds);
            }

            PreviewArea?.SetSelectedClip(clip);

            // Apply filters/FX to the selected clip (or the clip currently under the playhead)
            double playhead = innerTimeline?.PlayheadSeconds ?? 0.0;
            // Filters are applied before the forced render, so the refreshed frame already shows
            // them.
            PreviewArea?.ApplyClipFilters(clip, playhead);
            PreviewArea?.ForceRefreshRender();

            // If not playing, seek to current playhead to show the selected clip frame
            if (PreviewArea != null && !PreviewArea.IsPlaying)
            {
                // Clips whose name starts with "Recording" skip the preview seek; while playing,
                // no seek is made at all.
                if (clip == null || !clip.Name.StartsWith("Recording"))
                {
                    UpdateLivePreviewAtPlayhead();
                }
            }
        }

        /// <summary>
        /// Replays the playhead-moved handler at the current position so the preview frame matches
        /// the timeline. Does nothing when no inner timeline exists.
        /// </summary>
        public void UpdateLivePreviewAtPlayhead()
        {
            var innerTimeline = TimelineTool?.InnerTimelineControl;
            if (innerTimeline != null)
            {
                Timeline_PlayheadMoved(this, innerTimeline.PlayheadSeconds);
            }
        }

        /// <summary>
        /// Recomputes player levels first, then redraws the mixer, so the mixer reads the updated
        /// state.
        /// </summary>
        private void Timeline_TrackAudioChanged()
        {
            UpdateLivePlaybackAudio();
            PropertiesPanel?.UpdateAudioMixerUI();
        }

        /// <summary>
        /// Makes two passes at the current playhead. The first covers the fixed tracks V1, V2 and
        /// P1 and hands each clip's level and balance to PreviewArea.UpdateTrackAudioLevel. The
        /// second covers pooled MediaPlayer entries that have a clip in _audioClipsCache and sets
        /// their Volume and Balance directly. Pooled players without a cached clip are left
        /// unchanged. Returns early without a timeline.
        /// </summary>
        public void UpdateLivePlaybackAudio()
        {
            var innerTimeline = TimelineTool?.InnerTimelineControl;
            if (innerTimeline == null) return;

            double currentSec = innerTimeline.PlayheadSeconds;
            
            // Read common master audio properties
            double masterVol = innerTimeline.MasterVolumeDb;
            // Converts decibels to linear gain as 10^(dB/20): 0 dB gives 1.0, -6 dB about 0.50, +6
            // dB about 2.0. The later clamp caps the result at 1.0.
            double masterGain = Math.Pow(10.0, masterVol / 20.0);
            double masterBalance = innerTimeline.MasterBalance;
            bool masterMuted = innerTimeline.MasterMuted;
            // Solo is checked once per call; if any track is soloed, every non-solo track is
            // silenced in both passes.
            bool hasSolo = innerTimeline.HasAnySoloTrack();

            // Only these three names are visited in this pass; a track with no clip under the
            // playhead is skipped without touching its level.
            string[] trackNames = new[] { "V1", "V2", "P1" };
            foreach (var tName in trackNames)
            {
                var clip = innerTimeline.GetClipAt(tName, currentSec);
                if (clip == null) continue;

                bool hasFx = Helpers.AudioEffectsEngine.HasActiveAudioEffects(clip);

                double trackVol = innerTimeline.GetTrackVolume(tName);
                double trackGain = Math.Pow(10.0, trackVol / 20.0);
                double trackBalance = innerTimeline.GetTrackBalance(tName);

                // Evaluate clip volume pan at playhead time for video playback
                double localTime = currentSec - clip.StartSeconds;
                // When a Volume keyframe exists, the level is interpolated at clip-local time,
                // with clip.Volume as the fallback; otherwise the static percent is used.
                double clipVolumePercent = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume")
                    ? clip.GetInterpolatedValue(localTime, "Volume", clip.Volume)
                    : clip.Volume;

                double clipAudioPan = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "AudioPan")
                    ? clip.GetInterpolatedValue(localTime, "AudioPan", clip.AudioPan)
                    : clip.AudioPan;

                // Fade factor
                double fadeFactor = 1.0;
                // Fade example: a 2s fade-in at 0.5s into the clip gives 0.25. A 1s fade-out with
                // 0.4s left gives 0.4. Both apply near the edges of a short clip and multiply.
                // Fades of 0.01s or less are ignored.
                double localT = currentSec - clip.StartSeconds;
                double remainingT = (clip.StartSeconds + clip.DurationSeconds) - currentSec;
                if (clip.FadeInDuration > 0.01 && localT < clip.FadeInDuration)
                    fadeFactor *= Math.Max(0, Math.Min(1, localT / clip.FadeInDuration));
                if (clip.FadeOutDuration > 0.01 && remainingT < clip.FadeOutDuration)
                    fadeFactor *= Math.Max(0, Math.Min(1, remainingT / clip.FadeOutDuration));

                // Balance
                double propagatedBalance = Math.Clamp((trackBalance + clipAudioPan + masterBalance) / 100.0, -1.0, 1.0);

                // Clip.IsMuted is not read in this pass; the pooled-player pass below does read
                // it.
                bool shouldMute = masterMuted || innerTimeline.IsTrackMuted(tName) || !clip.IsEnabled;
                
                // ReloadProcessedAudio plays the effected audio on a pooled player keyed track
                // plus "_FX". The media element's own track is silenced, but only once the
                // processed file exists on disk, so the two are not heard together.
                if (hasFx)
                {
                    // When a processed FX audio file exists, mute the media element's own audio
                    string tempFxPath = Helpers.AudioEffectsEngine.GetProcessedAudioPath(clip);
                    if (!string.IsNullOrEmpty(tempFxPath) && File.Exists(tempFxPath))
                    {
                        shouldMute = true;
                    }
                }

                // Soloing any track silences every track that is not itself soloed.
                if (hasSolo && !innerTimeline.IsTrackSolo(tName))
                {
                    shouldMute = true;
                }

                // Example: Volume 80, no fade, track 0 dB, master -6 dB and factor 1 give 0.8 × 1
                // × 1 × 0.501 ≈ 0.40.
                double playerVol = shouldMute ? 0.0 : Math.Clamp((clipVolumePercent / 100.0) * fadeFactor * trackGain * masterGain * (PreviewArea?.MasterVolumeFactor ?? 1.0), 0.0, 1.0);

                // Balance is passed as -1..1 alongside the volume for this track's player.
                PreviewArea?.UpdateTrackAudioLevel(tName, playerVol, propagatedBalance);
            }

            // Update player pool for AX (standalone) or V1_FX/V2_FX immediately, reacting instantly to fader changes!
            foreach (var kvp in _audioPlayerPool)
            {
                // Keys are "A…" track names for standalone audio or "V1_FX"-style names for
                // processed video audio.
                string trackKey = kvp.Key;
                MediaPlayer player = kvp.Value;

                // The clip is looked up by the same key as the player; players with no cached clip
                // are skipped.
                TimelineClip? activeClip = _audioClipsCache.TryGetValue(trackKey, out var c) ? c : null;
                if (activeClip != null)
                {
                    // Faders, mute and solo are read from the clip's real track, so a "V1_FX"
                    // player follows V1. If Track is null, the pool key itself is used.
                    string actualTrackName = activeClip.Track ?? trackKey;
                    double trackVol = innerTimeline.GetTrackVolume(actualTrackName);
                    double trackGain = Math.Pow(10.0, trackVol / 20.0);
                    double trackBalance = innerTimeline.GetTrackBalance(actualTrackName);

                    // Dynamic Keyframe check
                    double localT = currentSec - activeClip.StartSeconds;
                    double clipVolumePercent = activeClip.Keyframes != null && activeClip.Keyframes.Any(k => k.Property == "Volume")
                        ? activeClip.GetInterpolatedValue(localT, "Volume", activeClip.Volume)
                        : activeClip.Volume;

                    double clipAudioPan = activeClip.Keyframes != null && activeClip.Keyframes.Any(k => k.Property == "AudioPan")
                        ? activeClip.GetInterpolatedValue(localT, "AudioPan", activeClip.AudioPan)
                        : activeClip.AudioPan;

                    double fadeFactor = 1.0;
                    double localTime = currentSec - activeClip.StartSeconds;
                    double remainingTime = (activeClip.StartSeconds + activeClip.DurationSeconds) - currentSec;
                    if (activeClip.FadeInDuration > 0.01 && localTime < activeClip.FadeInDuration)
                    {
                        fadeFactor *= Math.Max(0, Math.Min(1, localTime / activeClip.FadeInDuration));
                    }
                    if (activeClip.FadeOutDuration > 0.01 && remainingTime < activeClip.FadeOutDuration)
                    {
                        fadeFactor *= Math.Max(0, Math.Min(1, remainingTime / activeClip.FadeOutDuration));
                    }

                    // Track, clip and master balance are percentages summed, then divided by 100
                    // and clamped. Example: 30 + 50 + 40 = 120, which gives 1.2 and is clamped to
                    // 1.0, fully right.
                    double propagatedBalance = Math.Clamp((trackBalance + clipAudioPan + masterBalance) / 100.0, -1.0, 1.0);
                    // No processed-file test here, since this player is the one that plays the
                    // processed or standalone audio.
                    bool shouldMute = masterMuted || innerTimeline.IsTrackMuted(actualTrackName) || !activeClip.IsEnabled || activeClip.IsMuted;
                    if (hasSolo && !innerTimeline.IsTrackSolo(actualTrackName))
                    {
                        shouldMute = true;
                    }

                    // Same product as the first pass, written straight to the MediaPlayer so fader
                    // moves take effect at once.
                    player.Volume = shouldMute ? 0.0 : Math.Clamp((clipVolumePercent / 100.0) * fadeFactor * trackGain * masterGain * (PreviewArea?.MasterVolumeFactor ?? 1.0), 0.0, 1.0);
                    player.Balance = propagatedBalance;
                }
            }
        }

        /// <summary>
        /// Called after a clip's audio effects change. Visual tracks use the pool key track plus
        /// "_FX"; other tracks use the track name. With no effects left, it either stops the FX
        /// player or reopens a standalone player on the original file. With effects, it makes sure
        /// a pooled player exists and opens the processed file, falling back to the original.
        /// Position and play or pause state are kept across the reopen. Every path ends in
        /// UpdateLivePlaybackAudio so the player gets its correct level.
        /// </summary>
        public void ReloadProcessedAudio(TimelineClip clip)
        {
            var innerTimeline = TimelineTool?.InnerTimelineControl;
            if (innerTimeline == null) return;

            // Determine pooled player key
            string key = clip.Track;
            // Example: "V1" becomes "V1_FX" and "P1" becomes "P1_FX", while "A2" stays "A2".
            if (key.StartsWith("V") || key.StartsWith("P"))
            {
                key += "_FX";
            }

            if (!AudioEffectsEngine.HasActiveAudioEffects(clip))
            {
                // Back to normal file! Revert MediaPlayer to original file or stop the FX player
                if (key.EndsWith("_FX") && _audioPlayerPool.TryGetValue(key, out var tempFxPlayer))
                {
                    // Stop the FX player since no effects remain
                    tempFxPlayer.Stop();
                    // Clearing the last clip and the playing flag marks this FX slot as idle.
                    _lastAudioClip[key] = null;
                    _audioPlayingStates[key] = false;
                }
                else if (_audioPlayerPool.TryGetValue(key, out var normalPlayer) && !string.IsNullOrEmpty(clip.FilePath) && File.Exists(clip.FilePath))
                {
                    // Standalone audio clip reverted to original
                    var currentPos = normalPlayer.Position;
                    // Position and play state are captured before Open, so the reopened file
                    // resumes at the same point and in the same state.
                    bool isActivelyPlaying = _audioPlayingStates.TryGetValue(key, out var playing) && playing;
                    normalPlayer.Open(new Uri(clip.FilePath));
                    normalPlayer.Position = currentPos;
                    if (isActivelyPlaying)
                    {
                        normalPlayer.Play();
                    }
                    else
                    {
                        normalPlayer.Pause();
                    }
                    // Records which clip this pooled player now holds.
                    _lastAudioClip[key] = clip;
                }

                UpdateLivePlaybackAudio();
                return;
            }

            // Creates the player on first use and registers matching entries in all three
            // dictionaries, so later lookups by this key succeed.
            if (!_audioPlayerPool.TryGetValue(key, out var player))
            {
                player = new MediaPlayer();
                player.MediaFailed += (s2, e2) => { return; };
                _audioPlayerPool[key] = player;
                // A new player starts with no clip assigned and not playing.
                _lastAudioClip[key] = null;
                _audioPlayingStates[key] = false;
            }

            // Verify and open processed WAV
            string procPath = AudioEffectsEngine.GetProcessedAudioPath(clip);
            // If the processed file is missing, the clip's original file is opened instead.
            string pathToOpen = (!string.IsNullOrEmpty(procPath) && File.Exists(procPath)) ? procPath : clip.FilePath;

            // When neither file exists, the player stays pooled but nothing is opened.
            if (!string.IsNullOrEmpty(pathToOpen) && File.Exists(pathToOpen))
            {
                var currentPos = player.Position;
                // Read before Open replaces the media, so the play state can be restored
                // afterwards.
                bool isActivelyPlaying = _audioPlayingStates.TryGetValue(key, out var playing) && playing;

                player.Open(new Uri(pathToOpen));
                player.Position = currentPos;
                if (isActivelyPlaying)
                {
                    player.Play();
                }
                else
                {
                    player.Pause();
                }
                // Recorded only when a file was actually opened.
                _lastAudioClip[key] = clip;
            }

            // Applies current faders, mute and solo to the player that was just opened.
            UpdateLivePlaybackAudio();
        }

        /// <summary>
        /// Runs after any edit in the properties panel. It reapplies filters at the playhead,
        /// refreshes text overlays and labels for text clips, and pushes speed and volume to the
        /// matching players. It then redraws the timeline and pushes an undo state. Every edit
        /// therefore creates one undo entry. Balance is not updated here.
        /// </summary>
        private void PropertiesPanel_ClipPropertyChanged(object? sender, TimelineClip clip)
        {
            var innerTimeline = TimelineTool?.InnerTimelineControl;
            
            // Get playhead time to read correct interpolated Transform parameters
            double playhead = innerTimeline?.PlayheadSeconds ?? 0.0;
            
            // Pass the updated clip properties and the current playhead to real-time preview filter rendering
            PreviewArea?.ApplyClipFilters(clip, playhead);

            // Pass text overlay when Text clip properties change
            if (clip.Track.StartsWith("T") || clip.IsAnimatedText)
            {
                // Text clips also refresh their timeline label and the preview's transform box so
                // edits show at once.
                PreviewArea?.SetTextOverlay(clip, playhead);
                innerTimeline?.UpdateClipVisualLabel(clip);
                PreviewArea?.UpdateTransformBoundingBox();
            }

            // Apply clip speed to the preview player
            if (PreviewArea?.Player != null)
            {
                // Applied to the main preview player for every clip, including audio-track clips.
                PreviewArea.Player.SpeedRatio = clip.Speed;
            }

            // Enforce real-time Mute toggling and volume on audio player
            var innerTimelineCheck = TimelineTool?.InnerTimelineControl;
            // Level: clip percent (or Volume keyframe) / 100, times track and master gain, times
            // the preview factor. Without a timeline the fader term is 1.0.
            double currentSec = innerTimelineCheck?.PlayheadSeconds ?? 0.0;
            // The clip's level as playback sets it: its volume or Volume keyframe, the track and
            // master faders, and the preview's output gain.
            double volume = ((clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume")
                    ? clip.GetInterpolatedValue(currentSec - clip.StartSeconds, "Volume", clip.Volume)
                    : clip.Volume) / 100.0)
                * (innerTimelineCheck != null ? Math.Pow(10.0, innerTimelineCheck.GetTrackVolume(clip.Track) / 20.0) * Math.Pow(10.0, innerTimelineCheck.MasterVolumeDb / 20.0) : 1.0)
                * (PreviewArea?.MasterVolumeFactor ?? 1.0);
            
            // Pooled players are looked up by the plain track name here, so "_FX" players are not
            // adjusted by this handler.
            if (clip.Track.StartsWith("A") && _audioPlayerPool.TryGetValue(clip.Track, out var player))
            {
                // Without a timeline, muted stays false.
                bool muted = innerTimelineCheck != null && (innerTimelineCheck.MasterMuted || innerTimelineCheck.IsTrackMuted(clip.Track) || !clip.IsEnabled || clip.IsMuted || (innerTimelineCheck.HasAnySoloTrack() && !innerTimelineCheck.IsTrackSolo(clip.Track)));
                double fadeFactor = 1.0;
                double localTime = currentSec - clip.StartSeconds;
                double remainingTime = (clip.StartSeconds + clip.DurationSeconds) - currentSec;
                
                // Fades here apply for any length above 0, where UpdateLivePlaybackAudio uses a
                // 0.01s threshold.
                if (clip.FadeInDuration > 0 && localTime < clip.FadeInDuration)
                    fadeFactor *= Math.Max(0.0, Math.Min(1.0, localTime / clip.FadeInDuration));
                if (clip.FadeOutDuration > 0 && remainingTime < clip.FadeOutDuration)
                    fadeFactor *= Math.Max(0.0, Math.Min(1.0, remainingTime / clip.FadeOutDuration));
                    
                // Speed is set with volume so the pooled audio keeps pace with the edited clip.
                player.Volume = muted ? 0.0 : Math.Clamp(volume * fadeFactor, 0.0, 1.0);
                player.SpeedRatio = clip.Speed;
            }
            // Mute volume & muted clips on video portions of MediaElement
            else if (clip.Track.StartsWith("V") && PreviewArea != null)
            {
                // Video clips are muted when a processed FX file exists, matching the first pass
                // of UpdateLivePlaybackAudio. Clip.IsMuted is not part of this test.
                bool muted = (innerTimelineCheck != null && (innerTimelineCheck.MasterMuted || innerTimelineCheck.IsTrackMuted(clip.Track) || !clip.IsEnabled || (innerTimelineCheck.HasAnySoloTrack() && !innerTimelineCheck.IsTrackSolo(clip.Track))))
                    || (Helpers.AudioEffectsEngine.HasActiveAudioEffects(clip) && File.Exists(Helpers.AudioEffectsEngine.GetProcessedAudioPath(clip)));
                double fadeFactor = 1.0;
                double localTime = currentSec - clip.StartSeconds;
                double remainingTime = (clip.StartSeconds + clip.DurationSeconds) - currentSec;
                
                if (clip.FadeInDuration > 0 && localTime < clip.FadeInDuration)
                    fadeFactor *= Math.Max(0.0, Math.Min(1.0, localTime / clip.FadeInDuration));
                if (clip.FadeOutDuration > 0 && remainingTime < clip.FadeOutDuration)
                    fadeFactor *= Math.Max(0.0, Math.Min(1.0, remainingTime / clip.FadeOutDuration));
                    
                // Adjust individual track player
                var trackMedia = PreviewArea.GetTrackPlayer(clip.Track);
                // GetTrackPlayer may return null for a track with no player; then only the main
                // player is adjusted.
                if (trackMedia != null)
                {
                    trackMedia.Volume = muted ? 0.0 : Math.Clamp(volume * fadeFactor, 0.0, 1.0);
                }
                
                // Also adjust the main preview player
                if (PreviewArea.Player != null)
                {
                    // The main preview player receives the same level as the track player.
                    PreviewArea.Player.Volume = muted ? 0.0 : Math.Clamp(volume * fadeFactor, 0.0, 1.0);
                }

                // Apply video speed to matching MediaElements
                if (trackMedia != null)
                {
                    // Speed goes to both the track's player and the main player so they stay in
                    // step.
                    trackMedia.SpeedRatio = clip.Speed;
                }
                if (PreviewArea.Player != null)
                {
                    PreviewArea.Player.SpeedRatio = clip.Speed;
                }
            }

            // Update clip visual length/speed on timeline
            TimelineTool?.InnerTimelineControl?.RedrawClips();

            // Save state for Undo
            PushUndoState();
        }

        /// <summary>
        /// Returns the clip to preview at a time, with compound clips resolved to their inner clip.
        /// A V2 clip wins at once. Otherwise the first V1 clip in list order is used. Failing both,
        /// the first enabled clip on any visible track is used, whatever its track letter. Disabled
        /// clips and hidden tracks are skipped throughout. The result is null with no timeline or
        /// no match.
        /// </summary>
        private TimelineClip? GetClipAtTime(double seconds)
        {
            var innerTimeline = TimelineTool?.InnerTimelineControl;
            if (innerTimeline == null) return null;

            var clips = innerTimeline.ClipsList;
            TimelineClip? primaryClip = null;

            // Iterative loops (fastest)
            for (int i = 0; i < clips.Count; i++)
            {
                var clip = clips[i];
                if (!clip.IsEnabled) continue;
                if (innerTimeline.IsTrackHidden(clip.Track)) continue;
                // Start is inclusive and end exclusive: a clip from 5s lasting 3s covers 5.0 up to
                // but not including 8.0.
                if (seconds < clip.StartSeconds || seconds >= clip.StartSeconds + clip.DurationSeconds) continue;

                // A V2 match stops the scan, because nothing can outrank it.
                if (clip.Track == "V2")
                {
                    primaryClip = clip;
                    break;
                }
                else if (clip.Track == "V1" && primaryClip == null)
                {
                    // Only the first V1 clip found is kept; a later V2 can still replace it.
                    primaryClip = clip;
                }
            }

            if (primaryClip == null)
            {
                // This fallback scan runs only when neither V1 nor V2 has a clip at this time.
                for (int i = 0; i < clips.Count; i++)
                {
                    var clip = clips[i];
                    if (!clip.IsEnabled) continue;
                    if (innerTimeline.IsTrackHidden(clip.Track)) continue;
                    if (seconds >= clip.StartSeconds && seconds < clip.StartSeconds + clip.DurationSeconds)
                    {
                        primaryClip = clip;
                        break;
                    }
                }
            }

            if (primaryClip != null)
            {
                // Compound clips are unwrapped before returning, so callers receive a playable
                // clip.
                return ResolveCompoundClip(primaryClip, seconds);
            }
            return null;
        }

        /// <summary>
        /// Finds the innermost enabled child under the time and returns a new clip mapped back to
        /// the outer timeline. The outer clip is returned as-is when it has no children or no child
        /// covers the time. Each level converts time with localT = (seconds - start) × speed and
        /// recurses with localT, since child start times are relative to their parent. Volume,
        /// opacity and scale multiply as percents; rotation adds; speed multiplies; durations
        /// divide by the parent speed. Properties not set below take whatever a new TimelineClip
        /// holds.
        /// </summary>
        private TimelineClip ResolveCompoundClip(TimelineClip clip, double seconds)
        {
            if (clip.CompoundClips == null || clip.CompoundClips.Count == 0)
            {
                return clip;
            }

            // Example: a compound at 10s with speed 2, at 13s, gives localT = 6. A child starting
            // at 4s lasting 4s matches. The result starts at 10 + 4/2 = 12s and lasts 2s.
            double localT = (seconds - clip.StartSeconds) * clip.Speed;
            TimelineClip? childClipAtLocalT = null;
            foreach (var child in clip.CompoundClips)
            {
                if (!child.IsEnabled) continue;
                if (localT >= child.StartSeconds && localT < child.StartSeconds + child.DurationSeconds)
                {
                    childClipAtLocalT = child;
                    break;
                }
            }

            // A gap between children resolves to the compound clip itself.
            if (childClipAtLocalT == null) return clip;

            // Recurses with localT as the time, so deeper nesting applies each level's speed in
            // turn.
            var resolved = ResolveCompoundClip(childClipAtLocalT, localT);
            return new TimelineClip
            {
                Name = resolved.Name,
                StartSeconds = clip.StartSeconds + (resolved.StartSeconds / clip.Speed),
                DurationSeconds = resolved.DurationSeconds / clip.Speed,
                SourceStartSeconds = resolved.SourceStartSeconds,
                FilePath = resolved.FilePath,
                Track = clip.Track,
                IsEnabled = resolved.IsEnabled,
                Volume = resolved.Volume * (clip.Volume / 100.0),
                Speed = resolved.Speed * clip.Speed,
                IsFreezeFrame = resolved.IsFreezeFrame,
                FreezeFrameTime = resolved.FreezeFrameTime,
                FadeInDuration = resolved.FadeInDuration / clip.Speed,
                FadeOutDuration = resolved.FadeOutDuration / clip.Speed,
                TransitionInType = resolved.TransitionInType,
                TransitionInDuration = resolved.TransitionInDuration / clip.Speed,
                TransitionOutType = resolved.TransitionOutType,
                TransitionOutDuration = resolved.TransitionOutDuration / clip.Speed,
                EffectName = resolved.EffectName == "None" ? clip.EffectName : resolved.EffectName,
                Opacity = resolved.Opacity * (clip.Opacity / 100.0),
                Scale = resolved.Scale * (clip.Scale / 100.0),
                Rotation = resolved.Rotation + clip.Rotation
            };
        }

        /// <summary>
        /// Returns clones of all enabled clips, recursively replacing each compound clip with its
        /// children mapped onto the parent's timeline. Disabled clips are dropped at every level,
        /// along with their whole subtree. The parent's transitions and fades move onto its
        /// earliest and latest child first. They are multiplied by the parent speed there, so the
        /// later division by that speed leaves them at the parent's own length.
        /// </summary>
        private List<TimelineClip> FlattenClips(IEnumerable<TimelineClip> clips)
        {
            var result = new List<TimelineClip>();

            foreach (var clip in clips)
            {
                if (!clip.IsEnabled) continue;

                if (clip.CompoundClips == null || clip.CompoundClips.Count == 0)
                {
                    result.Add(clip.Clone());
                }
                else
                {
                    // Flatten children locally relative to start of compound clip
                    var childFlatClips = FlattenClips(clip.CompoundClips);

                    // Transfer compound clip transitions to the outer boundaries of child clips before applying speed scale!
                    if (childFlatClips.Count > 0)
                    {
                        // Sorting copies references only; firstChild and lastChild are the same
                        // objects iterated below. They are clones from the recursive call, so
                        // setting them does not touch the project's clips.
                        var sortedFlatClips = childFlatClips.OrderBy(n => n.StartSeconds).ToList();
                        var firstChild = sortedFlatClips.First();
                        var lastChild = sortedFlatClips.Last();

                        // Transfer In
                        if (clip.TransitionInType != "None" && !string.IsNullOrWhiteSpace(clip.TransitionInType) && clip.TransitionInDuration > 0.01)
                        {
                            firstChild.TransitionInType = clip.TransitionInType;
                            firstChild.TransitionInDuration = clip.TransitionInDuration * clip.Speed; // Scale by speed BEFORE multiplying by parent speed
                        }
                        
                        // Transfer Out
                        if (clip.TransitionOutType != "None" && !string.IsNullOrWhiteSpace(clip.TransitionOutType) && clip.TransitionOutDuration > 0.01)
                        {
                            lastChild.TransitionOutType = clip.TransitionOutType;
                            lastChild.TransitionOutDuration = clip.TransitionOutDuration * clip.Speed;
                        }

                        // Transfer Fades
                        if (clip.FadeInDuration > 0.01)
                        {
                            // Example: a parent fade-in of 1s at speed 2 is stored as 2s here, and
                            // 2 / 2 gives 1s on the flattened clip.
                            firstChild.FadeInDuration = clip.FadeInDuration * clip.Speed;
                        }
                        if (clip.FadeOutDuration > 0.01)
                        {
                            lastChild.FadeOutDuration = clip.FadeOutDuration * clip.Speed;
                        }
                    }

                    // Each child is cloned again before being rescaled onto the parent's timeline.
                    foreach (var childClip in childFlatClips)
                    {
                        var flat = childClip.Clone();

                        // Speed scaling (Speed multiplier divides durations of flat child relative to timeline spacing)
                        flat.StartSeconds = clip.StartSeconds + (childClip.StartSeconds / clip.Speed);
                        // Example: a child at 4s lasting 6s inside a parent at 10s with speed 2
                        // becomes 10 + 4/2 = 12s, lasting 3s.
                        flat.DurationSeconds = childClip.DurationSeconds / clip.Speed;
                        // Audio and text children keep their own tracks; any other child takes the
                        // parent's track, so a V1 child inside a V2 compound lands on V2.
                        flat.OriginalDuration = childClip.OriginalDuration / clip.Speed;
                        // Transfer track assignment: preserve standalone AX/TX tracks so they resolve as custom tracks in the video compiler!
                        flat.Track = (childClip.Track.StartsWith("A", StringComparison.OrdinalIgnoreCase) || 
                                     childClip.Track.StartsWith("T", StringComparison.OrdinalIgnoreCase)) 
                                     ? childClip.Track 
                                     : clip.Track;

                        // Combined volume
                        flat.Volume = childClip.Volume * (clip.Volume / 100.0);

                        // Scale FadeIn and FadeOut inversely with flat speed
                        flat.FadeInDuration = childClip.FadeInDuration / clip.Speed;
                        // Uses the child's fade values, including any transferred from the parent
                        // above.
                        flat.FadeOutDuration = childClip.FadeOutDuration / clip.Speed;

                        // Scale Transitions durations inversely
                        flat.TransitionInDuration = childClip.TransitionInDuration / clip.Speed;
                        // Transition lengths shrink or grow with parent speed, like the fades.
                        flat.TransitionOutDuration = childClip.TransitionOutDuration / clip.Speed;

                        // Scale relative keyframe time offsets inversely
                        if (flat.Keyframes != null && clip.Speed != 1.0)
                        {
                            // Keyframe offsets are only rescaled when the parent speed differs
                            // from 1.0.
                            foreach (var kf in flat.Keyframes)
                            {
                                kf.TimeOffset /= clip.Speed;
                            }
                        }

                        // Inherit effects: if child has None, inherit compound clip effect!
                        if (flat.EffectName == "None")
                        {
                            // A child without its own effect takes the compound clip's effect.
                            flat.EffectName = clip.EffectName;
                        }

                        // Scale and opacity multiply as percents: 50 inside 80 gives 40. Rotation
                        // angles add.
                        flat.Scale = childClip.Scale * (clip.Scale / 100.0);
                        flat.Rotation = childClip.Rotation + clip.Rotation;
                        flat.Opacity = childClip.Opacity * (clip.Opacity / 100.0);
                        // Speeds multiply, so a 2× child inside a 1.5× parent plays at 3×.
                        flat.Speed = childClip.Speed * clip.Speed;

                        result.Add(flat);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pushes the current _mediaPaths list to the sidebar's media library.
        /// </summary>
        private void RefreshMediaLibrary()
        {
            ToolsSidebar?.SetMediaItems(_mediaPaths);
        }

        // ── Absolute Path Resolution Helpers ──
        private static IEnumerable<string> GetCommonMediaSearchRoots(string projectDir)
        {
            // Builds the folder search list in priority order. The project folder and its Media,
            // media, Assets and Footage subfolders come first, but only when the project folder
            // exists. The user's Videos, Pictures, Music, Desktop and profile folders follow.
            // ResolveMediaPath stops at the first root that holds a match, so this order decides
            // which duplicate wins.
            var roots = new List<string>();

            if (!string.IsNullOrEmpty(projectDir) && Directory.Exists(projectDir))
            {
                roots.Add(projectDir);
                roots.Add(Path.Combine(projectDir, "Media"));
                roots.Add(Path.Combine(projectDir, "media"));
                roots.Add(Path.Combine(projectDir, "Assets"));
                roots.Add(Path.Combine(projectDir, "Footage"));
            }

            // Errors while reading system folders are swallowed, leaving only the project roots.
            try
            {
                string[] sysRoots =
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                };

                foreach (var root in sysRoots)
                {
                    if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                    {
                        roots.Add(root);
                    }
                }
            }
            catch { }

            // Removes repeated paths by plain string comparison and drops subfolders that do not
            // exist.
            return roots.Distinct().Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// Locates a media file that may have moved. It tries the path as given, then the path
        /// relative to the project folder. For each search root in order, it checks the root
        /// itself, then all of the root's subfolders. The first hit wins; if nothing is found the
        /// original path comes back unchanged. Example: a missing absolute path to clip.mp4, with
        /// the project folder holding Media\clip.mp4, is found by the recursive search of the
        /// project folder.
        /// </summary>
        private static string ResolveMediaPath(string originalPath, string projectDir)
        {
            if (string.IsNullOrWhiteSpace(originalPath)) return originalPath;

            if (File.Exists(originalPath)) return originalPath;

            string filename = Path.GetFileName(originalPath);
            if (string.IsNullOrEmpty(filename)) return originalPath;

            // 1. Check project folder relative path (e.g. "Media\video.mp4")
            if (!string.IsNullOrEmpty(projectDir))
            {
                try
                {
                    // Path.Combine returns the second argument when it is rooted, so this step
                    // only helps relative paths.
                    string underProject = Path.Combine(projectDir, originalPath);
                    if (File.Exists(underProject))
                    {
                        return underProject;
                    }
                }
                catch { }
            }

            // 2. Check known media directories under Project Dir or the user's Videos/Pictures/Music/Desktop/profile folders
            var commonRoots = GetCommonMediaSearchRoots(projectDir);
            // The direct check runs before the recursive search for each root, so a file at the
            // root's top level beats a deeper copy.
            foreach (var root in commonRoots)
            {
                try
                {
                    // Direct flat folder check
                    string direct = Path.Combine(root, filename);
                    if (File.Exists(direct))
                    {
                        return direct;
                    }
                }
                catch { }

                // An unreadable subfolder makes the enumeration throw; the catch abandons that
                // root and moves to the next one.
                try
                {
                    // Recursive check through all subfolders
                    var match = Directory.EnumerateFiles(root, filename, SearchOption.AllDirectories)
                                        .Take(1)
                                        .FirstOrDefault();
                    if (match != null)
                    {
                        return match;
                    }
                }
                catch { }
            }

            // Callers detect failure with File.Exists on the result.
            return originalPath; // Return as-is if all resolutions failed
        }

        /// <summary>
        /// Resolves every media path in a loaded project against the project folder, which is empty
        /// when no project file path is given. If Timelines is non-null, only its clips are
        /// resolved and the top-level Clips list is skipped; otherwise the top-level Clips are
        /// resolved. A null MediaPaths stays null.
        /// </summary>
        private void ResolveAllMediaPaths(ProjectData projectData, string? projectFilePath, bool allowPrompt = true)
        {
            // An empty project folder skips the relative-path step in ResolveMediaPath, and the
            // project roots are then left out of the search.
            string projectDir = !string.IsNullOrEmpty(projectFilePath) ? (Path.GetDirectoryName(projectFilePath) ?? string.Empty) : string.Empty;

            // Resolve MediaPaths list
            projectData.MediaPaths = projectData.MediaPaths?.Select(p => ResolveMediaPath(p, projectDir)).ToList();

            // Resolve paths for clips inside all child Timelines
            if (projectData.Timelines != null)
            {
                foreach (var childTl in projectData.Timelines)
                {
                    if (childTl?.Clips != null)
                    {
                        foreach (var clipData in childTl.Clips)
                        {
                            if (clipData != null)
                            {
                                clipData.FilePath = ResolveMediaPath(clipData.FilePath, projectDir);
                            }
                        }
                    }
                }
            }
            else if (projectData.Clips != null)
            {
                foreach (var clipData in projectData.Clips)
                {
                    if (clipData != null)
                    {
                        clipData.FilePath = ResolveMediaPath(clipData.FilePath, projectDir);
                    }
                }
            }

            // Collect missing unique paths and prompt only if allowed
            var missing = new List<string>();
            if (projectData.MediaPaths != null)
            {
                // Only MediaPaths entries decide whether to prompt; a missing clip path alone does
                // not trigger relinking.
                missing.AddRange(projectData.MediaPaths.Where(p => !File.Exists(p)));
            }

            if (missing.Count > 0 && allowPrompt)
            {
                // With allowPrompt false, missing paths are left as they were resolved.
                RelinkMissingMedia(projectData, projectDir, missing);
            }
        }

        /// <summary>
        /// Asks the user for a folder holding the missing media, then re-resolves only paths that
        /// still do not exist. The dialog starts in the folder of the first non-blank missing path
        /// if that folder still exists, otherwise the project folder, otherwise the Desktop.
        /// Cancelling leaves the project unchanged.
        /// </summary>
        private void RelinkMissingMedia(ProjectData projectData, string? projectDir, List<string> missing)
        {
            string sampleMissing = missing.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? string.Empty;
            string suggestedDir;
            if (!string.IsNullOrEmpty(sampleMissing) && Directory.Exists(Path.GetDirectoryName(sampleMissing) ?? string.Empty))
            {
                // The Directory.Exists check above guarantees a directory name here.
                suggestedDir = Path.GetDirectoryName(sampleMissing)!;
            }
            else
            {
                suggestedDir = !string.IsNullOrEmpty(projectDir)
                    ? projectDir!
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Some media files could not be found.\nSelect the folder that contains the missing media so the project can be reconnected.",
                SelectedPath = suggestedDir,
                ShowNewFolderButton = false
            };

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The chosen folder is searched before the project folder and the common roots.
                string relinkRoot = folderDialog.SelectedPath;

                // Re-scan only for missing paths
                projectData.MediaPaths = projectData.MediaPaths?.Select(p =>
                    File.Exists(p) ? p : ResolveFromRelinkRoot(p, relinkRoot, projectDir)
                ).ToList();

                // Clip paths follow the same Timelines-then-Clips rule as ResolveAllMediaPaths.
                if (projectData.Timelines != null)
                {
                    foreach (var childTl in projectData.Timelines)
                    {
                        if (childTl?.Clips != null)
                        {
                            foreach (var clipData in childTl.Clips)
                            {
                                if (clipData != null && !File.Exists(clipData.FilePath))
                                {
                                    clipData.FilePath = ResolveFromRelinkRoot(clipData.FilePath, relinkRoot, projectDir);
                                }
                            }
                        }
                    }
                }
                else if (projectData.Clips != null)
                {
                    foreach (var clipData in projectData.Clips)
                    {
                        if (clipData != null && !File.Exists(clipData.FilePath))
                        {
                            clipData.FilePath = ResolveFromRelinkRoot(clipData.FilePath, relinkRoot, projectDir);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches the chosen folder for the file name, first at its top level, then in all
        /// subfolders, and falls back to ResolveMediaPath. A blank or already existing path is
        /// returned unchanged.
        /// </summary>
        private static string ResolveFromRelinkRoot(string originalPath, string relinkRoot, string? projectDir)
        {
            if (string.IsNullOrWhiteSpace(originalPath) || File.Exists(originalPath)) return originalPath;

            string filename = Path.GetFileName(originalPath);
            if (string.IsNullOrEmpty(filename)) return originalPath;

            try
            {
                string direct = Path.Combine(relinkRoot, filename);
                if (File.Exists(direct)) return direct;
            }
            catch { }

            try
            {
                var match = Directory.EnumerateFiles(relinkRoot, filename, SearchOption.AllDirectories)
                                    .Take(1)
                                    .FirstOrDefault();
                // The first match found is taken even if several subfolders hold a file with the
                // same name.
                if (match != null) return match;
            }
            catch { }

            // Fallback to common locations
            return ResolveMediaPath(originalPath, projectDir ?? string.Empty);
        }
    }
}
