/*
 * Holds the fixed catalog of video transitions and resolves free-text names to its entries. Build
 * fills one list, on first access to All, grouped by family. Find indexes that list by name on its
 * first call, then falls back through a keyword table and a substring search. Validate checks the
 * same list for duplicate names, identical Signatures, entries that change nothing, travel without
 * a direction and blank descriptions. Every consumer receives that one shared list and its
 * init-only definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaTix.Views
{
    /// <summary>
    /// One transition of the catalog: its family, the xfade filter it maps to
    /// and the motion, scale, rotation, blur, fade and shake it applies.
    /// </summary>
    public sealed class TransitionDefinition
    {
        public string Name { get; init; } = "";
        public TransitionFamily Family { get; init; }
        /// <summary>
        /// Null means no xfade filter; Signature prints it as "-", and Validate counts a non-null
        /// value alone as a visible change.
        /// </summary>
        public string? XfadeName { get; init; }
        /// <summary>
        /// In every catalog entry DirX and DirY are -1, 0 or 1; Validate flags a nonzero
        /// TravelAmount when both are zero.
        /// </summary>
        public double DirX { get; init; }
        public double DirY { get; init; }
        /// <summary>
        /// Distance travelled along DirX/DirY; catalog values run from 0 to 1.35.
        /// </summary>
        public double TravelAmount { get; init; }
        /// <summary>
        /// Starting scale, where 1.0 means no scale change, which is why it defaults to 1; Validate
        /// treats a distance from 1 above 0.001 as motion.
        /// </summary>
        public double ScaleFrom { get; init; } = 1.0;
        public double RotationDegrees { get; init; }
        public double BlurAmount { get; init; }
        /// <summary>
        /// Starting opacity, 1.0 (fully opaque) by default; values below 0.999 count as a visible
        /// change in Validate.
        /// </summary>
        public double OpacityFrom { get; init; } = 1.0;
        public string Easing { get; init; } = "smooth";
        /// <summary>
        /// Shake amplitude, 0 unless the Build helper is given its optional argument after easing.
        /// </summary>
        public double ShakeAmount { get; init; }
        public string Description { get; init; } = "";

        /// <summary>
        /// The visible fingerprint of this transition (ignores Name and
        /// Description). Two entries with the same Signature are the same
        /// filter with a different label.
        /// </summary>
        public string Signature =>
            string.Join("|",
                Family,
                XfadeName ?? "-",
                DirX.ToString("0.##"),
                DirY.ToString("0.##"),
                TravelAmount.ToString("0.##"),
                ScaleFrom.ToString("0.##"),
                RotationDegrees.ToString("0.#"),
                BlurAmount.ToString("0.#"),
                OpacityFrom.ToString("0.##"),
                ShakeAmount.ToString("0.#"),
                $"{(RotationDegrees < 0 ? "ccw" : "cw")}:{Math.Abs(RotationDegrees):0.#}",
                Easing);
    }

    /// <summary>
    /// Nothing is built until All, Names, Find or Validate is first touched.
    /// </summary>
    public static class TransitionCatalog
    {
        // Built once, then handed out directly. Every consumer only reads it.
        private static List<TransitionDefinition>? _all;
        /// <summary>
        /// Case-insensitive index over All, created on the first Find; ToDictionary throws
        /// ArgumentException on names that differ only in case, so names must stay unique ignoring
        /// case.
        /// </summary>
        private static Dictionary<string, TransitionDefinition>? _byName;

        /// <summary>
        /// Build runs only while _all is null, so every later call returns the same list instance.
        /// </summary>
        public static List<TransitionDefinition> All => _all ??= Build();

        /// <summary>
        /// Names come out in Build order, family by family.
        /// </summary>
        public static IEnumerable<string> Names => All.Select(t => t.Name);

        /// <summary>
        /// Exact match first. Then a table of keyword aliases, and finally a
        /// loose match of the name against the catalog names in either
        /// direction.
        /// </summary>
        public static TransitionDefinition? Find(string? name)
        {
            // Null, empty or whitespace input returns null before the index is built.
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (_byName == null)
                _byName = All.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

            var clean = name.Trim();
            // Exact name match ignoring case and outer spaces, so " soft fade " returns Soft Fade
            // before any keyword rule can redirect it.
            if (_byName.TryGetValue(clean, out var rawFound)) return rawFound;  // exact match

            // Keyword rules run in order on the lowercased text and the first hit wins; if its
            // target name is absent the method returns null instead of moving on. Example: "Dip to
            // Black" has no exact entry, contains "dip to black", and returns Fade Black.
            var c = clean.ToLowerInvariant();
            if (c.Contains("fade to black") || c.Contains("fade black") || c.Contains("dip to black") || c.Contains("fade through black"))
                return _byName.TryGetValue("Fade Black", out var fb) ? fb : null;
            if (c.Contains("fade to white") || c.Contains("fade white") || c.Contains("flash") || c.Contains("fade through white"))
                return _byName.TryGetValue("Fade White", out var fw) ? fw : null;
            if (c.Contains("film dissolve") || c.Contains("desaturate"))
                return _byName.TryGetValue("Desaturate", out var ds) ? ds : null;
            // "additive" shares the Fade White target with the flash keywords above.
            if (c.Contains("additive"))
                return _byName.TryGetValue("Fade White", out var ad) ? ad : null;
            // Luma Bloom is preferred; Proximity is returned only when no Luma Bloom entry exists.
            if (c.Contains("luma fade") || c.Contains("luma") || c.Contains("bloom"))
                return _byName.TryGetValue("Luma Bloom", out var lb)
                    ? lb
                    : (_byName.TryGetValue("Proximity", out var prox) ? prox : null);
            if (c.Contains("cross zoom") || c.Contains("zoom in") || c.Contains("push in"))
                return _byName.TryGetValue("Zoom In", out var zi) ? zi : null;
            if (c.Contains("pull back") || c.Contains("dolly") || c.Contains("zoom out"))
                return _byName.TryGetValue("Zoom Out", out var zo) ? zo : null;

            if (c.Contains("wipe left")) return _byName.TryGetValue("Wipe Left", out var wl) ? wl : null;
            if (c.Contains("wipe right")) return _byName.TryGetValue("Wipe Right", out var wr) ? wr : null;
            if (c.Contains("wipe up")) return _byName.TryGetValue("Wipe Up", out var wu) ? wu : null;
            if (c.Contains("wipe down")) return _byName.TryGetValue("Wipe Down", out var wd) ? wd : null;
            // Clock maps to Radial Clock unless the text also says spin or counter, which leaves
            // those for the rotate rules below: "Counter Clockwise" skips this rule, passes the
            // others and hits "counter", giving Spin CCW.
            if ((c.Contains("clock") && !c.Contains("spin") && !c.Contains("counter")) || c.Contains("radial")) return _byName.TryGetValue("Radial Clock", out var rc) ? rc : null;
            if (c.Contains("blinds")) return _byName.TryGetValue("Blinds Horiz", out var bl) ? bl : null;
            // Checked before the broader iris/circle rule so that "iris close" yields Circle Close
            // rather than Circle Open.
            if (c.Contains("circle close") || c.Contains("iris close")) return _byName.TryGetValue("Circle Close", out var cc) ? cc : null;
            if (c.Contains("iris") || c.Contains("circle"))
                return _byName.TryGetValue("Circle Open", out var ci) ? ci : null;
            if (c.Contains("slide left") || c.Contains("push left")) return _byName.TryGetValue("Slide Left", out var sl) ? sl : null;
            if (c.Contains("slide right") || c.Contains("push right")) return _byName.TryGetValue("Slide Right", out var sr) ? sr : null;
            if (c.Contains("slide up")) return _byName.TryGetValue("Slide Up", out var su) ? su : null;
            if (c.Contains("slide down")) return _byName.TryGetValue("Slide Down", out var sd) ? sd : null;
            if (c.Contains("split") || c.Contains("barn")) return _byName.TryGetValue("Barn Doors", out var bd) ? bd : null;
            if (c.Contains("curtain") || c.Contains("gate")) return _byName.TryGetValue("Curtain", out var cu) ? cu : null;
            if (c.Contains("whip")) return _byName.TryGetValue("Whip Pan", out var wp) ? wp : null;
            // "counter" is tested before "spin", so "counter spin" gets Spin CCW and "spin" alone
            // gets Spin CW.
            if (c.Contains("counter")) return _byName.TryGetValue("Spin CCW", out var s2) ? s2 : null;
            if (c.Contains("spin")) return _byName.TryGetValue("Spin CW", out var s1) ? s1 : null;
            if (c.Contains("bounce")) return _byName.TryGetValue("Drop Bounce", out var db) ? db : null;

            // Tested before the plain glitch rule, so "cyber glitch effect" resolves to Cyber
            // Glitch, not Glitch Jump.
            if (c.Contains("cyber") || c.Contains("distortion")) return _byName.TryGetValue("Cyber Glitch", out var cg2) ? cg2 : null;
            if (c.Contains("glitch")) return _byName.TryGetValue("Glitch Jump", out var gj) ? gj : null;
            if (c.Contains("burn")) return _byName.TryGetValue("Film Burn", out var fb2) ? fb2 : null;
            if (c.Contains("leak")) return _byName.TryGetValue("Light Leak", out var ll) ? ll : null;
            if (c.Contains("pixel")) return _byName.TryGetValue("Pixelate", out var px) ? px : null;
            if (c.Contains("defocus") || c.Contains("blur")) return _byName.TryGetValue("Defocus Blur", out var db2) ? db2 : null;
            if (c.Contains("coin")) return _byName.TryGetValue("Coin Flip 3D", out var cf) ? cf : null;
            if (c.Contains("card") || c.Contains("page")) return _byName.TryGetValue("Card Flip", out var cf2) ? cf2 : null;
            // Plain "dissolve" comes last among the keywords, after "film dissolve" has already
            // been sent to Desaturate further up.
            if (c.Contains("dissolve")) return _byName.TryGetValue("Dissolve", out var dis) ? dis : null;

            // Fallback: the first entry in Build order whose name contains the input or is
            // contained in it, ignoring case. "Slide" matches no keyword and returns Slide Left;
            // text with no overlap returns null.
            return All.FirstOrDefault(t => t.Name.IndexOf(clean, StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf(t.Name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Creates a fresh list on each call; All keeps only the first result.
        /// </summary>
        private static List<TransitionDefinition> Build()
        {
            // Column order: name, family, description, xfade,
            //   dirX, dirY, travel, scaleFrom, rot, blur, opacityFrom, easing, shakeAmplitude, rotationDegrees
            var list = new List<TransitionDefinition>();
            // Local helper that maps positional arguments onto one definition; shake and
            // rotationDegrees are optional trailing arguments defaulting to 0, so most rows omit
            // them.
            void add(string name, TransitionFamily fam, string desc, string? xfade, double dx, double dy, double travel, double scaleFrom, double rot, double blur, double opacityFrom, string easing, double shake = 0, double rotationDegrees = 0)
            {
                list.Add(new TransitionDefinition
                {
                    Name = name,
                    Family = fam,
                    Description = desc,
                    XfadeName = xfade,
                    DirX = dx,
                    DirY = dy,
                    TravelAmount = travel,
                    ScaleFrom = scaleFrom,
                    RotationDegrees = rotationDegrees,
                    BlurAmount = blur,
                    OpacityFrom = opacityFrom,
                    Easing = easing,
                    ShakeAmount = shake
                });
            }

            // --- DISSOLVE (8) -----------------------------------------------
            add("Dissolve",       TransitionFamily.Dissolve, "Even blend",      "dissolve",    0, 0, 0,   1.0, 0, 0,  0, "linear");
            add("Soft Fade",      TransitionFamily.Dissolve, "Smooth fade",     "fade",        0, 0, 0,   1.0, 0, 0,  0, "smooth");
            add("Fade Black",     TransitionFamily.Dissolve, "Dip black",       "fadeblack",   0, 0, 0,   1.0, 0, 0,  0, "easeInOut");
            add("Fade White",     TransitionFamily.Dissolve, "Flash white",     "fadewhite",   0, 0, 0,   1.0, 0, 0,  0, "easeOut");
            add("Desaturate",     TransitionFamily.Dissolve, "Color drain",     "fadegrays",   0, 0, 0,   1.0, 0, 0,  0.15,"easeInOut");
            // Luma Bloom has no xfade filter; its blur of 10 is what makes it count as a visible
            // change.
            add("Luma Bloom",     TransitionFamily.Dissolve, "Luma bloom",      null,          0, 0, 0,   1.0, 0, 10,  0, "easeIn");
            add("Proximity",      TransitionFamily.Dissolve, "Pixel melt",      "distance",    0, 0, 0,   1.0, 0, 0,   0.1,"smooth");
            add("Dream Melt",     TransitionFamily.Dissolve, "Dreamy blur",     "dissolve",    0, 0, 0,   1.0, 0, 24,  0, "smooth");

            // --- MOTION (9) -------------------------------------------------
            add("Slide Left",     TransitionFamily.Motion, "Enters left",      "slideright",  -1,  0, 1,    1.0, 0, 0,  1,"smooth");
            add("Slide Right",    TransitionFamily.Motion, "Enters right",     "slideleft",    1,  0, 1,    1.0, 0, 0,  1,"smooth");
            add("Slide Up",       TransitionFamily.Motion, "Rises up",         "slideup",      0, 1, 1,    1.0, 0, 0,  1,"smooth");
            add("Slide Down",     TransitionFamily.Motion, "Drops down",       "slidedown",    0, -1, 1,   1.0, 0, 0,  1,"smooth");
            add("Whip Pan",       TransitionFamily.Motion, "Fast whip",        "slideright",  -1,  0, 1.35, 1.0, 0, 26,1,"easeIn");
            // Drop Bounce has no xfade name; its visible change is a travel of 1 along DirY -1.
            add("Drop Bounce",    TransitionFamily.Motion, "Floor bounce",     null,           0, -1, 1,    1.0, 0, 0,  1,"bounce");
            add("Spring Pop",     TransitionFamily.Motion, "Elastic spring",   null,          -1,  0, 1,    1.0, 0, 0,  1,"elastic");
            add("Corner Diag",    TransitionFamily.Motion, "Corner sweep",     "diagtl",      -1, -1, 1,    1.0, 0, 0,  1,"smooth");
            add("Parallax",       TransitionFamily.Motion, "Layered slide",    null,          -1,  0, 1.25, 1.0, 0, 14,  0.5,"smooth");

            // --- SCALE (8) --------------------------------------------------
            add("Zoom In",        TransitionFamily.Scale, "Punch in",       "zoomin",     0, 0, 0, 0.0, 0,  0, 1,"easeOut");
            add("Zoom Out",       TransitionFamily.Scale, "Pull back",      null,         0, 0, 0, 1.8, 0,  0, 1,"easeOut");
            add("Snap Zoom",      TransitionFamily.Scale, "Scale snap",     null,         0, 0, 0, 0.2, 0,  0, 1,"easeIn");
            add("Squeeze Horiz",  TransitionFamily.Scale, "Horiz pinch",    "squeezeh",   0, 0, 0, 1.0, 0,  0, 1,"easeInOut");
            add("Squeeze Vert",   TransitionFamily.Scale, "Vert pinch",     "squeezev",   0, 0, 0, 1.0, 0,  0, 1,"easeInOut");
            add("Kinetic Slam",   TransitionFamily.Scale, "Impact slam",    null,         0, 0, 0, 2.8, 0,  16, 1,"easeIn");
            add("Elastic Pop",    TransitionFamily.Scale, "Rubber pop",     null,         0, 0, 0, 0.4, 0,  0, 1,"elastic");
            add("Hyper Zoom",     TransitionFamily.Scale, "Hyper punch",    null,         0, 0, 0, 0.05,0,  25, 0.1,"easeIn");

            // --- ROTATE (7) -------------------------------------------------
            add("Spin CW",        TransitionFamily.Rotate, "Clockwise spin", null,          0, 0, 0, 0.3, 0, 0,  1,"easeOut", 0, 360);
            add("Spin CCW",       TransitionFamily.Rotate, "Counter spin",   null,          0, 0, 0, 0.3, 0, 0,  1,"easeOut", 0, -360);
            add("Spin Blur",      TransitionFamily.Rotate, "Vortex spin",    null,          0, 0, 0, 0.5, 0, 22, 1,"easeIn", 0, 540);
            add("Card Flip",      TransitionFamily.Rotate, "Card flip",      null,          0, 0, 0, 0.62, 0, 0,  1,"easeInOut", 0, 180);
            // Combines half travel downward (DirY -1, travel 0.5) with a full 360-degree turn from
            // scale 0.4.
            add("Coin Flip 3D",   TransitionFamily.Rotate, "Vertical flip",  null,          0, -1, 0.5, 0.4, 0, 0,  1,"easeInOut", 0, 360);
            add("Swirl Vortex",   TransitionFamily.Rotate, "Spiral vortex",   null,         -1, 0, 0.6, 0.5, 0, 0, 1,"smooth", 0, -180);
            add("Tilt Settle",    TransitionFamily.Rotate, "Angled lock",     null,          0, 0, 0, 0.94, 0, 0,  1,"easeOut", 0, 14);

            // --- WIPE (7) ---------------------------------------------------
            add("Wipe Left",      TransitionFamily.Wipe, "Sweep left",    "wipeleft",   0, 0, 0, 1.05, 0, 0, 0,"linear");
            add("Wipe Right",     TransitionFamily.Wipe, "Sweep right",   "wiperight",  0, 0, 0, 1.05, 0, 0, 0,"linear");
            add("Wipe Up",        TransitionFamily.Wipe, "Sweep up",      "wipeup",     0, 0, 0, 1.05, 0, 0, 0,"linear");
            add("Wipe Down",      TransitionFamily.Wipe, "Sweep down",    "wipedown",   0, 0, 0, 1.05, 0, 0, 0,"linear");
            add("Radial Clock",   TransitionFamily.Wipe, "Clock sweep",   "radial",     0, 0, 0, 1.02, 0, 0, 0,"easeInOut");
            add("Barn Doors",     TransitionFamily.Wipe, "Center split",  "vertopen",   0, 0, 0, 1.01, 0, 0, 0,"smooth");
            add("Curtain",        TransitionFamily.Wipe, "Stage parting", "horzopen",   0, 0, 0, 1.01, 0, 0, 0,"smooth");

            // --- IRIS (5) ---------------------------------------------------
            add("Circle Open",    TransitionFamily.Iris, "Open circle",  "circleopen",    0, 0, 0, 1.12, 0,  0, 0,"easeOut");
            add("Circle Close",   TransitionFamily.Iris, "Close circle", "circleclose",   0, 0, 0, 1.12, 0,  0, 0,"easeIn");
            add("Box Crop",       TransitionFamily.Iris, "Square aperture","rectcrop",    0, 0, 0, 1.12, 0,  0, 0,"easeInOut");
            // Reuses diagtl, the filter of Corner Diag; the two still differ in Signature through
            // family, travel, scale and rotation.
            add("Diamond Reveal", TransitionFamily.Iris, "Diamond iris",   "diagtl",        0, 0, 0, 0.2,  0, 0,  0,"easeOut", 0, 45);
            // Reuses circleopen from Circle Open and is told apart by scale 0.1, elastic easing
            // and a 15-degree rotation.
            add("Heart Iris",     TransitionFamily.Iris, "Heart shape",    "circleopen",    0, 0, 0, 0.1,  0, 0,  0,"elastic", 0, 15);

            // --- SLICE (5) --------------------------------------------------
            add("Blinds Horiz", TransitionFamily.Slice, "Horiz slats", "hlslice",   0, 0, 0, 1, 0, 0, 0,"linear");
            add("Blinds Vert",  TransitionFamily.Slice, "Vert slats",  "vuslice",   0, 0, 0, 1, 0, 0, 0,"linear");
            add("Wind Streaks", TransitionFamily.Slice, "Wind streaks","hlwind",    0, 0, 0, 1, 0, 0, 0,"easeOut", 0, 8);
            add("Cross Current",TransitionFamily.Slice, "Opposing wind","hrwind",  0, 0, 0, 1, 0, 0, 0,"easeOut", 0, -8);
            // Shares vuslice with Blinds Vert and differs only in easing and its 4-degree
            // rotation.
            add("Slice Wave",   TransitionFamily.Slice, "Wave slices", "vuslice",   0, 0, 0, 1, 0, 0, 0,"smooth", 0, 4);

            // --- STYLISED (11) ----------------------------------------------
            add("Glitch Jump",      TransitionFamily.Stylised, "Digital tear", null,        0,  0, 0, 1.00, 0, 0,  0.35, "linear",   16);
            add("Cyber Glitch",     TransitionFamily.Stylised, "Chromatic noise", null,     0,  0, 0, 1.00, 0, 12, 0.1,  "easeInOut",24);
            add("Pixelate",         TransitionFamily.Stylised, "Mosaic blocks", "pixelize", 0,  0, 0, 1.00, 0, 0,  1,    "easeInOut", 0);
            add("Defocus Blur",     TransitionFamily.Stylised, "Lens blur",     "hblur",    0,  0, 0, 1.00, 0, 34, 1,    "easeInOut", 0);
            add("Light Leak",       TransitionFamily.Stylised, "Warm flare",    "fadewhite",0,  0, 0, 1.00, 0, 14, 0.3,  "easeOut",   0);
            add("Film Burn",        TransitionFamily.Stylised, "Projector burn","fadewhite",0,  0, 0, 1.00, 0, 28, 0.1,  "easeInOut", 0);
            add("Camera Shake",     TransitionFamily.Stylised, "Impact rumble", null,       0,  0, 0, 1.00, 0, 0,  1,    "bounce",   36);
            add("Strobe Flash",     TransitionFamily.Stylised, "Strobe cut",    "fadewhite",0,  0, 0, 1.00, 0, 0,  0.1,  "linear",   10);
            // Passes shake 0 explicitly so that 180 lands in the rotationDegrees slot.
            add("Kaleidoscope",     TransitionFamily.Stylised, "Prismatic mirror","pixelize",0, 0, 0, 1.00,0,12, 1,    "easeInOut", 0,180);
            add("Film Leader",      TransitionFamily.Stylised, "Roll slip",     null,      0, -1, 1.2, 1.00, 0, 0,  0.4,  "easeIn",    12);
            // Travels 0.8 along DirX 1 while starting at scale 1.3.
            add("Liquid Ripple",    TransitionFamily.Stylised, "Wave distortion",null,      1,  0, 0.8, 1.3,  0, 16, 1,    "easeInOut", 0);

            return list;
        }

        /// <summary>
        /// Checks the catalog and returns the problems as plain text:
        /// duplicate names, different names with identical visuals, entries
        /// that change nothing, travel without a direction and missing
        /// descriptions.
        /// </summary>
        public static List<string> Validate()
        {
            // Messages accumulate; an empty list means no problem was found.
            var problems = new List<string>();
            // Works on All, not the name index, so duplicate names are reported here even though
            // they would make Find's dictionary throw.
            var catalog = All;

            // Groups ignoring case to match Find's lookup; "Dissolve" and "dissolve" would give
            // "Duplicate name: Dissolve (x2)".
            foreach (var g in catalog.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                problems.Add($"Duplicate name: {g.Key} (x{g.Count()})");

            // Signature joins family, xfade name ("-" when null), formatted direction, travel,
            // scale, rotation, blur, opacity, shake, a cw/ccw label and easing, ignoring Name and
            // Description; for Dissolve it reads "Dissolve|dissolve|0|0|0|1|0|0|0|0|cw:0|linear".
            // Numbers are rounded to one or two decimals, so values closer than that print the
            // same.
            foreach (var g in catalog.GroupBy(t => t.Signature).Where(g => g.Count() > 1))
                problems.Add("Identical visuals: " + string.Join(" == ", g.Select(t => t.Name)));

            // Every entry must actually CHANGE something -- otherwise it is a
            // plain cut wearing a transition's name.
            foreach (var t in catalog)
            {
                // An entry counts as visible if any one condition holds, with a 0.001 tolerance;
                // Camera Shake, with no xfade, scale 1 and opacity 1, passes only through its
                // shake of 36.
                var moves = t.XfadeName != null || Math.Abs(t.TravelAmount) > 0.001
                    || Math.Abs(t.ScaleFrom - 1.0) > 0.001 || Math.Abs(t.RotationDegrees) > 0.001
                    || t.BlurAmount > 0.001 || t.OpacityFrom < 0.999 || t.ShakeAmount > 0.001;
                if (!moves)
                    problems.Add("Renders as nothing: " + t.Name);

                // Travel with no direction moves nowhere.
                if (Math.Abs(t.TravelAmount) > 0.001 && t.DirX == 0 && t.DirY == 0)
                    problems.Add("Travels but has no direction: " + t.Name);

                // Descriptions made only of whitespace count as missing.
                if (string.IsNullOrWhiteSpace(t.Description))
                    problems.Add("Missing description: " + t.Name);
            }

            return problems;
        }
    }
}
