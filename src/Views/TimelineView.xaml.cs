using System.Windows.Controls;

namespace PeltaTix.Views
{
    /// <summary>
    /// Interaction logic for TimelineView.xaml
    /// </summary>
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Exposes the named inner control so the hosting editor can reach the timeline.
        /// </summary>
        public TimelineContainerControl InnerTimelineControl => InnerTimeline;

        public TimelineView()
        {
            InitializeComponent();
        }
    }
}
