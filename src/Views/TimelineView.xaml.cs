/*
 * Thin wrapper around the InnerTimeline control declared in its XAML: it exposes that control and
 * passes per-track solo, mute, volume and balance queries to it by track id.
 */
using System.Windows.Controls;

namespace PeltaTix.Views
{
    /// <summary>
    /// Interaction logic for TimelineView.xaml
    /// </summary>
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Gives callers the inner control itself, for anything the forwarding methods below do not
        /// cover.
        /// </summary>
        public TimelineContainerControl InnerTimelineControl => InnerTimeline;

        public TimelineView()
        {
            InitializeComponent();
        }

        public bool IsTrackSolo(string trackId) => InnerTimeline.IsTrackSolo(trackId);
        public bool IsTrackMuted(string trackId) => InnerTimeline.IsTrackMuted(trackId);
        public double GetTrackVolume(string trackId) => InnerTimeline.GetTrackVolume(trackId);
        public double GetTrackBalance(string trackId) => InnerTimeline.GetTrackBalance(trackId);
    }
}
