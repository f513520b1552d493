namespace PeltaTix.Helpers
{
    /// <summary>An effect, filter or transition dragged onto the timeline: its name and, where it has one, its media file.</summary>
    public class EffectItem
    {
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
    }
}
