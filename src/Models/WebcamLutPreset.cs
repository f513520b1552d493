/*
 * Represents a colour lookup table for webcam frames and maps an RGB triple through it with a
 * nearest-grid-point lookup. Tables come from two sources: built-in presets, which sample a colour
 * function on a fixed 17-point grid, and text cube files, whose rows are parsed and reordered into
 * the same layout. Both store `Samples` as flat RGB triples with red as the outermost index and
 * blue changing fastest, which is the layout `Sample` assumes. `Sample` also rescales each input
 * channel from the per-channel domain into 0..1 before it picks a grid point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PeltaTix.Models;

public class WebcamLutPreset
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; }
    public int Size { get; set; }
    public float[] Samples { get; set; } = Array.Empty<float>();
    public float[] DomainMin { get; set; } = new[] { 0f, 0f, 0f };
    public float[] DomainMax { get; set; } = new[] { 1f, 1f, 1f };
    public bool IsIdentity { get; set; }
    /// <summary>
    /// True only when the flat array holds exactly Size³ RGB triples. With Size 0 and an empty
    /// array this is still true, which is why `Sample` also checks Size.
    /// </summary>
    public bool HasSamples => Samples.Length == Size * Size * Size * 3;

    /// <summary>
    /// Uses no interpolation: each channel snaps to the closest of Size grid points. With domain
    /// 0..1 and Size 17, an input of 0.53 becomes 0.53 × 16 = 8.48, which rounds to index 8. Inputs
    /// are returned unchanged when the table is unusable.
    /// </summary>
    public (float R, float G, float B) Sample(float red, float green, float blue)
    {
        float Normalize(float value, float min, float max)
        {
            var range = max - min;
            // A zero, tiny or inverted domain (max ≤ min) would divide by zero or flip the
            // mapping, so the range falls back to 1.
            if (range <= 1e-5f)
            {
                range = 1f;
            }

            return Math.Clamp((value - min) / range, 0f, 1f);
        }

        int ToIndex(float value)
        {
            return Math.Clamp((int)Math.Round(value * (Size - 1)), 0, Size - 1);
        }

        if (!HasSamples || Size <= 0)
        {
            return (red, green, blue);
        }

        var normalizedRed = Normalize(red, DomainMin[0], DomainMax[0]);
        var normalizedGreen = Normalize(green, DomainMin[1], DomainMax[1]);
        var normalizedBlue = Normalize(blue, DomainMin[2], DomainMax[2]);

        var redIndex = ToIndex(normalizedRed);
        var greenIndex = ToIndex(normalizedGreen);
        var blueIndex = ToIndex(normalizedBlue);

        // Matches the red-outermost, blue-fastest order that `CreateFromTransform` writes and that
        // the cube loader reorders into.
        var baseIndex = ((redIndex * Size + greenIndex) * Size + blueIndex) * 3;
        if (baseIndex + 2 >= Samples.Length)
        {
            return (red, green, blue);
        }

        return (Samples[baseIndex], Samples[baseIndex + 1], Samples[baseIndex + 2]);
    }

    public static WebcamLutPreset CreateIdentity(string name = "Standard")
    {
        return CreateFromTransform(name, (r, g, b) => (r, g, b), isIdentity: true);
    }

    public static WebcamLutPreset CreateCinematicWarm(string name = "Cinematic Warm")
    {
        // For a mid-grey input of 0.5 this gives red 0.56, green 0.515 and blue 0.455.
        return CreateFromTransform(name, (r, g, b) =>
        {
            var warmedRed = Math.Clamp(r * 1.08f + 0.02f, 0f, 1f);
            var warmedGreen = Math.Clamp(g * 1.03f, 0f, 1f);
            var warmedBlue = Math.Clamp(b * 0.95f - 0.02f, 0f, 1f);
            return (warmedRed, warmedGreen, warmedBlue);
        });
    }

    public static WebcamLutPreset CreateAnalogGlow(string name = "Analog Glow")
    {
        return CreateFromTransform(name, (r, g, b) =>
        {
            var contrast = 1.12f;
            var softness = 0.92f;

            // A power of 0.92 lifts the midtones before the contrast gain. For 0.5 the value is
            // about 0.528, then 0.592 after ×1.12, then 0.612 after the +0.02 lift. Only red goes
            // through this helper, so green gets no lift.
            float Soften(float channel)
            {
                var mid = (float)Math.Pow(channel, softness);
                return Math.Clamp(mid * contrast + 0.02f, 0f, 1f);
            }

            var softR = Soften(r);
            var softG = Math.Clamp((float)Math.Pow(g, softness) * contrast, 0f, 1f);
            // Blue uses a weaker gain (1.02) and a small subtraction, so 0.5 maps to about 0.509.
            var softB = Math.Clamp((float)Math.Pow(b, softness) * (contrast - 0.1f) - 0.03f, 0f, 1f);

            return (softR, softG, softB);
        });
    }

    /// <summary>
    /// Grid coordinates are i/16, so both 0 and 1 are sampled exactly. The transform's outputs are
    /// clamped to 0..1 whatever it returns. The loops nest red, then green, then blue, which writes
    /// blue fastest to match `Sample`.
    /// </summary>
    public static WebcamLutPreset CreateFromTransform(string name, Func<float, float, float, (float, float, float)> transform, bool isIdentity = false)
    {
        const int size = 17;
        var data = new float[size * size * size * 3];
        var index = 0;

        for (var r = 0; r < size; r++)
        {
            for (var g = 0; g < size; g++)
            {
                for (var b = 0; b < size; b++)
                {
                    var rf = r / (float)(size - 1);
                    var gf = g / (float)(size - 1);
                    var bf = b / (float)(size - 1);

                    var (outR, outG, outB) = transform(rf, gf, bf);

                    data[index++] = Math.Clamp(outR, 0f, 1f);
                    data[index++] = Math.Clamp(outG, 0f, 1f);
                    data[index++] = Math.Clamp(outB, 0f, 1f);
                }
            }
        }

        return new WebcamLutPreset
        {
            Name = name,
            Size = size,
            Samples = data,
            IsIdentity = isIdentity
        };
    }

    public static bool TryLoadFromCube(string path, [NotNullWhen(true)] out WebcamLutPreset preset, out string error)
    {
        preset = null;
        error = null;

        if (!File.Exists(path))
        {
            error = "LUT file not found.";
            return false;
        }

        try
        {
            var lines = File.ReadAllLines(path);
            var size = 0;
            float[] domainMin = { 0f, 0f, 0f };
            float[] domainMax = { 1f, 1f, 1f };
            var values = new List<float>(4096);

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // A line that becomes empty after trimming, or that starts with '#', is skipped as
                // blank or a comment.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                // A later valid size line replaces an earlier one. A size that fails to parse or
                // is below 2 is ignored, and loading then fails unless another line supplies one.
                if (parts[0].Equals("LUT_3D_SIZE", StringComparison.OrdinalIgnoreCase) && parts.Length >= 2)
                {
                    if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSize) && parsedSize > 1)
                    {
                        size = parsedSize;
                    }

                    continue;
                }

                if (parts[0].Equals("DOMAIN_MIN", StringComparison.OrdinalIgnoreCase) && parts.Length >= 4)
                {
                    // A domain component that cannot be parsed becomes 0 rather than failing the
                    // load.
                    float ParseFloat(string text) =>
                        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f;

                    domainMin[0] = ParseFloat(parts[1]);
                    domainMin[1] = ParseFloat(parts[2]);
                    domainMin[2] = ParseFloat(parts[3]);
                    continue;
                }

                if (parts[0].Equals("DOMAIN_MAX", StringComparison.OrdinalIgnoreCase) && parts.Length >= 4)
                {
                    float ParseFloat(string text) =>
                        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f;

                    domainMax[0] = ParseFloat(parts[1]);
                    domainMax[1] = ParseFloat(parts[2]);
                    domainMax[2] = ParseFloat(parts[3]);
                    continue;
                }

                // Any line whose first three tokens parse as floats counts as a data row, so
                // keyword lines such as a title are skipped only because their first token is not
                // a number.
                if (parts.Length >= 3 &&
                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                {
                    values.Add(r);
                    values.Add(g);
                    values.Add(b);
                }
            }

            if (size <= 0)
            {
                error = "LUT size could not be determined.";
                return false;
            }

            var requiredCount = size * size * size * 3;
            if (values.Count < requiredCount)
            {
                error = "LUT data appears to be incomplete.";
                return false;
            }

            // Rows beyond Size³ are dropped. Too few rows fails above.
            // Cube rows run with red fastest; reorder them so red is the outermost index.
            var samples = new float[requiredCount];
            for (var row = 0; row < requiredCount / 3; row++)
            {
                // In the file, red changes fastest and blue slowest. With size 17, row 18 is red
                // 1, green 1, blue 0, so it lands at ((1 × 17 + 1) × 17 + 0) × 3 = 918.
                var target = (((row % size) * size + (row / size) % size) * size + row / (size * size)) * 3;
                samples[target] = values[row * 3];
                samples[target + 1] = values[row * 3 + 1];
                samples[target + 2] = values[row * 3 + 2];
            }
            preset = new WebcamLutPreset
            {
                Name = Path.GetFileNameWithoutExtension(path),
                FilePath = path,
                Size = size,
                Samples = samples,
                DomainMin = domainMin,
                DomainMax = domainMax
            };
            return true;
        }
        catch (Exception ex)
        {
            // Read and I/O failures surface only as the exception message. The out preset stays
            // null.
            error = ex.Message;
            return false;
        }
    }
}
