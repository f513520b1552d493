namespace PeltaTix.Helpers
{
    /// <summary>An animated text template dropped on a text track: enter and exit animation names and its text.</summary>
    public class TextAnimationTemplate
    {
        public string EnterAnimation { get; set; } = "None";
        public string ExitAnimation { get; set; } = "None";
        public string TextContent { get; set; } = "";
    }
}
