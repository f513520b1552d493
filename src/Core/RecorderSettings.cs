namespace PeltaTix.Core
{
    /// <summary>The editor's project files (.pxproj), as the shell registers them.</summary>
    public static class RecorderSettings
    {
        public static string ProjectFileExtension => ".pxproj";
        public static string ProjectFileType => "PeltaTix.Project";
    }
}
