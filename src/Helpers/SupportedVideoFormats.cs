using System;
using System.IO;
using System.Linq;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// The media file types the recorder and the editor open: the extension lists (with their
    /// leading dot) and the file dialog filters built from them.
    /// </summary>
    public static class SupportedVideoFormats
    {
        public static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".mov", ".avi", ".wmv", ".webm", ".flv", ".m4v", ".mpg", ".mpeg", ".ts", ".3gp" };
        public static readonly string[] AudioExtensions = { ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma", ".opus" };
        public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

        /// <summary>
        /// Filters are "label|patterns" pairs joined by '|', the form the file dialogs' Filter
        /// property takes, e.g. "Video Files|*.mp4;*.mkv;...|All Files|*.*".
        /// </summary>
        public static string VideoOnlyFilter => "Video Files|" + Patterns(VideoExtensions) + "|All Files|*.*";
        public static string AudioOnlyFilter => "Audio Files|" + Patterns(AudioExtensions) + "|All Files|*.*";
        public static string ImageOnlyFilter => "Image Files|" + Patterns(ImageExtensions) + "|All Files|*.*";
        /// <summary>
        /// The first entry unites all three lists, so the dialog opens showing every supported
        /// type.
        /// </summary>
        public static string ImportFilter =>
            "Media Files|" + Patterns(VideoExtensions.Concat(AudioExtensions).Concat(ImageExtensions).ToArray()) +
            "|Video Files|" + Patterns(VideoExtensions) +
            "|Audio Files|" + Patterns(AudioExtensions) +
            "|Image Files|" + Patterns(ImageExtensions) +
            "|All Files|*.*";

        /// <summary>Takes a path or a bare extension (".mp4").</summary>
        public static bool IsVideoFile(string path) => Has(VideoExtensions, path);
        public static bool IsAudioFile(string path) => Has(AudioExtensions, path);
        public static bool IsImageFile(string path) => Has(ImageExtensions, path);

        private static bool Has(string[] extensions, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path);
            // A bare extension has no extension of its own: "mp4" becomes ".mp4". A path without
            // an extension is kept with a dot prefixed, matches nothing and gives false.
            if (string.IsNullOrEmpty(ext)) ext = path.StartsWith(".") ? path : "." + path;
            // The comparison ignores case, so "CLIP.MP4" counts as video.
            return extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// {".mp4", ".mkv"} gives "*.mp4;*.mkv".
        /// </summary>
        private static string Patterns(string[] extensions) => string.Join(";", extensions.Select(e => "*" + e));
    }
}
