/*
 * Holds a timeline's name, clips, marker values, selected clip and playhead seconds, with empty
 * non-null collections by default.
 */
using System.Collections.Generic;

namespace PeltaTix.Views
{
    public class TimelineState
    {
        public string Name { get; set; } = "";
        
        public List<TimelineClip> Clips { get; set; } = new();
        
        public List<double> Markers { get; set; } = new();
        
        public TimelineClip? SelectedClip { get; set; }
        public double PlayheadSeconds { get; set; } = 0;
    }
}
