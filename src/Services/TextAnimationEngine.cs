using System;

namespace PeltaTix.Services
{
    public enum TextAnimKind { None, Typewriter }

    public readonly record struct TextAnimSpec(string Name, TextAnimKind Kind);

    /// <summary>Maps a text animation name to its kind; the typewriter reveal is drawn by its own control.</summary>
    public static class TextAnimationEngine
    {
        public static TextAnimSpec Resolve(string? name)
        {
            string key = name?.Trim() ?? string.Empty;
            return new TextAnimSpec(key, key.Equals("Typewriter", StringComparison.OrdinalIgnoreCase) ? TextAnimKind.Typewriter : TextAnimKind.None);
        }
    }
}
