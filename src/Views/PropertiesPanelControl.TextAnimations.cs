/*
 * Builds a fixed catalog of text animation cards for the properties panel, filters it by category
 * and search text into the list bound to the cards host, and applies a clicked card to a text
 * clip. Card clicks, the reset button and the preview button all resolve the target clip the same
 * way: the loaded clip first, then the timeline's selected clip. The card click alone adds a
 * playhead-based search for a text clip. A card's Category decides which clip property receives
 * its Name: entrance, exit or loop. UpdateActiveTextAnimControlsUI mirrors a clip back into the
 * panel by highlighting matching cards and setting the sliders while _isUpdatingUI is raised, so
 * slider handlers do not write those values back to the clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UserControl = System.Windows.Controls.UserControl;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Master catalog set by PopulateTextAnimations; every filter pass starts from this list,
        /// and highlighting runs over all of it, not just the visible cards.
        /// </summary>
        private List<TextAnimationCardItem> _allTextAnimations = new List<TextAnimationCardItem>();
        /// <summary>
        /// Result of the last filter pass and the exact list handed to the cards host as
        /// ItemsSource.
        /// </summary>
        private List<TextAnimationCardItem> _filteredTextAnimations = new List<TextAnimationCardItem>();
        /// <summary>
        /// Empty or whitespace-only text means no search filter is applied.
        /// </summary>
        private string _textAnimSearchText = "";
        /// <summary>
        /// Either the literal "All", which skips category filtering, or a category name taken from
        /// a radio button Tag.
        /// </summary>
        private string _textAnimActiveCategory = "All";

        /// <summary>
        /// Replaces the catalog and redraws the cards. Category values must be exactly "In", "Out",
        /// "Loop" or "Kinetic", because the click handler compares them case-sensitively to pick
        /// the clip property.
        /// </summary>
        private void PopulateTextAnimations()
        {
            // Builds new card instances on every call, so IsActive flags set on earlier cards are
            // not carried over until UpdateActiveTextAnimControlsUI runs again. Several names,
            // such as "Fade Up", "Slide Left" and "Fly Up", appear in both In and Out.
            _allTextAnimations = new List<TextAnimationCardItem>
            {
                // IN Animations (27)
                new TextAnimationCardItem { Name = "Fade In", Category = "In", IconGlyph = "\uE895", BadgeText = "FADE", Accent = "#00D4FF", GradA = "#102436", Tooltip = "Smooth fade" },
                new TextAnimationCardItem { Name = "Movie Down", Category = "In", IconGlyph = "\uE74B", BadgeText = "MOVIE", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Top scroll" },
                new TextAnimationCardItem { Name = "Movie Up", Category = "In", IconGlyph = "\uE74A", BadgeText = "CREDITS", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Bottom credits" },
                new TextAnimationCardItem { Name = "Right Left", Category = "In", IconGlyph = "\uE72B", BadgeText = "R-TO-L", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Right slide" },
                new TextAnimationCardItem { Name = "Left Right", Category = "In", IconGlyph = "\uE72A", BadgeText = "L-TO-R", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Left slide" },
                new TextAnimationCardItem { Name = "Rise SW", Category = "In", IconGlyph = "\uE74A", BadgeText = "SW", Accent = "#00FF88", GradA = "#0A2417", Tooltip = "Corner rise" },
                new TextAnimationCardItem { Name = "Drop NW", Category = "In", IconGlyph = "\uE74B", BadgeText = "NW", Accent = "#00FF88", GradA = "#0A2417", Tooltip = "Corner drop" },
                new TextAnimationCardItem { Name = "Drop NE", Category = "In", IconGlyph = "\uE74B", BadgeText = "NE", Accent = "#00FF88", GradA = "#0A2417", Tooltip = "Corner drop" },
                new TextAnimationCardItem { Name = "Rise SE", Category = "In", IconGlyph = "\uE74A", BadgeText = "SE", Accent = "#00FF88", GradA = "#0A2417", Tooltip = "Corner rise" },
                new TextAnimationCardItem { Name = "Typewriter", Category = "In", IconGlyph = "\uE70B", BadgeText = "TYPE", Accent = "#FBBF24", GradA = "#2A200B", Tooltip = "Type reveal" },
                new TextAnimationCardItem { Name = "Zoom Pop", Category = "In", IconGlyph = "\uE71E", BadgeText = "POP", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Snappy pop" },
                new TextAnimationCardItem { Name = "Elastic", Category = "In", IconGlyph = "\uE734", BadgeText = "ELASTIC", Accent = "#EC4899", GradA = "#2A1020", Tooltip = "Rubber zoom" },
                new TextAnimationCardItem { Name = "Bounce Drop", Category = "In", IconGlyph = "\uE896", BadgeText = "DROP", Accent = "#10B981", GradA = "#0B261D", Tooltip = "Floor bounce" },
                new TextAnimationCardItem { Name = "Glitch In", Category = "In", IconGlyph = "\uE782", BadgeText = "GLITCH", Accent = "#00FF88", GradA = "#0A2417", Tooltip = "Cyber glitch" },
                new TextAnimationCardItem { Name = "Fade Up", Category = "In", IconGlyph = "\uE74A", BadgeText = "RISE", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Upward rise" },
                new TextAnimationCardItem { Name = "Fade Down", Category = "In", IconGlyph = "\uE74B", BadgeText = "DROP", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Downward drop" },
                new TextAnimationCardItem { Name = "Slide Right", Category = "In", IconGlyph = "\uE72A", BadgeText = "SLIDE", Accent = "#7B61FF", GradA = "#1B1634", Tooltip = "Right slide" },
                new TextAnimationCardItem { Name = "Slide Left", Category = "In", IconGlyph = "\uE72B", BadgeText = "SLIDE", Accent = "#7B61FF", GradA = "#1B1634", Tooltip = "Left slide" },
                new TextAnimationCardItem { Name = "Slide Up", Category = "In", IconGlyph = "\uE74A", BadgeText = "SLIDE", Accent = "#7B61FF", GradA = "#1B1634", Tooltip = "Bottom slide" },
                new TextAnimationCardItem { Name = "Slide Down", Category = "In", IconGlyph = "\uE74B", BadgeText = "SLIDE", Accent = "#7B61FF", GradA = "#1B1634", Tooltip = "Top slide" },
                new TextAnimationCardItem { Name = "Fly Up", Category = "In", IconGlyph = "\uE74A", BadgeText = "FLY", Accent = "#06B6D4", GradA = "#0E252E", Tooltip = "Fast launch" },
                new TextAnimationCardItem { Name = "Zoom In", Category = "In", IconGlyph = "\uE71E", BadgeText = "ZOOM", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Scale zoom" },
                new TextAnimationCardItem { Name = "Flip X", Category = "In", IconGlyph = "\uE784", BadgeText = "FLIP", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Horiz flip" },
                new TextAnimationCardItem { Name = "Flip Y", Category = "In", IconGlyph = "\uE784", BadgeText = "FLIP", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Vert flip" },
                new TextAnimationCardItem { Name = "Pop Up", Category = "In", IconGlyph = "\uE74A", BadgeText = "POPUP", Accent = "#06B6D4", GradA = "#0E252E", Tooltip = "Bubble pop" },
                new TextAnimationCardItem { Name = "Blur In", Category = "In", IconGlyph = "\uE790", BadgeText = "BLUR", Accent = "#94A3B8", GradA = "#18202A", Tooltip = "Lens blur" },
                new TextAnimationCardItem { Name = "Sweep In", Category = "In", IconGlyph = "\uE781", BadgeText = "SWEEP", Accent = "#FACC15", GradA = "#2A240A", Tooltip = "Light sheen" },

                // OUT Animations (15)
                new TextAnimationCardItem { Name = "Fade Out", Category = "Out", IconGlyph = "\uE895", BadgeText = "DISSOLVE", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Smooth fade" },
                new TextAnimationCardItem { Name = "Fade Down", Category = "Out", IconGlyph = "\uE74B", BadgeText = "SINK", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Downward fade" },
                new TextAnimationCardItem { Name = "Fade Up", Category = "Out", IconGlyph = "\uE74A", BadgeText = "FLOAT", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Upward fade" },
                new TextAnimationCardItem { Name = "Slide Right", Category = "Out", IconGlyph = "\uE72A", BadgeText = "SLIDE", Accent = "#F87171", GradA = "#2D1418", Tooltip = "Past right" },
                new TextAnimationCardItem { Name = "Slide Left", Category = "Out", IconGlyph = "\uE72B", BadgeText = "SLIDE", Accent = "#F87171", GradA = "#2D1418", Tooltip = "Past left" },
                new TextAnimationCardItem { Name = "Slide Down", Category = "Out", IconGlyph = "\uE74B", BadgeText = "DROP", Accent = "#F87171", GradA = "#2D1418", Tooltip = "Off bottom" },
                new TextAnimationCardItem { Name = "Slide Up", Category = "Out", IconGlyph = "\uE74A", BadgeText = "SLIDE", Accent = "#F87171", GradA = "#2D1418", Tooltip = "Off top" },
                new TextAnimationCardItem { Name = "Fly Up", Category = "Out", IconGlyph = "\uE74A", BadgeText = "LAUNCH", Accent = "#FB923C", GradA = "#2C170E", Tooltip = "Sky launch" },
                new TextAnimationCardItem { Name = "Zoom Out", Category = "Out", IconGlyph = "\uE71F", BadgeText = "SHRINK", Accent = "#E11D48", GradA = "#2B0B17", Tooltip = "Pinpoint shrink" },
                new TextAnimationCardItem { Name = "Bounce Out", Category = "Out", IconGlyph = "\uE896", BadgeText = "BOUNCE", Accent = "#E11D48", GradA = "#2B0B17", Tooltip = "Rebound exit" },
                new TextAnimationCardItem { Name = "Glitch Out", Category = "Out", IconGlyph = "\uE782", BadgeText = "BREAK", Accent = "#F43F5E", GradA = "#2A0E18", Tooltip = "Signal glitch" },
                new TextAnimationCardItem { Name = "Blur Out", Category = "Out", IconGlyph = "\uE790", BadgeText = "DEFOCUS", Accent = "#94A3B8", GradA = "#1C2028", Tooltip = "Defocus blur" },
                new TextAnimationCardItem { Name = "Flip Out", Category = "Out", IconGlyph = "\uE784", BadgeText = "FLIP", Accent = "#FB7185", GradA = "#2D131C", Tooltip = "Card flip" },
                new TextAnimationCardItem { Name = "Shrink Out", Category = "Out", IconGlyph = "\uE71F", BadgeText = "MINIFY", Accent = "#F43F5E", GradA = "#2A0E18", Tooltip = "Center minify" },
                new TextAnimationCardItem { Name = "Flash Out", Category = "Out", IconGlyph = "\uE706", BadgeText = "FLASH", Accent = "#FACC15", GradA = "#2A240A", Tooltip = "Bright flash" },

                // LOOP Animations (13)
                new TextAnimationCardItem { Name = "Float", Category = "Loop", IconGlyph = "\uE753", BadgeText = "FLOAT", Accent = "#00D4FF", GradA = "#0D2536", Tooltip = "Gentle drift" },
                new TextAnimationCardItem { Name = "Heartbeat", Category = "Loop", IconGlyph = "\uE734", BadgeText = "HEART", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Pulse beat" },
                new TextAnimationCardItem { Name = "Pulse Glow", Category = "Loop", IconGlyph = "\uE781", BadgeText = "GLOW", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Breath glow" },
                new TextAnimationCardItem { Name = "Shake", Category = "Loop", IconGlyph = "\uE895", BadgeText = "JOLT", Accent = "#F43F5E", GradA = "#2A0E18", Tooltip = "Camera jitter" },
                new TextAnimationCardItem { Name = "Wave", Category = "Loop", IconGlyph = "\uE753", BadgeText = "OCEAN", Accent = "#06B6D4", GradA = "#0B262F", Tooltip = "Wave bobbing" },
                new TextAnimationCardItem { Name = "Pendulum", Category = "Loop", IconGlyph = "\uE72C", BadgeText = "SWING", Accent = "#8B5CF6", GradA = "#1B1432", Tooltip = "Clock swing" },
                new TextAnimationCardItem { Name = "Wiggle", Category = "Loop", IconGlyph = "\uE896", BadgeText = "WIGGLE", Accent = "#10B981", GradA = "#0B261D", Tooltip = "Playful wiggle" },
                new TextAnimationCardItem { Name = "Bounce", Category = "Loop", IconGlyph = "\uE896", BadgeText = "BOUNCE", Accent = "#10B981", GradA = "#0B261D", Tooltip = "Bounce rhythm" },
                new TextAnimationCardItem { Name = "Drift", Category = "Loop", IconGlyph = "\uE72A", BadgeText = "GLIDE", Accent = "#38BDF8", GradA = "#0F263A", Tooltip = "Back forth" },
                new TextAnimationCardItem { Name = "Twitch", Category = "Loop", IconGlyph = "\uE782", BadgeText = "TWITCH", Accent = "#00FF88", GradA = "#092416", Tooltip = "Signal twitch" },
                new TextAnimationCardItem { Name = "Water", Category = "Loop", IconGlyph = "\uE753", BadgeText = "WATER", Accent = "#38BDF8", GradA = "#0F263A", Tooltip = "Water bobbing" },
                new TextAnimationCardItem { Name = "Buzz", Category = "Loop", IconGlyph = "\uE782", BadgeText = "BUZZ", Accent = "#FACC15", GradA = "#2A230A", Tooltip = "Voltage buzz" },
                new TextAnimationCardItem { Name = "Wind", Category = "Loop", IconGlyph = "\uE753", BadgeText = "SWAY", Accent = "#10B981", GradA = "#0B261D", Tooltip = "Wind sway" },

                // KINETIC Animations (16)
                new TextAnimationCardItem { Name = "Impact", Category = "Kinetic", IconGlyph = "\uE7E6", BadgeText = "IMPACT", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Heavy shake" },
                new TextAnimationCardItem { Name = "Punch", Category = "Kinetic", IconGlyph = "\uE7E6", BadgeText = "PUNCH", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Scale punch" },
                new TextAnimationCardItem { Name = "Stomp", Category = "Kinetic", IconGlyph = "\uE74B", BadgeText = "STOMP", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Stomp slam" },
                new TextAnimationCardItem { Name = "3D Tumble", Category = "Kinetic", IconGlyph = "\uE784", BadgeText = "3D", Accent = "#7B61FF", GradA = "#1B1634", Tooltip = "Multi tumble" },
                new TextAnimationCardItem { Name = "Strobe", Category = "Kinetic", IconGlyph = "\uE706", BadgeText = "FLASH", Accent = "#FACC15", GradA = "#2A240A", Tooltip = "Flash pop" },
                new TextAnimationCardItem { Name = "RGB Split", Category = "Kinetic", IconGlyph = "\uE782", BadgeText = "CHROMA", Accent = "#EC4899", GradA = "#2A0E20", Tooltip = "Chroma split" },
                new TextAnimationCardItem { Name = "Comic Pop", Category = "Kinetic", IconGlyph = "\uE896", BadgeText = "COMIC", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Comic pop" },
                new TextAnimationCardItem { Name = "Stamp", Category = "Kinetic", IconGlyph = "\uE74B", BadgeText = "STAMP", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Ink stamp" },
                new TextAnimationCardItem { Name = "Crawl", Category = "Kinetic", IconGlyph = "\uE74A", BadgeText = "CRAWL", Accent = "#FBBF24", GradA = "#2A200B", Tooltip = "Text crawl" },
                new TextAnimationCardItem { Name = "Neon Pulse", Category = "Kinetic", IconGlyph = "\uE781", BadgeText = "NEON 3D", Accent = "#00FF88", GradA = "#0A2417", Tooltip = "Synthwave pulse" },
                new TextAnimationCardItem { Name = "Blink", Category = "Kinetic", IconGlyph = "\uE706", BadgeText = "STROBE", Accent = "#F8FAFC", GradA = "#202530", Tooltip = "Shutter blink" },
                new TextAnimationCardItem { Name = "Speed Zoom", Category = "Kinetic", IconGlyph = "\uE71E", BadgeText = "ZOOM", Accent = "#38BDF8", GradA = "#102538", Tooltip = "Crash zoom" },
                new TextAnimationCardItem { Name = "Gravity", Category = "Kinetic", IconGlyph = "\uE74B", BadgeText = "GRAVITY", Accent = "#EF4444", GradA = "#2C0F14", Tooltip = "Gravity drop" },
                new TextAnimationCardItem { Name = "Vortex", Category = "Kinetic", IconGlyph = "\uE72C", BadgeText = "VORTEX", Accent = "#C084FC", GradA = "#221338", Tooltip = "Vortex spin" },
                new TextAnimationCardItem { Name = "Hyper Bounce", Category = "Kinetic", IconGlyph = "\uE896", BadgeText = "HYPER", Accent = "#F59E0B", GradA = "#2A1D0B", Tooltip = "Energy bounce" },
                new TextAnimationCardItem { Name = "Film Leader", Category = "Kinetic", IconGlyph = "\uE790", BadgeText = "LEADER", Accent = "#94A3B8", GradA = "#1C2028", Tooltip = "35mm countdown" }
            };

            // Shows the new catalog at once, using whatever category and search text are already
            // set.
            RefreshTextAnimationCards();
        }

        /// <summary>
        /// Recomputes the visible cards from the catalog using the active category, then the search
        /// text. It runs after every category change, search edit and catalog rebuild.
        /// </summary>
        private void RefreshTextAnimationCards()
        {
            // Returns before anything else when the host element is not available, so theme
            // notifications are skipped and _filteredTextAnimations keeps its previous contents.
            if (TextAnimationCardsHost == null) return;

            foreach (var item in _allTextAnimations)
            {
                // Theme notification goes to every card in the catalog, including cards the filter
                // is about to hide.
                item.NotifyThemeChanged();
            }

            // The "All" check is an exact, case-sensitive comparison, but matching against card
            // categories ignores case. A tag of "loop" therefore still selects the Loop cards.
            IEnumerable<TextAnimationCardItem> filtered = _textAnimActiveCategory == "All"
                ? _allTextAnimations
                : _allTextAnimations.Where(x => x.Category.Equals(_textAnimActiveCategory, StringComparison.OrdinalIgnoreCase));

            // Whitespace-only search text is treated as no search, so typing a single space does
            // not empty the list.
            if (!string.IsNullOrWhiteSpace(_textAnimSearchText))
            {
                // A card stays if the search text appears anywhere in its name, category, badge or
                // tooltip, ignoring case. For example, "in" keeps every In card through Category,
                // plus cards such as "Wind" and "Blink" through their names.
                filtered = filtered.Where(x =>
                    x.Name.Contains(_textAnimSearchText, StringComparison.OrdinalIgnoreCase) ||
                    x.Category.Contains(_textAnimSearchText, StringComparison.OrdinalIgnoreCase) ||
                    x.BadgeText.Contains(_textAnimSearchText, StringComparison.OrdinalIgnoreCase) ||
                    x.Tooltip.Contains(_textAnimSearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Materialising the query here fixes the result, so later edits to the category or
            // search fields cannot change what is already bound.
            _filteredTextAnimations = filtered.ToList();
            
            // Clear and rebind so the cards are refreshed
            TextAnimationCardsHost.ItemsSource = null;
            // The list is a plain List with no change notifications, so assigning a new instance
            // after clearing is what makes the host redraw.
            TextAnimationCardsHost.ItemsSource = _filteredTextAnimations;
        }

        /// <summary>
        /// The selected radio button's Tag becomes the active category. Senders that are not radio
        /// buttons, or whose Tag is not a string, are ignored and leave the filter unchanged.
        /// </summary>
        private void TextAnimCategory_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio && radio.Tag is string tag)
            {
                _textAnimActiveCategory = tag;
                RefreshTextAnimationCards();
            }
        }

        /// <summary>
        /// Every keystroke stores the full box text and refilters at once, with no delay between
        /// edits.
        /// </summary>
        private void TxtSearchTextAnim_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textbox)
            {
                _textAnimSearchText = textbox.Text;
                RefreshTextAnimationCards();
            }
        }

        /// <summary>
        /// Keeps the loop speed label in sync with the slider and writes the new speed to the
        /// loaded clip.
        /// </summary>
        private void SliderTextLoopSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TextLoopSpeedText != null)
            {
                // The label updates even while _isUpdatingUI is set, so programmatic slider moves
                // still show their value; for example, 2 displays as "2.0x".
                TextLoopSpeedText.Text = $"{e.NewValue:F1}x";
            }

            // UpdateActiveTextAnimControlsUI raises _isUpdatingUI while it sets this slider, so
            // that move stops here instead of rewriting the clip and raising ClipPropertyChanged.
            // With no loaded clip, only the label changes.
            if (_isUpdatingUI || _loadedClip == null) return;

            // Only _loadedClip is written here. Unlike the card and button handlers, this handler
            // does not fall back to the timeline selection.
            _loadedClip.TextLoopSpeed = e.NewValue;
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Applies the clicked card to a text clip, refreshes the panel, notifies listeners, starts
        /// a live preview and reports the result in the status message. The card comes from the
        /// clicked element's DataContext, so any element inside the card template can raise the
        /// click.
        /// </summary>
        private void TextAnimCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is TextAnimationCardItem card)
            {
                // The editor view is found by walking up from this panel. When it is absent, the
                // timeline is null and only _loadedClip can be the target.
                var editorView = FindParent<VideoEditorView>(this);
                var timeline = editorView?.TimelineTool?.InnerTimelineControl;

                // The clip already loaded in the panel takes priority over the timeline selection.
                TimelineClip? targetClip = _loadedClip ?? timeline?.SelectedClip;

                // Fallback sweep for active text clip under or at the playhead
                if (targetClip == null && timeline != null)
                {
                    // A text clip is one whose Track starts with "T" or that has IsAnimatedText
                    // set. The first such clip whose span includes the playhead is preferred, with
                    // both ends inclusive: a clip starting at 4 s with a 2 s duration matches
                    // playheads from 4 through 6. If none covers the playhead, the first text clip
                    // in list order is used.
                    targetClip = timeline.ClipsList.FirstOrDefault(c =>
                        ((c.Track.StartsWith("T") || c.IsAnimatedText) &&
                        timeline.PlayheadSeconds >= c.StartSeconds &&
                        timeline.PlayheadSeconds <= c.StartSeconds + c.DurationSeconds)) ??
                        timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("T") || c.IsAnimatedText);
                    
                    // A clip found by this search is also made the timeline selection and loaded
                    // into the panel, so the panel shows the clip the animation went to.
                    if (targetClip != null)
                    {
                        timeline.SelectedClip = targetClip;
                        LoadClipProperties(targetClip);
                    }
                }

                if (targetClip != null)
                {
                    // Apply animation to targetClip
                    if (card.Category == "In" || card.Category == "Kinetic")
                    {
                        // Kinetic cards are stored as the entrance type, the same as In cards, so
                        // applying one replaces any In animation already set.
                        targetClip.TransitionInType = card.Name;
                        // A default of 1 second is set only when the duration is zero or negative;
                        // an existing positive duration is kept.
                        if (targetClip.TransitionInDuration <= 0) targetClip.TransitionInDuration = 1.0;
                    }
                    else if (card.Category == "Out")
                    {
                        // An Out card fills only the exit slot, so an entrance or loop animation
                        // already on the clip stays in place.
                        targetClip.TransitionOutType = card.Name;
                        if (targetClip.TransitionOutDuration <= 0) targetClip.TransitionOutDuration = 1.0;
                    }
                    else if (card.Category == "Loop")
                    {
                        // Loop cards set the loop name. Speed defaults to 1.0 and intensity to
                        // 100.0 only when those values are zero or negative.
                        targetClip.TextLoopAnimation = card.Name;
                        if (targetClip.TextLoopSpeed <= 0) targetClip.TextLoopSpeed = 1.0;
                        if (targetClip.TextLoopIntensity <= 0) targetClip.TextLoopIntensity = 100.0;
                    }

                    // The panel is refreshed before listeners are notified. Its slider updates are
                    // guarded by _isUpdatingUI, so they do not raise a second clip change.
                    UpdateActiveTextAnimControlsUI(targetClip);
                    ClipPropertyChanged?.Invoke(this, targetClip);

                    if (editorView != null)
                    {
                        // The demo plays the clicked card's name, not the In, then Loop, then Out
                        // priority that the preview button and highlighting use.
                        editorView.PreviewArea?.PlayTextAnimationDemo(targetClip, card.Name);
                    }

                    // Cards whose Category matches none of the four branches still reach this
                    // point and report success, although no clip property was changed.
                    SetStatusMessage($"Applied '{card.Name}' text animation to '{targetClip.Name}'. Live preview playing.");
                }
                else
                {
                    SetStatusMessage($"Please select a text clip on the timeline first to apply '{card.Name}'.");
                }
            }
        }

        /// <summary>
        /// Sets the entrance, exit and loop animation names to "None" on the target clip.
        /// Durations, loop speed and intensity are left unchanged, so applying a new card later
        /// keeps those earlier values.
        /// </summary>
        private void BtnResetTextAnim_Click(object sender, RoutedEventArgs e)
        {
            var editorView = FindParent<VideoEditorView>(this);
            var timeline = editorView?.TimelineTool?.InnerTimelineControl;

            // No playhead search happens here; with neither a loaded clip nor a timeline
            // selection, the button does nothing and shows no status message.
            TimelineClip? targetClip = _loadedClip ?? timeline?.SelectedClip;
            if (targetClip != null)
            {
                targetClip.TransitionInType = "None";
                targetClip.TransitionOutType = "None";
                targetClip.TextLoopAnimation = "None";

                UpdateActiveTextAnimControlsUI(targetClip);
                ClipPropertyChanged?.Invoke(this, targetClip);

                if (editorView != null)
                {
                    // Instead of playing a demo, the overlay is redrawn at the playhead, or at the
                    // clip's start when there is no timeline, so the preview shows the text
                    // without animation.
                    editorView.PreviewArea?.SetTextOverlay(targetClip, timeline?.PlayheadSeconds ?? targetClip.StartSeconds);
                }

                SetStatusMessage("Text animations reset to None.");
            }
        }

        /// <summary>
        /// Replays the clip's current animation in the preview area, choosing the entrance first,
        /// then the loop, then the exit. It shows a status message only when no clip can be found.
        /// </summary>
        private void BtnPreviewTextAnim_Click(object sender, RoutedEventArgs e)
        {
            var editorView = FindParent<VideoEditorView>(this);
            var timeline = editorView?.TimelineTool?.InnerTimelineControl;
            TimelineClip? targetClip = _loadedClip ?? timeline?.SelectedClip;

            if (targetClip != null)
            {
                // Null, empty and "None" all count as unset at each step. For example, entrance
                // "None" with loop "Wave" plays "Wave". When all three are unset, "Fade In" is
                // played as a demo even though the clip has no animation.
                string activeAnim = targetClip.TransitionInType != "None" && !string.IsNullOrEmpty(targetClip.TransitionInType) 
                    ? targetClip.TransitionInType 
                    : (targetClip.TextLoopAnimation != "None" && !string.IsNullOrEmpty(targetClip.TextLoopAnimation) 
                        ? targetClip.TextLoopAnimation 
                        : (targetClip.TransitionOutType != "None" && !string.IsNullOrEmpty(targetClip.TransitionOutType) 
                            ? targetClip.TransitionOutType : "Fade In"));

                if (editorView != null)
                {
                    editorView.PreviewArea?.PlayTextAnimationDemo(targetClip, activeAnim);
                }
            }
            else
            {
                SetStatusMessage("Select a text clip on the timeline to preview animation.");
            }
        }

        /// <summary>
        /// Mirrors a clip's animation state into the panel: the info label, card highlights and
        /// both sliders. Passing null clears the label and highlights and leaves the sliders as
        /// they are.
        /// </summary>
        public void UpdateActiveTextAnimControlsUI(TimelineClip? clip)
        {
            if (clip == null)
            {
                if (TxtActiveTextAnimInfo != null)
                {
                    TxtActiveTextAnimInfo.Text = "Active Animation: None";
                }
                if (_allTextAnimations != null)
                {
                    foreach (var a in _allTextAnimations) a.IsActive = false;
                }
                return;
            }

            // Determine active animation priority (In -> Loop -> Out)
            string active = "None";
            // Uses the same priority as the preview button, entrance, then loop, then exit, so the
            // label and highlight name the animation that preview would play.
            if (!string.IsNullOrEmpty(clip.TransitionInType) && clip.TransitionInType != "None")
                active = clip.TransitionInType!;
            else if (!string.IsNullOrEmpty(clip.TextLoopAnimation) && clip.TextLoopAnimation != "None")
                active = clip.TextLoopAnimation!;
            else if (!string.IsNullOrEmpty(clip.TransitionOutType) && clip.TransitionOutType != "None")
                active = clip.TransitionOutType!;

            if (TxtActiveTextAnimInfo != null)
            {
                TxtActiveTextAnimInfo.Text = active == "None" ? "Active Animation: None" : $"Active Animation: {active}";
            }

            if (_allTextAnimations != null)
            {
                foreach (var a in _allTextAnimations)
                {
                    // Matching is by name and ignores case, so a name that exists in both In and
                    // Out highlights both cards. For example, an entrance of "Fade Up" also lights
                    // the Out "Fade Up" card. When no animation is set, no card is named "None",
                    // so every card is cleared.
                    a.IsActive = a.Name.Equals(active, StringComparison.OrdinalIgnoreCase);
                }
            }

            // The flag stays raised for both slider assignments so that their ValueChanged
            // handlers see it and do not write back to the clip.
            _isUpdatingUI = true;
            if (AnimSpeedSlider != null)
            {
                // This slider shows a duration in seconds: the entrance duration if positive,
                // otherwise the exit duration, otherwise 1. For example, entrance 0 and exit 2.5
                // give 2.5, shown as "2.5s".
                double durationValue = clip.TransitionInDuration > 0 ? clip.TransitionInDuration : (clip.TransitionOutDuration > 0 ? clip.TransitionOutDuration : 1.0);
                AnimSpeedSlider.Value = durationValue;
                if (AnimSpeedText != null)
                {
                    AnimSpeedText.Text = $"{durationValue:F1}s";
                }
            }

            if (SliderTextLoopSpeed != null)
            {
                // A zero or negative stored speed shows as 1.0 here, but the clip itself keeps its
                // stored value.
                double loopSpeedValue = clip.TextLoopSpeed > 0 ? clip.TextLoopSpeed : 1.0;
                SliderTextLoopSpeed.Value = loopSpeedValue;
                if (TextLoopSpeedText != null)
                {
                    TextLoopSpeedText.Text = $"{loopSpeedValue:F1}x";
                }
            }
            // The flag is cleared only after both sliders are set. Until then, user-driven slider
            // changes would also be ignored.
            _isUpdatingUI = false;
        }
    }
}
