namespace PeltaTix.Models
{
    /// <summary>Process-wide copy of the preview switches that MainViewModel holds.</summary>
    public static class PreviewSettings
    {
        public static bool IsMainPreviewEnabled { get; set; } = true;
        public static bool IsCardPreviewsEnabled { get; set; } = true;
    }
}
