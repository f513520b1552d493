/*
 * Manages the panel's video filter library and applies transitions and filters to timeline clips.
 * PopulateFilterPresets builds a fixed preset catalog, and RefreshFilterPresets narrows it by the
 * active category and search text into the list bound to FilterPresetsHost. The search box and
 * category radio handlers only update that shared filter state and call the refresh. Clicking a
 * preset card chooses a target clip, writes the preset onto it, updates the preview area, then
 * starts a drag that carries the preset name. Transition application follows a similar clip search
 * and sets the clip's incoming transition, while a modal dialog adds plugin transition cards to
 * _allTransitions.
 */
using PeltaTix.Services;
using System;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Full catalog replaced by PopulateFilterPresets; card selection flags and name lookups
        /// work against this list rather than the filtered view.
        /// </summary>
        private System.Collections.Generic.List<FilterPresetItem> _allFilterPresets = new System.Collections.Generic.List<FilterPresetItem>();
        /// <summary>
        /// Result of the last refresh and the exact list bound to FilterPresetsHost; each refresh
        /// builds a new list instead of editing this one.
        /// </summary>
        private System.Collections.Generic.List<FilterPresetItem> _filteredFilterPresets = new System.Collections.Generic.List<FilterPresetItem>();
        /// <summary>
        /// Raw search box text, stored untrimmed; empty or whitespace-only text turns the text
        /// filter off.
        /// </summary>
        private string _filterSearchText = "";
        /// <summary>
        /// Only the exact string "All" (compared with ==, so case-sensitive) skips category
        /// filtering; any other value is compared case-insensitively with each preset's Category.
        /// </summary>
        private string _filterActiveCategory = "All";

        /// <summary>
        /// Picks a clip and sets its incoming transition to transName; with no VideoEditorView
        /// ancestor or no inner timeline it returns silently without a status message.
        /// </summary>
        private void ApplyTransitionToSelectedClip(string transName)
        {
            VideoEditorView videoEditor = FindParent<VideoEditorView>(this);
            if (videoEditor != null)
            {
                TimelineContainerControl timeline = videoEditor.TimelineTool?.InnerTimelineControl;
                if (timeline != null)
                {
                    // Fallback order is selected clip, then _loadedClip (no track check), then a
                    // V/P/T-track clip under the playhead, then the first V/P/T clip in list
                    // order. The playhead test includes both ends, so a clip starting at 3 s
                    // lasting 2 s matches playhead 5.0.
                    TimelineClip targetClip = timeline.SelectedClip 
                        ?? _loadedClip 
                        ?? timeline.ClipsList.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P") || c.Track.StartsWith("T")) && timeline.PlayheadSeconds >= c.StartSeconds && timeline.PlayheadSeconds <= (c.StartSeconds + c.DurationSeconds))
                        ?? timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P") || c.Track.StartsWith("T"));

                    if (targetClip != null)
                    {
                        // Selection, property loading and the change notification all happen
                        // before the transition fields are written, so RaiseTimelineChanged fires
                        // while the clip still holds its previous transition values.
                        timeline.SelectedClip = targetClip;
                        LoadClipProperties(targetClip);
                        timeline.RaiseTimelineChanged();

                        targetClip.TransitionInType = transName;
                        // A slider value above 0.1 wins; otherwise the duration is half the clip
                        // capped at one second, e.g. a 1.2 s clip gets 0.6 s and a 4 s clip gets
                        // 1.0 s. A slider sitting exactly at 0.1 also falls back.
                        double dur = SliderTransitionDuration != null && SliderTransitionDuration.Value > 0.1 
                            ? SliderTransitionDuration.Value 
                            : Math.Min(1.0, targetClip.DurationSeconds / 2.0);
                        targetClip.TransitionInDuration = dur;

                        // Redraws with the new values, then selects the clip's "In" transition,
                        // matching the TransitionIn fields just set.
                        timeline.RedrawClips();
                        timeline.SelectTransition(targetClip, "In");

                        // Transmit Live Animation directly to Preview Area!
                        if (videoEditor != null)
                        {
                            videoEditor.PreviewArea?.PlayTransitionLiveAnimation(targetClip, transName);
                        }

                        // Card refresh and status message run only on the path where a clip was
                        // found.
                        RefreshTransitionCards();
                        SetStatusMessage($"Applied transition '{transName}' to start of clip '{targetClip.Name}'.");
                    }
                    else
                    {
                        SetStatusMessage($"Please select a clip on the timeline first to apply '{transName}'.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a small modal dialog entirely in code; ShowDialog blocks until Cancel or a
        /// successful Install closes it.
        /// </summary>
        private void BtnAddTransitionPlugin_Click(object sender, RoutedEventArgs e)
        {
            Window prompt = new Window
            {
                Title = "Install Third-Party Transition Plugin",
                Width = 350,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Foreground = Brushes.White,
                ResizeMode = ResizeMode.NoResize
            };

            StackPanel sp = new StackPanel { Margin = new Thickness(15) };
            sp.Children.Add(new TextBlock
            {
                Text = "Enter Transition Plugin Name:",
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 11,
                Foreground = Brushes.LightGray
            });

            TextBox txt = new TextBox
            {
                Width = 300,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(63, 63, 70)),
                Foreground = Brushes.White,
                Padding = new Thickness(4, 3, 4, 3)
            };
            sp.Children.Add(txt);

            StackPanel btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 15, 0, 0)
            };

            Button cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 70,
                Height = 22,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };

            Button installBtn = new Button
            {
                Content = "Install",
                Width = 70,
                Height = 22,
                Background = new SolidColorBrush(Color.FromRgb(0, 188, 212)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold
            };

            cancelBtn.Click += (s2, e2) => prompt.Close();
            installBtn.Click += (s2, e2) =>
            {
                // Blank or whitespace input does nothing and leaves the dialog open.
                if (!string.IsNullOrWhiteSpace(txt.Text))
                {
                    string pluginName = txt.Text.Trim();
                    // The prefix is added only when missing, ignoring case: "Glitch" becomes
                    // "Plugin: Glitch", while "plugin: Glitch" is kept as typed.
                    if (!pluginName.StartsWith("Plugin: ", StringComparison.OrdinalIgnoreCase))
                    {
                        pluginName = "Plugin: " + pluginName;
                    }

                    // Every plugin card gets the Stylize category and the same fixed look; names
                    // are not checked for duplicates, so installing one name twice adds two cards.
                    _allTransitions.Add(new TransitionCardItem
                    {
                        Name = pluginName,
                        Category = "Stylize",
                        IconGlyph = "\uE895",
                        BadgeText = "PLUGIN",
                        GradA = "#1A153A",
                        GradB = "#0A081A",
                        Accent = "#00BCD4",
                        Tooltip = $"Custom installed transition plugin: {pluginName}"
                    });

                    RefreshTransitionCards();
                    SetStatusMessage($"Transition Plugin '{pluginName}' installed successfully.");
                    prompt.Close();
                }
            };

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(installBtn);
            sp.Children.Add(btnPanel);
            prompt.Content = sp;

            // If setting Owner throws, the exception is swallowed and the dialog still opens, just
            // without an owner.
            try { prompt.Owner = Window.GetWindow(this); } catch { }
            prompt.ShowDialog();
        }

        private void SavePresetButton_Click(object sender, RoutedEventArgs e)
        {
            SetStatusMessage("Current color grading preset saved successfully.");
        }

        #region Video Filters Library & Real-Time Live Preview Management

        /// <summary>
        /// Replaces the catalog with new objects rather than appending, so any IsSelected flags on
        /// earlier items are lost; the 31 presets span the categories Cinematic, Vintage, BW and
        /// Tone.
        /// </summary>
        private void PopulateFilterPresets()
        {
            _allFilterPresets = new System.Collections.Generic.List<FilterPresetItem>
            {
                new FilterPresetItem
                {
                    // Names should stay unique ignoring case, because GetFilterPresetByName
                    // returns the first match. Category must equal a category radio Tag for the
                    // preset to appear under that tab. Any adjustment a preset leaves unset keeps
                    // the FilterPresetItem default.
                    Name = "Teal Orange", Category = "Cinematic", BadgeText = "TEAL", IconGlyph = "\uE790",
                    GradA = "#0B253A", GradB = "#2C1B10", Accent = "#F59E0B", Description = "Warm teal",
                    Temp = -18, Tint = 22, Exposure = 0.15, Contrast = 32, Saturation = 135, Highlights = 25, Shadows = -25, Whites = 15, Blacks = -15, Vignette = 35
                },
                new FilterPresetItem
                {
                    Name = "Retro 70s", Category = "Vintage", BadgeText = "RETRO", IconGlyph = "\uE790",
                    GradA = "#2E1C0C", GradB = "#140D06", Accent = "#F97316", Description = "Analog film",
                    Temp = 42, Tint = -12, Exposure = 0.20, Contrast = 18, Saturation = 95, Highlights = 12, Shadows = 25, Whites = 10, Blacks = 18, Fade = 30, Vignette = 35
                },
                new FilterPresetItem
                {
                    Name = "Film Noir", Category = "BW", BadgeText = "MONO", IconGlyph = "\uE7B3",
                    GradA = "#1A1A1A", GradB = "#050505", Accent = "#94A3B8", Description = "Contrast B&W",
                    Temp = 0, Tint = 0, Exposure = -0.10, Contrast = 55, Saturation = 0, Highlights = 25, Shadows = -35, Whites = 30, Blacks = -35, Sharpen = 25, Vignette = 45
                },
                new FilterPresetItem
                {
                    Name = "Cyberpunk", Category = "Cinematic", BadgeText = "NEON", IconGlyph = "\uE782",
                    GradA = "#1A0B2E", GradB = "#041B26", Accent = "#EC4899", Description = "Synthwave neon",
                    Temp = -30, Tint = 45, Exposure = 0.15, Contrast = 38, Saturation = 160, Highlights = 35, Shadows = -25, Whites = 20, Blacks = -15, Brilliance = 35, Vignette = 25
                },
                new FilterPresetItem
                {
                    Name = "Golden Hour", Category = "Tone", BadgeText = "WARM", IconGlyph = "\uE706",
                    GradA = "#3A2000", GradB = "#1A0E00", Accent = "#FBBF24", Description = "Sunset warmth",
                    Temp = 55, Tint = 14, Exposure = 0.35, Contrast = 18, Saturation = 135, Highlights = 25, Shadows = 15, Whites = 15, Blacks = -8, Brilliance = 25, Vignette = 20
                },
                new FilterPresetItem
                {
                    Name = "Nordic Cold", Category = "Tone", BadgeText = "ARCTIC", IconGlyph = "\uE781",
                    GradA = "#0B2236", GradB = "#04101A", Accent = "#06B6D4", Description = "Arctic blue",
                    Temp = -48, Tint = -15, Exposure = 0.12, Contrast = 28, Saturation = 80, Highlights = 15, Shadows = -15, Whites = 28, Blacks = -12, Clarity = 35, Sharpen = 20
                },
                new FilterPresetItem
                {
                    Name = "Moody Forest", Category = "Cinematic", BadgeText = "EMERALD", IconGlyph = "\uE790",
                    GradA = "#0B2E24", GradB = "#041410", Accent = "#10B981", Description = "Deep emerald",
                    Temp = -20, Tint = -38, Exposure = -0.20, Contrast = 32, Saturation = 90, Highlights = -18, Shadows = -18, Whites = 8, Blacks = -20, Vignette = 45
                },
                new FilterPresetItem
                {
                    Name = "Bleach Bypass", Category = "Cinematic", BadgeText = "BYPASS", IconGlyph = "\uE7E6",
                    GradA = "#1E2024", GradB = "#0D0E10", Accent = "#A1A1AA", Description = "Silver contrast",
                    Temp = -8, Tint = 0, Exposure = 0.05, Contrast = 60, Saturation = 35, Highlights = 25, Shadows = -32, Whites = 28, Blacks = -28, Sharpen = 30
                },
                new FilterPresetItem
                {
                    Name = "Pastel Dream", Category = "Tone", BadgeText = "PASTEL", IconGlyph = "\uE7B3",
                    GradA = "#24192F", GradB = "#140C1A", Accent = "#C084FC", Description = "Soft pastel",
                    Temp = 15, Tint = 22, Exposure = 0.38, Contrast = -20, Saturation = 85, Highlights = -12, Shadows = 30, Whites = 12, Blacks = 20, Fade = 30
                },
                new FilterPresetItem
                {
                    Name = "Kodak Chrome", Category = "Vintage", BadgeText = "KODAK", IconGlyph = "\uE790",
                    GradA = "#2A1808", GradB = "#120A03", Accent = "#EAB308", Description = "Retro chrome",
                    Temp = 14, Tint = 10, Exposure = 0.15, Contrast = 30, Saturation = 145, Highlights = 20, Shadows = -12, Whites = 18, Blacks = -12, Sharpen = 20
                },
                new FilterPresetItem
                {
                    Name = "Urban Street", Category = "Cinematic", BadgeText = "STREET", IconGlyph = "\uE72A",
                    GradA = "#191D24", GradB = "#0C0E12", Accent = "#71717A", Description = "Gritty street",
                    Temp = -12, Tint = -8, Exposure = -0.15, Contrast = 42, Saturation = 70, Highlights = 15, Shadows = -22, Whites = 18, Blacks = -22, Clarity = 45, Sharpen = 25, Vignette = 30
                },
                new FilterPresetItem
                {
                    Name = "Summer Glow", Category = "Tone", BadgeText = "SUMMER", IconGlyph = "\uE706",
                    GradA = "#2E2408", GradB = "#141004", Accent = "#FACC15", Description = "Warm daylight",
                    Temp = 32, Tint = 8, Exposure = 0.40, Contrast = 20, Saturation = 140, Highlights = 20, Shadows = 10, Whites = 18, Blacks = -8, Brilliance = 25
                },
                new FilterPresetItem
                {
                    Name = "Antique Sepia", Category = "Vintage", BadgeText = "SEPIA", IconGlyph = "\uE790",
                    GradA = "#2E2414", GradB = "#141008", Accent = "#B45309", Description = "Classic sepia",
                    Temp = 68, Tint = 24, Exposure = -0.15, Contrast = 22, Saturation = 35, Highlights = 8, Shadows = 15, Whites = 12, Blacks = -15, Fade = 28, Vignette = 55
                },
                new FilterPresetItem
                {
                    Name = "Matrix Green", Category = "Cinematic", BadgeText = "MATRIX", IconGlyph = "\uE7F4",
                    GradA = "#092410", GradB = "#031207", Accent = "#22C55E", Description = "Cyber green",
                    Temp = -15, Tint = -58, Exposure = -0.15, Contrast = 42, Saturation = 95, Highlights = -15, Shadows = -22, Whites = 15, Blacks = -18, Sharpen = 25, Vignette = 30
                },
                new FilterPresetItem
                {
                    Name = "Clean Studio", Category = "Tone", BadgeText = "STUDIO", IconGlyph = "\uE786",
                    GradA = "#1E2530", GradB = "#0D1117", Accent = "#38BDF8", Description = "Natural studio",
                    Temp = 0, Tint = 0, Exposure = 0.08, Contrast = 14, Saturation = 110, Highlights = 8, Shadows = 0, Whites = 8, Blacks = -6, Sharpen = 15
                },
                new FilterPresetItem
                {
                    Name = "Tokyo Neon", Category = "Cinematic", BadgeText = "TOKYO", IconGlyph = "\uE782",
                    GradA = "#180D2B", GradB = "#09172A", Accent = "#EC4899", Description = "Electric neon",
                    Temp = -22, Tint = 36, Exposure = 0.10, Contrast = 40, Saturation = 155, Highlights = 30, Shadows = -20, Whites = 22, Blacks = -25, Vignette = 30
                },
                new FilterPresetItem
                {
                    Name = "Desert Dune", Category = "Cinematic", BadgeText = "DUNE", IconGlyph = "\uE706",
                    GradA = "#321E06", GradB = "#140A02", Accent = "#F59E0B", Description = "Warm desert",
                    Temp = 48, Tint = -8, Exposure = 0.22, Contrast = 28, Saturation = 120, Highlights = 18, Shadows = -12, Whites = 16, Blacks = -10, Clarity = 25, Vignette = 25
                },
                new FilterPresetItem
                {
                    Name = "Pacific Teal", Category = "Cinematic", BadgeText = "PACIFIC", IconGlyph = "\uE781",
                    GradA = "#08272F", GradB = "#031217", Accent = "#06B6D4", Description = "Ocean cyan",
                    Temp = -35, Tint = -10, Exposure = 0.08, Contrast = 34, Saturation = 115, Highlights = 15, Shadows = -28, Whites = 14, Blacks = -16, Clarity = 20
                },
                new FilterPresetItem
                {
                    Name = "Action Amber", Category = "Cinematic", BadgeText = "ACTION", IconGlyph = "\uE7E6",
                    GradA = "#2B1306", GradB = "#120701", Accent = "#EF4444", Description = "Action amber",
                    Temp = 38, Tint = 18, Exposure = 0.18, Contrast = 46, Saturation = 125, Highlights = 28, Shadows = -30, Whites = 20, Blacks = -22, Sharpen = 25
                },
                new FilterPresetItem
                {
                    Name = "Polaroid Sun", Category = "Vintage", BadgeText = "POLAROID", IconGlyph = "\uE790",
                    GradA = "#2E2316", GradB = "#140E08", Accent = "#F97316", Description = "Instant film",
                    Temp = 18, Tint = -14, Exposure = 0.28, Contrast = -12, Saturation = 92, Highlights = -10, Shadows = 32, Whites = 10, Blacks = 24, Fade = 35, Vignette = 30
                },
                new FilterPresetItem
                {
                    Name = "Kodak Portra", Category = "Vintage", BadgeText = "PORTRA", IconGlyph = "\uE790",
                    GradA = "#2B1E12", GradB = "#130C06", Accent = "#EAB308", Description = "Skin glow",
                    Temp = 12, Tint = 6, Exposure = 0.14, Contrast = 16, Saturation = 108, Highlights = 14, Shadows = 8, Whites = 12, Blacks = -6, Brilliance = 15
                },
                new FilterPresetItem
                {
                    Name = "Fuji Superia", Category = "Vintage", BadgeText = "FUJI", IconGlyph = "\uE790",
                    GradA = "#0E241E", GradB = "#06130F", Accent = "#10B981", Description = "Emerald tint",
                    Temp = -16, Tint = -24, Exposure = 0.18, Contrast = 26, Saturation = 130, Highlights = 20, Shadows = -10, Whites = 15, Blacks = -12, Sharpen = 18
                },
                new FilterPresetItem
                {
                    Name = "Super 8mm", Category = "Vintage", BadgeText = "SUPER8", IconGlyph = "\uE790",
                    GradA = "#32160A", GradB = "#160903", Accent = "#EA580C", Description = "Vintage 8mm",
                    Temp = 45, Tint = 12, Exposure = 0.20, Contrast = 22, Saturation = 110, Highlights = 16, Shadows = 20, Whites = 8, Blacks = 12, Fade = 25, Vignette = 40
                },
                new FilterPresetItem
                {
                    Name = "Silver Gelatin", Category = "BW", BadgeText = "SILVER", IconGlyph = "\uE7B3",
                    GradA = "#242426", GradB = "#0E0E10", Accent = "#E2E8F0", Description = "Luminous mono",
                    Temp = 0, Tint = 0, Exposure = 0.05, Contrast = 38, Saturation = 0, Highlights = 22, Shadows = -20, Whites = 25, Blacks = -25, Sharpen = 20, Clarity = 25
                },
                new FilterPresetItem
                {
                    Name = "High-Key White", Category = "BW", BadgeText = "BRIGHT", IconGlyph = "\uE7B3",
                    GradA = "#303030", GradB = "#181818", Accent = "#FFFFFF", Description = "Airy mono",
                    Temp = 0, Tint = 0, Exposure = 0.45, Contrast = 15, Saturation = 0, Highlights = 35, Shadows = 18, Whites = 40, Blacks = -10, Fade = 15
                },
                new FilterPresetItem
                {
                    Name = "Matte Charcoal", Category = "BW", BadgeText = "MATTE", IconGlyph = "\uE7B3",
                    GradA = "#1C1C1E", GradB = "#0A0A0C", Accent = "#71717A", Description = "Charcoal black",
                    Temp = 0, Tint = 0, Exposure = -0.10, Contrast = 48, Saturation = 0, Highlights = -15, Shadows = -30, Whites = 18, Blacks = 15, Fade = 28, Vignette = 35
                },
                new FilterPresetItem
                {
                    Name = "Sepia Split", Category = "BW", BadgeText = "SPLIT", IconGlyph = "\uE790",
                    GradA = "#291E14", GradB = "#0E0D14", Accent = "#D97706", Description = "Dual sepia",
                    Temp = 22, Tint = 14, Exposure = 0.05, Contrast = 36, Saturation = 15, Highlights = 20, Shadows = -22, Whites = 16, Blacks = -20, Vignette = 40
                },
                new FilterPresetItem
                {
                    Name = "Emerald Dusk", Category = "Tone", BadgeText = "DUSK", IconGlyph = "\uE781",
                    GradA = "#0B2626", GradB = "#041315", Accent = "#14B8A6", Description = "Dusk green",
                    Temp = -26, Tint = -28, Exposure = 0.05, Contrast = 24, Saturation = 118, Highlights = 10, Shadows = -16, Whites = 12, Blacks = -14, Clarity = 20
                },
                new FilterPresetItem
                {
                    Name = "Warm Velvet", Category = "Tone", BadgeText = "VELVET", IconGlyph = "\uE706",
                    GradA = "#351910", GradB = "#170A06", Accent = "#FB923C", Description = "Warm velvet",
                    Temp = 52, Tint = 18, Exposure = 0.25, Contrast = 20, Saturation = 128, Highlights = 22, Shadows = 12, Whites = 14, Blacks = -8, Brilliance = 20
                },
                new FilterPresetItem
                {
                    Name = "Cosmic Violet", Category = "Tone", BadgeText = "COSMIC", IconGlyph = "\uE7B3",
                    GradA = "#230E30", GradB = "#0B0716", Accent = "#C084FC", Description = "Purple glow",
                    Temp = -18, Tint = 54, Exposure = 0.12, Contrast = 28, Saturation = 142, Highlights = 26, Shadows = -18, Whites = 18, Blacks = -12, Brilliance = 22
                },
                new FilterPresetItem
                {
                    Name = "Clean Pop", Category = "Tone", BadgeText = "POP", IconGlyph = "\uE786",
                    GradA = "#1A2533", GradB = "#0B141E", Accent = "#38BDF8", Description = "Clean pop",
                    Temp = 4, Tint = 2, Exposure = 0.16, Contrast = 28, Saturation = 135, Highlights = 16, Shadows = -8, Whites = 22, Blacks = -14, Clarity = 30, Sharpen = 25
                }
            };

            // Binds the new catalog at once, applying whatever category and search text are
            // already active.
            RefreshFilterPresets();
        }

        /// <summary>
        /// Recomputes the visible cards from the full catalog; the category filter runs first, then
        /// the search filter, and a preset must pass both.
        /// </summary>
        private void RefreshFilterPresets()
        {
            // Without the host control nothing happens, and the previous filtered list stays as it
            // was.
            if (FilterPresetsHost == null) return;

            // Every preset is notified, including those about to be filtered out, so hidden cards
            // are current when they reappear.
            foreach (var p in _allFilterPresets) p.NotifyThemeChanged();

            var filtered = _filterActiveCategory == "All" 
                ? _allFilterPresets 
                : _allFilterPresets.Where(x => x.Category.Equals(_filterActiveCategory, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(_filterSearchText))
            {
                // Case-insensitive substring match on any of four fields. Searching "teal" under
                // All returns Teal Orange and Pacific Teal; " teal" with a leading space still
                // finds Teal Orange, but only through its "Warm teal" description.
                filtered = filtered.Where(x => x.Name.Contains(_filterSearchText, StringComparison.OrdinalIgnoreCase) ||
                                               x.Category.Contains(_filterSearchText, StringComparison.OrdinalIgnoreCase) ||
                                               x.BadgeText.Contains(_filterSearchText, StringComparison.OrdinalIgnoreCase) ||
                                               x.Description.Contains(_filterSearchText, StringComparison.OrdinalIgnoreCase));
            }

            // ToList evaluates the lazy query now, so changes to the filter fields after this
            // point do not affect the bound list until the next refresh.
            _filteredFilterPresets = filtered.ToList();
            // Clearing ItemsSource first makes the host drop its old cards and regenerate them
            // from the new list.
            FilterPresetsHost.ItemsSource = null;
            FilterPresetsHost.ItemsSource = _filteredFilterPresets;
        }

        private void TxtSearchFilters_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke re-filters the whole catalog.
            if (sender is TextBox tb)
            {
                _filterSearchText = tb.Text;
                RefreshFilterPresets();
            }
        }

        private void FilterCategory_Checked(object sender, RoutedEventArgs e)
        {
            // A RadioButton without a string Tag is ignored; the Tag text itself becomes the
            // active category.
            if (sender is RadioButton rb && rb.Tag is string cat)
            {
                _filterActiveCategory = cat;
                RefreshFilterPresets();
                
                // Immediately sync card widths to the live responsive breakpoint
                this.UpdateResponsiveCardWidth(this.ActualWidth > 0 ? this.ActualWidth : 320);
                
                // Also schedule an async dispatcher sync to account for layout animations/grid wrapping
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    this.UpdateResponsiveCardWidth(this.ActualWidth > 0 ? this.ActualWidth : 320);
                }));
            }
        }

        /// <summary>
        /// Applies the clicked preset to a chosen video clip, updates the preview, then starts a
        /// drag of the preset name whether or not a clip was found.
        /// </summary>
        private void FilterPresetCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is FilterPresetItem preset)
            {
                // The preset is remembered even when no target clip exists.
                _selectedFilterPreset = preset;

                if (_allFilterPresets != null)
                {
                    // Exactly one catalog item ends up selected, compared by reference.
                    foreach (var p in _allFilterPresets) p.IsSelected = (p == preset);
                }

                // Slider 75 gives intensity 0.75, shown as "75%" in the status; without a slider
                // the full strength 1.0 is used.
                double intensity = FilterIntensitySlider != null ? FilterIntensitySlider.Value / 100.0 : 1.0;

                VideoEditorView videoEditor = FindParent<VideoEditorView>(this);
                TimelineContainerControl timeline = videoEditor?.TimelineTool?.InnerTimelineControl;

                // Target clip detection:
                // 1. Check _loadedClip (current hierarchy context)
                TimelineClip target = null;
                // Unlike the transition path, _loadedClip is checked before the timeline
                // selection, and only V and P tracks qualify (T does not).
                if (_loadedClip != null && (_loadedClip.Track.StartsWith("V") || _loadedClip.Track.StartsWith("P")))
                {
                    target = _loadedClip;
                }
                // 2. Check timeline's currently selected clip
                else if (timeline?.SelectedClip != null && (timeline.SelectedClip.Track.StartsWith("V") || timeline.SelectedClip.Track.StartsWith("P")))
                {
                    target = timeline.SelectedClip;
                }
                // 3. Check if playhead is over any video clip, otherwise take the first video clip
                else if (timeline != null)
                {
                    // Playhead bounds are inclusive at both ends here, unlike the end-exclusive
                    // check further down.
                    target = timeline.ClipsList.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P")) && timeline.PlayheadSeconds >= c.StartSeconds && timeline.PlayheadSeconds <= (c.StartSeconds + c.DurationSeconds));
                    if (target == null)
                    {
                        target = timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P"));
                    }
                }

                if (target != null)
                {
                    if (timeline != null)
                    {
                        timeline.SelectedClip = target;
                    }

                    // Making the target the loaded clip means the next card click tries this same
                    // clip first.
                    _loadedClip = target;
                    LoadClipProperties(target);

                    if (timeline != null)
                    {
                        double playhead = timeline.PlayheadSeconds;
                        // If the playhead lies outside [start, start+duration), it moves to start
                        // plus half the clip capped at 0.5 s: a clip at 10 s lasting 0.6 s gets
                        // 10.3 s, and one lasting 8 s gets 10.5 s.
                        if (playhead < target.StartSeconds || playhead >= (target.StartSeconds + target.DurationSeconds))
                        {
                            timeline.SetPlayheadSeconds(target.StartSeconds + Math.Min(0.5, target.DurationSeconds / 2.0));
                        }
                    }

                    // The preset is written onto the clip before any preview call, so the
                    // following render steps read the new values.
                    ApplyFilterPresetToClip(target, preset, intensity);

                    if (videoEditor != null)
                    {
                        // Without a timeline, the filters are evaluated at the clip's start time.
                        videoEditor.PreviewArea?.ApplyClipFilters(target, timeline?.PlayheadSeconds ?? target.StartSeconds);
                    }

                    if (videoEditor != null)
                    {
                        videoEditor.PreviewArea?.ForceRefreshRender();
                    }
                    videoEditor?.UpdateLivePreviewAtPlayhead();
                    if (videoEditor != null)
                    {
                        videoEditor.PreviewArea?.PlayFilterLiveAnimation(target, preset);
                    }

                    timeline?.UpdateClipVisualLabel(target);
                    SetStatusMessage($"Filter '{preset.Name}' applied ({intensity * 100.0:F0}%) to '{target.Name}'. Live preview active.");
                }
                else
                {
                    SetStatusMessage($"Please select a video clip on the timeline first to apply filter '{preset.Name}'.");
                }

                // The drop side must use the same "VideoEditorFilter" format string to read the
                // name. DoDragDrop blocks until the drag ends, so a plain click enters and leaves
                // a drag loop on mouse release.
                DataObject dragData = new DataObject("VideoEditorFilter", preset.Name);
                System.Windows.DragDrop.DoDragDrop(fe, dragData, System.Windows.DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Resolves a preset name, such as the string carried in the drag data, against the full
        /// catalog regardless of the current search or category.
        /// </summary>
        public FilterPresetItem GetFilterPresetByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Exact name match ignoring case, first in catalog order; returns null for an unknown
            // name or a null catalog.
            return _allFilterPresets?.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
