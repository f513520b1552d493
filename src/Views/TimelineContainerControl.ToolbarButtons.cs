/*
 * Provides the timeline's toolbar, zoom and edit actions: ripple trims on either side of the
 * playhead, ripple delete with group expansion, gap closing, mirroring, an HD preview toggle and
 * live microphone voiceover recording. Most handlers first pick a target clip, which is the
 * current selection or else the clip under the playhead whose Track string sorts last among
 * unlocked tracks. Handlers that change clips call RaiseTimelineChanged before the change, then
 * RedrawClips, and report through the status line of the parent VideoEditorView. Voiceover
 * recording keeps its state in fields across two clicks. The first click creates the capture
 * device, the WAV writer and a placeholder clip, capture callbacks grow that placeholder on the UI
 * thread, and the second click tears everything down and hands the finished file to
 * AddMediaToTimelineAt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AForge.Video.DirectShow;
using Microsoft.Win32;
using PeltaTix.Services;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WinDrawingPoint = System.Drawing.PointF;


namespace PeltaTix.Views;
public partial class TimelineContainerControl
{
    /// <summary>
    /// Ripple-trims the part of a clip left of the playhead: the clip keeps its start, loses the
    /// trimmed length from its duration and skips that much source media, and later clips slide
    /// left. The selected clip is used only if the playhead lies strictly inside it and its track
    /// is unlocked.
    /// </summary>
    private void BtnToolbarDeleteLeft_Click(object sender, RoutedEventArgs e)
    {
        TimelineClip targetClip = null;
        if (_selectedClip != null && _playheadSeconds > _selectedClip.StartSeconds && _playheadSeconds < _selectedClip.StartSeconds + _selectedClip.DurationSeconds && !IsTrackLocked(_selectedClip.Track))
        {
            targetClip = _selectedClip;
        }
        else
        {
            // Strict comparisons mean a playhead sitting exactly on a clip edge matches nothing,
            // so the handler returns without changes.
            targetClip = _clips.Where(c => !IsTrackLocked(c.Track) && _playheadSeconds > c.StartSeconds && _playheadSeconds < c.StartSeconds + c.DurationSeconds)
                               .OrderByDescending(c => c.Track).FirstOrDefault();
        }
        if (targetClip == null) return;

        double playhead = _playheadSeconds;
        double start = targetClip.StartSeconds;
        double end = start + targetClip.DurationSeconds;

        if (playhead > start && playhead < end)
        {
            RaiseTimelineChanged();
            // Example: a clip starting at 10 s, lasting 8 s, at speed 2, with the playhead at 13
            // s. Delta is 3, the duration becomes 5, and SourceStartSeconds advances by 6, because
            // three timeline seconds at speed 2 cover six source seconds.
            double delta = playhead - start;
            targetClip.StartSeconds = start;
            targetClip.DurationSeconds -= delta;
            targetClip.SourceStartSeconds += delta * targetClip.Speed;

            // Shifts clips on every track that start at or after the playhead, clamped at zero.
            // ToList snapshots the query so positions can change while looping.
            foreach (var other in _clips.Where(c => c != targetClip && c.StartSeconds >= playhead).ToList())
            {
                other.StartSeconds = Math.Max(0, other.StartSeconds - delta);
            }
            // The retained portion now begins at the clip's start, so the playhead moves there.
            SetPlayheadSeconds(start);
            RedrawClips();
            var videoEditor = FindParent<VideoEditorView>(this);
            videoEditor?.PropertiesPanel?.SetStatusMessage("Ripple cut left of playhead executed.");
        }
    }

    /// <summary>
    /// Ripple-trims the tail right of the playhead. Start and source offset stay put, only the
    /// duration shrinks, and clips that began at or after the old end move left. Example: clip
    /// 10–18 s, playhead 13 s: delta is 5, the duration becomes 3, and a clip at 20 s moves to 15
    /// s.
    /// </summary>
    private void BtnToolbarDeleteRight_Click(object sender, RoutedEventArgs e)
    {
        TimelineClip targetClip = null;
        if (_selectedClip != null && _playheadSeconds > _selectedClip.StartSeconds && _playheadSeconds < _selectedClip.StartSeconds + _selectedClip.DurationSeconds && !IsTrackLocked(_selectedClip.Track))
        {
            targetClip = _selectedClip;
        }
        else
        {
            targetClip = _clips.Where(c => !IsTrackLocked(c.Track) && _playheadSeconds > c.StartSeconds && _playheadSeconds < c.StartSeconds + c.DurationSeconds)
                               .OrderByDescending(c => c.Track).FirstOrDefault();
        }
        if (targetClip == null) return;

        double playhead = _playheadSeconds;
        double start = targetClip.StartSeconds;
        double end = start + targetClip.DurationSeconds;

        if (playhead > start && playhead < end)
        {
            RaiseTimelineChanged();
            double delta = end - playhead;
            targetClip.DurationSeconds -= delta;

            // Uses the old end, which is computed before the duration changed. Clips on all tracks
            // are shifted, and the trimmed clip itself is excluded because it starts before end.
            foreach (var other in _clips.Where(c => c.StartSeconds >= end).ToList())
            {
                other.StartSeconds = Math.Max(0, other.StartSeconds - delta);
            }
            RedrawClips();
            var videoEditor = FindParent<VideoEditorView>(this);
            videoEditor?.PropertiesPanel?.SetStatusMessage("Ripple cut right of playhead executed.");
        }
    }

    /// <summary>
    /// Holds no crop state of its own. It makes sure a clip is selected, then opens the Filters
    /// workspace on the effect controls tab.
    /// </summary>
    private void BtnToolbarCrop_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip == null)
        {
            // This fallback uses inclusive bounds, unlike the ripple trims, so a playhead exactly
            // on a clip edge still selects that clip.
            _selectedClip = _clips.Where(c => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track)).OrderByDescending(c => c.Track).FirstOrDefault();
            if (_selectedClip != null) SelectedClip = _selectedClip;
        }
        if (_selectedClip == null) return;

        var videoEditor = FindParent<VideoEditorView>(this);
        if (videoEditor != null)
        {
            videoEditor.SwitchToWorkspace("Filters");
            videoEditor.PropertiesPanel?.SelectSubTab("EffectControls");
            videoEditor.PropertiesPanel?.SetStatusMessage($"Adjust scale, rotation, and position for '{_selectedClip.Name}'.");
        }
    }

    /// <summary>
    /// Flips the clip's mirror flag, redraws, and asks the preview area to reapply filters for the
    /// clip so the change shows at once.
    /// </summary>
    private void BtnToolbarMirror_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip == null)
        {
            _selectedClip = _clips.Where(c => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track)).OrderByDescending(c => c.Track).FirstOrDefault();
            if (_selectedClip != null) SelectedClip = _selectedClip;
        }
        if (_selectedClip == null) return;

        RaiseTimelineChanged();
        _selectedClip.IsMirrored = !_selectedClip.IsMirrored;
        RedrawClips();

        var videoEditor = FindParent<VideoEditorView>(this);
        if (videoEditor != null)
        {
            videoEditor.PreviewArea?.ApplyClipFilters(_selectedClip, -1);
            videoEditor.PropertiesPanel?.SetStatusMessage(_selectedClip.IsMirrored ? "Clip mirrored horizontally." : "Clip mirror cleared.");
        }
    }

    /// <summary>
    /// Transcript, voice enhancement, auto cutout and retouch share one pattern. A resolved clip
    /// with a file path opens the matching prompt for it; otherwise the handler only switches
    /// workspace and posts a status. A clip without a path still stays selected by the fallback.
    /// </summary>
    private void BtnToolbarTranscript_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip == null)
        {
            _selectedClip = _clips.Where(c => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track)).OrderByDescending(c => c.Track).FirstOrDefault();
            if (_selectedClip != null) SelectedClip = _selectedClip;
        }

        var videoEditor = FindParent<VideoEditorView>(this);
        // Whitespace-only paths count as missing, so generated clips without media fall through to
        // the workspace switch.
        if (_selectedClip != null && !string.IsNullOrWhiteSpace(_selectedClip.FilePath))
        {
            PromptTranscript(_selectedClip);
        }
        else
        {
            videoEditor?.SwitchToWorkspace("Captions");
            if (videoEditor != null)
            {
                videoEditor.PropertiesPanel?.SetStatusMessage("Captions & Transcriptions workspace activated.");
            }
        }
    }

    /// <summary>
    /// Opens the audio enhancement prompt for a clip with media, or else the Audio workspace.
    /// </summary>
    private void BtnToolbarEnhanceVoice_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip == null)
        {
            _selectedClip = _clips.Where(c => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track)).OrderByDescending(c => c.Track).FirstOrDefault();
            if (_selectedClip != null) SelectedClip = _selectedClip;
        }

        var videoEditor = FindParent<VideoEditorView>(this);
        if (_selectedClip != null && !string.IsNullOrWhiteSpace(_selectedClip.FilePath))
        {
            PromptEnhanceAudio(_selectedClip);
        }
        else
        {
            videoEditor?.SwitchToWorkspace("Audio");
            if (videoEditor != null)
            {
                videoEditor.PropertiesPanel?.SetStatusMessage("Audio workspace activated: Adjust volume, equalizer, and audio effects.");
            }
        }
    }

    /// <summary>
    /// Opens the background removal prompt for a clip with media, or else the Effects workspace.
    /// </summary>
    private void BtnToolbarAutoCutout_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip == null)
        {
            _selectedClip = _clips.Where(c => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track)).OrderByDescending(c => c.Track).FirstOrDefault();
            if (_selectedClip != null) SelectedClip = _selectedClip;
        }

        var videoEditor = FindParent<VideoEditorView>(this);
        if (_selectedClip != null && !string.IsNullOrWhiteSpace(_selectedClip.FilePath))
        {
            PromptRemoveBackground(_selectedClip);
        }
        else
        {
            videoEditor?.SwitchToWorkspace("Effects");
            if (videoEditor != null)
            {
                videoEditor.PropertiesPanel?.SetStatusMessage("Effects workspace activated: Apply visual cutout and filters.");
            }
        }
    }

    /// <summary>
    /// Opens the visual enhancement prompt for a clip with media, or else the Filters workspace.
    /// </summary>
    private void BtnToolbarRetouch_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip == null)
        {
            _selectedClip = _clips.Where(c => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track)).OrderByDescending(c => c.Track).FirstOrDefault();
            if (_selectedClip != null) SelectedClip = _selectedClip;
        }

        var videoEditor = FindParent<VideoEditorView>(this);
        if (_selectedClip != null && !string.IsNullOrWhiteSpace(_selectedClip.FilePath))
        {
            PromptEnhanceVisuals(_selectedClip);
        }
        else
        {
            videoEditor?.SwitchToWorkspace("Filters");
            if (videoEditor != null)
            {
                videoEditor.PropertiesPanel?.SetStatusMessage("Filters & Color workspace activated: Adjust colors, tones, and clarity.");
            }
        }
    }

    /// <summary>
    /// Toggles the preview's bitmap scaling between HighQuality and LowQuality. The flag flips even
    /// when no preview area is found, so clicks keep alternating.
    /// </summary>
    private void BtnToolbarHD_Click(object sender, RoutedEventArgs e)
    {
        _isHdQualityEnabled = !_isHdQualityEnabled;
        var videoEditor = FindParent<VideoEditorView>(this);
        if (videoEditor?.PreviewArea != null)
        {
            var scaleMode = _isHdQualityEnabled ? System.Windows.Media.BitmapScalingMode.HighQuality : System.Windows.Media.BitmapScalingMode.LowQuality;
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(videoEditor.PreviewArea, scaleMode);
        }

        if (BtnToolbarHD != null)
        {
            // Button opacity, 1.0 versus 0.55, is the only on/off indicator this handler sets.
            BtnToolbarHD.Opacity = _isHdQualityEnabled ? 1.0 : 0.55;
        }

        string msg = _isHdQualityEnabled ? "HD Preview: Enabled (High Quality Rendering)" : "HD Preview: Performance Mode (Draft Rendering)";
        videoEditor?.PropertiesPanel?.SetStatusMessage(msg);
    }

    private void BtnToolbarVoiceover_Click(object sender, RoutedEventArgs e)
    {
        // Start and stop share one button; _isRecordingVoiceover decides which branch runs.
        if (!_isRecordingVoiceover)
        {
            // Start recording
            try
            {
                string voiceoversDir;
                try
                {
                    // The Videos folder is tried first; if resolving or combining it throws, the
                    // Documents folder is used instead.
                    voiceoversDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings", "Voiceovers");
                }
                catch
                {
                    voiceoversDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PeltaTix", "Voiceovers");
                }

                if (!System.IO.Directory.Exists(voiceoversDir))
                {
                    System.IO.Directory.CreateDirectory(voiceoversDir);
                }

                // The file name carries the local start time down to the second.
                _voiceoverFilePath = System.IO.Path.Combine(voiceoversDir, $"Voiceover_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
                
                // Checked after the folder is created, so a missing microphone still leaves the
                // folder in place.
                if (NAudio.Wave.WaveInEvent.DeviceCount == 0)
                {
                    PXMessageBox.Show("No microphone detected. Please connect an audio input device to record voiceover.", "Microphone Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // With 50 ms buffers at 44.1 kHz mono and 16-bit samples (NAudio's default for
                // this WaveFormat constructor), each callback carries about 2205 samples, 4410
                // bytes, roughly twenty times a second.
                _voiceoverWaveIn = new NAudio.Wave.WaveInEvent();
                _voiceoverWaveIn.BufferMilliseconds = 50;
                _voiceoverWaveIn.WaveFormat = new NAudio.Wave.WaveFormat(44100, 1); // 44.1kHz Mono
                _voiceoverWriter = new NAudio.Wave.WaveFileWriter(_voiceoverFilePath, _voiceoverWaveIn.WaveFormat);

                // Reset for each recording; the peaks gathered here go to AddMediaToTimelineAt on
                // stop.
                _voiceoverPeaks.Clear();
                _voiceoverCallbackCount = 0;
                _voiceoverStartTime = DateTime.Now;

                // WaveInEvent raises this on a background thread. Raw bytes go to the WAV file at
                // once, and only the peak and timeline update are marshalled to the UI thread. Any
                // exception is swallowed so capture continues.
                _voiceoverWaveIn.DataAvailable += (s, args) =>
                {
                    try
                    {
                        _voiceoverWriter?.Write(args.Buffer, 0, args.BytesRecorded);

                        // Calculate peak
                        float max = 0;
                        // Decodes 16-bit little-endian PCM: low byte first, high byte shifted by
                        // eight, cast to short to keep the sign. Example: bytes 0x00, 0x80 give
                        // -32768, which normalizes to -1.0, an absolute peak of 1.0.
                        for (int b = 0; b < args.BytesRecorded; b += 2)
                        {
                            var sample = (short)((args.Buffer[b + 1] << 8) | args.Buffer[b]);
                            var sample32 = sample / 32768f;
                            if (sample32 < 0) sample32 = -sample32;
                            if (sample32 > max) max = sample32;
                        }

                        // Update on UI thread
                        Dispatcher.BeginInvoke(() =>
                        {
                            // Ignores updates queued after stop, when the flag is false and the
                            // placeholder is null.
                            if (_isRecordingVoiceover && _recordingVoiceoverClip != null)
                            {
                                double elapsed = (DateTime.Now - _voiceoverStartTime).TotalSeconds;
                                _voiceoverPeaks.Add(new AudioPeak { Value = max, TimeSeconds = elapsed });

                                // Update duration
                                _recordingVoiceoverClip.DurationSeconds = Math.Max(0.5, elapsed);
                                
                                _voiceoverCallbackCount++;
                                // Toggling on every fifth update blinks the recording dot roughly
                                // every quarter second at 50 ms buffers.
                                if (_voiceoverCallbackCount % 5 == 0 && DotVoiceoverRecording != null)
                                {
                                    DotVoiceoverRecording.Visibility = DotVoiceoverRecording.Visibility == Visibility.Visible
                                        ? Visibility.Hidden
                                        : Visibility.Visible;
                                }

                                RedrawClips();
                            }
                        });
                    }
                    catch (Exception)
                    {
                    }
                };

                // The playhead position at start fixes both the placeholder's start and the final
                // clip's position.
                _voiceoverStartSeconds = _playheadSeconds;

                // Create visual clip on A1 track
                _recordingVoiceoverClip = new TimelineClip
                {
                    Name = "Recording Voiceover...",
                    StartSeconds = _voiceoverStartSeconds,
                    DurationSeconds = 0.5,
                    FilePath = _voiceoverFilePath,
                    Track = "A1",
                    Background = new SolidColorBrush(Color.FromRgb(21, 61, 34)),
                    Accent = new SolidColorBrush(Color.FromRgb(63, 173, 91))
                };

                // The flag is set before StartRecording so the first callbacks already pass the UI
                // guard, and the placeholder is in _clips so RedrawClips draws it.
                _isRecordingVoiceover = true;
                _clips.Add(_recordingVoiceoverClip);
                SelectedClip = _recordingVoiceoverClip;

                _voiceoverWaveIn.StartRecording();

                if (DotVoiceoverRecording != null)
                    DotVoiceoverRecording.Visibility = Visibility.Visible;
                BtnToolbarVoiceover.Background = new SolidColorBrush(Color.FromRgb(138, 26, 26));
                BtnToolbarVoiceover.ToolTip = "Stop Voiceover";

                var videoEditor = FindParent<VideoEditorView>(this);
                videoEditor?.PropertiesPanel?.SetStatusMessage("Recording voiceover... Click again to stop.");

                RedrawClips();
            }
            catch (Exception ex)
            {
                // Undoes whatever setup finished before the failure: device, writer and
                // placeholder are released or removed and the flag is cleared.
                PXMessageBox.Show($"Failed to start voiceover recording: {ex.Message}", "Recording Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (_voiceoverWaveIn != null)
                {
                    try { _voiceoverWaveIn.Dispose(); } catch { }
                    _voiceoverWaveIn = null;
                }
                if (_voiceoverWriter != null)
                {
                    try { _voiceoverWriter.Dispose(); } catch { }
                    _voiceoverWriter = null;
                }
                if (_recordingVoiceoverClip != null)
                {
                    _clips.Remove(_recordingVoiceoverClip);
                    _recordingVoiceoverClip = null;
                }
                _isRecordingVoiceover = false;
            }
        }
        else
        {
            // Stop recording
            try
            {
                // Capture stops before the writer is disposed. Disposing a WaveFileWriter writes
                // the final header sizes, which makes the file complete.
                if (_voiceoverWaveIn != null)
                {
                    _voiceoverWaveIn.StopRecording();
                    _voiceoverWaveIn.Dispose();
                    _voiceoverWaveIn = null;
                }

                if (_voiceoverWriter != null)
                {
                    _voiceoverWriter.Dispose();
                    _voiceoverWriter = null;
                }
            }
            catch (Exception)
            {
            }

            // UI state is reset even if stopping or disposing threw above.
            _isRecordingVoiceover = false;
            if (DotVoiceoverRecording != null)
                DotVoiceoverRecording.Visibility = Visibility.Hidden;
            BtnToolbarVoiceover.ClearValue(Control.BackgroundProperty);
            BtnToolbarVoiceover.ToolTip = "Voiceover";
            
            // Remove temporary clip
            if (_recordingVoiceoverClip != null)
            {
                // The placeholder is always removed; the real clip, if any, is created from the
                // saved file.
                _clips.Remove(_recordingVoiceoverClip);
                _recordingVoiceoverClip = null;
            }

            // A missing file is reported as a cancelled or empty recording.
            if (System.IO.File.Exists(_voiceoverFilePath))
            {
                AddMediaToTimelineAt(_voiceoverFilePath, _voiceoverStartSeconds, _voiceoverPeaks);
                var videoEditor = FindParent<VideoEditorView>(this);
                videoEditor?.PropertiesPanel?.SetStatusMessage("Voiceover clip added to timeline.");
            }
            else
            {
                var videoEditor = FindParent<VideoEditorView>(this);
                videoEditor?.PropertiesPanel?.SetStatusMessage("Voiceover recording cancelled or empty.");
            }
        }
    }

    /// <summary>
    /// Clears both the single and the multi selection, redraws, and raises SelectedClipChanged with
    /// a null argument.
    /// </summary>
    public void ClearSelection()
    {
        _selectedClip = null;
        _selectedClips.Clear();
        RedrawClips();
        SelectedClipChanged?.Invoke(this, null);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Factors 1.25 and 0.8 multiply to 1, so one zoom in followed by one zoom out restores the
        // level.
        ZoomByFactor(1.25);
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        ZoomByFactor(0.8);
    }

    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        SetZoomLevel(1.0, 0, 0);
        // Besides resetting zoom to 1.0, scrolls back to the timeline's left edge.
        MainScrollViewer?.ScrollToHorizontalOffset(0);
    }

    private void Zoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips while _isUpdatingZoomSlider is set and before the Zoom slider exists.
        if (Zoom == null || _isUpdatingZoomSlider) return;
        SetZoomLevel(e.NewValue);
    }

    private void BtnTimelineSplit_Click(object sender, RoutedEventArgs e)
    {
        SplitClipAtPlayhead();
    }

    private void BtnTimelineDelete_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelectedClip();
    }

    private void BtnTimelineRippleDelete_Click(object sender, RoutedEventArgs e)
    {
        var videoEditor = FindParent<VideoEditorView>(this);

        if (_selectedClip == null && _selectedClips.Count == 0)
        {
            _selectedClip = _clips.FirstOrDefault(c => c == _selectedClip);
        }

        // If there's a single selected clip but no active multi-selection, bulk-select all its linked members
        if (_selectedClip != null && !string.IsNullOrEmpty(_selectedClip.GroupId) && _selectedClips.Count == 0)
        {
            foreach (var member in _clips.Where(c => c.GroupId == _selectedClip.GroupId).ToList())
            {
                _selectedClips.Add(member);
            }
        }
        else if (_selectedClips.Count > 0)
        {
            // Relatives go into a separate list first because adding to _selectedClips while
            // enumerating it would throw.
            var extraMembers = new List<TimelineClip>();
            foreach (var c in _selectedClips)
            {
                if (!string.IsNullOrEmpty(c.GroupId))
                {
                    var relatives = _clips.Where(x => x.GroupId == c.GroupId && !_selectedClips.Contains(x));
                    extraMembers.AddRange(relatives);
                }
            }
            foreach (var m in extraMembers)
            {
                _selectedClips.Add(m);
            }
        }

        if (_selectedClips.Count > 0)
        {
            RaiseTimelineChanged();
            // Processed in start order, and each clip's start is read after earlier removals have
            // shifted it. Example: A 0–4, B 4–10, C 10–12 on one track, with A and C selected:
            // removing A moves B to 0 and C to 6, then C is removed from 6.
            var clipsToRemove = _selectedClips.OrderBy(c => c.StartSeconds).ToList();
            foreach (var clip in clipsToRemove)
            {
                if (IsTrackLocked(clip.Track)) continue;

                double start = clip.StartSeconds;
                double duration = clip.DurationSeconds;
                string track = clip.Track;

                _clips.Remove(clip);

                // Only clips on the removed clip's own track close up; other tracks keep their
                // timing.
                foreach (var other in _clips.Where(c => c.Track == track && c.StartSeconds >= start).ToList())
                {
                    other.StartSeconds = Math.Max(0, other.StartSeconds - duration);
                }
            }

            _selectedClips.Clear();
            SelectedClip = null;
            RedrawClips();
            videoEditor?.PropertiesPanel?.SetStatusMessage($"Ripple deleted {clipsToRemove.Count} clip(s).");
        }
        else if (_selectedClip != null)
        {
            // The single-clip path reports a locked track instead of skipping it silently.
            if (IsTrackLocked(_selectedClip.Track))
            {
                videoEditor?.PropertiesPanel?.SetStatusMessage($"Track {_selectedClip.Track} is locked!");
                return;
            }
            RaiseTimelineChanged();
            double start = _selectedClip.StartSeconds;
            double duration = _selectedClip.DurationSeconds;
            string track = _selectedClip.Track;
            string name = _selectedClip.Name;

            _clips.Remove(_selectedClip);
            SelectedClip = null;

            foreach (var other in _clips.Where(c => c.Track == track && c.StartSeconds >= start).ToList())
            {
                other.StartSeconds = Math.Max(0, other.StartSeconds - duration);
            }
            RedrawClips();
            videoEditor?.PropertiesPanel?.SetStatusMessage($"Ripple deleted '{name}'.");
        }
    }

    private void CloseAllGaps_Click(object sender, RoutedEventArgs e)
    {
        CloseAllGaps();
    }

    /// <summary>
    /// Packs each track's clips end to end starting at zero, in start order. Example: clips at 2–5
    /// and 7–9 become 0–3 and 3–5. Gaps up to 0.01 s are left alone.
    /// </summary>
    public void CloseAllGaps(string specificTrack = null)
    {
        RaiseTimelineChanged();
        // Without an argument, all unlocked tracks known to _trackCanvases are processed. A named
        // track is processed even if it is locked.
        var tracksToProcess = specificTrack == null
            ? _trackCanvases.Keys.Where(t => !IsTrackLocked(t)).ToList()
            : new List<string> { specificTrack };
        int closedCount = 0;

        foreach (var track in tracksToProcess)
        {
            var trackClips = _clips.Where(c => c.Track == track).OrderBy(c => c.StartSeconds).ToList();
            double expectedStart = 0;
            foreach (var clip in trackClips)
            {
                // A clip that overlaps its predecessor is not moved, and the next expected start
                // then follows that clip's own end.
                if (clip.StartSeconds > expectedStart + 0.01)
                {
                    clip.StartSeconds = expectedStart;
                    closedCount++;
                }
                expectedStart = clip.StartSeconds + clip.DurationSeconds;
            }
        }

        RedrawClips();

        var videoEditor = FindParent<VideoEditorView>(this);
        videoEditor?.PropertiesPanel?.SetStatusMessage(closedCount > 0 ? $"Closed {closedCount} gap(s). Clips are now seamlessly aligned." : "No gaps found on unlocked tracks.");
    }

    public void RippleDeleteSelectedClip()
    {
        // Reuses the click handler's logic by calling it with an empty RoutedEventArgs.
        BtnTimelineRippleDelete_Click(this, new System.Windows.RoutedEventArgs());
    }

    public void DuplicateSelectedClip()
    {
        if (_selectedClip != null)
        {
            DuplicateClip(_selectedClip);
        }
    }

    public void ExtractAudioFromSelectedClip()
    {
        if (_selectedClip != null)
        {
            ExtractAudioFromClip(_selectedClip);
        }
    }

    public void SplitAllTracksAtPlayhead()
    {
        // Targets only unlocked clips where the playhead is more than 0.05 s inside both edges, so
        // no split produces a sliver.
        var targetedClips = _clips.Where(c => !IsTrackLocked(c.Track) && _playheadSeconds > c.StartSeconds + 0.05 && _playheadSeconds < c.StartSeconds + c.DurationSeconds - 0.05).ToList();

        if (targetedClips.Count == 0)
        {
            var videoEditor = FindParent<VideoEditorView>(this);
            videoEditor?.PropertiesPanel?.SetStatusMessage("Cannot split: Playhead does not intersect any unlocked clips.");
            return;
        }

        // Replaces any existing multi-selection with the targets before SplitClipAtPlayhead runs.
        _selectedClips.Clear();
        foreach (var c in targetedClips)
        {
            _selectedClips.Add(c);
        }

        SplitClipAtPlayhead();
        var videoEditorView = FindParent<VideoEditorView>(this);
        videoEditorView?.PropertiesPanel?.SetStatusMessage($"Split all tracks ({targetedClips.Count} clip(s)) at {_playheadSeconds:F2}s.");
    }
}
