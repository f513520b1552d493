using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PeltaTix.Helpers;

namespace PeltaTix.Models;

/// <summary>
/// One camera of the multi-camera list: a PC camera, the virtual driver or a phone. While
/// IsStreamEnabled is on, a PC camera (Local) is captured through ffmpeg's dshow input and each frame
/// is raised through RawFrameCaptured; phone frames, which the driver also shows, arrive through the
/// bridge server instead.
/// </summary>
public class CameraSourceModel : ObservableObject
{
    /// <summary>Raised on the capture thread. The handler owns the bitmap and disposes it.</summary>
    public static event Action<CameraSourceModel, Bitmap> RawFrameCaptured;

    private string _name = string.Empty;
    private string _ipAddress = string.Empty;
    private bool _isActive;
    private bool _isOnline;
    private bool _isStreamEnabled;
    private ImageSource _liveFrame;
    private CameraSourceType _type;
    private Process _captureProcess;
    // A device opens once: a camera that starts capturing takes it from an older model of the same
    // device (the camera list builds new models on every refresh).
    private static readonly Dictionary<string, CameraSourceModel> Capturing = new Dictionary<string, CameraSourceModel>(StringComparer.OrdinalIgnoreCase);

    public string Id { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>An http or rtsp address to read the camera from. Empty: a phone is read from the bridge server.</summary>
    public string StreamUrl { get; set; } = string.Empty;

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string IpAddress { get => _ipAddress; set => SetProperty(ref _ipAddress, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public bool IsOnline { get => _isOnline; set => SetProperty(ref _isOnline, value); }
    public CameraSourceType Type { get => _type; set => SetProperty(ref _type, value); }
    public ImageSource LiveFrame { get => _liveFrame; set => SetProperty(ref _liveFrame, value); }

    public bool IsStreamEnabled
    {
        get => _isStreamEnabled;
        set
        {
            if (SetProperty(ref _isStreamEnabled, value))
            {
                if (value) StartCapture();
                else StopCapture();
            }
        }
    }

    private bool IsPcCamera => Type == CameraSourceType.Local;

    private void StartCapture()
    {
        if (!IsPcCamera || string.IsNullOrEmpty(Name) || _captureProcess != null) return;
        CameraSourceModel previous;
        lock (Capturing)
        {
            Capturing.TryGetValue(Name, out previous);
            Capturing[Name] = this;
        }
        if (previous != null && previous != this) previous.IsStreamEnabled = false;
        string ffmpeg = FFmpegHelper.GetFFmpegPath();
        if (string.IsNullOrEmpty(ffmpeg)) return;
        try
        {
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = $"-hide_banner -loglevel error -f dshow -rtbufsize 256M -i video=\"{Name.Replace("\"", "\\\"")}\" -an -vf scale=640:-2 -f image2pipe -c:v mjpeg -q:v 5 -",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (proc == null) return;
            _captureProcess = proc;
            new Thread(() => ReadFrames(proc)) { IsBackground = true, Name = "Camera " + Name }.Start();
        }
        catch
        {
            _captureProcess = null;
        }
    }

    private void StopCapture()
    {
        var proc = _captureProcess;
        _captureProcess = null;
        if (proc == null) return;
        lock (Capturing)
        {
            if (Capturing.TryGetValue(Name, out var holder) && holder == this) Capturing.Remove(Name);
        }
        // Waiting for the exit frees the device before another capture opens it.
        try { if (!proc.HasExited) { proc.Kill(); proc.WaitForExit(2000); } } catch { }
        proc.Dispose();
    }

    /// <summary>Splits ffmpeg's MJPEG output into JPEG images at the SOI (FF D8) and EOI (FF D9) markers.</summary>
    private void ReadFrames(Process proc)
    {
        try
        {
            var output = proc.StandardOutput.BaseStream;
            var frame = new MemoryStream();
            var buffer = new byte[65536];
            bool inFrame = false;
            int previous = -1;
            int read;
            while ((read = output.Read(buffer, 0, buffer.Length)) > 0 && _captureProcess == proc)
            {
                for (int i = 0; i < read; i++)
                {
                    byte current = buffer[i];
                    if (!inFrame)
                    {
                        if (previous == 0xFF && current == 0xD8)
                        {
                            inFrame = true;
                            frame.SetLength(0);
                            frame.WriteByte(0xFF);
                            frame.WriteByte(0xD8);
                        }
                    }
                    else
                    {
                        frame.WriteByte(current);
                        if (previous == 0xFF && current == 0xD9)
                        {
                            inFrame = false;
                            PublishFrame(frame);
                        }
                    }
                    previous = current;
                }
            }
        }
        catch
        {
        }
    }

    private void PublishFrame(MemoryStream jpeg)
    {
        Bitmap bitmap;
        try
        {
            jpeg.Position = 0;
            using var decoded = new Bitmap(jpeg);
            bitmap = new Bitmap(decoded);
        }
        catch
        {
            return;
        }

        var handler = RawFrameCaptured;
        if (handler != null) handler(this, bitmap);
        else bitmap.Dispose();
    }
}
