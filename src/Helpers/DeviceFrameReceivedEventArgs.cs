/*
 * Event data pairing a Bitmap frame with a device identifier and the frame-rate, quality and color
 * settings sent alongside it.
 */
using System;
using System.Drawing;

namespace PeltaTix.Helpers
{
    public class DeviceFrameReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Has no initializer, so it stays null until a sender assigns it.
        /// </summary>
        public Bitmap Frame { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public int FrameRate { get; set; } = 30;
        public string VideoQuality { get; set; } = "High";
        public string ColorPreset { get; set; } = "Neutral";
        public double Brightness { get; set; } = 100;
        public double Contrast { get; set; } = 100;
        public double Saturation { get; set; } = 100;
        public double Temperature { get; set; } = 0;
    }
}
