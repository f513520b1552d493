/*
 * Holds state shared by every timeline instance: a peak cache and pending extraction tasks keyed
 * by string, a two-slot extraction semaphore, and frozen waveform brushes. It also adds clip
 * predicates, a host element for one DrawingVisual, and a percent-to-decibel formatter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        // Semáforo para limitar la extracción a máximo 2 archivos simultáneos (evitar picos de RAM)
        private static readonly SemaphoreSlim _peakExtractionSemaphore = new SemaphoreSlim(2, 2);

        // Estáticos compartidos entre TODAS las instancias de Timeline para evitar re-extracción de waveforms
        private static readonly ConcurrentDictionary<string, List<AudioPeak>> _audioPeaksCache = new ConcurrentDictionary<string, List<AudioPeak>>();
        private static readonly ConcurrentDictionary<string, Task<List<AudioPeak>>> _extractingPeaksTasks = new ConcurrentDictionary<string, Task<List<AudioPeak>>>();

        // Brushes congelados estáticamente (creados una sola vez)
        private static readonly SolidColorBrush WaveformBarBrush = CreateFrozenSolidBrush(Color.FromArgb(250, 255, 255, 255));
        private static readonly SolidColorBrush WaveformFillBrush = CreateFrozenSolidBrush(Color.FromArgb(46, 255, 255, 255));
        private static readonly SolidColorBrush WaveformBaselineBrush = CreateFrozenSolidBrush(Color.FromArgb(56, 255, 255, 255));

        /// <summary>
        /// True when the playhead lies within the clip, both ends inclusive, on an unlocked track;
        /// a clip starting at 10 s and lasting 5 s matches at 15 s.
        /// </summary>
        private bool IsVisibleClipAtPlayhead(TimelineClip c) => _playheadSeconds >= c.StartSeconds && _playheadSeconds <= c.StartSeconds + c.DurationSeconds && !IsTrackLocked(c.Track);
        /// <summary>
        /// Reads _selectedClip directly, so a clip must be selected before calling this.
        /// </summary>
        private bool IsLinkedClipOf(TimelineClip c) => c.GroupId == _selectedClip.GroupId;

        private sealed class VisualHost : FrameworkElement
        {
            private readonly DrawingVisual _visual;
            /// <summary>
            /// Registers the visual as the only child; the overrides below report one child and
            /// return it for any index.
            /// </summary>
            public VisualHost(DrawingVisual visual)
            {
                _visual = visual;
                AddVisualChild(visual);
            }
            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) => _visual;
        }
        /// <summary>
        /// Treats 100 as unity gain: 50 gives 20·log10(0.5) ≈ -6.0 dB, 200 gives +6.0 dB, and
        /// values at or below 0.001 show as -∞.
        /// </summary>
        internal static string FormatDecibels(double volumePct)
        {
            if (volumePct <= 0.001) return "-∞ dB";
            double db = 20.0 * Math.Log10(volumePct / 100.0);
            return $"{db:+0.0;-0.0;0.0} dB";
        }
    }
}
