using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PeltaTix.Models;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Colour correction of webcam frames. Brightness, contrast and saturation are percentages (100 =
    /// unchanged); temperature runs from -100 (cool) to 100 (warm), 0 = unchanged.
    /// </summary>
    public static class WebcamColorHelper
    {
        /// <summary>
        /// Changes the bitmap in place. A null bitmap, or all four values at neutral, leaves it
        /// untouched.
        /// </summary>
        public static void ApplyColorMatrix(Bitmap bitmap, double brightness, double contrast, double saturation, double temperature = 0)
        {
            if (bitmap == null) return;
            // The values are compared exactly, so neutral settings skip the copy and the redraw.
            if (brightness == 100 && contrast == 100 && saturation == 100 && temperature == 0) return;

            float b = (float)(brightness / 100.0);
            float c = (float)(contrast / 100.0);
            float s = (float)(saturation / 100.0);
            // Temperature is clamped to ±100 and scaled to ±0.3: at 100, red is multiplied by 1.3
            // and blue by 0.7.
            float warm = (float)(Math.Clamp(temperature, -100, 100) / 100.0 * 0.3);

            // Saturation mixes each channel with the luminance (weights 0.3086, 0.6094, 0.082).
            const float lr = 0.3086f, lg = 0.6094f, lb = 0.0820f;
            // GDI+ multiplies the row vector (r, g, b, a, 1) by the matrix, so column j gives
            // output channel j and row 4 adds a constant. With s = 1 this is the identity; with s
            // = 0 every channel becomes the same grey.
            float[][] saturate =
            {
                new[] { lr * (1 - s) + s, lr * (1 - s), lr * (1 - s), 0f, 0f },
                new[] { lg * (1 - s), lg * (1 - s) + s, lg * (1 - s), 0f, 0f },
                new[] { lb * (1 - s), lb * (1 - s), lb * (1 - s) + s, 0f, 0f },
                new[] { 0f, 0f, 0f, 1f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            };
            // Then brightness and temperature scale the channels, and contrast stretches them about
            // mid-grey.
            float[] gain = { b * (1 + warm) * c, b * c, b * (1 - warm) * c };
            // Contrast maps x to c·x + 0.5·(1 − c), so 0.5 stays at 0.5. For example, c = 1.5 and
            // x = 0.8 give 0.95.
            float offset = 0.5f * (1 - c);
            var m = new float[5][];
            for (int row = 0; row < 5; row++)
            {
                m[row] = new float[5];
                for (int col = 0; col < 3; col++)
                {
                    // Each saturation column is scaled by its channel's gain. Row 4 holds only the
                    // contrast offset, because its saturation entries there are 0.
                    m[row][col] = saturate[row][col] * gain[col] + (row == 4 ? offset : 0f);
                }
                // Alpha and the constant column pass through unchanged.
                m[row][3] = saturate[row][3];
                m[row][4] = saturate[row][4];
            }

            using var attributes = new ImageAttributes();
            attributes.SetColorMatrix(new ColorMatrix(m));
            // The drawing reads from a copy, because the bitmap itself is the drawing target.
            using var source = (Bitmap)bitmap.Clone();
            using var g = Graphics.FromImage(bitmap);
            // Source and destination are both the full frame, so nothing is scaled.
            g.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
        }

        /// <summary>Maps every pixel through the LUT's Sample; an identity LUT leaves the frame as it is.</summary>
        public static void ApplyLut(Bitmap bitmap, WebcamLutPreset lut)
        {
            if (lut.IsIdentity) return;
            // Locking as Format32bppArgb gives 4 bytes per pixel in B, G, R, A order, whatever the
            // bitmap's own format.
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new byte[data.Stride * bitmap.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                // 32-bit rows are a whole number of 4-byte pixels, so stepping by 4 over the
                // buffer stays on pixel boundaries. Alpha is never touched.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Sample takes and returns r, g, b in the range 0..1, so bytes are divided by
                    // 255 on the way in and multiplied by 255 on the way out.
                    var (r, g, b) = lut.Sample(pixels[i + 2] / 255f, pixels[i + 1] / 255f, pixels[i] / 255f);
                    pixels[i] = (byte)Math.Round(b * 255);
                    pixels[i + 1] = (byte)Math.Round(g * 255);
                    pixels[i + 2] = (byte)Math.Round(r * 255);
                }
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>A frozen copy of the bitmap, so it can be handed from a capture thread to the UI.</summary>
        public static BitmapSource CreateFrozenBitmapSource(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // BitmapSource.Create copies the locked pixels, so the result stays valid after
                // UnlockBits. 96 DPI keeps one pixel per device-independent unit.
                var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                // A frozen BitmapSource can be read on any thread, which lets the UI thread use
                // it.
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
