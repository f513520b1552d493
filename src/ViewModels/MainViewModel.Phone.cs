/*
 * Links a phone camera to the program through the bridge server, and handles the webcam's colour
 * correction and frame style. StartMobileBridgeServer is the shared entry point: ConnectPhone, the
 * pairing window and the pairing-payload builder all call it first, so the server exists, has the
 * pairing code and has its frame and pairing handlers attached. Posted JPEG frames are decoded and
 * colour-corrected on the caller's thread with the same slider values and LUT used when the latest
 * webcam frame is redrawn, then handed to the UI thread. The helper tools (adb, netsh, pnputil,
 * regsvr32, msiexec) run as child processes, and their results come back to the UI as status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;
using ZXing;
using ZXing.QrCode;

namespace PeltaTix.ViewModels
{
    /// <summary>
    /// The phone camera (bridge server, Wi-Fi pairing, USB and tunnel), the virtual camera driver,
    /// and the webcam's colour correction and frame.
    /// </summary>
    public partial class MainViewModel
    {
        /// <summary>
        /// These strings are both the labels in AvailablePhoneSources and the values that
        /// ConnectPhone and OpenPhoneSetupGuide compare against, so changing one changes which
        /// saved selection still matches.
        /// </summary>
        private const string PhoneSourceWifi = "Wi-Fi (PX Studio app)";
        private const string PhoneSourceUsb = "USB cable (ADB)";
        private const string PhoneSourceTunnel = "Internet tunnel";
        /// <summary>
        /// Guards only the start-up sequence below; it is a private object so that no other code
        /// can take the same lock.
        /// </summary>
        private readonly object _mobileBridgeLock = new object();

        #region Phone bridge

        /// <summary>
        /// Starts the bridge server once (callers include a worker thread). A pairing code is made
        /// on first use and kept in the settings.
        /// </summary>
        private void StartMobileBridgeServer()
        {
            lock (_mobileBridgeLock)
            {
                // A server that exists but is not running, for example after Start threw, is
                // configured again and retried instead of skipped.
                if (_mobileBridgeServer?.IsRunning == true) return;
                if (string.IsNullOrEmpty(PhonePairingCode))
                {
                    // The upper bound is exclusive, so the code is always six digits, from 100000
                    // to 999999.
                    PhonePairingCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
                    // The save is queued on the UI thread, not awaited, so this lock is never held
                    // while waiting for the dispatcher.
                    Application.Current?.Dispatcher.InvokeAsync(RequestSaveSettings);
                }
                _mobileBridgeServer ??= new PxStudioServer();
                _mobileBridgeServer.PairingCode = PhonePairingCode;
                // Each handler is removed before it is added because the server object is reused
                // across calls; without this, every call would add one more subscription and each
                // frame would be handled several times.
                _mobileBridgeServer.FrameReceived -= OnMobileBridgeFrame;
                _mobileBridgeServer.FrameReceived += OnMobileBridgeFrame;
                _mobileBridgeServer.DevicePaired -= OnMobileBridgeDevicePaired;
                _mobileBridgeServer.DevicePaired += OnMobileBridgeDevicePaired;
                try
                {
                    _mobileBridgeServer.Start();
                }
                catch (Exception ex)
                {
                    // Start failures are reported as status text, not thrown, so callers go on as
                    // if the server were running.
                    PhoneConnectionStatus = "Phone bridge could not start on port 8090: " + ex.Message;
                }
            }
        }

        private void OnMobileBridgeDevicePaired(string deviceId)
        {
            // The pairing event is handled through the dispatcher because the status and the
            // settings save belong to the UI thread.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                PhoneConnectionStatus = $"Phone paired ({deviceId}). Waiting for its camera...";
                RequestSaveSettings();
            });
        }

        /// <summary>Decodes and colour-corrects a posted JPEG on the server thread, then shows it on the UI thread.</summary>
        private void OnMobileBridgeFrame(string deviceId, byte[] jpeg)
        {
            BitmapSource frame;
            try
            {
                using var stream = new MemoryStream(jpeg);
                using var decoded = new Bitmap(stream);
                // The Bitmap(Image) constructor copies the decoded picture into a 32-bit ARGB
                // bitmap that no longer depends on the JPEG stream, and the colour steps then edit
                // this copy in place.
                using var bitmap = new Bitmap(decoded);
                WebcamColorHelper.ApplyColorMatrix(bitmap, WebcamBrightness, WebcamContrast, WebcamSaturation, WebcamTemperature);
                // The LUT runs after the colour matrix, the same order UpdateWebcamColorCorrection
                // uses, so phone and webcam frames look alike.
                WebcamColorHelper.ApplyLut(bitmap, _webcamLut);
                frame = WebcamColorHelper.CreateFrozenBitmapSource(bitmap);
            }
            catch
            {
                // A frame that cannot be decoded or corrected is dropped and the next post is
                // awaited.
                return;
            }
            // The frozen BitmapSource can cross threads; Render priority puts the frame ahead of
            // ordinary queued UI work.
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => ApplyMobileBridgeFrame(deviceId, frame)));
        }

        private void ExecutePairPhone()
        {
            StartMobileBridgeServer();
            // Only one pairing window exists at a time; a second request brings the open one to
            // the front.
            if (_wifiPairingWindow != null && _wifiPairingWindow.IsVisible)
            {
                _wifiPairingWindow.Activate();
                return;
            }
            _wifiPairingWindow = new WifiPairingWindow { DataContext = this };
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                _wifiPairingWindow.Owner = Application.Current.MainWindow;
            }
            // Clearing the field on close lets the next call build a fresh window instead of
            // touching a closed one.
            _wifiPairingWindow.Closed += (s, e) => _wifiPairingWindow = null;
            // The Wi-Fi scan runs only while no QR code exists yet; after that the existing code
            // is shown again.
            if (WifiPairingQrImage == null)
            {
                _ = RefreshWifiNetworksAsync();
            }
            _wifiPairingWindow.Show();
        }

        private void CloseWifiPairingWindow()
        {
            _wifiPairingWindow?.Close();
            _wifiPairingWindow = null;
        }

        /// <summary>
        /// Connects by the chosen way (the page's Connect button passes none, so the selected source
        /// is used): Wi-Fi shows the pairing QR code, USB forwards port 8090 through adb, the tunnel
        /// opens a public address. The phone then pairs and sends its camera to the bridge server.
        /// </summary>
        private void ConnectPhone(string? source)
        {
            // A null source means the page's own selection; an explicit source also becomes the
            // new selection.
            source ??= SelectedPhoneSource;
            if (string.IsNullOrEmpty(source))
            {
                PhoneConnectionStatus = "Choose a phone source and follow the setup instructions.";
                return;
            }
            SelectedPhoneSource = source;
            StartMobileBridgeServer();
            if (source == PhoneSourceUsb)
            {
                ExecuteAdbForwardCommand.Execute(null);
            }
            else if (source == PhoneSourceTunnel)
            {
                IsGlobalInternetTunnelEnabled = true;
            }
            else
            {
                ExecutePairPhone();
            }
            // The waiting message is skipped for USB, and it is also skipped once a phone is
            // already connected.
            if (!IsPhoneConnected && source != PhoneSourceUsb)
            {
                PhoneConnectionStatus = $"Waiting for the phone: pair it with code {PhonePairingCode} at {MobileServerUrl}";
            }
        }

        /// <summary>Forgets the paired phones, so their frames are refused until they pair again.</summary>
        private void DisconnectPhone()
        {
            if (_mobileBridgeServer != null)
            {
                // The collection is locked on itself, so this only excludes other code that locks
                // the same object while reading it.
                lock (_mobileBridgeServer.AuthorizedDevices)
                {
                    _mobileBridgeServer.AuthorizedDevices.Clear();
                }
            }
            // Mobile sources stay in the list but are marked offline and lose their last frame, so
            // they can come back after pairing again.
            foreach (var mobile in MultiCameraSources.Where(c => c.Type == CameraSourceType.Mobile))
            {
                mobile.IsOnline = false;
                mobile.IsStreamEnabled = false;
                mobile.LiveFrame = null;
            }
            if (PrimaryCamera?.Type == CameraSourceType.Mobile)
            {
                StudioWebcamPreview = null;
            }
            IsPhoneConnected = false;
            SelectedPhoneSource = null;
            PhoneConnectionStatus = "Phone disconnected. Pair it again to reconnect.";
            OnPropertyChanged(nameof(HasConnectedPhone));
            RequestSaveSettings();
        }

        private void RefreshPhoneSources()
        {
            string? selected = SelectedPhoneSource;
            AvailablePhoneSources.Clear();
            AvailablePhoneSources.Add(PhoneSourceWifi);
            AvailablePhoneSources.Add(PhoneSourceUsb);
            AvailablePhoneSources.Add(PhoneSourceTunnel);
            // The list is rebuilt with the same three entries, so a selection survives only if it
            // still equals one of them; a saved "Bluetooth" would become null, for example.
            SelectedPhoneSource = selected != null && AvailablePhoneSources.Contains(selected) ? selected : null;

            // Connection state is re-derived from HasConnectedPhone instead of trusting the stored
            // flag.
            IsPhoneConnected = HasConnectedPhone;
            OnPropertyChanged(nameof(HasConnectedPhone));
            if (IsPhoneConnected)
            {
                int connectedPhones = MultiCameraSources.Count(c => c.Type == CameraSourceType.Mobile && c.IsOnline);
                PhoneConnectionStatus = $"Connected: {connectedPhones} phone(s). Active: {SelectedCamera}";
            }
            else if (SelectedPhoneSource == null)
            {
                PhoneConnectionStatus = "Choose a phone source and follow the setup instructions.";
            }
        }

        private void OpenPhoneSetupGuide(string? source)
        {
            // With neither a source nor a selection, the Wi-Fi steps are shown.
            source ??= SelectedPhoneSource ?? PhoneSourceWifi;
            string code = PhonePairingCode ?? string.Empty;
            string steps = source switch
            {
                PhoneSourceUsb =>
                    "1. Turn on USB debugging on the phone and connect it with a cable.\n" +
                    "2. Click \"USB (adb)\" to forward port 8090 through adb.\n" +
                    $"3. In the PX Studio app, use the server http://127.0.0.1:8090 and the pairing code {code}.",
                PhoneSourceTunnel =>
                    "1. Turn on \"Internet tunnel\" and wait for the public address.\n" +
                    $"2. In the PX Studio app, use the server {MobileServerUrl} and the pairing code {code}.\n" +
                    "The phone may be on any network.",
                _ =>
                    "1. Install the PX Studio app on the phone (\"Install APK\" over USB, or copy it from the APK folder).\n" +
                    "2. Join the phone to the same Wi-Fi network as this PC.\n" +
                    $"3. Scan the pairing QR code, or enter the server {MobileServerUrl} and the pairing code {code}."
            };
            PXMessageBox.Show(steps, "Phone Setup: " + source, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CopyPairingCode()
        {
            try
            {
                // Clipboard failures, such as the clipboard being held by another process, leave
                // the status unchanged.
                Clipboard.SetText(PhonePairingCode ?? string.Empty);
                PhoneConnectionStatus = "Pairing code copied: " + PhonePairingCode;
            }
            catch { }
        }

        private void CopyPairingPayload()
        {
            if (string.IsNullOrEmpty(WifiPairingPayload))
            {
                // Without a payload one is built first from the selected network; if none is
                // selected, the ssid field is empty but the server and code are still filled in.
                ConnectViaWifiNetwork(SelectedWifiNetwork);
            }
            try
            {
                Clipboard.SetText(WifiPairingPayload ?? string.Empty);
                PhoneConnectionStatus = "Pairing details copied.";
            }
            catch { }
        }

        /// <summary>
        /// Installs the PX Studio app from the Apk folder on a phone connected over USB ("adb install").
        /// </summary>
        private void InstallPhoneApk()
        {
            string apkFolder = FindAppFolder("Apk");
            // When several APKs are present, the one with the latest write time is installed.
            string? apk = Directory.GetFiles(apkFolder, "*.apk").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (apk == null)
            {
                PhoneConnectionStatus = "No PX Studio APK found. Put it in the Apk folder next to the program.";
                OpenApkFolder();
                return;
            }
            PhoneConnectionStatus = "Installing the PX Studio app over USB...";
            // adb can take a long time, so it runs off the UI thread and only the final status
            // comes back through the dispatcher.
            Task.Run(() =>
            {
                string result;
                try
                {
                    using var p = Process.Start(new ProcessStartInfo("adb", $"install -r \"{apk}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    });
                    // Standard error is read asynchronously while standard output is read to the
                    // end, so neither redirected pipe can fill up and stall the child process.
                    var error = p!.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd() + error.Result;
                    p.WaitForExit();
                    // Both checks must pass: exit code 0 and "Success" in the text. On failure
                    // only the last output line is shown, e.g. "line A\nFailure [X]\n" trims to
                    // "Failure [X]".
                    result = p.ExitCode == 0 && output.Contains("Success", StringComparison.OrdinalIgnoreCase)
                        ? "PX Studio app installed on the phone."
                        : "APK install failed: " + output.Trim().Split('\n').Last().Trim();
                }
                catch
                {
                    // Any exception here, not only a missing executable, is reported with this
                    // message.
                    result = "ADB command not found in PATH. Copy the APK from the APK folder to the phone and open it there.";
                }
                Application.Current?.Dispatcher.InvokeAsync(() => PhoneConnectionStatus = result);
            });
        }

        private void OpenApkFolder()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = FindAppFolder("Apk"), UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// The named folder in the program's folder or up to four above it (as OpenDriverFolder looks
        /// for Driver), else a new one in the program's folder.
        /// </summary>
        private static string FindAppFolder(string name)
        {
            string? searchDir = AppDomain.CurrentDomain.BaseDirectory;
            // Checks the program folder and at most four parents, five folders in all. From a base
            // of A\B\C\D\E\F it tries F, E, D, C and B, then creates F\name.
            for (int i = 0; i < 5 && searchDir != null; i++)
            {
                string candidate = Path.Combine(searchDir, name);
                if (Directory.Exists(candidate)) return candidate;
                searchDir = Directory.GetParent(searchDir)?.FullName;
            }
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        #endregion

        #region Wi-Fi pairing

        private void OpenWifiSettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:network-wifi") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Lists the Wi-Fi networks in range ("netsh wlan"), selects the one this PC is on, and makes
        /// the pairing QR code for it. Without Wi-Fi the QR code is still made, for USB or the tunnel.
        /// </summary>
        private async Task RefreshWifiNetworksAsync()
        {
            WifiScannerStatus = "Scanning Wi-Fi networks...";
            // netsh runs on a worker thread; the collection updates after the await run on the
            // caller's context.
            var (networks, connectedSsid) = await Task.Run(ScanWifiNetworks);
            WifiNetworks.Clear();
            foreach (var network in networks)
            {
                WifiNetworks.Add(network);
            }
            // Prefers the network the PC is on, else the first one found; with no networks, null
            // still produces a QR code without an ssid.
            ConnectViaWifiNetwork(networks.FirstOrDefault(n => n.Ssid == connectedSsid) ?? networks.FirstOrDefault());
        }

        private static (List<WifiNetworkInfo> Networks, string? ConnectedSsid) ScanWifiNetworks()
        {
            var networks = new List<WifiNetworkInfo>();
            string? connectedSsid = null;
            foreach (var (key, value) in RunNetsh("wlan show interfaces"))
            {
                // An exact match, so the interface's "BSSID" line never overwrites the network
                // name.
                if (key == "SSID") connectedSsid = value;
            }

            WifiNetworkInfo? current = null;
            bool hasSignal = false;
            foreach (var (key, value) in RunNetsh("wlan show networks mode=bssid"))
            {
                // Network blocks begin with keys such as "SSID 1"; "BSSID 1" does not start with
                // SSID, so it stays inside the current block.
                if (key.StartsWith("SSID", StringComparison.OrdinalIgnoreCase))
                {
                    // A block with an empty name is skipped: current becomes null and the lines
                    // after it fall through to continue until the next SSID.
                    current = string.IsNullOrEmpty(value) ? null : new WifiNetworkInfo(value);
                    hasSignal = false;
                    if (current != null) networks.Add(current);
                }
                else if (current == null) continue;
                else if (key == "Network type") current.NetworkType = value;
                else if (key == "Authentication") current.Security = value;
                else if (key == "Encryption") current.Encryption = value;
                else if (key == "Signal" && !hasSignal)
                {
                    current.Signal = value;
                    hasSignal = true;
                }
            }
            return (networks, connectedSsid);
        }

        /// <summary>The "key : value" lines of a netsh command; none where netsh is missing.</summary>
        private static IEnumerable<(string Key, string Value)> RunNetsh(string arguments)
        {
            string output;
            try
            {
                using var p = Process.Start(new ProcessStartInfo("netsh", arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                output = p!.StandardOutput.ReadToEnd();
                // Waits up to five seconds after the output has been read; the parse does not
                // depend on the exit.
                p.WaitForExit(5000);
            }
            catch
            {
                // Failure to start netsh yields an empty list, so the scan finds no networks
                // instead of throwing.
                return Array.Empty<(string, string)>();
            }
            // Split on the first colon only, so values that contain colons stay whole. "Signal :
            // 85%" gives ("Signal", "85%"); lines without a colon are dropped, and Trim removes
            // the trailing carriage return.
            return output.Split('\n')
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(parts => parts.Length == 2)
                .Select(parts => (parts[0].Trim(), parts[1].Trim()))
                .ToList();
        }

        /// <summary>
        /// Makes the pairing details for a network: the server address (the tunnel's when it is on),
        /// the pairing code and the network name, as JSON, and their QR code. The app pairs with
        /// POST {server}/pair?code={code} and then posts its frames to {server}/frame.
        /// </summary>
        private void ConnectViaWifiNetwork(WifiNetworkInfo? network)
        {
            StartMobileBridgeServer();
            if (network != null)
            {
                SelectedWifiNetwork = network;
            }
            // Property names serialize exactly as written (app, server, code, ssid); the app must
            // read these names.
            WifiPairingPayload = JsonSerializer.Serialize(new
            {
                app = "PX Studio",
                server = MobileServerUrl,
                code = PhonePairingCode ?? string.Empty,
                ssid = network?.Ssid ?? string.Empty
            });
            WifiPairingQrImage = CreateQrImage(WifiPairingPayload);
            WifiScannerStatus = network != null
                ? $"Join \"{network.Ssid}\" on the phone, then scan the QR code with the PX Studio app."
                : "No Wi-Fi network found. Scan the QR code from a phone that reaches " + MobileServerUrl + ".";
        }

        private static ImageSource CreateQrImage(string text)
        {
            // The writer is asked for 256×256; the matrix's actual size is read back rather than
            // assumed.
            var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 256, 256);
            int width = matrix.Width;
            int height = matrix.Height;
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // A set module becomes black (0) and an empty one white (255), stored row by
                    // row, so the stride equals the width in this one-byte Gray8 format.
                    pixels[y * width + x] = matrix[x, y] ? (byte)0 : (byte)255;
                }
            }
            var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
            // Freezing makes the image read-only, so bindings on any thread can use it.
            image.Freeze();
            return image;
        }

        #endregion

        #region Virtual camera driver

        /// <summary>
        /// Installs the "PX Studio Camera" driver from the Driver folder (an installer, an .inf
        /// package, or a DirectShow filter .dll/.ax), elevated, then lists the cameras again, which
        /// updates DriverStatus and IsDriverInstalled.
        /// </summary>
        private async Task InstallDriverAsync()
        {
            string folder = FindAppFolder("Driver");
            // The first match wins in pattern order: any .exe before any .msi, then .inf, .ax and
            // .dll.
            string? file = new[] { "*.exe", "*.msi", "*.inf", "*.ax", "*.dll" }
                .SelectMany(pattern => Directory.GetFiles(folder, pattern))
                .FirstOrDefault();
            if (file == null)
            {
                DriverStatus = "Driver files not found. Put them in the Driver folder or download them.";
                OpenDriverFolder();
                return;
            }

            IsDriverInstalling = true;
            DriverStatus = "Installing PX Studio Camera...";
            try
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                // An .inf is added to the driver store with pnputil, a filter is registered
                // silently with regsvr32, an .msi goes through msiexec, and anything else is
                // launched directly.
                var psi = extension switch
                {
                    ".inf" => new ProcessStartInfo("pnputil", $"/add-driver \"{file}\" /install"),
                    ".ax" or ".dll" => new ProcessStartInfo("regsvr32", $"/s \"{file}\""),
                    ".msi" => new ProcessStartInfo("msiexec", $"/i \"{file}\""),
                    _ => new ProcessStartInfo(file)
                };
                psi.UseShellExecute = true;
                // The runas verb asks for elevation and works only with shell execution; if the
                // prompt is refused, Start throws and the catch reports it.
                psi.Verb = "runas";
                using var process = Process.Start(psi);
                if (process != null)
                {
                    // The exit code is not read; whether the install took effect is judged by the
                    // camera refresh below.
                    await process.WaitForExitAsync();
                }
            }
            catch (Exception ex)
            {
                DriverStatus = "Driver install failed: " + ex.Message;
            }
            finally
            {
                IsDriverInstalling = false;
            }
            // Runs on both success and failure, so the driver status always reflects the cameras
            // actually found.
            RefreshCameras();
        }

        private void OpenPxWebcamDriverPage()
        {
            try
            {
                // Opens the download page with the shell's default handler; failures are ignored.
                Process.Start(new ProcessStartInfo("https://vendor.example/downloads/px-recorder-pro") { UseShellExecute = true });
            }
            catch { }
        }

        #endregion

        #region Webcam colour and frame

        private void HandleRawCameraFrame(CameraSourceModel camera, Bitmap frame)
        {
            ProcessWebcamFrame(camera, frame);
        }

        /// <summary>
        /// The chosen preset's LUT from WebcamLutPreset colours the camera and phone frames, after the
        /// brightness, contrast, saturation and temperature sliders.
        /// </summary>
        private void ApplyColorCorrectionPreset(string? preset)
        {
            // An unknown or null preset keeps the current LUT but still redraws the preview.
            switch (preset)
            {
                case "Cinematic Warm":
                    _webcamLut = WebcamLutPreset.CreateCinematicWarm();
                    break;
                case "Analog Glow":
                    _webcamLut = WebcamLutPreset.CreateAnalogGlow();
                    break;
                case "Standard":
                    _webcamLut = WebcamLutPreset.CreateIdentity();
                    break;
            }
            UpdateWebcamColorCorrection();
        }

        private void ResetColorCorrections()
        {
            // Sets the sliders to 100, 100, 100 and temperature 0, then switches to the identity
            // LUT, which also redraws the preview.
            SetWebcamColorCorrection(100, 100, 100, 0);
            ApplyColorCorrectionPreset("Standard");
        }

        private void SetWebcamColorCorrection(double brightness, double contrast, double saturation, double temperature)
        {
            WebcamBrightness = brightness;
            WebcamContrast = contrast;
            WebcamSaturation = saturation;
            WebcamTemperature = temperature;
        }

        /// <summary>
        /// Shows the last camera frame again with the current colour settings, so a change shows at
        /// once. As with live frames, a phone as the primary camera keeps the preview.
        /// </summary>
        private void UpdateWebcamColorCorrection()
        {
            // With a phone as the primary camera, the preview shows phone frames, so the webcam
            // frame is not redrawn over it.
            if (PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.Mobile) return;
            Bitmap raw;
            lock (_rawFrameLock)
            {
                if (_latestRawFrame == null) return;
                // A clone is taken under the lock so the capture side can replace the latest frame
                // while this copy is corrected; the using block disposes the clone.
                raw = (Bitmap)_latestRawFrame.Clone();
            }
            using (raw)
            {
                WebcamColorHelper.ApplyColorMatrix(raw, WebcamBrightness, WebcamContrast, WebcamSaturation, WebcamTemperature);
                WebcamColorHelper.ApplyLut(raw, _webcamLut);
                var frame = WebcamColorHelper.CreateFrozenBitmapSource(raw);
                StudioWebcamPreview = frame;
                _webcamWindow?.SetLiveFrame(frame);
            }
        }

        private void UpdateWebcamFrame()
        {
            // Passes all five frame settings at once, so any one change restyles the webcam window
            // as a whole.
            _webcamWindow?.ApplyFrameStyle(SelectedFrameType, CustomFramePath, WebcamBorderColor, WebcamBorderThickness, WebcamGlowIntensity);
        }

        #endregion
    }
}
