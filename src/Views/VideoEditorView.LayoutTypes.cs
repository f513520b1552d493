/*
 * Declares nested settings types for the editor's panel widths, timeline height, visibility and
 * saved layouts, gathered under one root object whose lists start empty rather than null. It also
 * holds fixed video and audio track id sets and a helper that turns a track id into a numeric sort
 * key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        /// <summary>
        /// One workspace tab's state; a new instance shows every panel, sized 300 left, 320 right
        /// and 350 timeline, with "Project" in the left panel.
        /// </summary>
        public class WorkspaceItemConfig
        {
            public string Name { get; set; } = string.Empty;
            public bool IsVisible { get; set; } = true;
            public double LeftWidth { get; set; } = 300;
            public double RightWidth { get; set; } = 320;
            public double TimelineHeight { get; set; } = 350;
            public bool IsLeftVisible { get; set; } = true;
            public bool IsRightVisible { get; set; } = true;
            public bool IsTimelineVisible { get; set; } = true;
            public string LeftPanelContent { get; set; } = "Project";
        }

        /// <summary>
        /// A named layout that keeps only the three panel sizes, with the same defaults as a
        /// workspace tab.
        /// </summary>
        public class SavedLayoutConfig
        {
            public string Name { get; set; } = string.Empty;
            public double LeftWidth { get; set; } = 300.0;
            public double RightWidth { get; set; } = 320.0;
            public double TimelineHeight { get; set; } = 350.0;
        }

        /// <summary>
        /// Root settings object; both lists start empty, so callers can add to them without a null
        /// check.
        /// </summary>
        public class VideoEditorLayoutSettings
        {
            public List<WorkspaceItemConfig> WorkspaceTabs { get; set; } = new List<WorkspaceItemConfig>();
            public List<SavedLayoutConfig> CustomLayouts { get; set; } = new List<SavedLayoutConfig>();
        }

        /// <summary>
        /// Video-side and audio-side track ids are kept in separate arrays.
        /// </summary>
        private static readonly string[] TrackIds = new[] { "V1", "V2", "P1" };
        private static readonly string[] AudioTrackIds = new[] { "A1", "A2" };
        private static readonly Random _rnd = new();

        /// <summary>
        /// Extracts the numeric priority from a track id so tracks always sort
        /// the same way regardless of collection insertion order.
        /// V* -> 100 + n
        /// P* -> 200 + n
        /// T* -> 300 + n
        /// A* / others -> 400.
        /// </summary>
        internal static int TrackPriority(string track)
        {
            // Null or empty ids get 0, so they sort ahead of every real track.
            if (string.IsNullOrEmpty(track)) return 0;
            if (track.StartsWith("V", StringComparison.OrdinalIgnoreCase))
            {
                // If the digits do not parse, n stays 0: "V" or "Vx" gives 100, while "V12" gives
                // 112.
                int.TryParse(track.AsSpan(1), out var n);
                return 100 + n;
            }
            if (track.StartsWith("P", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(track.AsSpan(1), out var n);
                return 200 + n;
            }
            if (track.StartsWith("T", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(track.AsSpan(1), out var n);
                return 300 + n;
            }
            // Every A track shares the key 400, so "A1" and "A2" do not order against each other
            // here.
            return 400;
        }
    }
}
