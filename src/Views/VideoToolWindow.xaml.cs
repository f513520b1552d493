/*
 * Hosts a modal tool dialog for one clip object, and a mode string given at construction picks its
 * title and panel. The constructor stores the mode, clip and callback, then SetupUI shows the
 * matching panel and either loads clip values into controls or starts a timed progress run. Apply
 * writes control values back to the clip for Edit and AdjustColor, or starts a progress run for
 * the AI modes. For each known mode, the onApply callback receives this window before the dialog
 * closes with a true result. StartProgressAnimation drives every progress run, and its completion
 * action decides whether the window closes or shows further content.
 */
using System;
using System.Windows;

namespace PeltaTix.Views;

public partial class VideoToolWindow : Window
{
    public string ToolMode { get; }
    /// <summary>
    /// Typed as dynamic, so members such as Name, Volume, Speed and the color values are resolved
    /// at runtime. A clip lacking one of them throws a binder exception when that line runs, not at
    /// compile time.
    /// </summary>
    private readonly dynamic _clip;
    /// <summary>
    /// May be null; every call site guards it with ?.Invoke.
    /// </summary>
    private readonly Action<VideoToolWindow> _onApply;

    public VideoToolWindow(string mode, object clip, Action<VideoToolWindow> onApply)
    {
        InitializeComponent();
        ToolMode = mode;
        _clip = clip;
        _onApply = onApply;
        // Must follow InitializeComponent, because SetupUI reads and sets the named controls that
        // call creates.
        SetupUI();
    }

    private void SetupUI()
    {
        TxtTitle.Text = GetFriendlyTitle(ToolMode);

        // Reset visibility of tool panels
        PanelEdit.Visibility = Visibility.Collapsed;
        PanelProgress.Visibility = Visibility.Collapsed;
        PanelTranscript.Visibility = Visibility.Collapsed;

        PanelRemoveBg.Visibility = Visibility.Collapsed;
        PanelEnhanceAudio.Visibility = Visibility.Collapsed;
        PanelEnhanceVisuals.Visibility = Visibility.Collapsed;
        PanelColor.Visibility = Visibility.Collapsed;

        // An unrecognised mode matches no branch, so every panel stays collapsed and Apply only
        // closes the dialog.
        if (ToolMode == "Edit")
        {
            PanelEdit.Visibility = Visibility.Visible;
            TxtClipName.Text = _clip.Name;
            // Clip volume is kept on a scale one hundred times the slider's: a volume of 80 shows
            // as 0.8, and Apply multiplies it back.
            SliderVolume.Value = _clip.Volume / 100.0;
            SliderSpeed.Value = _clip.Speed;
        }
        else if (ToolMode == "AdjustColor")
        {
            PanelColor.Visibility = Visibility.Visible;
            SliderTemp.Value = _clip.Temp;
            SliderTint.Value = _clip.Tint;
            SliderExposure.Value = _clip.Exposure;
            SliderContrast.Value = _clip.Contrast;
            SliderSaturation.Value = _clip.Saturation;
            SliderVignette.Value = _clip.Vignette;
        }
        else if (ToolMode == "RemoveBg")
        {
            PanelRemoveBg.Visibility = Visibility.Visible;
        }
        else if (ToolMode == "EnhanceAudio")
        {
            PanelEnhanceAudio.Visibility = Visibility.Visible;
        }
        else if (ToolMode == "EnhanceVisuals")
        {
            PanelEnhanceVisuals.Visibility = Visibility.Visible;
        }
        else if (ToolMode == "SplitScenes")
        {
            PanelProgress.Visibility = Visibility.Visible;
            // These modes start working as soon as the window opens, with Apply disabled; the
            // completion action invokes the callback and closes the window itself.
            BtnApply.IsEnabled = false;
            StartProgressAnimation("Analyzing scenes & cuts...", () =>
            {
                _onApply?.Invoke(this);
                this.DialogResult = true;
                this.Close();
            });
        }
        else if (ToolMode == "GenerateCaptions")
        {
            PanelProgress.Visibility = Visibility.Visible;
            BtnApply.IsEnabled = false;
            StartProgressAnimation("Running speech-to-text transcription & caption alignment...", () =>
            {
                _onApply?.Invoke(this);
                this.DialogResult = true;
                this.Close();
            });
        }
        else if (ToolMode == "Transcript")
        {
            PanelProgress.Visibility = Visibility.Visible;
            BtnApply.IsEnabled = false;
            StartProgressAnimation("Extracting speech script...", () =>
            {
                // Unlike the other automatic modes, Transcript does not close on completion. It
                // swaps the progress panel for the transcript and re-enables Apply, which then
                // invokes the callback.
                PanelProgress.Visibility = Visibility.Collapsed;
                PanelTranscript.Visibility = Visibility.Visible;
                BtnApply.IsEnabled = true;
                TxtTranscriptContent.Text = "[00:00 - 00:03] Welcome to this video tutorial!\r\n[00:03 - 00:06] Today we are exploring the advanced layout customisations.\r\n[00:06 - 00:09] Let's proceed to make some edits on our video track.";
            });
        }
    }

    private string GetFriendlyTitle(string mode)
    {
        return mode switch
        {
            "Edit" => "Edit Clip Settings",
            "SplitScenes" => "Split Scenes - Auto Scene Detection",
            "Transcript" => "Transcript-Based Editor",
            "GenerateCaptions" => "Auto Caption Generator",
            "RemoveBg" => "Remove Background (Chroma Key & AI Cutout)",
            "EnhanceAudio" => "Enhance Audio Settings (AI Vocal Booster)",
            "EnhanceVisuals" => "Enhance Visuals (AI Denoising & Stabilization)",
            "AdjustColor" => "Adjust Color (Lumetri Corrections)",
            _ => "Video Editor Tool"
        };
    }

    /// <summary>
    /// Adds 2 to the bar every 20 ms, so it reaches 100 after 50 ticks (about one second), then
    /// stops the timer and runs onDone. The Closed handler keeps the timer from ticking after the
    /// window has closed.
    /// </summary>
    private void StartProgressAnimation(string statusMsg, Action onDone)
    {
        TxtProgressStatus.Text = statusMsg;
        ProgressBarTool.Value = 0;

        var timer = new System.Windows.Threading.DispatcherTimer();
        timer.Interval = TimeSpan.FromMilliseconds(20);
        timer.Tick += (s, e) =>
        {
            ProgressBarTool.Value += 2;
            if (ProgressBarTool.Value >= 100)
            {
                timer.Stop();
                onDone?.Invoke();
            }
        };
        Closed += (s, e) => timer.Stop();
        timer.Start();
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        if (ToolMode == "Edit")
        {
            _clip.Name = TxtClipName.Text;
            _clip.Volume = SliderVolume.Value * 100;

            // The cast makes the guard and division below run on plain doubles. Duration scales
            // inversely with speed: 10 seconds at speed 1 changed to speed 2 becomes 10 × 1 / 2 =
            // 5 seconds. The guard skips zero or negative speeds, avoiding division by zero, and
            // ignores changes under 0.0001.
            double oldSpeed = (double)_clip.Speed;
            double newSpeed = SliderSpeed.Value;

            if (oldSpeed > 0 && newSpeed > 0 && Math.Abs(newSpeed - oldSpeed) > 0.0001)
            {
                _clip.DurationSeconds = _clip.DurationSeconds * oldSpeed / newSpeed;
            }
            _clip.Speed = newSpeed;

            _onApply?.Invoke(this);
        }
        else if (ToolMode == "AdjustColor")
        {
            _clip.Temp = SliderTemp.Value;
            _clip.Tint = SliderTint.Value;
            _clip.Exposure = SliderExposure.Value;
            _clip.Contrast = SliderContrast.Value;
            _clip.Saturation = SliderSaturation.Value;
            _clip.Vignette = SliderVignette.Value;
            _onApply?.Invoke(this);
        }
        else if (ToolMode == "RemoveBg" || ToolMode == "EnhanceAudio" || ToolMode == "EnhanceVisuals")
        {
            // The input panels are hidden and both buttons disabled, so the run cannot be
            // restarted or cancelled from the buttons midway.
            PanelRemoveBg.Visibility = Visibility.Collapsed;
            PanelEnhanceAudio.Visibility = Visibility.Collapsed;
            PanelEnhanceVisuals.Visibility = Visibility.Collapsed;
            PanelProgress.Visibility = Visibility.Visible;
            BtnApply.IsEnabled = false;
            BtnCancel.IsEnabled = false;

            string statusMsg = ToolMode switch
            {
                "RemoveBg" => "AI cutout: Removing video background...",
                "EnhanceAudio" => "AI voice enhancement: Denoising and stabilizing audio...",
                "EnhanceVisuals" => "AI visual enhancement: Stabilizing frames...",
                _ => "Processing..."
            };

            StartProgressAnimation(statusMsg, () =>
            {
                _onApply?.Invoke(this);
                this.DialogResult = true;
                this.Close();
            });
            // Returns so the shared close below does not end the dialog before the progress run
            // finishes; the completion action closes it instead.
            return;
        }
        else if (ToolMode == "Transcript")
        {
            _onApply?.Invoke(this);
        }
        // DialogResult can only be set on a window opened with ShowDialog, and the caller reads
        // true here. Edit, AdjustColor, Transcript and unrecognised modes all reach this point.
        this.DialogResult = true;
        this.Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel never invokes the callback, and only Apply writes values to the clip, so
        // cancelling an Edit or AdjustColor session leaves the clip unchanged.
        this.DialogResult = false;
        this.Close();
    }

    private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            // Only the left button starts a drag, because DragMove requires that button to be
            // pressed; dragging anywhere on the window moves it.
            this.DragMove();
        }
    }
}
