using System;
using System.Collections.Generic;

namespace PeltaTix.Services
{
    public enum TextAnimKind { None, Typewriter, Fade, Slide, Zoom, Flip, Bounce, Shake, Wave, Pulse, Blink }

    /// <summary>
    /// A text animation name resolved to what it does. DirX/DirY give the side a slide comes from
    /// (or, for an out animation, goes to): -1 left/up, 1 right/down. Loop animations run for the
    /// whole clip; the others play at its start (in) or end (out).
    /// </summary>
    public readonly record struct TextAnimSpec(string Name, TextAnimKind Kind, bool IsOut, bool IsLoop, double DirX, double DirY);

    /// <summary>Maps the text animation names offered by the properties panel to their kind.</summary>
    public static class TextAnimationEngine
    {
        private static readonly Dictionary<string, TextAnimSpec> Known = Build();

        private static Dictionary<string, TextAnimSpec> Build()
        {
            var map = new Dictionary<string, TextAnimSpec>(StringComparer.OrdinalIgnoreCase);
            void In(TextAnimKind k, double dx, double dy, params string[] names) { foreach (var n in names) map[n] = new TextAnimSpec(n, k, false, false, dx, dy); }
            void Out(TextAnimKind k, double dx, double dy, params string[] names) { foreach (var n in names) map[n] = new TextAnimSpec(n, k, true, false, dx, dy); }
            void Loop(TextAnimKind k, params string[] names) { foreach (var n in names) map[n] = new TextAnimSpec(n, k, false, true, 0, 0); }

            In(TextAnimKind.Typewriter, 0, 0, "Typewriter");
            In(TextAnimKind.Fade, 0, 0, "Fade In", "Fade", "Blur In");
            In(TextAnimKind.Slide, 0, -1, "Movie Down", "Fade Down", "Slide Down");
            In(TextAnimKind.Slide, 0, 1, "Movie Up", "Fade Up", "Slide Up", "Fly Up", "Crawl");
            In(TextAnimKind.Slide, 1, 0, "Right Left", "Slide Left");
            In(TextAnimKind.Slide, -1, 0, "Left Right", "Slide Right", "Sweep In");
            In(TextAnimKind.Slide, -1, 1, "Rise SW");
            In(TextAnimKind.Slide, -1, -1, "Drop NW");
            In(TextAnimKind.Slide, 1, -1, "Drop NE");
            In(TextAnimKind.Slide, 1, 1, "Rise SE");
            In(TextAnimKind.Zoom, 0, 0, "Zoom Pop", "Elastic", "Zoom In", "Pop Up", "Impact", "Punch", "Comic Pop", "Stamp", "Speed Zoom");
            In(TextAnimKind.Flip, 0, 0, "Flip X", "Flip Y", "3D Tumble", "Vortex");
            In(TextAnimKind.Bounce, 0, -1, "Bounce Drop", "Stomp", "Gravity", "Hyper Bounce");
            In(TextAnimKind.Shake, 0, 0, "Glitch In", "RGB Split");

            Out(TextAnimKind.Fade, 0, 0, "Fade Out", "Blur Out", "Flash Out");
            Out(TextAnimKind.Zoom, 0, 0, "Zoom Out", "Shrink Out");
            Out(TextAnimKind.Flip, 0, 0, "Flip Out");
            Out(TextAnimKind.Bounce, 0, 1, "Bounce Out");
            Out(TextAnimKind.Shake, 0, 0, "Glitch Out");

            Loop(TextAnimKind.Wave, "Float", "Wave", "Pendulum", "Drift", "Water", "Wind");
            Loop(TextAnimKind.Pulse, "Heartbeat", "Pulse Glow", "Neon Pulse");
            Loop(TextAnimKind.Shake, "Shake", "Wiggle", "Twitch", "Buzz");
            Loop(TextAnimKind.Bounce, "Bounce");
            Loop(TextAnimKind.Blink, "Strobe", "Blink");
            return map;
        }

        /// <summary>
        /// Unknown, empty and "None" names resolve to TextAnimKind.None. A name the panel offers both as
        /// an in and an out animation (such as "Slide Left") resolves to the in animation.
        /// </summary>
        public static TextAnimSpec Resolve(string? name)
        {
            string key = name?.Trim() ?? string.Empty;
            return Known.TryGetValue(key, out var spec) ? spec : new TextAnimSpec(key, TextAnimKind.None, false, false, 0, 0);
        }
    }
}
