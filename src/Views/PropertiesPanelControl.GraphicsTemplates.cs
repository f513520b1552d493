/*
 * Builds the fixed catalogue of animated text presets for the properties panel: 96
 * AnimatedTextTemplate objects in six groups of 16, categorised Intro, Lower Third, Title,
 * Caption, Outro and Kinetic. Each entry pairs a display name and category with an entrance
 * transition name, a duration string, font weight and style names, sample text, two gradient
 * colours, an accent colour and an icon label, all given as string literals. The entries are added
 * to a local list in source order. That list is then stored in _allAnimTemplates, and only after
 * that is RefreshTemplateCards called, so anything that call reads from the field already sees the
 * new collection.
 */
using System.Collections.Generic;

namespace PeltaTix.Views;

/// <summary>
/// All animated text templates organised by category.
/// </summary>
public partial class PropertiesPanelControl
{
    /// <summary>
    /// Each call builds a brand-new list and replaces the field's reference, so calling it twice
    /// discards the first catalogue rather than appending to it; nothing from an earlier set is
    /// merged in or checked for duplicates.
    /// </summary>
    private void InitializeGraphicsTemplates()
    {
        // The local list is filled first and assigned to the field only when complete, so during
        // these Add calls _allAnimTemplates keeps whatever it held before and never points at a
        // half-built catalogue. The list keeps insertion order, which here means grouped by
        // category exactly as written.
        var templates = new List<AnimatedTextTemplate>();

        // ── INTRO (Transitions at the beginning) ──
        templates.Add(new AnimatedTextTemplate { Name = "Cinema Scroll", Category="Intro", TransitionIn="Movie Scroll Down", Duration="5.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="CINEMA INTRO", GradA="#1A1A2E", GradB="#16213E", Accent="#E2B96F", AnimIcon="🎬 Movie Down" });
        // Every property is set from a plain string, so the compiler checks none of these values:
        // a misspelt Category, TransitionIn or FontWeight still compiles and simply becomes a
        // different string. Properties not named in an object initializer keep whatever default
        // AnimatedTextTemplate gives them.
        templates.Add(new AnimatedTextTemplate { Name = "Glitch Cyber", Category="Intro", TransitionIn="Cyber Glitch", Duration="4.0s", FontWeight="Black", FontStyle="Normal", PreviewText="GLITCH", GradA="#0A0A0A", GradB="#1A1A2E", Accent="#00FF88", AnimIcon="⚡ Glitch" });
        // Duration is always written as a number with one digit after the point followed by "s",
        // e.g. "3.5s"; in the Intro group the values run from 3.0s to 5.5s.
        templates.Add(new AnimatedTextTemplate { Name = "Zoom Burst", Category="Intro", TransitionIn="Zoom Pop", Duration="3.5s", FontWeight="ExtraBold", FontStyle="Normal", PreviewText="ZOOM IN", GradA="#1E3A5F", GradB="#0D1B2A", Accent="#4F9CF9", AnimIcon="💥 Zoom" });
        // Name and TransitionIn hold the same text here, but they are separate fields: renaming
        // the preset leaves the transition it uses unchanged, and changing the transition leaves
        // the name as it was.
        templates.Add(new AnimatedTextTemplate { Name = "Corner Rise SW", Category="Intro", TransitionIn="Corner Rise SW", Duration="4.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="CORNER SW", GradA="#0D0221", GradB="#190040", Accent="#FF00FF", AnimIcon="↘ Corner SW" });
        // Colours are written as "#" followed by six hex digits, one pair each for red, green and
        // blue; every GradA, GradB and Accent value in the catalogue follows this same
        // seven-character form.
        templates.Add(new AnimatedTextTemplate { Name = "Slide Left", Category="Intro", TransitionIn="Slide Left", Duration="3.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="Slide In", GradA="#1B262C", GradB="#0F3460", Accent="#E94560", AnimIcon="➡️ Slide" });
        // AnimIcon is set independently of TransitionIn; the "➡️ R-to-L" label is repeated by hand
        // beside every "Right to Left" entry, so editing one label does not update the others.
        templates.Add(new AnimatedTextTemplate { Name = "Right to Left", Category="Intro", TransitionIn="Right to Left", Duration="4.2s", FontWeight="Bold", FontStyle="Normal", PreviewText="MARQUEE FLOW", GradA="#1A1A1A", GradB="#2D2D2D", Accent="#D4AF37", AnimIcon="➡️ R-to-L" });
        // The four corner transitions (Corner Rise SW, Corner Drop NW, Corner In NE, Corner In SE)
        // each appear exactly once in every one of the six groups, as do "Right to Left" and "Left
        // to Right".
        templates.Add(new AnimatedTextTemplate { Name = "Corner Drop NW", Category="Intro", TransitionIn="Corner Drop NW", Duration="4.0s", FontWeight="Black", FontStyle="Normal", PreviewText="CYBER HORIZON", GradA="#051622", GradB="#1BA098", Accent="#00F0FF", AnimIcon="↗ Corner NW" });
        // FontStyle is always either "Normal" or "Italic" across the catalogue; this entry is one
        // of the Italic ones, paired with a SemiBold weight.
        templates.Add(new AnimatedTextTemplate { Name = "Gold Elegance", Category="Intro", TransitionIn="Fade In", Duration="5.5s", FontWeight="SemiBold", FontStyle="Italic", PreviewText="LUXURY EDITION", GradA="#1C1917", GradB="#292524", Accent="#F59E0B", AnimIcon="⭐ Gold" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner In NE", Category="Intro", TransitionIn="Corner In NE", Duration="3.5s", FontWeight="Black", FontStyle="Normal", PreviewText="CORNER NE", GradA="#261111", GradB="#450A0A", Accent="#EF4444", AnimIcon="↙ Corner NE" });
        templates.Add(new AnimatedTextTemplate { Name = "Elastic Pop", Category="Intro", TransitionIn="Elastic Zoom", Duration="3.5s", FontWeight="Black", FontStyle="Normal", PreviewText="ELASTIC POP", GradA="#0F172A", GradB="#1E293B", Accent="#F8FAFC", AnimIcon="⚡ Elastic" });
        // "Typewriter" is a TransitionIn value in all six groups; anything that matches on
        // transition names has to use this exact spelling and casing, since these are ordinary
        // string literals with no shared constant.
        templates.Add(new AnimatedTextTemplate { Name = "Typewriter Opener", Category="Intro", TransitionIn="Typewriter", Duration="4.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="TERMINAL LOG", GradA="#1E1B4B", GradB="#312E81", Accent="#C084FC", AnimIcon="⌨️ Type" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner In SE", Category="Intro", TransitionIn="Corner In SE", Duration="4.0s", FontWeight="Black", FontStyle="Normal", PreviewText="CORNER SE", GradA="#0A192F", GradB="#172A45", Accent="#64FFDA", AnimIcon="↖ Corner SE" });
        templates.Add(new AnimatedTextTemplate { Name = "Left to Right", Category="Intro", TransitionIn="Left to Right", Duration="4.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="L-TO-R FLOW", GradA="#1E1E24", GradB="#2E2E38", Accent="#E2E8F0", AnimIcon="➡️ L-to-R" });
        // Within each group, as written, no two entries share a TransitionIn: all 16 Intro entries
        // use different transitions. Nothing enforces this, so adding a second "Bounce Drop" line
        // would compile without complaint.
        templates.Add(new AnimatedTextTemplate { Name = "Bounce Drop", Category="Intro", TransitionIn="Bounce Drop", Duration="3.0s", FontWeight="Black", FontStyle="Normal", PreviewText="BOUNCE IMPACT", GradA="#2E021F", GradB="#4A0433", Accent="#F43F5E", AnimIcon="⚡ Bounce" });
        templates.Add(new AnimatedTextTemplate { Name = "Spin Reveal", Category="Intro", TransitionIn="Spin Zoom", Duration="4.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="SPIN TWIRL", GradA="#0F172A", GradB="#1E293B", Accent="#38BDF8", AnimIcon="🔄 Spin" });
        // "Fly Up" is used in the Intro, Title, Outro and Kinetic groups but by no Lower Third or
        // Caption entry.
        templates.Add(new AnimatedTextTemplate { Name = "Fly High", Category="Intro", TransitionIn="Fly Up", Duration="3.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="FLY HIGH", GradA="#291E0A", GradB="#423214", Accent="#FBBF24", AnimIcon="🚀 Fly" });

        // ── LOWER THIRDS (Intro - Lower Thirds) ──
        templates.Add(new AnimatedTextTemplate { Name = "Clean Bar", Category="Lower Third", TransitionIn="Slide Left", Duration="4.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="John Doe\nDirector", GradA="#111111", GradB="#1C1C1C", Accent="#4F9CF9", AnimIcon="➡️ Slide" });
        // A "\n" inside PreviewText is a real newline character in the string, not a backslash
        // followed by n, so this sample text has two lines: a name above a role.
        templates.Add(new AnimatedTextTemplate { Name = "Right Marquee", Category="Lower Third", TransitionIn="Right to Left", Duration="4.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="JANE DOE\nPresenter", GradA="#0D0221", GradB="#190040", Accent="#7B61FF", AnimIcon="➡️ R-to-L" });
        // The FontWeight names used across the catalogue are Thin, Light, Regular, Medium,
        // SemiBold, Bold, ExtraBold and Black; this entry uses Regular.
        templates.Add(new AnimatedTextTemplate { Name = "Corner SW Tag", Category="Lower Third", TransitionIn="Corner Rise SW", Duration="3.5s", FontWeight="Regular", FontStyle="Normal", PreviewText="CEO / Founder", GradA="#12121A", GradB="#1E1E30", Accent="#4F9CF9", AnimIcon="↘ Corner SW" });
        templates.Add(new AnimatedTextTemplate { Name = "Movie Badge", Category="Lower Third", TransitionIn="Movie Scroll Down", Duration="4.5s", FontWeight="Medium", FontStyle="Normal", PreviewText="Keynote Speaker", GradA="#1A2A3A", GradB="#2A3A4A", Accent="#88DDFF", AnimIcon="🎬 Movie" });
        templates.Add(new AnimatedTextTemplate { Name = "Social Handle", Category="Lower Third", TransitionIn="Bounce Drop", Duration="3.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="@username", GradA="#1A1A1A", GradB="#333333", Accent="#FF4B6E", AnimIcon="⚡ Bounce" });
        templates.Add(new AnimatedTextTemplate { Name = "Left Slide Tag", Category="Lower Third", TransitionIn="Left to Right", Duration="3.8s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="Host & Anchor", GradA="#064E3B", GradB="#047857", Accent="#10B981", AnimIcon="➡️ L-to-R" });
        // Lower Third durations run from 3.0s to 4.5s, a narrower range than any other group's.
        templates.Add(new AnimatedTextTemplate { Name = "News Flash NE", Category="Lower Third", TransitionIn="Corner In NE", Duration="4.2s", FontWeight="Bold", FontStyle="Normal", PreviewText="BREAKING NEWS", GradA="#450A0A", GradB="#7F1D1D", Accent="#F87171", AnimIcon="↙ Corner NE" });
        templates.Add(new AnimatedTextTemplate { Name = "Creator Pop", Category="Lower Third", TransitionIn="Zoom Pop", Duration="4.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="Subscribe Now", GradA="#18181B", GradB="#27272A", Accent="#EF4444", AnimIcon="💥 Pop" });
        templates.Add(new AnimatedTextTemplate { Name = "Type Lower Tag", Category="Lower Third", TransitionIn="Typewriter", Duration="4.0s", FontWeight="Regular", FontStyle="Normal", PreviewText="Special Guest", GradA="#312E81", GradB="#4338CA", Accent="#A78BFA", AnimIcon="⌨️ Type" });
        // PreviewText may contain non-ASCII symbols such as "•"; in a C# string literal they are
        // stored as ordinary UTF-16 characters like any other text.
        templates.Add(new AnimatedTextTemplate { Name = "Cyber Tag", Category="Lower Third", TransitionIn="Cyber Glitch", Duration="3.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="4K 60FPS • RAW", GradA="#111827", GradB="#1F2937", Accent="#38BDF8", AnimIcon="⚡ Cyber" });
        // One of the few Light and Italic combinations; the same pairing appears again in two
        // Outro entries.
        templates.Add(new AnimatedTextTemplate { Name = "Drop NW Tag", Category="Lower Third", TransitionIn="Corner Drop NW", Duration="4.0s", FontWeight="Light", FontStyle="Italic", PreviewText="Tokyo, Japan", GradA="#18181B", GradB="#27272A", Accent="#E2E8F0", AnimIcon="↗ Corner NW" });
        // A second two-line preview in this group; as with the entry above, the newline is
        // embedded in the literal itself.
        templates.Add(new AnimatedTextTemplate { Name = "Elastic Slate", Category="Lower Third", TransitionIn="Elastic Zoom", Duration="4.2s", FontWeight="Medium", FontStyle="Normal", PreviewText="Alex Mercer\nArchitect", GradA="#1E293B", GradB="#334155", Accent="#94A3B8", AnimIcon="⚡ Elastic" });
        // "Slide Up" is used only here and by the first Caption entry, while "Slide Left" is used
        // by Intro, Lower Third and Kinetic entries.
        templates.Add(new AnimatedTextTemplate { Name = "Slide Up Tag", Category="Lower Third", TransitionIn="Slide Up", Duration="3.8s", FontWeight="Bold", FontStyle="Normal", PreviewText="DEV LOG // 09", GradA="#0B132B", GradB="#1C2541", Accent="#48CAE4", AnimIcon="➡️ Slide" });
        // The "|" in the preview is a literal character in the sample text, not a separator the
        // code splits on here.
        templates.Add(new AnimatedTextTemplate { Name = "Fade Minimal", Category="Lower Third", TransitionIn="Fade In", Duration="4.0s", FontWeight="Regular", FontStyle="Normal", PreviewText="Sara Connor | Author", GradA="#18181B", GradB="#27272A", Accent="#F43F5E", AnimIcon="✨ Fade" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner SE Tag", Category="Lower Third", TransitionIn="Corner In SE", Duration="4.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="LIVE STREAMING", GradA="#3B0764", GradB="#581C87", Accent="#C084FC", AnimIcon="↖ Corner SE" });
        // This closes the Lower Third block at 16 entries, the same count as every other category
        // block.
        templates.Add(new AnimatedTextTemplate { Name = "Spin Tag", Category="Lower Third", TransitionIn="Spin Zoom", Duration="4.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="SIGNATURE SERIES", GradA="#2A1F0D", GradB="#3D2E14", Accent="#EAB308", AnimIcon="🔄 Spin" });

        // ── TITLES (Intro - Titles) ──
        templates.Add(new AnimatedTextTemplate { Name = "Big Bold Title", Category="Title", TransitionIn="Zoom Pop", Duration="5.0s", FontWeight="Black", FontStyle="Normal", PreviewText="BIG TITLE", GradA="#0A0A14", GradB="#14142A", Accent="#FFFFFF", AnimIcon="💥 Pop" });
        // Title durations run from 3.2s to 5.5s; this entry and the one before it both sit at
        // 5.0s.
        templates.Add(new AnimatedTextTemplate { Name = "Cinema Title", Category="Title", TransitionIn="Movie Scroll Down", Duration="5.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="THE FEATURE", GradA="#1A0033", GradB="#4B1082", Accent="#FF79C6", AnimIcon="🎬 Movie" });
        // "Movie Scroll Up" appears in the Title, Caption, Outro and Kinetic groups but not in
        // Intro or Lower Third, which use only the "Movie Scroll Down" variant.
        templates.Add(new AnimatedTextTemplate { Name = "Credits Title", Category="Title", TransitionIn="Movie Scroll Up", Duration="5.0s", FontWeight="Thin", FontStyle="Normal", PreviewText="PRODUCED BY", GradA="#1A1A1A", GradB="#2D2D2D", Accent="#FFFFFF", AnimIcon="🎬 Credits" });
        templates.Add(new AnimatedTextTemplate { Name = "Marquee Right-Left", Category="Title", TransitionIn="Right to Left", Duration="4.0s", FontWeight="Black", FontStyle="Normal", PreviewText="ACTION NOW!", GradA="#1A0000", GradB="#330000", Accent="#FF4500", AnimIcon="➡️ R-to-L" });
        templates.Add(new AnimatedTextTemplate { Name = "Flow Left-Right", Category="Title", TransitionIn="Left to Right", Duration="4.5s", FontWeight="SemiBold", FontStyle="Italic", PreviewText="SUMMER SUNSET", GradA="#1A1414", GradB="#2A2020", Accent="#F5D5C0", AnimIcon="➡️ L-to-R" });
        // Colour triples repeat across groups: this GradA, GradB and Accent match the Intro "Gold
        // Elegance" entry exactly. Each entry holds its own literals, so editing one leaves the
        // other unchanged.
        templates.Add(new AnimatedTextTemplate { Name = "Corner SW Title", Category="Title", TransitionIn="Corner Rise SW", Duration="5.5s", FontWeight="Regular", FontStyle="Normal", PreviewText="CHAPTER 01", GradA="#1C1917", GradB="#292524", Accent="#F59E0B", AnimIcon="↘ Corner SW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NW Title", Category="Title", TransitionIn="Corner Drop NW", Duration="4.5s", FontWeight="Black", FontStyle="Normal", PreviewText="URBAN CULTURE", GradA="#171717", GradB="#262626", Accent="#FACC15", AnimIcon="↗ Corner NW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NE Title", Category="Title", TransitionIn="Corner In NE", Duration="4.5s", FontWeight="ExtraBold", FontStyle="Normal", PreviewText="DIRECTOR'S CUT", GradA="#0C4A6E", GradB="#075985", Accent="#38BDF8", AnimIcon="↙ Corner NE" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner SE Title", Category="Title", TransitionIn="Corner In SE", Duration="4.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="WANDERLUST", GradA="#064E3B", GradB="#047857", Accent="#34D399", AnimIcon="↖ Corner SE" });
        templates.Add(new AnimatedTextTemplate { Name = "Cyber Matrix", Category="Title", TransitionIn="Cyber Glitch", Duration="4.0s", FontWeight="Black", FontStyle="Normal", PreviewText="FUTURE CITY", GradA="#581C87", GradB="#6B21A8", Accent="#E879F9", AnimIcon="⚡ Glitch" });
        // Both gradient colours here reappear in the next entry and in the Outro "Cinema End"
        // entry; only the accent differs among them.
        templates.Add(new AnimatedTextTemplate { Name = "Type Title", Category="Title", TransitionIn="Typewriter", Duration="4.5s", FontWeight="Medium", FontStyle="Normal", PreviewText="THE UNKNOWN", GradA="#09090B", GradB="#18181B", Accent="#94A3B8", AnimIcon="⌨️ Type" });
        templates.Add(new AnimatedTextTemplate { Name = "Elastic Impact", Category="Title", TransitionIn="Elastic Zoom", Duration="3.5s", FontWeight="ExtraBold", FontStyle="Normal", PreviewText="THE BEGINNING", GradA="#09090B", GradB="#18181B", Accent="#E4E4E7", AnimIcon="⚡ Elastic" });
        templates.Add(new AnimatedTextTemplate { Name = "Bounce Drop Title", Category="Title", TransitionIn="Bounce Drop", Duration="3.5s", FontWeight="Black", FontStyle="Normal", PreviewText="NEO MATRIX", GradA="#022C22", GradB="#064E3B", Accent="#34D399", AnimIcon="⚡ Bounce" });
        // Italic with a SemiBold weight, as in "Flow Left-Right" and "Royal Fade" in this group,
        // giving three Italic titles in all.
        templates.Add(new AnimatedTextTemplate { Name = "Vortex Twirl Title", Category="Title", TransitionIn="Spin Zoom", Duration="4.0s", FontWeight="SemiBold", FontStyle="Italic", PreviewText="VORTEX REVEAL", GradA="#431407", GradB="#7C2D12", Accent="#FB923C", AnimIcon="🔄 Spin" });
        templates.Add(new AnimatedTextTemplate { Name = "Fly Ascent Title", Category="Title", TransitionIn="Fly Up", Duration="3.2s", FontWeight="Black", FontStyle="Normal", PreviewText="TITAN STEEL", GradA="#18181B", GradB="#27272A", Accent="#A1A1AA", AnimIcon="🚀 Fly" });
        templates.Add(new AnimatedTextTemplate { Name = "Royal Fade", Category="Title", TransitionIn="Fade In", Duration="5.0s", FontWeight="SemiBold", FontStyle="Italic", PreviewText="ROYAL LEGACY", GradA="#2E1065", GradB="#3B0764", Accent="#D8B4FE", AnimIcon="✨ Fade" });

        // ── CAPTIONS (Intro - Captions) ──
        templates.Add(new AnimatedTextTemplate { Name = "Word Reveal", Category="Caption", TransitionIn="Slide Up", Duration="3.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="Word by\nWord", GradA="#111118", GradB="#1A1A28", Accent="#4F9CF9", AnimIcon="➡️ Slide" });
        // Caption durations run from 2.5s to 4.0s; this Typewriter entry sits at the top of that
        // range.
        templates.Add(new AnimatedTextTemplate { Name = "Typewriter Sub", Category="Caption", TransitionIn="Typewriter", Duration="4.0s", FontWeight="Regular", FontStyle="Normal", PreviewText="Typing story...", GradA="#0A0A0A", GradB="#1C1C1C", Accent="#00FF88", AnimIcon="⌨️ Type" });
        templates.Add(new AnimatedTextTemplate { Name = "Bounce Caption", Category="Caption", TransitionIn="Bounce Drop", Duration="3.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="Look at this!", GradA="#0D1B2A", GradB="#1E3A5F", Accent="#FFD700", AnimIcon="⚡ Bounce" });
        templates.Add(new AnimatedTextTemplate { Name = "Cinema Caption", Category="Caption", TransitionIn="Movie Scroll Down", Duration="3.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="SCENE 01", GradA="#1A0A2E", GradB="#2E1A4E", Accent="#FF79C6", AnimIcon="🎬 Movie" });
        templates.Add(new AnimatedTextTemplate { Name = "Credits Caption", Category="Caption", TransitionIn="Movie Scroll Up", Duration="3.5s", FontWeight="Medium", FontStyle="Normal", PreviewText="Next episode...", GradA="#18181B", GradB="#27272A", Accent="#FACC15", AnimIcon="🎬 Credits" });
        templates.Add(new AnimatedTextTemplate { Name = "Marquee Sub", Category="Caption", TransitionIn="Right to Left", Duration="3.2s", FontWeight="ExtraBold", FontStyle="Normal", PreviewText="WATCH THIS!", GradA="#0F172A", GradB="#1E293B", Accent="#38BDF8", AnimIcon="➡️ R-to-L" });
        templates.Add(new AnimatedTextTemplate { Name = "Flow Right Sub", Category="Caption", TransitionIn="Left to Right", Duration="3.2s", FontWeight="Bold", FontStyle="Normal", PreviewText="Wait for end...", GradA="#450A0A", GradB="#7F1D1D", Accent="#F43F5E", AnimIcon="➡️ L-to-R" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner SW Sub", Category="Caption", TransitionIn="Corner Rise SW", Duration="3.5s", FontWeight="Medium", FontStyle="Normal", PreviewText="Did you know?", GradA="#18181B", GradB="#27272A", Accent="#F8FAFC", AnimIcon="↘ Corner SW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NW Sub", Category="Caption", TransitionIn="Corner Drop NW", Duration="3.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="Key takeaway...", GradA="#1E1B4B", GradB="#312E81", Accent="#A855F7", AnimIcon="↗ Corner NW" });
        // At 2.5s this is the shortest Caption entry. Over the whole catalogue durations range
        // from 1.8s ("Zoom Slam", Kinetic) to 8.0s ("Credit Roll", Outro).
        templates.Add(new AnimatedTextTemplate { Name = "Zoom Pop Sub", Category="Caption", TransitionIn="Zoom Pop", Duration="2.5s", FontWeight="Black", FontStyle="Normal", PreviewText="BOOM!", GradA="#042F2E", GradB="#115E59", Accent="#2DD4BF", AnimIcon="💥 Pop" });
        templates.Add(new AnimatedTextTemplate { Name = "Elastic Sub", Category="Caption", TransitionIn="Elastic Zoom", Duration="2.8s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="Notice this!", GradA="#111827", GradB="#1F2937", Accent="#9CA3AF", AnimIcon="⚡ Elastic" });
        templates.Add(new AnimatedTextTemplate { Name = "Cyber Sub", Category="Caption", TransitionIn="Cyber Glitch", Duration="2.8s", FontWeight="ExtraBold", FontStyle="Normal", PreviewText="100% REAL", GradA="#312E81", GradB="#4338CA", Accent="#818CF8", AnimIcon="⚡ Glitch" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NE Sub", Category="Caption", TransitionIn="Corner In NE", Duration="3.0s", FontWeight="Black", FontStyle="Normal", PreviewText="UNBELIEVABLE!", GradA="#450A0A", GradB="#7F1D1D", Accent="#EF4444", AnimIcon="↙ Corner NE" });
        // The "♪" symbol is kept in the string literally, like the other non-ASCII characters in
        // preview texts.
        templates.Add(new AnimatedTextTemplate { Name = "Corner SE Sub", Category="Caption", TransitionIn="Corner In SE", Duration="3.0s", FontWeight="Medium", FontStyle="Normal", PreviewText="Sing along ♪", GradA="#0F172A", GradB="#1E293B", Accent="#38BDF8", AnimIcon="↖ Corner SE" });
        templates.Add(new AnimatedTextTemplate { Name = "Spin Sub", Category="Caption", TransitionIn="Spin Zoom", Duration="2.8s", FontWeight="Black", FontStyle="Normal", PreviewText="AMAZING!", GradA="#701A75", GradB="#86198F", Accent="#F43F5E", AnimIcon="🔄 Spin" });
        // "Fade In" appears once in each of the Intro, Lower Third, Title, Caption and Outro
        // groups; this is the Caption group's entry.
        templates.Add(new AnimatedTextTemplate { Name = "Fade Clean Sub", Category="Caption", TransitionIn="Fade In", Duration="3.5s", FontWeight="Medium", FontStyle="Normal", PreviewText="Step 1: Get started", GradA="#14532D", GradB="#166534", Accent="#4ADE80", AnimIcon="✨ Fade" });

        // ── OUTROS (end of episode) ──
        templates.Add(new AnimatedTextTemplate { Name = "Credit Roll", Category="Outro", TransitionIn="Movie Scroll Up", Duration="8.0s", FontWeight="Light", FontStyle="Normal", PreviewText="Created by Team", GradA="#0A0A0A", GradB="#1A1A1A", Accent="#888888", AnimIcon="🎬 Credits" });
        // Outro durations run from 4.5s to 8.0s, the longest of any group; this entry is 6.0s with
        // a Light Italic style.
        templates.Add(new AnimatedTextTemplate { Name = "Cinema End", Category="Outro", TransitionIn="Movie Scroll Down", Duration="6.0s", FontWeight="Light", FontStyle="Italic", PreviewText="The End", GradA="#09090B", GradB="#18181B", Accent="#71717A", AnimIcon="🎬 Movie" });
        templates.Add(new AnimatedTextTemplate { Name = "Marquee Outro", Category="Outro", TransitionIn="Right to Left", Duration="6.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="SUBSCRIBE!", GradA="#1A0000", GradB="#330000", Accent="#FF0000", AnimIcon="➡️ R-to-L" });
        templates.Add(new AnimatedTextTemplate { Name = "Flow Outro", Category="Outro", TransitionIn="Left to Right", Duration="5.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="Next Video ▶", GradA="#172554", GradB="#1D4ED8", Accent="#60A5FA", AnimIcon="➡️ L-to-R" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner SW Outro", Category="Outro", TransitionIn="Corner Rise SW", Duration="5.0s", FontWeight="Regular", FontStyle="Normal", PreviewText="Follow @creators", GradA="#101018", GradB="#1A1A28", Accent="#7B61FF", AnimIcon="↘ Corner SW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NW Outro", Category="Outro", TransitionIn="Corner Drop NW", Duration="4.5s", FontWeight="Bold", FontStyle="Normal", PreviewText="Follow on IG", GradA="#831843", GradB="#BE185D", Accent="#F472B6", AnimIcon="↗ Corner NW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NE Outro", Category="Outro", TransitionIn="Corner In NE", Duration="6.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="Join our Patreon", GradA="#450A0A", GradB="#991B1B", Accent="#F87171", AnimIcon="↙ Corner NE" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner SE Outro", Category="Outro", TransitionIn="Corner In SE", Duration="4.5s", FontWeight="Light", FontStyle="Italic", PreviewText="See You Next Time!", GradA="#18181B", GradB="#27272A", Accent="#E2E8F0", AnimIcon="↖ Corner SE" });
        templates.Add(new AnimatedTextTemplate { Name = "Type Outro", Category="Outro", TransitionIn="Typewriter", Duration="5.0s", FontWeight="Medium", FontStyle="Normal", PreviewText="Thanks for watching!", GradA="#312E81", GradB="#4338CA", Accent="#C084FC", AnimIcon="⌨️ Type" });
        // Several entries in this group and others share the "#064E3B"/"#047857" gradient pair;
        // each copy is independent.
        templates.Add(new AnimatedTextTemplate { Name = "Zoom Card Outro", Category="Outro", TransitionIn="Zoom Pop", Duration="5.0s", FontWeight="ExtraBold", FontStyle="Normal", PreviewText="LIKE • SHARE • SUB", GradA="#064E3B", GradB="#047857", Accent="#34D399", AnimIcon="💥 Pop" });
        templates.Add(new AnimatedTextTemplate { Name = "Elastic End", Category="Outro", TransitionIn="Elastic Zoom", Duration="6.5s", FontWeight="Black", FontStyle="Normal", PreviewText="GG • PLAY AGAIN", GradA="#1E1B4B", GradB="#312E81", Accent="#818CF8", AnimIcon="⚡ Elastic" });
        // The five "★" characters are stored as five separate characters in the preview string.
        templates.Add(new AnimatedTextTemplate { Name = "Bounce End", Category="Outro", TransitionIn="Bounce Drop", Duration="5.5s", FontWeight="Medium", FontStyle="Normal", PreviewText="Rate ★★★★★ Online", GradA="#18181B", GradB="#27272A", Accent="#F59E0B", AnimIcon="⚡ Bounce" });
        templates.Add(new AnimatedTextTemplate { Name = "Glitch End", Category="Outro", TransitionIn="Cyber Glitch", Duration="5.0s", FontWeight="Bold", FontStyle="Normal", PreviewText="GAME OVER", GradA="#1E1B4B", GradB="#312E81", Accent="#FBBF24", AnimIcon="⚡ Glitch" });
        templates.Add(new AnimatedTextTemplate { Name = "Spin Outro", Category="Outro", TransitionIn="Spin Zoom", Duration="5.0s", FontWeight="SemiBold", FontStyle="Normal", PreviewText="yourwebsite.com", GradA="#032D30", GradB="#064E3B", Accent="#2DD4BF", AnimIcon="🔄 Spin" });
        templates.Add(new AnimatedTextTemplate { Name = "Fly Outro", Category="Outro", TransitionIn="Fly Up", Duration="5.0s", FontWeight="Light", FontStyle="Normal", PreviewText="MADE WITH PASSION", GradA="#0F172A", GradB="#1E293B", Accent="#94A3B8", AnimIcon="🚀 Fly" });
        // The Outro block ends here at 16 entries, its last one again using "Fade In".
        templates.Add(new AnimatedTextTemplate { Name = "Thank You Card", Category="Outro", TransitionIn="Fade In", Duration="5.0s", FontWeight="SemiBold", FontStyle="Italic", PreviewText="Thank You!", GradA="#14141E", GradB="#1E1E2E", Accent="#D4AF37", AnimIcon="✨ Fade" });
        
        // ── KINETIC ACTION DYNAMICS (4-Direction Rushes) ──
        templates.Add(new AnimatedTextTemplate { Name = "Movie Rush", Category = "Kinetic", TransitionIn = "Movie Scroll Down", Duration = "2.5s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "BLOCKBUSTER", GradA = "#1A0033", GradB = "#330066", Accent = "#FF79C6", AnimIcon = "🎬 Movie" });
        // The Kinetic block writes its initializers with spaces around "=", which does not change
        // their meaning. Its durations run from 1.8s to 3.5s, the shortest group overall.
        templates.Add(new AnimatedTextTemplate { Name = "Movie Climb", Category = "Kinetic", TransitionIn = "Movie Scroll Up", Duration = "3.0s", FontWeight = "Bold", FontStyle = "Normal", PreviewText = "HIGH ROLLER", GradA = "#001A33", GradB = "#003366", Accent = "#00BFFF", AnimIcon = "🎬 Credits" });
        templates.Add(new AnimatedTextTemplate { Name = "Marquee Rush", Category = "Kinetic", TransitionIn = "Right to Left", Duration = "3.5s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "SPEED RUN", GradA = "#1A0A0A", GradB = "#330000", Accent = "#FF4500", AnimIcon = "➡️ R-to-L" });
        templates.Add(new AnimatedTextTemplate { Name = "Right Rush", Category = "Kinetic", TransitionIn = "Left to Right", Duration = "3.0s", FontWeight = "ExtraBold", FontStyle = "Normal", PreviewText = "LIGHT SPEED", GradA = "#0A1A0A", GradB = "#0D330D", Accent = "#00FF88", AnimIcon = "➡️ L-to-R" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner SW Kick", Category = "Kinetic", TransitionIn = "Corner Rise SW", Duration = "2.0s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "KICK OFF", GradA = "#451A03", GradB = "#78350F", Accent = "#FBBF24", AnimIcon = "↘ Corner SW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NW Drop", Category = "Kinetic", TransitionIn = "Corner Drop NW", Duration = "2.2s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "SLAM DUNK", GradA = "#450A0A", GradB = "#7F1D1D", Accent = "#EF4444", AnimIcon = "↗ Corner NW" });
        templates.Add(new AnimatedTextTemplate { Name = "Corner NE Hit", Category = "Kinetic", TransitionIn = "Corner In NE", Duration = "2.6s", FontWeight = "ExtraBold", FontStyle = "Normal", PreviewText = "STRIKE FAST", GradA = "#312E81", GradB = "#4338CA", Accent = "#818CF8", AnimIcon = "↙ Corner NE" });
        // The only Italic entry in the Kinetic group; all 15 others use Normal.
        templates.Add(new AnimatedTextTemplate { Name = "Corner SE Rise", Category = "Kinetic", TransitionIn = "Corner In SE", Duration = "2.0s", FontWeight = "Bold", FontStyle = "Italic", PreviewText = "MAX POWER", GradA = "#064E3B", GradB = "#047857", Accent = "#14B8A6", AnimIcon = "↖ Corner SE" });
        templates.Add(new AnimatedTextTemplate { Name = "Elastic Snap", Category = "Kinetic", TransitionIn = "Elastic Zoom", Duration = "2.5s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "SNAP BACK", GradA = "#581C87", GradB = "#6B21A8", Accent = "#D8B4FE", AnimIcon = "⚡ Elastic" });
        templates.Add(new AnimatedTextTemplate { Name = "Spin Vortex", Category = "Kinetic", TransitionIn = "Spin Zoom", Duration = "2.8s", FontWeight = "Bold", FontStyle = "Normal", PreviewText = "VORTEX 3D", GradA = "#083344", GradB = "#0E7490", Accent = "#22D3EE", AnimIcon = "🔄 Spin" });
        templates.Add(new AnimatedTextTemplate { Name = "Cyber Twitch", Category = "Kinetic", TransitionIn = "Cyber Glitch", Duration = "2.4s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "HIGH VOLTAGE", GradA = "#172554", GradB = "#1E40AF", Accent = "#38BDF8", AnimIcon = "⚡ Glitch" });
        templates.Add(new AnimatedTextTemplate { Name = "Bounce Floor", Category = "Kinetic", TransitionIn = "Bounce Drop", Duration = "2.5s", FontWeight = "ExtraBold", FontStyle = "Normal", PreviewText = "DROP THE BEAT", GradA = "#7C2D12", GradB = "#9A3412", Accent = "#F97316", AnimIcon = "⚡ Bounce" });
        // At 1.8s this is the shortest duration in the whole catalogue.
        templates.Add(new AnimatedTextTemplate { Name = "Zoom Slam", Category = "Kinetic", TransitionIn = "Zoom Pop", Duration = "1.8s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "SLAM PUNCH!", GradA = "#1E1B4B", GradB = "#3730A3", Accent = "#A5B4FC", AnimIcon = "💥 Pop" });
        templates.Add(new AnimatedTextTemplate { Name = "Type Kinetic", Category = "Kinetic", TransitionIn = "Typewriter", Duration = "2.2s", FontWeight = "ExtraBold", FontStyle = "Normal", PreviewText = "MISSION START", GradA = "#042F2E", GradB = "#0F766E", Accent = "#2DD4BF", AnimIcon = "⌨️ Type" });
        templates.Add(new AnimatedTextTemplate { Name = "Fly Kinetic", Category = "Kinetic", TransitionIn = "Fly Up", Duration = "2.0s", FontWeight = "Black", FontStyle = "Normal", PreviewText = "ROCKET LAUNCH", GradA = "#450A0A", GradB = "#991B1B", Accent = "#F43F5E", AnimIcon = "🚀 Fly" });
        // "Slide Left" takes the place that "Fade In" fills in the other five groups, so Kinetic
        // is the one group without a "Fade In" entry.
        templates.Add(new AnimatedTextTemplate { Name = "Slide Kinetic", Category = "Kinetic", TransitionIn = "Slide Left", Duration = "2.4s", FontWeight = "ExtraBold", FontStyle = "Normal", PreviewText = "QUICK DRIFT", GradA = "#0F172A", GradB = "#1E293B", Accent = "#38BDF8", AnimIcon = "➡️ Slide" });

        // The field switches from its old value to the complete 96-entry list in one assignment.
        // The list object itself is stored, not a copy, so changes made through either reference
        // later are visible through the other.
        _allAnimTemplates = templates;
        // This call comes after the field is set, so if RefreshTemplateCards reads
        // _allAnimTemplates it gets the new catalogue; with these two lines in the other order it
        // would read whatever list the field held before.
        RefreshTemplateCards();
    }
}
