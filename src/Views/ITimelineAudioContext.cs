/*
 * Defines the mixing state a timeline view can query for each track and for the master output, and
 * a settable snapshot that implements it. The snapshot keeps solo and mute sets, per-track volume
 * and balance, and master settings, and answers each query from those stores.
 */
using System;
using System.Collections.Generic;

namespace PeltaTix.Views
{
    public interface ITimelineAudioContext
    {
        HashSet<string> SoloTracks { get; }
        HashSet<string> MutedTracks { get; }
        double GetTrackVolume(string trackId);
        double GetTrackBalance(string trackId);
        double MasterVolumeDb { get; }
        double MasterBalance { get; }
        bool MasterMuted { get; }
        bool IsTrackMuted(string trackId);
        bool IsTrackSolo(string trackId);
        bool HasAnySoloTrack();
    }

    public class TimelineAudioSnapshot : ITimelineAudioContext
    {
        /// <summary>
        /// Track ids compare ordinally and ignore case, so "Drums" and "drums" name the same entry
        /// in each of the four collections.
        /// </summary>
        public HashSet<string> SoloTracks { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> MutedTracks { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> TrackVolumes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> TrackBalances { get; } = new(StringComparer.OrdinalIgnoreCase);

        public double MasterVolumeDb { get; set; }
        public double MasterBalance { get; set; }
        public bool MasterMuted { get; set; }
        public bool HasSolo { get; set; }

        public double GetTrackVolume(string trackId)
        {
            // An id with no stored volume yields 0.0 instead of throwing; balance lookups work the
            // same way.
            return TrackVolumes.TryGetValue(trackId, out double value) ? value : 0.0;
        }

        public double GetTrackBalance(string trackId)
        {
            return TrackBalances.TryGetValue(trackId, out double value) ? value : 0.0;
        }

        public bool IsTrackMuted(string trackId)
        {
            return MutedTracks.Contains(trackId);
        }

        public bool IsTrackSolo(string trackId)
        {
            return SoloTracks.Contains(trackId);
        }

        public bool HasAnySoloTrack()
        {
            // Reads only the flag, so whoever fills SoloTracks must set HasSolo to match.
            return HasSolo;
        }
    }
}
