/*
 * Builds, filters and applies the effect and transition cards shown in the properties panel. The
 * effect list is fixed in code, and the transition list is derived from TransitionCatalog.All.
 * Each list lives in an _all field, and a Refresh method narrows it by the active category and the
 * search text into a _filtered list, which it rebinds to its host control. Category radio buttons
 * and search boxes only update those filter fields and then call the refresh. Clicking a card
 * picks a target clip (loaded clip, timeline selection, clip under the playhead, or the first clip
 * on a matching track), edits it, drives the preview and then starts a drag that carries the card
 * name. The duration slider and the preview and remove buttons edit the same clip's in/out
 * transition fields and resync the info text through UpdateActiveTransitionControlsUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PeltaTix.Views;

public partial class PropertiesPanelControl
{
    /// <summary>
    /// Master effect list, replaced wholesale by PopulateEffects; _filteredEffects holds the subset
    /// currently bound to EffectsCardsHost.
    /// </summary>
    private List<EffectCardItem> _allEffects = new List<EffectCardItem>();
    private List<EffectCardItem> _filteredEffects = new List<EffectCardItem>();
    /// <summary>
    /// Empty or whitespace means no text filter is applied.
    /// </summary>
    private string _fxSearchText = "";
    /// <summary>
    /// "All" is a sentinel that skips the category filter entirely; any other value must equal a
    /// card Category, ignoring case.
    /// </summary>
    private string _fxActiveCategory = "All";
    /// <summary>
    /// Master transition list, rebuilt from TransitionCatalog.All by PopulateTransitions;
    /// _filteredTransitions is the bound subset.
    /// </summary>
    private List<TransitionCardItem> _allTransitions = new List<TransitionCardItem>();
    private List<TransitionCardItem> _filteredTransitions = new List<TransitionCardItem>();
    private string _transSearchText = "";
    /// <summary>
    /// Compared case-insensitively against the category strings that PopulateTransitions assigns,
    /// such as "Zoom" or "Spin".
    /// </summary>
    private string _transActiveCategory = "All";

    /// <summary>
    /// Replaces the effect list with 24 fixed entries and rebinds. Every entry has Category "All",
    /// so a category other than "All" matches none of them. Name is the string later passed to
    /// ApplyEffectToClip and placed in drag data, so renaming an entry changes what the timeline
    /// receives.
    /// </summary>
    private void PopulateEffects()
    {
        _allEffects = new List<EffectCardItem>
        {
            new() { Name = "Teal Orange", Category = "All", IconGlyph = "\uE790", BadgeText = "TEAL", GradA = "#0B253A", GradB = "#2C1B10", Accent = "#F59E0B", Tooltip = "Warm teal" },
            new() { Name = "Film Noir", Category = "All", IconGlyph = "\uE7B3", BadgeText = "NOIR", GradA = "#1A1A1A", GradB = "#050505", Accent = "#94A3B8", Tooltip = "Contrast B&W" },
            new() { Name = "RGB Glitch", Category = "All", IconGlyph = "\uE782", BadgeText = "GLITCH", GradA = "#2E0818", GradB = "#091B24", Accent = "#00F0FF", Tooltip = "RGB glitch" },
            new() { Name = "VHS Tape", Category = "All", IconGlyph = "\uE782", BadgeText = "VHS", GradA = "#121A30", GradB = "#080C17", Accent = "#60A5FA", Tooltip = "Tape noise" },
            new() { Name = "Scanlines", Category = "All", IconGlyph = "\uE7F4", BadgeText = "CRT", GradA = "#0D2214", GradB = "#051109", Accent = "#22C55E", Tooltip = "CRT scanlines" },
            new() { Name = "Thermal", Category = "All", IconGlyph = "\uE782", BadgeText = "HEAT", GradA = "#351400", GradB = "#0C1236", Accent = "#F97316", Tooltip = "Heat vision" },
            new() { Name = "Lens Blur", Category = "All", IconGlyph = "\uE786", BadgeText = "BLUR", GradA = "#1A2238", GradB = "#0B101D", Accent = "#818CF8", Tooltip = "Lens blur" },
            new() { Name = "Zoom Blur", Category = "All", IconGlyph = "\uE895", BadgeText = "ZOOM", GradA = "#251433", GradB = "#100817", Accent = "#A855F7", Tooltip = "Zoom blur" },
            new() { Name = "Motion Blur", Category = "All", IconGlyph = "\uE72A", BadgeText = "MOTION", GradA = "#0A2628", GradB = "#031213", Accent = "#14B8A6", Tooltip = "Motion blur" },
            new() { Name = "Glow Bloom", Category = "All", IconGlyph = "\uE706", BadgeText = "BLOOM", GradA = "#32142E", GradB = "#180816", Accent = "#F472B6", Tooltip = "Ethereal glow" },
            new() { Name = "Mirror", Category = "All", IconGlyph = "\uE895", BadgeText = "MIRROR", GradA = "#0F2830", GradB = "#061318", Accent = "#06B6D4", Tooltip = "Mirror flip" },
            new() { Name = "Pixelate", Category = "All", IconGlyph = "\uE7B3", BadgeText = "PIXEL", GradA = "#2B1630", GradB = "#130917", Accent = "#D946EF", Tooltip = "Mosaic blocks" },
            new() { Name = "Fisheye", Category = "All", IconGlyph = "\uE786", BadgeText = "OPTIC", GradA = "#142533", GradB = "#08111A", Accent = "#0EA5E9", Tooltip = "Action lens" },
            new() { Name = "Camera Shake", Category = "All", IconGlyph = "\uE782", BadgeText = "SHAKE", GradA = "#331010", GradB = "#170404", Accent = "#EF4444", Tooltip = "Camera jitter" },
            new() { Name = "Vintage 8mm", Category = "All", IconGlyph = "\uE790", BadgeText = "8MM", GradA = "#2D1808", GradB = "#140A03", Accent = "#F97316", Tooltip = "Celluloid film" },
            new() { Name = "Neon Edges", Category = "All", IconGlyph = "\uE782", BadgeText = "NEON", GradA = "#2F0829", GradB = "#150312", Accent = "#EC4899", Tooltip = "Glowing edges" },
            new() { Name = "Pop Art", Category = "All", IconGlyph = "\uE790", BadgeText = "ART", GradA = "#300E1C", GradB = "#17050C", Accent = "#FB7185", Tooltip = "Comic art" },
            new() { Name = "Negative", Category = "All", IconGlyph = "\uE790", BadgeText = "INVERT", GradA = "#2E0A16", GradB = "#120308", Accent = "#F43F5E", Tooltip = "Invert color" },
            new() { Name = "Vignette", Category = "All", IconGlyph = "\uE781", BadgeText = "SHADE", GradA = "#1A1820", GradB = "#08070A", Accent = "#8B5CF6", Tooltip = "Edge shadow" },
            new() { Name = "Cyber Neon", Category = "All", IconGlyph = "\uE782", BadgeText = "CYBER", GradA = "#1A0B2E", GradB = "#041B26", Accent = "#EC4899", Tooltip = "Cyber neon" },
            new() { Name = "HDR Sharpen", Category = "All", IconGlyph = "\uE781", BadgeText = "CLARITY", GradA = "#141E28", GradB = "#080E14", Accent = "#38BDF8", Tooltip = "Crisp detail" },
            new() { Name = "Golden Sunset", Category = "All", IconGlyph = "\uE706", BadgeText = "WARM", GradA = "#3A2000", GradB = "#1A0E00", Accent = "#FBBF24", Tooltip = "Golden light" },
            new() { Name = "Cold Arctic", Category = "All", IconGlyph = "\uE781", BadgeText = "FROST", GradA = "#081E2E", GradB = "#030E17", Accent = "#06B6D4", Tooltip = "Steel blue" },
            new() { Name = "Prism Flare", Category = "All", IconGlyph = "\uE781", BadgeText = "PRISM", GradA = "#2E1533", GradB = "#0F1A30", Accent = "#A855F7", Tooltip = "Light flare" }
        };
        // Safe to call before the host exists, because the refresh returns early in that case.
        RefreshEffectCards();
    }

    /// <summary>
    /// Filters by category first and then by search text. The search matches Name, Category or
    /// BadgeText, ignoring case. For example, "blur" keeps Lens Blur, Zoom Blur and Motion Blur.
    /// Note that a search such as "al" matches every effect through the "All" category.
    /// </summary>
    private void RefreshEffectCards()
    {
        // The host can still be null when this runs before the named element is available, for
        // example from an early Checked event.
        if (EffectsCardsHost == null) return;
        // Raised on every item, not only on visible ones, so cards that are filtered out now are
        // current when they reappear.
        foreach (var item in _allEffects) item.NotifyThemeChanged();
        IEnumerable<EffectCardItem> filtered = _fxActiveCategory == "All"
            ? _allEffects
            : _allEffects.Where(x => x.Category.Equals(_fxActiveCategory, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(_fxSearchText))
            filtered = filtered.Where(x => x.Name.Contains(_fxSearchText, StringComparison.OrdinalIgnoreCase)
                                        || x.Category.Contains(_fxSearchText, StringComparison.OrdinalIgnoreCase)
                                        || x.BadgeText.Contains(_fxSearchText, StringComparison.OrdinalIgnoreCase));

        // Materialised because the lambdas read the filter fields directly; a deferred query would
        // re-evaluate against later search text.
        _filteredEffects = filtered.ToList();
        // Clearing first forces the host to rebind from scratch, even if the same reference were
        // assigned.
        EffectsCardsHost.ItemsSource = null;
        EffectsCardsHost.ItemsSource = _filteredEffects;
    }

    /// <summary>
    /// Ignores senders that are not RadioButtons or whose Tag is not a string. The card width is
    /// updated at once and again at Loaded priority, after layout has processed the new items. The
    /// value 320 is used while ActualWidth is still 0, as it is before the control is measured.
    /// </summary>
    private void FxCategory_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string cat)
        {
            _fxActiveCategory = cat;
            RefreshEffectCards();
            UpdateResponsiveCardWidth(ActualWidth > 0 ? ActualWidth : 320);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => UpdateResponsiveCardWidth(ActualWidth > 0 ? ActualWidth : 320)));
        }
    }

    /// <summary>
    /// Filters on every keystroke; the raw text is stored and whitespace-only text counts as empty
    /// in the refresh.
    /// </summary>
    private void TxtSearchEffects_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            _fxSearchText = tb.Text;
            RefreshEffectCards();
        }
    }

    /// <summary>
    /// Applies the clicked effect to a target clip, updates the preview, then always begins a drag
    /// with the effect name, even when no clip was found. DoDragDrop blocks until the drag ends, so
    /// it stays the last step.
    /// </summary>
    private void EffectCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el)
        {
            if (el.DataContext is EffectCardItem item)
            {
                // Null when the panel is not inside a VideoEditorView; the null-conditional chain
                // then leaves timeline null too.
                var videoEditor = FindParent<VideoEditorView>(this);
                var timeline = videoEditor?.TimelineTool?.InnerTimelineControl;
                
                // A clip loaded into the panel takes priority over the timeline's current
                // selection.
                var targetClip = _loadedClip ?? timeline?.SelectedClip;
                if (targetClip == null && timeline != null)
                {
                    // Fallback for video-effect targets considers only tracks starting with "V" or
                    // "P". It takes the first clip whose span contains the playhead, with both
                    // ends inclusive, and otherwise the first such clip anywhere. For example,
                    // playhead 5.0 matches a clip at 3.0 lasting 2.0.
                    targetClip = timeline.ClipsList.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P")) && (timeline.PlayheadSeconds >= c.StartSeconds) && (timeline.PlayheadSeconds <= c.StartSeconds + c.DurationSeconds)) ?? timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P"));
                    if (targetClip != null)
                    {
                        // The auto-picked clip is selected and loaded so the panel shows the clip
                        // that is about to change.
                        timeline.SelectedClip = targetClip;
                        LoadClipProperties(targetClip);
                    }
                }

                if (targetClip != null)
                {
                    timeline?.ApplyEffectToClip(targetClip, item.Name, true);
                    // The effect window is capped at 10 seconds: a 4 s clip gets 4, and a 25 s
                    // clip gets 10.
                    double applyDur = Math.Min(10.0, targetClip.DurationSeconds);
                    targetClip.EffectDuration = applyDur;

                    if (timeline != null)
                    {
                        // The playhead moves only if it lies outside [start, start + applyDur].
                        // For example, start 2, duration 4 and playhead 7 moves the playhead to 2,
                        // so the effect is visible.
                        if (timeline.PlayheadSeconds < targetClip.StartSeconds || timeline.PlayheadSeconds > targetClip.StartSeconds + applyDur)
                        {
                            timeline.SetPlayheadSeconds(targetClip.StartSeconds);
                        }
                    }

                    if (videoEditor != null)
                    {
                        // Uses the playhead time, or the clip start when there is no timeline.
                        videoEditor.PreviewArea?.ApplyClipFilters(targetClip, timeline?.PlayheadSeconds ?? targetClip.StartSeconds);
                    }
                    // Order matters: filters are applied first, then a forced render, then a
                    // live-preview update at the playhead, then the effect animation.
                    videoEditor?.PreviewArea?.ForceRefreshRender();
                    videoEditor?.UpdateLivePreviewAtPlayhead();
                    videoEditor?.PreviewArea?.PlayEffectLiveAnimation(targetClip, item.Name);
                    SetStatusMessage($"Effect '{item.Name}' applied to '{targetClip.Name}' (10.0s). Live preview active in player.");
                }
                else
                {
                    SetStatusMessage("Please select a clip on the timeline first to apply '" + item.Name + "'.");
                }

                // Drop targets must use the same "VideoEditorEffect" format string to read the
                // name.
                DataObject dragData = new DataObject("VideoEditorEffect", item.Name);
                DragDrop.DoDragDrop(el, dragData, DragDropEffects.Copy);
            }
        }
    }

    /// <summary>
    /// Applies an effect by name without a card or drag. It does nothing when there is no timeline.
    /// Its selection order differs from the click handler: timeline selection first, then
    /// _loadedClip, and its fallback also accepts tracks starting with "T". The chosen clip is
    /// always reselected and reloaded. The playhead is not moved.
    /// </summary>
    private void ApplyEffectToSelectedClip(string effectName)
    {
        var videoEditor = FindParent<VideoEditorView>(this);
        var timeline = videoEditor?.TimelineTool?.InnerTimelineControl;
        if (timeline != null)
        {
            var selected = timeline.SelectedClip ?? _loadedClip ?? timeline.ClipsList.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P") || c.Track.StartsWith("T")) && (timeline.PlayheadSeconds >= c.StartSeconds) && (timeline.PlayheadSeconds <= c.StartSeconds + c.DurationSeconds))
                               ?? timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P") || c.Track.StartsWith("T"));
            if (selected != null)
            {
                timeline.SelectedClip = selected;
                LoadClipProperties(selected);
                timeline.ApplyEffectToClip(selected, effectName, true);
                // Same 10-second cap as the click handler: min(10, clip duration).
                selected.EffectDuration = Math.Min(10.0, selected.DurationSeconds);
                
                if (videoEditor != null)
                {
                    videoEditor.PreviewArea?.ApplyClipFilters(selected, timeline.PlayheadSeconds);
                }
                videoEditor?.PreviewArea?.ForceRefreshRender();
                videoEditor?.PreviewArea?.PlayEffectLiveAnimation(selected, effectName);
                SetStatusMessage($"Applied effect '{effectName}' to clip '{selected.Name}' (10.0s).");
            }
            else
            {
                SetStatusMessage("Please select a clip on the timeline first to apply '" + effectName + "'.");
            }
        }
    }

    /// <summary>
    /// Builds one card per catalog entry. Each family sets the category, colours and glyph, and
    /// keyword tests on the lowercased name choose the badge. In each ternary chain the first match
    /// wins, so a dissolve name containing both "black" and "fast" gets "DIP". Category strings set
    /// here are what the category radio Tags must match.
    /// </summary>
    private void PopulateTransitions()
    {
        _allTransitions = new List<TransitionCardItem>();
        foreach (var def in TransitionCatalog.All)
        {
            // Defaults remain when a family has no case below, because the switch has no default
            // branch.
            string category = "Dissolve";
            string badge = "FADE";
            string accent = "#00D4FF";
            string gradB = "#102436";
            string glyph = "\uE895";

            // Category by family
            switch (def.Family)
            {
                case TransitionFamily.Dissolve:
                    category = "Dissolve";
                    // Checks run in order: black, white, desaturate, fast, slow; names with none
                    // of these get "DISSOLVE".
                    badge = def.Name.ToLowerInvariant().Contains("black") ? "DIP" : def.Name.ToLowerInvariant().Contains("white") ? "FLASH" : def.Name.ToLowerInvariant().Contains("desaturate") ? "FILM" : def.Name.ToLowerInvariant().Contains("fast") ? "SNAP" : def.Name.ToLowerInvariant().Contains("slow") ? "LINGER" : "DISSOLVE";
                    accent = "#00D4FF"; gradB = "#102436"; glyph = "\uE895";
                    break;
                case TransitionFamily.Wipe:
                    category = "Wipe";
                    badge = def.Name.ToLowerInvariant().Contains("clock") || def.Name.ToLowerInvariant().Contains("radial") ? "RADIAL" : def.Name.ToLowerInvariant().Contains("corner") ? "CORNER" : def.Name.ToLowerInvariant().Contains("feather") ? "SOFT" : "WIPE";
                    accent = "#38BDF8"; gradB = "#102538";
                    // Direction comes from substring tests in the order left, right, up, down. Any
                    // name containing "up" inside another word also gets the up glyph, and names
                    // with no direction use the same glyph as "right".
                    glyph = def.Name.ToLowerInvariant().Contains("left") ? "\uE72B" : def.Name.ToLowerInvariant().Contains("right") ? "\uE72A" : def.Name.ToLowerInvariant().Contains("up") ? "\uE74A" : def.Name.ToLowerInvariant().Contains("down") ? "\uE74B" : "\uE72A";
                    break;
                case TransitionFamily.Motion:
                    category = "Motion";
                    var hm = def.Name.ToLowerInvariant();
                    // "overshoot" is shown as "ELASTIC"; names without a listed keyword fall back
                    // to "SLIDE".
                    badge = hm.Contains("whip") ? "WHIP" : hm.Contains("drift") ? "DRIFT" : hm.Contains("bounce") ? "BOUNCE" : hm.Contains("overshoot") ? "ELASTIC" : hm.Contains("launch") ? "LAUNCH" : hm.Contains("cover") ? "COVER" : hm.Contains("reveal") ? "REVEAL" : hm.Contains("parallax") ? "PARALLAX" : "SLIDE";
                    accent = "#7B61FF"; gradB = "#1B1634";
                    glyph = hm.Contains("left") ? "\uE72B" : hm.Contains("right") ? "\uE72A" : hm.Contains("up") ? "\uE74A" : hm.Contains("down") ? "\uE74B" : "\uE895";
                    break;
                case TransitionFamily.Scale:
                    // Scale transitions are listed under "Zoom", so filtering must use that
                    // string, not the family name.
                    category = "Zoom";
                    var z = def.Name.ToLowerInvariant();
                    badge = z.Contains("push") ? "PUSH" : z.Contains("pull") ? "PULL" : z.Contains("snap") ? "SNAP" : z.Contains("elastic") ? "POPOUT" : z.Contains("squeeze") ? "SQUEEZE" : z.Contains("dolly") ? "DOLLY" : z.Contains("slam") ? "SLAM" : "ZOOM";
                    accent = "#06B6D4"; gradB = "#0E252E";
                    // Pull and dolly names share one glyph, and every other zoom uses the other.
                    glyph = z.Contains("pull") || z.Contains("dolly") ? "\uE71F" : "\uE71E";
                    break;
                case TransitionFamily.Rotate:
                    category = "Spin";
                    var r = def.Name.ToLowerInvariant();
                    // "counter" is tested first, so a counter-rotating name reads "CCW" before the
                    // roll, flip or swirl tests are reached.
                    badge = r.Contains("counter") ? "CCW" : r.Contains("tilt") ? "TILT" : r.Contains("roll") ? "ROLL" : r.Contains("flip") ? "FLIP" : r.Contains("whirlpool") ? "VORTEX" : r.Contains("swirl") ? "SWIRL" : r.Contains("coin") ? "3D COIN" : "SPIN";
                    accent = "#A78BFA"; gradB = "#1F1836"; glyph = "\uE7AD";
                    break;
                case TransitionFamily.Iris:
                    category = "Iris";
                    var ir = def.Name.ToLowerInvariant();
                    // "barn" or "doors" both give "BARN"; "close" is checked before "crop".
                    badge = ir.Contains("close") ? "CLOSE" : ir.Contains("crop") ? "CROP" : ir.Contains("barn") || ir.Contains("doors") ? "BARN" : ir.Contains("curtain") ? "CURTAIN" : ir.Contains("shutter") ? "SHUTTER" : ir.Contains("gate") ? "GATE" : "IRIS";
                    accent = "#6366F1"; gradB = "#161A36";
                    // The crop glyph takes precedence; doors, curtain, shutter and gate share a
                    // second glyph; all other iris names use a third.
                    glyph = ir.Contains("crop") ? "\uE7C3" : ir.Contains("doors") || ir.Contains("curtain") || ir.Contains("shutter") || ir.Contains("gate") ? "\uE8F1" : "\uEA3B";
                    break;
                case TransitionFamily.Slice:
                    category = "Slice";
                    var sl = def.Name.ToLowerInvariant();
                    // "wind" and "gust" both give "WIND" and share the glyph chosen below.
                    badge = sl.Contains("wind") || sl.Contains("gust") ? "WIND" : sl.Contains("blinds") ? "BLINDS" : "SLICE";
                    accent = "#2DD4BF"; gradB = "#102826";
                    glyph = sl.Contains("wind") || sl.Contains("gust") ? "\uE728" : "\uE80A";
                    break;
                case TransitionFamily.Stylised:
                    category = "Stylised";
                    var sty = def.Name.ToLowerInvariant();
                    // Keyword groups are tested in order: pixel, blur or defocus, glitch, leak or
                    // flare, shake or earthquake, scanline or crt, chromatic. Anything else gets
                    // "FX".
                    badge = sty.Contains("pixel") ? "PIXEL" : sty.Contains("defocus") || sty.Contains("blur") ? "BLUR" : sty.Contains("glitch") ? "GLITCH" : sty.Contains("leak") || sty.Contains("flare") ? "FLARE" : sty.Contains("shake") || sty.Contains("earthquake") ? "SHAKE" : sty.Contains("scanline") || sty.Contains("crt") ? "CRT" : sty.Contains("chromatic") ? "PRISM" : "FX";
                    accent = "#818CF8"; gradB = "#1C1838";
                    glyph = sty.Contains("glitch") || sty.Contains("scanline") || sty.Contains("crt") ? "\uE782" : sty.Contains("blur") || sty.Contains("defocus") ? "\uE790" : sty.Contains("leak") || sty.Contains("flare") ? "\uE706" : sty.Contains("shake") || sty.Contains("earthquake") ? "\uE8EB" : "\uE781";
                    break;
            }

            // The family colour held in gradB goes to the card's GradA, while GradB is the same
            // fixed value for every transition.
            _allTransitions.Add(new TransitionCardItem
            {
                Name = def.Name,
                Category = category,
                IconGlyph = glyph,
                BadgeText = badge,
                GradA = gradB,
                GradB = "#0A0E14",
                Accent = accent,
                Tooltip = $"{def.Name} ({category})  ·  {def.Description}"
            });
        }
        // Rebinds immediately so the host reflects the rebuilt catalog and the current filters.
        RefreshTransitionCards();
    }

    /// <summary>
    /// Filters exactly like RefreshEffectCards, then marks as active the cards whose name equals
    /// the loaded clip's in or out transition type, ignoring case. Only the filtered items are
    /// updated, so hidden cards keep their previous IsActive value. It ends by resyncing the info
    /// text and the slider.
    /// </summary>
    private void RefreshTransitionCards()
    {
        if (TransitionsCardsHost == null) return;
        foreach (var item in _allTransitions) item.NotifyThemeChanged();
        // Uses only _loadedClip, not the timeline selection; with no loaded clip both are empty
        // and no card is active.
        string inType = _loadedClip?.TransitionInType ?? "";
        string outType = _loadedClip?.TransitionOutType ?? "";

        IEnumerable<TransitionCardItem> filtered = _transActiveCategory == "All"
            ? _allTransitions
            : _allTransitions.Where(x => x.Category.Equals(_transActiveCategory, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(_transSearchText))
            filtered = filtered.Where(x => x.Name.Contains(_transSearchText, StringComparison.OrdinalIgnoreCase)
                                        || x.Category.Contains(_transSearchText, StringComparison.OrdinalIgnoreCase)
                                        || x.BadgeText.Contains(_transSearchText, StringComparison.OrdinalIgnoreCase));

        // Materialised for the same reason as the effect list: the filter lambdas read fields that
        // change later.
        _filteredTransitions = filtered.ToList();
        
        // Update active states
        foreach (var item in _filteredTransitions)
        {
            item.IsActive = (!string.IsNullOrEmpty(inType) && inType.Equals(item.Name, StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(outType) && outType.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
        }

        TransitionsCardsHost.ItemsSource = null;
        TransitionsCardsHost.ItemsSource = _filteredTransitions;
        
        // Keeps the info text and slider in step with whatever clip the cards were just compared
        // against.
        UpdateActiveTransitionControlsUI();
    }

    /// <summary>
    /// Writes a summary of the loaded clip's transitions and moves the slider to the matching
    /// duration. An empty type or "None" counts as no transition. When both ends are set, the in
    /// duration drives the slider. Returns early while the info TextBlock does not exist.
    /// </summary>
    public void UpdateActiveTransitionControlsUI()
    {
        if (TxtActiveTransitionInfo == null) return;

        if (_loadedClip != null)
        {
            string? inType = !string.IsNullOrEmpty(_loadedClip.TransitionInType) && _loadedClip.TransitionInType != "None" ? _loadedClip.TransitionInType : null;
            string? outType = !string.IsNullOrEmpty(_loadedClip.TransitionOutType) && _loadedClip.TransitionOutType != "None" ? _loadedClip.TransitionOutType : null;
            
            if (inType != null && outType != null)
            {
                // Example: In "Cross Dissolve" at 0.5 and Out "Wipe Left" at 1.0 gives "In: Cross
                // Dissolve (0.5s) | Out: Wipe Left (1.0s)".
                TxtActiveTransitionInfo.Text = $"In: {inType} ({_loadedClip.TransitionInDuration:F1}s) | Out: {outType} ({_loadedClip.TransitionOutDuration:F1}s)";
                if (SliderTransitionDuration != null)
                {
                    // The previous flag value is saved and restored rather than reset to false, so
                    // a caller that already set the guard keeps it after this returns.
                    bool wasUpdatingUI = _isUpdatingUI;
                    _isUpdatingUI = true;
                    // With the guard set, SliderTransitionDuration_ValueChanged returns at once
                    // and does not write this value back into the clip.
                    try { SliderTransitionDuration.Value = _loadedClip.TransitionInDuration; }
                    finally { _isUpdatingUI = wasUpdatingUI; }
                }
                if (TxtTransitionDurationValue != null) TxtTransitionDurationValue.Text = $"{_loadedClip.TransitionInDuration:F1}s";
            }
            else if (inType != null)
            {
                TxtActiveTransitionInfo.Text = $"Active In: {inType} ({_loadedClip.TransitionInDuration:F1}s)";
                if (SliderTransitionDuration != null) SliderTransitionDuration.Value = _loadedClip.TransitionInDuration;
                if (TxtTransitionDurationValue != null) TxtTransitionDurationValue.Text = $"{_loadedClip.TransitionInDuration:F1}s";
            }
            else if (outType != null)
            {
                TxtActiveTransitionInfo.Text = $"Active Out: {outType} ({_loadedClip.TransitionOutDuration:F1}s)";
                if (SliderTransitionDuration != null) SliderTransitionDuration.Value = _loadedClip.TransitionOutDuration;
                if (TxtTransitionDurationValue != null) TxtTransitionDurationValue.Text = $"{_loadedClip.TransitionOutDuration:F1}s";
            }
            else
            {
                // No transition on either end; the clip name is shown so the user can see which
                // clip is being described.
                TxtActiveTransitionInfo.Text = "Active Transition: None (" + _loadedClip.Name + ")";
            }
        }
        else
        {
            TxtActiveTransitionInfo.Text = "Active Transition: None (Select clip)";
        }
    }

    /// <summary>
    /// Writes the slider value to every end of the target clip that has a real transition, so both
    /// ends get the same duration when both are set. It returns immediately while _isUpdatingUI is
    /// set, which stops programmatic slider moves from looping back into the clip.
    /// </summary>
    private void SliderTransitionDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingUI) return;
        if (TxtTransitionDurationValue != null) TxtTransitionDurationValue.Text = $"{e.NewValue:F1}s";

        var videoEditor = FindParent<VideoEditorView>(this);
        var timeline = videoEditor?.TimelineTool?.InnerTimelineControl;
        // Same target order as the card handlers, without the playhead fallback.
        var targetClip = _loadedClip ?? timeline?.SelectedClip;

        if (targetClip != null)
        {
            // Raised ahead of the property edits, in the same order the remove and apply handlers
            // use.
            timeline?.RaiseTimelineChanged();
            if (!string.IsNullOrEmpty(targetClip.TransitionInType) && targetClip.TransitionInType != "None")
                targetClip.TransitionInDuration = e.NewValue;
            if (!string.IsNullOrEmpty(targetClip.TransitionOutType) && targetClip.TransitionOutType != "None")
                targetClip.TransitionOutDuration = e.NewValue;
            
            timeline?.RedrawClips();
            // Refreshes the summary text; in the two-transition case this also re-sets the slider
            // under the guard.
            UpdateActiveTransitionControlsUI();
        }
    }

    /// <summary>
    /// Plays the in transition if there is one, otherwise the out transition. If neither is set it
    /// plays "Cross Dissolve", so the button always shows an animation for a selected clip.
    /// </summary>
    private void BtnPreviewActiveTransition_Click(object sender, RoutedEventArgs e)
    {
        var videoEditor = FindParent<VideoEditorView>(this);
        var timeline = videoEditor?.TimelineTool?.InnerTimelineControl;
        var targetClip = _loadedClip ?? timeline?.SelectedClip;

        if (targetClip != null)
        {
            string transName = !string.IsNullOrEmpty(targetClip.TransitionInType) && targetClip.TransitionInType != "None" 
                ? targetClip.TransitionInType 
                : (!string.IsNullOrEmpty(targetClip.TransitionOutType) && targetClip.TransitionOutType != "None" ? targetClip.TransitionOutType : "Cross Dissolve");
            
            videoEditor?.PreviewArea?.PlayTransitionLiveAnimation(targetClip, transName);
            SetStatusMessage($"Previewing transition '{transName}' on '{targetClip.Name}'.");
        }
        else
        {
            SetStatusMessage("Please select a clip on the timeline first.");
        }
    }

    /// <summary>
    /// Clears both ends using "None" and 0, the values every other method here treats as no
    /// transition. The card refresh then clears the active highlights. Nothing happens and no
    /// message appears when there is no target clip.
    /// </summary>
    private void BtnRemoveTransition_Click(object sender, RoutedEventArgs e)
    {
        var videoEditor = FindParent<VideoEditorView>(this);
        var timeline = videoEditor?.TimelineTool?.InnerTimelineControl;
        var targetClip = _loadedClip ?? timeline?.SelectedClip;

        if (targetClip != null)
        {
            timeline?.RaiseTimelineChanged();
            targetClip.TransitionInType = "None";
            targetClip.TransitionInDuration = 0;
            targetClip.TransitionOutType = "None";
            targetClip.TransitionOutDuration = 0;
            timeline?.RedrawClips();
            RefreshTransitionCards();
            SetStatusMessage("Transitions removed from '" + targetClip.Name + "'.");
        }
    }

    /// <summary>
    /// Mirrors FxCategory_Checked for the transition list, including the immediate and the deferred
    /// width update.
    /// </summary>
    private void TransCategory_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string cat)
        {
            _transActiveCategory = cat;
            RefreshTransitionCards();
            UpdateResponsiveCardWidth(ActualWidth > 0 ? ActualWidth : 320);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => UpdateResponsiveCardWidth(ActualWidth > 0 ? ActualWidth : 320)));
        }
    }

    /// <summary>
    /// Stores the raw text; the refresh ignores it when it is whitespace-only.
    /// </summary>
    private void TxtSearchTransitions_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            _transSearchText = tb.Text;
            RefreshTransitionCards();
        }
    }

    /// <summary>
    /// Applies the clicked transition to the start of the target clip only; the out transition is
    /// never set here. The fallback search also accepts tracks starting with "T". A drag with the
    /// name starts afterwards whether or not a clip was found.
    /// </summary>
    private void TransitionCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el)
        {
            if (el.DataContext is TransitionCardItem item)
            {
                var videoEditor = FindParent<VideoEditorView>(this);
                var timeline = videoEditor?.TimelineTool?.InnerTimelineControl;
                
                var targetClip = _loadedClip ?? timeline?.SelectedClip;
                if (targetClip == null && timeline != null)
                {
                    targetClip = timeline.ClipsList.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P") || c.Track.StartsWith("T")) && (timeline.PlayheadSeconds >= c.StartSeconds) && (timeline.PlayheadSeconds <= c.StartSeconds + c.DurationSeconds)) ?? timeline.ClipsList.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P") || c.Track.StartsWith("T"));
                    if (targetClip != null)
                    {
                        timeline.SelectedClip = targetClip;
                        LoadClipProperties(targetClip);
                    }
                }

                if (targetClip != null)
                {
                    timeline?.RaiseTimelineChanged();
                    targetClip.TransitionInType = item.Name;
                    // A slider value above 0.1 is used directly; otherwise the duration is half
                    // the clip, capped at 1 s. With the slider at 0, a 1.2 s clip gets 0.6 and a 5
                    // s clip gets 1.0; exactly 0.1 also falls back.
                    var targetDuration = SliderTransitionDuration != null && SliderTransitionDuration.Value > 0.1 ? SliderTransitionDuration.Value : Math.Min(1.0, targetClip.DurationSeconds / 2.0);
                    targetClip.TransitionInDuration = targetDuration;
                    timeline?.RedrawClips();

                    // Update active selection indicator
                    timeline?.SelectTransition(targetClip, "In");
                    // Moves the playhead to the clip start, where the in transition begins.
                    if (timeline != null) timeline.SetPlayheadSeconds(targetClip.StartSeconds);

                    videoEditor?.PreviewArea?.PlayTransitionLiveAnimation(targetClip, item.Name);
                    
                    // Refreshes so the new card shows as active and the summary text lists the new
                    // in transition.
                    RefreshTransitionCards();
                    SetStatusMessage($"Transition '{item.Name}' applied to start of '{targetClip.Name}'. Live preview active in player.");
                }
                else
                {
                    SetStatusMessage("Please select a clip on the timeline first to apply transition '" + item.Name + "'.");
                }

                // Drop targets must read the "VideoEditorTransition" format to receive the name;
                // DoDragDrop blocks until the drag completes.
                DataObject dragData = new DataObject("VideoEditorTransition", item.Name);
                DragDrop.DoDragDrop(el, dragData, DragDropEffects.Copy);
            }
        }
    }
}
