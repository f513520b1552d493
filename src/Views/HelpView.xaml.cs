/*
 * Drives a help screen with four switchable tabs, guide cards that open an overlay, a diagnostics
 * panel and support contact buttons. On load it fills the hardware ID, IP and OS fields and
 * selects the first tab. ShowTab is the one place that switches panel visibility and button
 * highlights together. GetSupportMetadata builds a single plain-text report that the copy,
 * WhatsApp, Facebook and Telegram handlers either put on the clipboard or embed in a URL, and
 * ShowCopiedNotification confirms each action through a fading popup. Guide cards pass their Tag
 * key to LoadGuide, which fills the overlay through SetGuideData and dims the main grid until
 * CloseGuide_Click restores it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PeltaTix.Views
{
    public partial class HelpView : UserControl
    {
        /// <summary>
        /// Fixed contact endpoints; the Telegram, Facebook and website handlers hand these to
        /// OpenUrl unchanged.
        /// </summary>
        private const string WhatsAppLink = "https://wa.me/15550100000";
        private const string TelegramLink = "https://t.me/examplevendor";
        private const string FacebookLink = "https://www.facebook.com/ExampleVendor";
        private const string WebsiteLink = "https://vendor.example";

        public HelpView()
        {
            InitializeComponent();
            // Work is deferred to Loaded, which WPF raises each time the control joins a loaded
            // visual tree, so re-showing this view re-reads system details and resets the
            // selection to the Guides tab.
            this.Loaded += HelpView_Loaded;
        }

        private void HelpView_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSystemDetails();
            ShowTab(0); // Default to Guides
        }

        private void LoadSystemDetails()
        {
            // Any exception from the helpers is swallowed and the text fields keep their XAML
            // values; a throw from GetHardwareId also skips the IP and OS fields, because every
            // assignment comes after both calls.
            try
            {
                string hwid = Helpers.HardwareIdHelper.GetHardwareId();
                string ips = Helpers.HardwareIdHelper.GetLocalIpAddresses();
                
                if (HwidText != null)
                {
                    HwidText.Text = hwid;
                }
                if (IpText != null)
                {
                    IpText.Text = ips;
                }
                if (OsInfoText != null)
                {
                    // Produces the OS description followed by the process architecture in
                    // parentheses, for example "(X64)" or "(Arm64)".
                    OsInfoText.Text = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})";
                }
            }
            catch {}
        }

        /// <summary>
        /// Reads fresh values on every call instead of reusing the on-screen text, so the report
        /// reflects the moment of copying. Unlike LoadSystemDetails it has no try/catch, so a
        /// failing helper propagates to the click handler that called it.
        /// </summary>
        private string GetSupportMetadata()
        {
            string hwid = Helpers.HardwareIdHelper.GetHardwareId();
            string machine = Environment.MachineName;
            string os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
            string fw = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            string ip = Helpers.HardwareIdHelper.GetLocalIpAddresses();
            // Local time in 24-hour form, for example 14:05:09 rather than 2:05 PM, with no
            // time-zone marker.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Newline-separated text with box-drawing borders and emoji labels. Each value is
            // concatenated exactly as returned, so an empty helper result leaves its label with
            // nothing after it.
            return "╔══════════════════════════════════════════════════════════════╗\n" +
                   "║       JALMEFEN RECORDER PRO — SYSTEM & SUPPORT DIAGNOSTIC          ║\n" +
                   "╚══════════════════════════════════════════════════════════════╝\n" +
                   "📅 Date & Time:     " + timestamp + "\n" +
                   "🔑 Hardware ID:     " + hwid + "\n" +
                   "🌐 Local IP(s):     " + ip + "\n" +
                   "💻 Machine Name:    " + machine + "\n" +
                   $"🖥️ OS Description:  {os} ({arch})\n" +
                   "⚙️ Framework:       " + fw + "\n" +
                   $"📹 Video Engine:    ScreenRecorderLib (DXGI Desktop Duplication)\n" +
                   $"🎙️ Audio Engine:    DirectShow Virtual Microphone & Loopback\n" +
                   $"🌐 Official Vendor: ValvaTra (https://vendor.example)\n" +
                   "════════════════════════════════════════════════════════════════\n\n" +
                   "Hello ValvaTra Support Team!\n\n" +
                   "I need assistance with my JALMEFEN Recorder Pro setup / license. Above are my complete system diagnostics. Please guide me with the issue I am experiencing.\n\n" +
                   "Thank you!";
        }

        private void ShowCopiedNotification(string message)
        {
            // Returns without doing anything when either popup element is absent, so callers need
            // no checks of their own.
            if (StatusPopup == null || StatusPopupText == null) return;

            StatusPopupText.Text = message;
            // Timeline from the call: opacity reaches 1.0 at 0.25 s and holds. The second
            // animation waits 2.8 s, then fades to 0 over 300 ms, so the popup is gone about 3.1 s
            // after the call.
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(250));
            var pause = new System.Windows.Media.Animation.DoubleAnimation(0.0, TimeSpan.FromMilliseconds(300)) { BeginTime = TimeSpan.FromSeconds(2.8) };

            StatusPopup.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            // Compose queues the fade-out onto the running fade-in instead of replacing it. A new
            // call starts over from the current opacity, because the first BeginAnimation uses the
            // default replace behaviour.
            StatusPopup.BeginAnimation(UIElement.OpacityProperty, pause, System.Windows.Media.Animation.HandoffBehavior.Compose);
        }

        // --- TAB NAVIGATION ---
        private void TabGuides_Click(object sender, RoutedEventArgs e) => ShowTab(0);
        private void TabShortcuts_Click(object sender, RoutedEventArgs e) => ShowTab(1);
        private void TabFaq_Click(object sender, RoutedEventArgs e) => ShowTab(2);
        /// <summary>
        /// These indices must match the order ShowTab tests: 0 Guides, 1 Shortcuts, 2 FAQ, 3
        /// Diagnostics.
        /// </summary>
        private void TabDiagnostics_Click(object sender, RoutedEventArgs e) => ShowTab(3);

        private void ShowTab(int tabIndex)
        {
            // Does nothing if any panel is null, so the panels and the button highlights are never
            // updated partway.
            if (GuidesContentPanel == null || ShortcutsContentPanel == null || FaqContentPanel == null || DiagnosticsContentPanel == null) return;

            // Toggle panels
            GuidesContentPanel.Visibility = tabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            ShortcutsContentPanel.Visibility = tabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            FaqContentPanel.Visibility = tabIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            // An index outside 0–3 collapses all four panels and leaves every button
            // unhighlighted, for example ShowTab(4).
            DiagnosticsContentPanel.Visibility = tabIndex == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Toggle button highlights
            UpdateTabButton(TabGuidesBtn, tabIndex == 0);
            UpdateTabButton(TabShortcutsBtn, tabIndex == 1);
            UpdateTabButton(TabFaqBtn, tabIndex == 2);
            UpdateTabButton(TabDiagnosticsBtn, tabIndex == 3);
        }

        private void UpdateTabButton(Button btn, bool isSelected)
        {
            if (btn == null) return;
            btn.Opacity = isSelected ? 1.0 : 0.6;
            // Only the brush changes, so the border keeps its thickness and the button does not
            // shift when selected. FindResource throws if the key cannot be resolved from this
            // control or its ancestors.
            btn.BorderBrush = isSelected ? (System.Windows.Media.Brush)FindResource("PrimaryAccentBrush") : System.Windows.Media.Brushes.Transparent;
        }

        // --- DIAGNOSTICS COPY & CONTACT ---
        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // Copies the full report, header and closing message included.
            Clipboard.SetText(GetSupportMetadata());
            ShowCopiedNotification("System diagnostics copied to clipboard!");
        }

        private void CopyHwid_Click(object sender, RoutedEventArgs e)
        {
            // Copies only the raw ID string, with none of the report framing.
            Clipboard.SetText(Helpers.HardwareIdHelper.GetHardwareId());
            ShowCopiedNotification("Hardware ID copied to clipboard!");
        }

        private void WhatsApp_Click(object sender, RoutedEventArgs e)
        {
            string diag = GetSupportMetadata();
            // EscapeDataString percent-encodes the newlines, emoji and box characters, so the
            // whole report fits in one query-string value and arrives as prefilled message text.
            string encoded = Uri.EscapeDataString("Hello ValvaTra! I need support for JALMEFEN Recorder Pro.\n\n" + diag);
            OpenUrl("https://wa.me/15550100000?text=" + encoded);
        }

        private void Facebook_Click(object sender, RoutedEventArgs e)
        {
            // These links carry no message text, so the report goes through the clipboard for the
            // user to paste after the page opens.
            Clipboard.SetText(GetSupportMetadata());
            ShowCopiedNotification("Diagnostics copied! Opening Facebook Support...");
            OpenUrl(FacebookLink);
        }

        private void Telegram_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(GetSupportMetadata());
            ShowCopiedNotification("Diagnostics copied! Opening Telegram Community...");
            OpenUrl(TelegramLink);
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            // Opens the site without copying anything.
            OpenUrl(WebsiteLink);
        }

        // --- INTERACTIVE FOLDERS ---
        private void OpenVideosFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resolves to the user's Videos folder plus a subfolder, e.g.
                // ...\Videos\PX_Recordings.
                string videosDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
                // Creating the folder first means the shell always has an existing path to open,
                // even before any recording exists.
                if (!Directory.Exists(videosDir)) Directory.CreateDirectory(videosDir);
                // UseShellExecute = true lets the shell open a directory path in the default file
                // browser; without it, Process.Start would try to run the path as an executable.
                Process.Start(new ProcessStartInfo { FileName = videosDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Problems such as access denied are reported through the fading popup instead of
                // a dialog.
                ShowCopiedNotification("Could not open folder: " + ex.Message);
            }
        }

        private void OpenScreenshotsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same flow as the videos folder, under the user's Pictures folder.
                string picsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PX_Screenshots");
                if (!Directory.Exists(picsDir)) Directory.CreateDirectory(picsDir);
                Process.Start(new ProcessStartInfo { FileName = picsDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowCopiedNotification("Could not open folder: " + ex.Message);
            }
        }

        // --- GUIDE PANELS ---
        private void GuideCard_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from senders that are not Buttons or whose Tag is not a string.
            if (sender is Button btn && btn.Tag is string tag)
            {
                LoadGuide(tag);
            }
        }

        private void LoadGuide(string key)
        {
            // Keys are matched case-sensitively against the card Tag values. An unknown key
            // changes no text but still falls through to show the overlay, which then displays the
            // previous guide or the XAML defaults.
            switch (key)
            {
                case "GettingStarted":
                    SetGuideData(
                        "SCREEN RECORDING SETUP",
                        "BASICS",
                        "Set up display capture, audio sources, and start recording in 4K.",
                        "1. Select Capture Source\n   Choose Full Screen, Window Capture, or Custom Region on the Dashboard.\n\n2. Configure Audio Channels\n   Enable System Audio to record computer sounds, and Microphone for voice commentary.\n\n3. Add Camera Overlay\n   Toggle Webcam or Wireless Phone Camera for picture-in-picture video.\n\n4. Start Recording\n   Press [ F9 ] to start or stop recording. Press [ F10 ] to pause and resume.\n\n5. Access Saved Files\n   Videos are saved automatically to Videos\\PX_Recordings and shown in the Media Library.",
                        "Enable Hardware Acceleration in Settings (NVENC / QuickSync / AMF) for smooth capture with minimal CPU load.",
                        "Ensure sufficient free disk space on your output drive before recording long 4K sessions."
                    );
                    break;

                case "Shortcuts":
                    SetGuideData(
                        "KEYBOARD SHORTCUTS",
                        "SHORTCUTS",
                        "Control recording, annotations, and overlays with keyboard shortcuts.",
                        "• [ F9 ] — Start / Stop Recording\n  Toggles screen capture on or off from any active window or game.\n\n• [ F10 ] — Pause / Resume\n  Pauses recording without saving to a separate video file.\n\n• [ F12 ] — Screenshot\n  Saves a full-resolution snapshot to Pictures\\PX_Screenshots and copies to clipboard.\n\n• [ D ] — Drawing Tools\n  Opens the on-screen pen, shapes, and highlighter palette.\n\n• [ W ] — Webcam Overlay\n  Toggles picture-in-picture camera feed on and off.\n\n• [ M ] — Mute Microphone\n  Mutes or unmutes microphone input instantly.\n\n• [ C ] — Clear Drawing\n  Wipes all active screen annotations clean.\n\n• [ Esc ] — Close / Cancel\n  Exits drawing mode or cancels region selection.",
                        "All shortcuts are global and operate even while gaming or presenting full-screen.",
                        "You can customize all hotkeys to match your preferred workflow in Settings -> Shortcuts."
                    );
                    break;

                case "PhoneCamera":
                    SetGuideData(
                        "PHONE CAMERA BRIDGE",
                        "WEBCAM",
                        "Use your smartphone as a wireless 1080p webcam over Wi-Fi.",
                        "1. Connect to Same Wi-Fi\n   Connect your PC and smartphone to the same Wi-Fi network router.\n\n2. Select Phone Camera\n   In JALMEFEN Recorder, choose 'Phone Camera (Wireless Bridge)' from the camera list.\n\n3. Scan the QR Code\n   Scan the pairing QR code with your smartphone camera to connect.\n\n4. Stream Live Video\n   Your phone camera feed will stream directly into JALMEFEN Recorder over low-latency Wi-Fi.\n\n5. Use in Meeting Apps\n   With the virtual driver installed, select 'JALMEFEN Studio Camera' in Zoom, Teams, or Meet.",
                        "Connecting via a 5 GHz Wi-Fi channel provides lower latency and higher frame rates.",
                        "If pairing fails, verify that AP Isolation is turned off in your Wi-Fi router settings."
                    );
                    break;

                case "VirtualDrivers":
                    SetGuideData(
                        "VIRTUAL CAMERA & MIC",
                        "ROUTING",
                        "Route live screen capture, markup, and audio into Zoom, Meet, or Teams.",
                        "1. Virtual Devices Overview\n   JALMEFEN Recorder includes 'JALMEFEN Studio Camera' and 'JALMEFEN Studio Microphone' virtual DirectShow drivers.\n\n2. Video Configuration\n   In Zoom or Meet settings, select 'JALMEFEN Studio Camera' as your video camera.\n\n3. Audio Configuration\n   In meeting audio settings, select 'JALMEFEN Studio Microphone' as your microphone input.\n\n4. Live Streaming\n   Whatever you capture or annotate on screen in JALMEFEN Recorder will stream live into your meeting without lag.",
                        "You can also add JALMEFEN Studio Camera as a video capture source in OBS Studio.",
                        "If the devices do not appear in your app's device list, restart the meeting app."
                    );
                    break;

                case "Performance":
                    SetGuideData(
                        "GPU & 4K PERFORMANCE",
                        "PERFORMANCE",
                        "Optimize hardware encoding for smooth 60–120 FPS capture.",
                        "1. Select Hardware Encoder\n   • NVIDIA: NVENC H.264 / HEVC\n   • Intel: Intel QuickSync (QSV)\n   • AMD: AMD AMF\n\n2. Recommended Bitrates\n   • 1080p 60 FPS: 6,000 – 8,000 Kbps\n   • 1440p 60 FPS: 12,000 – 16,000 Kbps\n   • 4K 60 FPS: 25,000 – 35,000 Kbps\n\n3. Constant Frame Rate (CFR)\n   Keep CFR enabled to ensure synchronized audio when editing in Premiere Pro or DaVinci Resolve.\n\n4. Storage Speed\n   Save video captures to a fast internal SSD or NVMe drive to prevent frame drops.",
                        "Set JALMEFEN Recorder process priority to 'Above Normal' in Windows Task Manager during heavy gaming.",
                        "Capturing at 120 FPS requires a high-refresh display running at 120Hz or higher."
                    );
                    break;

                case "TickerStudio":
                    SetGuideData(
                        "TICKER & WATERMARKS",
                        "BRANDING",
                        "Add live scrolling news banners and transparent logo watermarks.",
                        "1. Open Ticker Studio\n   Click the Ticker Studio button in the sidebar.\n\n2. Enter Ticker Text\n   Type your news alert, title, or announcement message.\n\n3. Style & Speed\n   Customize font, size, scroll speed, and banner background transparency.\n\n4. Custom Watermark\n   In Settings -> Watermark, browse for your transparent PNG logo and position it in any corner.\n\n5. Live Changes\n   You can update ticker text on the fly while recording or broadcasting.",
                        "Use a transparent PNG logo (500x500 or larger) for sharp rendering on 4K monitors.",
                        "Tickers are rendered via hardware Direct2D overlays with zero impact on recording performance."
                    );
                    break;

                case "DrawingTools":
                    SetGuideData(
                        "SCREEN ANNOTATIONS",
                        "TOOLS",
                        "Draw on screen in real time with pens, shapes, arrows, and spotlights.",
                        "1. Open Drawing Toolbar\n   Press [ D ] on your keyboard to toggle the floating annotation toolbar.\n\n2. Available Tools\n   • Pen: Smooth vector ink for sketching and notes.\n   • Highlighter: Semi-transparent ink to emphasize text.\n   • Shapes: Rectangles and ellipses to frame key areas.\n   • Arrow: Directional pointers.\n   • Spotlight: Dims the screen with a focused circular highlight.\n\n3. Quick Actions\n   • Press [ C ] to clear all annotations.\n   • Press [ Esc ] or [ D ] to exit drawing mode.",
                        "Screen markup is captured directly in your video and also streams live through JALMEFEN Studio Camera.",
                        "When minimized, the drawing canvas is click-through and will not block normal computer clicks."
                    );
                    break;

                case "Troubleshooting":
                    SetGuideData(
                        "TROUBLESHOOTING",
                        "DIAGNOSTICS",
                        "Quick fixes for common capture, audio, and network issues.",
                        "• Black Screen on Game or App Capture:\n  In Windows Graphics Settings, set JALMEFEN Recorder to 'High Performance' (dedicated GPU).\n\n• Audio Crackling or Delay:\n  Set Windows audio sample rate to 48,000 Hz (48 kHz) 24-bit in Windows Sound Control Panel.\n\n• Phone Camera Won't Connect:\n  Ensure PC and phone are on the same Wi-Fi network and AP Isolation is disabled in router settings.\n\n• Virtual Drivers Missing in Apps:\n  Restart Zoom or Teams after installing JALMEFEN Recorder.\n\n• License Activation:\n  Click 'Copy Diagnostics' in the Help header and send it to ValvaTra support on WhatsApp.",
                        "Click 'Copy Diagnostics' to copy all system details for fast support resolution.",
                        "Run JALMEFEN Recorder with standard user rights for optimal DirectShow driver compatibility."
                    );
                    break;
            }

            // Dims the background grid to 0.2 so the overlay stands out; CloseGuide_Click undoes
            // both of these settings.
            GuideOverlay.Visibility = Visibility.Visible;
            MainHelpGrid.Opacity = 0.2;
        }

        private void SetGuideData(string title, string category, string summary, string steps, string proTip, string warning)
        {
            if (GuideTitleDisplay != null) GuideTitleDisplay.Text = title;
            // Category is upper-cased here, so a null category would throw whenever this display
            // exists; every caller shown passes a literal.
            if (GuideCategoryDisplay != null) GuideCategoryDisplay.Text = category.ToUpper();
            if (GuideSummaryDisplay != null) GuideSummaryDisplay.Text = summary;
            if (GuideStepsDisplay != null) GuideStepsDisplay.Text = steps;
            if (GuideProTipDisplay != null) GuideProTipDisplay.Text = proTip;
            if (GuideWarningDisplay != null) GuideWarningDisplay.Text = warning;
        }

        private void CloseGuide_Click(object sender, RoutedEventArgs e)
        {
            // Restores full opacity, the reverse of the two settings made at the end of LoadGuide.
            GuideOverlay.Visibility = Visibility.Collapsed;
            MainHelpGrid.Opacity = 1.0;
        }

        /// <summary>
        /// async void is needed for a click handler; the try block also covers the awaited call, so
        /// a failed check becomes a warning box instead of an unhandled exception.
        /// </summary>
        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var updateResult = await PeltaTix.Services.UpdateService.CheckForUpdatesAsync();
                // Opens the update dialog only if both conditions hold; a result with HasUpdate
                // true but an empty DownloadUrl falls into the "up to date" branch.
                if (updateResult.HasUpdate && !string.IsNullOrEmpty(updateResult.DownloadUrl))
                {
                    // Owner ties the dialog to the window hosting this control; GetWindow returns
                    // null when the control is not in a window.
                    var window = new UpdateWindow(updateResult)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // ShowDialog blocks this handler until the dialog closes.
                    window.ShowDialog();
                }
                else
                {
                    // The version text shows CurrentVersion as a string after a literal "v".
                    PeltaTix.Views.PXMessageBox.Show(
                        "You are running the latest version of JALMEFEN Recorder Pro (v" + PeltaTix.Services.UpdateService.CurrentVersion + ").\n\nAll features and drivers are up to date.",
                        "JALMEFEN Recorder Pro - Up to Date",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                PeltaTix.Views.PXMessageBox.Show(
                    "Failed to check for updates: " + ex.Message,
                    "Update Check Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute = true sends the URL to the default browser. Any failure is
            // swallowed, so a click that opens nothing produces no message.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }
    }
}
