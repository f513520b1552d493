/*
 * Supports the properties panel with shared data, progress display, mixer display and effect
 * activation. It holds a color-name table and preset list shared by all panels, and a card width
 * that follows the panel width. It also has progress callbacks that write into the transcription
 * bar and text, and a mixer refresh that reads one track's level, balance, mute and solo from the
 * timeline and paints whichever controls it is given. Nested data classes describe active effects,
 * text style cards and audio plugins. The activate-effect handler pushes settings into the loaded
 * clip, notifies listeners, redraws the timeline, then renders the processed audio in the
 * background.
 */
namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Static, so every panel instance in the process shares one list; it starts empty.
        /// </summary>
        private static readonly System.Collections.Generic.List<ColorPreset> SavedPresets = new System.Collections.Generic.List<ColorPreset>();

        /// <summary>
        /// Maps display names to brushes for color pickers; lookups use the default case-sensitive
        /// comparer, so "white" or "SkyBlue" will not match "White" or "Sky Blue".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Brush> AvailableColors = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Brush>
        {
            { "White", System.Windows.Media.Brushes.White },
            { "Black", System.Windows.Media.Brushes.Black },
            { "Red", System.Windows.Media.Brushes.Red },
            { "Green", System.Windows.Media.Brushes.Green },
            { "Blue", System.Windows.Media.Brushes.Blue },
            { "Yellow", System.Windows.Media.Brushes.Yellow },
            { "Orange", System.Windows.Media.Brushes.Orange },
            { "Purple", System.Windows.Media.Brushes.Purple },
            { "Pink", System.Windows.Media.Brushes.Pink },
            { "Cyan", System.Windows.Media.Brushes.Cyan },
            { "Gold", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 215, 0)) },
            { "Lime", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(57, 255, 20)) },
            { "Emerald", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)) },
            { "Amber", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)) },
            { "Coral", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(251, 113, 133)) },
            { "Magenta", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 20, 147)) },
            { "Violet", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(139, 92, 246)) },
            { "Teal", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(45, 212, 191)) },
            { "Silver", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)) },
            { "Navy", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(30, 58, 138)) },
            { "Crimson", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)) },
            { "Sky Blue", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(56, 189, 248)) },
            { "Lavender", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(192, 132, 252)) }
        };

        /// <summary>
        /// The 135.0 default equals what UpdateResponsiveCardWidth computes for a 320 px panel, so
        /// cards keep that size until the first width update.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ResponsiveCardWidthProperty =
            System.Windows.DependencyProperty.Register(nameof(ResponsiveCardWidth), typeof(double), typeof(PropertiesPanelControl), new System.Windows.PropertyMetadata(135.0));

        public double ResponsiveCardWidth
        {
            get => (double)GetValue(ResponsiveCardWidthProperty);
            set => SetValue(ResponsiveCardWidthProperty, value);
        }

        /// <summary>
        /// Fits the catalogue cards to the panel: two or more to a row, each row filling the width
        /// left after 40 px of padding and scroll bar, with 5 px between cards. 320 px gives 135.
        /// </summary>
        private void UpdateResponsiveCardWidth(double panelWidth)
        {
            double usable = System.Math.Max(0, panelWidth - 40);
            // Truncation picks the column count, with a floor of two: 1000 px leaves 960 usable,
            // 960 / 140 gives 6 columns and cards of 960 / 6 - 5 = 155.
            int columns = System.Math.Max(2, (int)(usable / 140));
            // The 60 px floor wins on narrow panels: 100 px leaves 60 usable, two columns give 25,
            // so cards are 60 and the row exceeds the space.
            ResponsiveCardWidth = System.Math.Max(60, usable / columns - 5);
        }

        /// <summary>
        /// Static, so the plugin list is shared by every panel instance.
        /// </summary>
        private static System.Collections.Generic.List<PropertiesPanelControl.DynamicPluginInfo> _installedAudioPlugins = new System.Collections.Generic.List<PropertiesPanelControl.DynamicPluginInfo>();
        /// <summary>
        /// Also static: one plugin slot list per string key, shared by every panel instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PropertiesPanelControl.AudioPluginSlotItem>> _trackPluginChains = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PropertiesPanelControl.AudioPluginSlotItem>>();

        /// <summary>
        /// The (Percent, Status) tuple matches an IProgress&lt;(double, string)&gt; report; it
        /// writes WPF controls directly, so it has to run on the UI thread.
        /// </summary>
        private void UpdateTranscribeProgress((double Percent, string Status) report)
        {
            TranscribeProgressBar.Value = report.Percent;
            TranscribeStatusText.Text = report.Status;
        }

        private void UpdateTranscribeStatus(string msg)
        {
            TranscribeStatusText.Text = msg;
        }

        /// <summary>
        /// Writes to the same bar and text as UpdateTranscribeProgress, so caption and
        /// transcription progress share one display.
        /// </summary>
        private void UpdateCaptionTranscribeProgress((double Percent, string Status) report)
        {
            TranscribeProgressBar.Value = report.Percent;
            TranscribeStatusText.Text = report.Status;
        }

        /// <summary>
        /// Each control argument may be null and is then skipped, so callers can refresh only part
        /// of a mixer strip; masterMute and hasAnySolo come from the caller because they depend on
        /// the other tracks.
        /// </summary>
        private void RefreshTrackMixerUI(
            string trackId,
            System.Windows.Controls.Slider slVol,
            System.Windows.Controls.TextBlock txtVol,
            System.Windows.Controls.Slider slBal,
            System.Windows.Controls.TextBlock txtBal,
            System.Windows.Controls.Button btnMute,
            System.Windows.Controls.Button btnSolo,
            System.Windows.Controls.ProgressBar vuMeter,
            TimelineView tLine,
            bool masterMute,
            bool hasAnySolo)
        {
            double db = tLine.GetTrackVolume(trackId);
            double bal = tLine.GetTrackBalance(trackId);
            bool isMuteOwn = tLine.IsTrackMuted(trackId);
            bool isSolo = tLine.IsTrackSolo(trackId);
            // A track is silenced by the master mute, by its own mute, or when some other track is
            // soloed and it is not: with hasAnySolo true and isSolo false, an unmuted track still
            // counts as muted.
            bool isEffectivelyMuted = masterMute || isMuteOwn || (hasAnySolo && !isSolo);

            if (slVol != null) slVol.Value = db;
            // The cast truncates toward zero and the sign test uses the unrounded value: -3.7
            // shows "-3 dB", 0 shows "+0 dB", and -0.5 shows "0 dB".
            if (txtVol != null) txtVol.Text = $"{(db >= 0 ? "+" : "")}{(int)db} dB";

            if (slBal != null) slBal.Value = bal;
            if (txtBal != null) txtBal.Text = FormatBalanceText(bal);

            if (btnMute != null)
            {
                // The mute button shows only the track's own mute, not the effective state. Each
                // branch is a cast TryFindResource result with ?? fallback, so a missing theme
                // resource gives a fixed brush.
                btnMute.Background = isMuteOwn
                    ? (System.Windows.Media.Brush)TryFindResource("PPro_RedBrush") ?? System.Windows.Media.Brushes.Red
                    : (System.Windows.Media.Brush)TryFindResource("PPro_SurfaceRaisedBrush") ?? System.Windows.Media.Brushes.DimGray;
                btnMute.Foreground = isMuteOwn
                    ? System.Windows.Media.Brushes.White
                    : (System.Windows.Media.Brush)TryFindResource("PPro_TextSecondaryBrush") ?? System.Windows.Media.Brushes.LightGray;
            }

            if (btnSolo != null)
            {
                // The active solo color is a new amber brush on each refresh instead of a theme
                // resource.
                btnSolo.Background = isSolo
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11))
                    : (System.Windows.Media.Brush)TryFindResource("PPro_SurfaceRaisedBrush") ?? System.Windows.Media.Brushes.DimGray;
                btnSolo.Foreground = isSolo
                    ? System.Windows.Media.Brushes.Black
                    : (System.Windows.Media.Brush)TryFindResource("PPro_TextSecondaryBrush") ?? System.Windows.Media.Brushes.LightGray;
            }

            if (vuMeter != null)
            {
                // Converts dB to linear gain, scales it by 55 and clamps it to 0–100: 0 dB gives
                // 55, -20 dB gives 5.5, +6 dB gives about 109.7, shown as 100. This is a level
                // from the fader setting, not from the signal.
                double activeVu = isEffectivelyMuted ? 0.0 : System.Math.Clamp(System.Math.Pow(10.0, db / 20.0) * 55.0, 0.0, 100.0);
                vuMeter.Value = activeVu;
            }
        }
        /// <summary>
        /// DeactivateAction defaults to an empty lambda, so callers can invoke it without a null
        /// check.
        /// </summary>
        public class ActiveEffectInfo
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Category { get; set; } = "Audio Effect";
            public string Details { get; set; } = "";
            public string Icon { get; set; } = "⚡";
            public System.Action DeactivateAction { get; set; } = () => { };
        }

        /// <summary>
        /// Only CardBgBrush and CardBorderBrush raise PropertyChanged; changes to any other
        /// property after binding are not seen by the UI unless the item is rebound.
        /// </summary>
        public class TextPresetStyleItem : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged(string propName)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }

            public string Tag { get; set; } = "";
            public string Name { get; set; } = "";
            public string PreviewText { get; set; } = "Aa";

            // Style Toggles
            public bool Bold { get; set; } = true;
            public bool Italic { get; set; } = false;
            public bool Underline { get; set; } = false;
            public bool HasStroke { get; set; } = false;
            public bool HasShadow { get; set; } = false;
            public bool HasGlow { get; set; } = false;
            public bool HasBackground { get; set; } = false;

            // Parameters
            public string TextColor { get; set; } = "White";
            public string StrokeColor { get; set; } = "Black";
            public double StrokeThickness { get; set; } = 3.0;
            public string ShadowColor { get; set; } = "Black";
            public double ShadowBlur { get; set; } = 8.0;
            public double ShadowDepth { get; set; } = 2.5;
            /// <summary>
            /// Colors are held as strings that may be either names or hex codes, as GlowColor
            /// shows.
            /// </summary>
            public string GlowColor { get; set; } = "#00FFFF";
            public double GlowRadius { get; set; } = 12.0;
            public string BackgroundColor { get; set; } = "Black";
            public double BackgroundOpacity { get; set; } = 80.0;

            // UI rendering props
            private System.Windows.Media.Brush _cardBgBrush = System.Windows.Media.Brushes.Transparent;
            private System.Windows.Media.Brush _cardBorderBrush = System.Windows.Media.Brushes.Transparent;
            /// <summary>
            /// Snapshot of the dark-theme card brushes, taken by the first UpdateTheme call and
            /// restored when the theme returns to dark.
            /// </summary>
            public System.Windows.Media.Brush OriginalCardBgBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
            public System.Windows.Media.Brush OriginalCardBorderBrush { get; set; } = System.Windows.Media.Brushes.Transparent;

            public System.Windows.Media.Brush CardBgBrush
            {
                get => _cardBgBrush;
                set { _cardBgBrush = value; OnPropertyChanged(nameof(CardBgBrush)); }
            }

            public System.Windows.Media.Brush CardBorderBrush
            {
                get => _cardBorderBrush;
                set { _cardBorderBrush = value; OnPropertyChanged(nameof(CardBorderBrush)); }
            }
            public System.Windows.Media.Brush PreviewTextColorBrush { get; set; } = System.Windows.Media.Brushes.White;
            public System.Windows.Media.Brush PreviewBgBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
            public string Tooltip { get; set; } = "";
            /// <summary>
            /// These computed properties derive from the toggles but raise no notification;
            /// HasBgVisibility and NoBgVisibility are always opposites.
            /// </summary>
            public System.Windows.FontWeight PreviewFontWeight => Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            public System.Windows.FontStyle PreviewFontStyle => Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
            public System.Windows.Visibility HasBgVisibility => HasBackground ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            public System.Windows.Visibility NoBgVisibility => HasBackground ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            public System.Windows.Media.Effects.Effect? PreviewEffect { get; set; } = null;

            /// <summary>
            /// The first call stores the current card brushes as the originals. Light theme then
            /// gives white-text presets a dark slate card so the preview stays readable, and gives
            /// every other preset a pale card. Dark theme restores the stored brushes.
            /// </summary>
            public void UpdateTheme(bool isLight)
            {
                // This is a reference comparison with the shared Transparent brush; if the card
                // brush itself is Transparent, the snapshot stays Transparent and is taken again
                // on every call.
                if (OriginalCardBgBrush == System.Windows.Media.Brushes.Transparent)
                {
                    OriginalCardBgBrush = CardBgBrush;
                    OriginalCardBorderBrush = CardBorderBrush;
                }

                if (isLight)
                {
                    // Only the exact strings "White" and "#FFFFFF" (any case) count as white text;
                    // "#FFF" or "#FFFFFFFF" get the pale card.
                    if (TextColor.Equals("White", System.StringComparison.OrdinalIgnoreCase) || TextColor.Equals("#FFFFFF", System.StringComparison.OrdinalIgnoreCase))
                    {
                        CardBgBrush = PropertiesPanelControl.CreateFrozenBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)); // Slate 700
                        CardBorderBrush = PropertiesPanelControl.CreateFrozenBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                    }
                    else
                    {
                        CardBgBrush = PropertiesPanelControl.CreateFrozenBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)); // Slate 50
                        CardBorderBrush = PropertiesPanelControl.CreateFrozenBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                    }
                }
                else
                {
                    CardBgBrush = OriginalCardBgBrush;
                    CardBorderBrush = OriginalCardBorderBrush;
                }
            }
        }

        /// <summary>
        /// A newly created entry describes a VST2 plugin with no path and no parameter names.
        /// </summary>
        public class DynamicPluginInfo
        {
            public string Filename { get; set; } = "";
            public string FullPath { get; set; } = "";
            public string PluginType { get; set; } = "VST2";
            public System.Collections.Generic.List<string> ParameterNames { get; set; } = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// The defaults describe slot 1 with no plugin loaded, enabled, and fully wet at 100.
        /// </summary>
        public class AudioPluginSlotItem
        {
            public int SlotNumber { get; set; } = 1;
            public string PluginName { get; set; } = "(None)";
            public string PluginType { get; set; } = "Native";
            public string FilePath { get; set; } = "";
            public bool IsEnabled { get; set; } = true;
            public double DryWet { get; set; } = 100.0;
            public System.Collections.Generic.Dictionary<string, double> Parameters { get; set; } = new System.Collections.Generic.Dictionary<string, double>();
            public string ActivePreset { get; set; } = "Default";
        }

        /// <summary>
        /// Because this is async void, an exception escaping it would reach the dispatcher; the
        /// render step is wrapped in try/catch for that reason.
        /// </summary>
        private async void BtnActivateEffect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select an audio/video clip on the timeline first.");
                return;
            }

            // Automatically turn on Effect Enable checkbox to ensure it renders and applies immediately
            if (ChkAudioEffectEnable != null && ChkAudioEffectEnable.IsChecked != true)
            {
                ChkAudioEffectEnable.IsChecked = true;
            }

            // When nothing is selected, or the item is not a ComboBoxItem, this falls back to the
            // bypass label. Index 1 is then chosen only if the list has more than one entry;
            // selectedEffectName is not read again afterward.
            string selectedEffectName = (CmbAudioEffectSelect?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "None (Bypass)";
            if (selectedEffectName == "None (Bypass)" && CmbAudioEffectSelect != null && CmbAudioEffectSelect.Items.Count > 1)
            {
                CmbAudioEffectSelect.SelectedIndex = 1;
            }

            // Sync effect params/scope into clip
            SyncEffectParamsToClip(_loadedClip);
            // Parameters and scope are written into the clip before ClipPropertyChanged fires, so
            // listeners and the label redraw see the new effect settings.
            ApplyEffScopeToClip();

            // The editor is found by walking up the visual parents; if the panel is not inside a
            // VideoEditorView, every editor and container call below is skipped through ?. and
            // only status text is shown.
            var editor = FindParent<VideoEditorView>(this);
            var container = editor?.TimelineTool?.InnerTimelineControl;

            ClipPropertyChanged?.Invoke(this, _loadedClip);

            container?.UpdateClipVisualLabel(_loadedClip);
            container?.RedrawClips();

            SetStatusMessage($"Activating and rendering '{_loadedClip.AudioEffectName}' on timeline...");

            // Render the processed audio in the background
            var renderClip = _loadedClip;
            try
            {
                string renderedPath = await PeltaTix.Helpers.AudioEffectsEngine.RenderProcessedAudioAsync(renderClip, null);
                // A null or empty path means no rendered file, so playback falls back to
                // refreshing the live audio.
                if (!string.IsNullOrEmpty(renderedPath))
                {
                    // Reload the processed audio so playback uses the render
                    editor?.ReloadProcessedAudio(renderClip);

                    SetStatusMessage($"Effect '{renderClip.AudioEffectName}' successfully activated and rendered on timeline!");
                }
                else
                {
                    // Fallback: refresh live playback audio
                    editor?.UpdateLivePlaybackAudio();
                    SetStatusMessage($"Effect '{renderClip.AudioEffectName}' activated on timeline.");
                }
            }
            catch (System.Exception ex)
            {
                editor?.UpdateLivePlaybackAudio();
                SetStatusMessage($"Effect activated on timeline with playback preview (Render note: {ex.Message})");
            }
        }
    }
}
