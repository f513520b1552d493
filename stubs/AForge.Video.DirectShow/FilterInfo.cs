// Stand-in for AForge.Video.DirectShow: the DirectShow device list, read from ffmpeg's dshow device
// listing instead of the COM device enumerator. No device is opened here. Where ffmpeg or DirectShow
// is missing (as on Linux) the lists are empty.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;

namespace AForge.Video.DirectShow
{
    /// <summary>The DirectShow device categories, by their CLSIDs.</summary>
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11d0-BD43-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }

        /// <summary>The device's moniker ("@device_pnp_..."), or its name when ffmpeg gives none.</summary>
        public string MonikerString { get; }
    }

    /// <summary>The devices of one category, in DirectShow enumeration order.</summary>
    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        public FilterInfoCollection(Guid category) : base(Enumerate(category))
        {
        }

        private static List<FilterInfo> Enumerate(Guid category)
        {
            var devices = new List<FilterInfo>();
            string kind = category == FilterCategory.VideoInputDevice ? "video" : category == FilterCategory.AudioInputDevice ? "audio" : null;
            if (kind == null) return devices;

            string output;
            try
            {
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = FindFfmpeg(),
                    Arguments = "-hide_banner -list_devices true -f dshow -i dummy",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });
                if (proc == null) return devices;
                output = proc.StandardError.ReadToEnd();
                proc.WaitForExit(3000);
            }
            catch
            {
                return devices;
            }

            // Each device is a line with its name in quotes and its media types after it, as
            // "(video)", "(audio)" or, for capture cards, "(video, audio)", followed by an
            // "Alternative name" line with its moniker.
            string pendingKind = null;
            foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int start = line.IndexOf('"');
                int end = line.LastIndexOf('"');
                if (start < 0 || end <= start) continue;
                string quoted = line.Substring(start + 1, end - start - 1);

                if (line.Contains("Alternative name", StringComparison.OrdinalIgnoreCase))
                {
                    if (pendingKind == kind && devices.Count > 0)
                    {
                        var last = devices[devices.Count - 1];
                        devices[devices.Count - 1] = new FilterInfo(last.Name, quoted);
                    }
                    continue;
                }

                pendingKind = line.Substring(end + 1).Contains(kind, StringComparison.OrdinalIgnoreCase) ? kind : null;
                if (pendingKind == kind)
                {
                    devices.Add(new FilterInfo(quoted, quoted));
                }
            }
            return devices;
        }

        private static string FindFfmpeg()
        {
            string local = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
            return File.Exists(local) ? local : "ffmpeg";
        }
    }
}
