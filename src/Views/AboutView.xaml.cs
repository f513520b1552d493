/*
 * Fills an about page with the hardware ID, machine and OS details and the current version.
 * Buttons copy either the hardware ID or a full diagnostic report to the clipboard. Each copy
 * reports success, or the exception message, through a short fading toast. Link buttons hand fixed
 * URLs to the shell to open in the default handler and ignore any failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PeltaTix.Helpers;
using PeltaTix.Services;

namespace PeltaTix.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
            Loaded += AboutView_Loaded;
        }

        private void AboutView_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception stops the filling partway and is swallowed, so later fields may keep
            // their markup text.
            try
            {
                string hwid = HardwareIdHelper.GetHardwareId();
                if (HwidDisplayText != null) HwidDisplayText.Text = hwid;

                if (SystemInfoText != null)
                {
                    // Produces text such as "NAME • <OS description> (X64)": the machine name, a
                    // bullet, the OS description, then the process architecture in parentheses.
                    SystemInfoText.Text = $"{Environment.MachineName} • {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})";
                }

                if (VersionBadgeText != null)
                {
                    VersionBadgeText.Text = "v" + UpdateService.CurrentVersion + " STABLE";
                }
            }
            catch { }
        }

        private void CopyHwid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The ID is read again rather than taken from the displayed text, so copying still
                // works if loading failed.
                string hwid = HardwareIdHelper.GetHardwareId();
                Clipboard.SetText(hwid);
                ShowToast("Hardware ID copied to clipboard!");
            }
            catch (Exception ex)
            {
                ShowToast("Copy failed: " + ex.Message);
            }
        }

        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string hwid = HardwareIdHelper.GetHardwareId();
                string ip = HardwareIdHelper.GetLocalIpAddresses();
                string os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
                string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
                string runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
                string machine = Environment.MachineName;
                int cores = Environment.ProcessorCount;
                // Local time in a sortable 24-hour form, so 2:05 PM appears as 14:05:00.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Labels are padded to one column width so the values line up in a monospaced
                // view. The lines after the local IPs are fixed text, not read from the system.
                string report =
                    $"╔══════════════════════════════════════════════════════════════╗\n" +
                    $"║        PX RECORDER PRO — SYSTEM DIAGNOSTIC REPORT            ║\n" +
                    $"╚══════════════════════════════════════════════════════════════╝\n" +
                    $"Timestamp:        {timestamp}\n" +
                    $"Application:      PX Studio Recorder Pro v{UpdateService.CurrentVersion} Stable ({arch})\n" +
                    $"Hardware ID:      {hwid}\n" +
                    $"Machine Name:     {machine}\n" +
                    $"Operating System: {os} ({arch})\n" +
                    $"Runtime:          {runtime}\n" +
                    $"CPU Cores:        {cores} Logical Processors\n" +
                    $"Local IP(s):      {ip}\n" +
                    $"Video Engine:     ScreenRecorderLib (DXGI Desktop Duplication)\n" +
                    $"Audio Drivers:    DirectShow Virtual Camera & VAC Loopback\n" +
                    $"AI Engine:        Whisper.net Embedded Model\n" +
                    $"Official Vendor:  Sample Vendor (https://vendor.example)\n" +
                    $"════════════════════════════════════════════════════════════════";

                Clipboard.SetText(report);
                ShowToast("System Diagnostics copied to clipboard!");
            }
            catch (Exception ex)
            {
                ShowToast("Copy failed: " + ex.Message);
            }
        }

        private void ShowToast(string message)
        {
            if (ToastPopup == null || ToastText == null) return;
            ToastText.Text = message;

            // Fades in over 250 ms. The hide animation is composed onto it with a 2.8 s begin
            // time, so the toast stays visible until about 2.8 s and is fully transparent at 3.1
            // s.
            var anim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
            var hide = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300))
            {
                BeginTime = TimeSpan.FromSeconds(2.8)
            };
            ToastPopup.BeginAnimation(UIElement.OpacityProperty, anim);
            ToastPopup.BeginAnimation(UIElement.OpacityProperty, hide, HandoffBehavior.Compose);
        }

        private void Website_Click(object sender, RoutedEventArgs e) { OpenUrl("https://vendor.example"); }
        private void CheckUpdate_Click(object sender, RoutedEventArgs e) { OpenUrl("https://vendor.example/downloads/px-recorder-pro"); }
        private void WhatsApp_Click(object sender, RoutedEventArgs e) { OpenUrl("https://wa.me/0000000000"); }
        private void Telegram_Click(object sender, RoutedEventArgs e) { OpenUrl("https://t.me/examplevendor"); }
        private void Facebook_Click(object sender, RoutedEventArgs e) { OpenUrl("https://www.facebook.com/examplevendor"); }

        /// <summary>
        /// Shell execution lets the system open the URL in its default handler; failures are
        /// ignored here, unlike the purchase view, which reports them.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }
    }
}
