/*
 * Builds a fixed catalog of text style presets for the properties panel and wires it to the preset
 * card list. Each preset pairs the values meant for a clip's text (colour, weight, shadow, stroke,
 * glow or background box) with brushes and an effect used only to draw its preview card.
 * InitializeTextPresets fills the shared _allTextPresets list once, adjusts it for a light theme
 * and binds it to TextPresetsHost. RefreshTextPresets later re-themes the same objects when the
 * theme changes. PresetStyleItem_Click turns a card click into a call to ApplyTextPresetStyle with
 * the card's tag string.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PeltaTix.Models;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shared by all three methods and filled only by InitializeTextPresets. Its non-zero count
        /// is the "already initialized" marker. The field is readonly, so the list object is never
        /// replaced; because it is never refilled, the bound ItemsSource and every re-themed preset
        /// are the same instances.
        /// </summary>
        private readonly List<TextPresetStyleItem> _allTextPresets = new List<TextPresetStyleItem>();

        #region Text Custom Styling & Presets (Integrated)

        /// <summary>
        /// Registers all preset styles once and assigns them to ItemsControl TextPresetsHost.
        /// </summary>
        private void InitializeTextPresets()
        {
            // Makes initialization idempotent: a second call returns before anything is added,
            // re-themed or rebound. Binding to TextPresetsHost therefore happens only on the call
            // that fills the list. Later theme changes are left to RefreshTextPresets.
            if (_allTextPresets.Count > 0)
                return;

            // Each entry uses at most one effect family: HasShadow, HasStroke, HasGlow or
            // HasBackground, or none for the plain "PresetNone" card. The preview cannot draw a
            // real outline or glow, so stroke and glow presets get a DropShadowEffect with
            // ShadowDepth 0 and a small blur around the glyphs; shadow presets get a shadow with a
            // non-zero depth. Background-box presets set PreviewBgBrush instead of PreviewEffect.
            // Tag is the string that PresetStyleItem_Click forwards to ApplyTextPresetStyle when a
            // clicked element's Tag holds it, so a Tag edited here must still match there. Every
            // entry builds its own DropShadowEffect, so no preview effect object is shared between
            // cards.
            _allTextPresets.AddRange(new List<TextPresetStyleItem>
            {
                new TextPresetStyleItem { Tag = "PresetNone", Name = "Clean White", TextColor="White", Bold=true, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1A, 0x20, 0x2C)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x33, 0x41, 0x55)), PreviewTextColorBrush=Brushes.White, Tooltip="Clean subtitle" },
                new TextPresetStyleItem { Tag = "PresetShadow", Name = "Soft Shadow", TextColor="White", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8.0, ShadowDepth=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1E, 0x29, 0x3B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x47, 0x55, 0x69)), PreviewTextColorBrush=Brushes.White, PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=5, ShadowDepth=1.5, Opacity=0.9 }, Tooltip="Soft shadow" },
                new TextPresetStyleItem { Tag = "PresetOutline", Name = "Bold Outline", TextColor="White", Bold=true, HasStroke=true, StrokeColor="Black", StrokeThickness=3.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1E, 0x29, 0x3B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x64, 0x74, 0x8B)), PreviewTextColorBrush=Brushes.White, PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=3, ShadowDepth=0, Opacity=1 }, Tooltip="Bold outline" },
                new TextPresetStyleItem { Tag = "PresetYellow", Name = "Yellow", TextColor="#FFE500", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=3.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1E, 0x20, 0x10)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xEA, 0xB3, 0x08)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0xE5, 0x00)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=6, ShadowDepth=2, Opacity=0.95 }, Tooltip="Yellow title" },
                new TextPresetStyleItem { Tag = "PresetOrange", Name = "Orange", TextColor="#FF5500", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=3.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x26, 0x14, 0x0A)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xF9, 0x73, 0x16)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0x55, 0x00)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=6, ShadowDepth=2, Opacity=0.9 }, Tooltip="Punchy orange" },
                new TextPresetStyleItem { Tag = "PresetRedOutline", Name = "Red Action", TextColor="#FF2222", Bold=true, HasStroke=true, StrokeColor="White", StrokeThickness=3.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x2B, 0x0F, 0x0F)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xEF, 0x44, 0x44)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0x22, 0x22)), PreviewEffect=new DropShadowEffect { Color=Colors.White, BlurRadius=3, ShadowDepth=0, Opacity=1 }, Tooltip="Epic red" },
                new TextPresetStyleItem { Tag = "PresetNeonCyan", Name = "Cyber Cyan", TextColor="#00F0FF", Bold=true, HasGlow=true, GlowColor="#00E5FF", GlowRadius=14.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0B, 0x20, 0x28)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x06, 0xB6, 0xD4)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x00, 0xF0, 0xFF)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x00,0xE5,0xFF), BlurRadius=8, ShadowDepth=0, Opacity=1 }, Tooltip="Neon glow" },
                new TextPresetStyleItem { Tag = "PresetNeonPink", Name = "Neon Pink", TextColor="#FF1493", Bold=true, HasGlow=true, GlowColor="#FF69B4", GlowRadius=14.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x26, 0x0D, 0x1D)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xEC, 0x48, 0x99)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0x14, 0x93)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0xFF,0x69,0xB4), BlurRadius=8, ShadowDepth=0, Opacity=1 }, Tooltip="Vibrant pink" },
                new TextPresetStyleItem { Tag = "PresetLimeGamer", Name = "Lime", TextColor="#39FF14", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0B, 0x24, 0x0F)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x22, 0xC5, 0x5E)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x39, 0xFF, 0x14)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=5, ShadowDepth=1.5, Opacity=0.9 }, Tooltip="Gamer green" },
                new TextPresetStyleItem { Tag = "PresetGoldLuxury", Name = "Gold", TextColor="#F59E0B", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=4.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x24, 0x18, 0x08)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xD9, 0x77, 0x06)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=5, ShadowDepth=2.5, Opacity=0.95 }, Tooltip="3D gold" },
                new TextPresetStyleItem { Tag = "PresetBlackBoxYellow", Name = "Yellow Box", TextColor="#FFE600", Bold=true, HasBackground=true, BackgroundColor="Black", BackgroundOpacity=85.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x11, 0x18, 0x27)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xEA, 0xB3, 0x08)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0xE6, 0x00)), PreviewBgBrush=CreateFrozenBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00)), Tooltip="Highlight box" },
                new TextPresetStyleItem { Tag = "PresetBlackBoxWhite", Name = "Dark Box", TextColor="White", Bold=true, HasBackground=true, BackgroundColor="Black", BackgroundOpacity=80.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x11, 0x18, 0x27)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x94, 0xA3, 0xB8)), PreviewTextColorBrush=Brushes.White, PreviewBgBrush=CreateFrozenBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00)), Tooltip="Subtitle box" },
                new TextPresetStyleItem { Tag = "PresetSynthwave", Name = "Synthwave", TextColor="#D946EF", Bold=true, HasShadow=true, ShadowColor="#00F0FF", ShadowBlur=10, ShadowDepth=3.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x22, 0x0B, 0x2B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xC0, 0x26, 0xD3)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xD9, 0x46, 0xEF)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x00,0xF0,0xFF), BlurRadius=6, ShadowDepth=2, Opacity=0.9 }, Tooltip="Retro neon" },
                new TextPresetStyleItem { Tag = "PresetGlacier", Name = "Glacier", TextColor="#38BDF8", Bold=true, HasStroke=true, StrokeColor="#0284C7", StrokeThickness=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0C, 0x20, 0x2F)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x38, 0xBD, 0xF8)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x38, 0xBD, 0xF8)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x02,0x84,0xC7), BlurRadius=3, ShadowDepth=0, Opacity=1 }, Tooltip="Ice blue" },
                new TextPresetStyleItem { Tag = "PresetEmerald", Name = "Mint Green", TextColor="#10B981", Bold=true, HasGlow=true, GlowColor="#059669", GlowRadius=12.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0B, 0x24, 0x1B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x10, 0xB9, 0x81)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x10, 0xB9, 0x81)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x05,0x96,0x69), BlurRadius=6, ShadowDepth=0, Opacity=1 }, Tooltip="Fresh mint" },
                new TextPresetStyleItem { Tag = "PresetBroadcastBlue", Name = "Blue Box", TextColor="White", Bold=true, HasBackground=true, BackgroundColor="#1E3A8A", BackgroundOpacity=90.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0F, 0x1D, 0x40)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x25, 0x63, 0xEB)), PreviewTextColorBrush=Brushes.White, PreviewBgBrush=CreateFrozenBrush(Color.FromArgb(0xE6, 0x1E, 0x3A, 0x8A)), Tooltip="Banner box" },
                new TextPresetStyleItem { Tag = "PresetSunsetRose", Name = "Coral", TextColor="#FB7185", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x28, 0x11, 0x16)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xF4, 0x3F, 0x5E)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFB, 0x71, 0x85)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=5, ShadowDepth=1.5, Opacity=0.9 }, Tooltip="Warm coral" },
                new TextPresetStyleItem { Tag = "PresetLavender", Name = "Lavender", TextColor="#C084FC", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x20, 0x11, 0x2F)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xA8, 0x55, 0xF7)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xC0, 0x84, 0xFC)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=5, ShadowDepth=1.5, Opacity=0.9 }, Tooltip="Soft purple" },
                new TextPresetStyleItem { Tag = "PresetComicPop", Name = "Comic Pop", TextColor="#FFDD00", Bold=true, HasStroke=true, StrokeColor="Black", StrokeThickness=4.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x26, 0x23, 0x0B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xEA, 0xB3, 0x08)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0xDD, 0x00)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=3, ShadowDepth=0, Opacity=1 }, Tooltip="Comic title" },
                new TextPresetStyleItem { Tag = "PresetDarkRed", Name = "Crimson", TextColor="#DC2626", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=14, ShadowDepth=3.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x26, 0x0B, 0x0B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xDC, 0x26, 0x26)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=8, ShadowDepth=2, Opacity=0.95 }, Tooltip="Dark crimson" },
                new TextPresetStyleItem { Tag = "PresetMetallicSilver", Name = "Silver", TextColor="#E2E8F0", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=6, ShadowDepth=4.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1E, 0x29, 0x3B)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x94, 0xA3, 0xB8)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=4.0, ShadowDepth=2.5, Opacity=0.95 }, Tooltip="Metal silver" },
                new TextPresetStyleItem { Tag = "PresetRedBoxWhite", Name = "Red Box", TextColor="White", Bold=true, HasBackground=true, BackgroundColor="#DC2626", BackgroundOpacity=95.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x2B, 0x0D, 0x0D)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xDC, 0x26, 0x26)), PreviewTextColorBrush=Brushes.White, PreviewBgBrush=CreateFrozenBrush(Color.FromArgb(0xF2, 0xDC, 0x26, 0x26)), Tooltip="Alert box" },
                new TextPresetStyleItem { Tag = "PresetAmberGlow", Name = "Amber", TextColor="#FBBF24", Bold=true, HasGlow=true, GlowColor="#D97706", GlowRadius=14.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x24, 0x18, 0x0A)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFB, 0xBF, 0x24)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0xD9,0x77,0x06), BlurRadius=8, ShadowDepth=0, Opacity=1 }, Tooltip="Warm amber" },
                new TextPresetStyleItem { Tag = "PresetElectricPurple", Name = "Purple", TextColor="#8B5CF6", Bold=true, HasGlow=true, GlowColor="#6D28D9", GlowRadius=14.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1A, 0x0F, 0x2E)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x6D,0x28,0xD9), BlurRadius=8, ShadowDepth=0, Opacity=1 }, Tooltip="Magic purple" },
                new TextPresetStyleItem { Tag = "PresetYellowRedShadow", Name = "Arcade 3D", TextColor="#FFFF00", Bold=true, HasShadow=true, ShadowColor="#B91C1C", ShadowBlur=4, ShadowDepth=3.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x24, 0x1E, 0x0A)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xFA, 0xCC, 0x15)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFF, 0xFF, 0x00)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0xB9,0x1C,0x1C), BlurRadius=3, ShadowDepth=2.5, Opacity=1 }, Tooltip="Retro arcade" },
                new TextPresetStyleItem { Tag = "PresetMatrixGreen", Name = "Matrix Box", TextColor="#22C55E", Bold=true, HasBackground=true, BackgroundColor="#051A0B", BackgroundOpacity=90.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x07, 0x1F, 0x0E)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x16, 0xA3, 0x4A)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x22, 0xC5, 0x5E)), PreviewBgBrush=CreateFrozenBrush(Color.FromArgb(0xE6, 0x05, 0x1A, 0x0B)), Tooltip="Tech terminal" },
                new TextPresetStyleItem { Tag = "PresetAquaMarine", Name = "Aqua", TextColor="#06B6D4", Bold=true, HasShadow=true, ShadowColor="Black", ShadowBlur=8, ShadowDepth=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0B, 0x20, 0x28)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x08, 0x91, 0xB2)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x06, 0xB6, 0xD4)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=5, ShadowDepth=1.5, Opacity=0.9 }, Tooltip="Ocean blue" },
                new TextPresetStyleItem { Tag = "PresetHotFlame", Name = "Hot Flame", TextColor="#EF4444", Bold=true, HasStroke=true, StrokeColor="#F59E0B", StrokeThickness=2.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x2A, 0x10, 0x0A)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xEA, 0x58, 0x0C)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xEF, 0x44, 0x44)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0xF5,0x9E,0x0B), BlurRadius=3, ShadowDepth=0, Opacity=1 }, Tooltip="Dual flame" },
                new TextPresetStyleItem { Tag = "PresetMinimalGray", Name = "Vlog Gray", TextColor="#F3F4F6", Bold=false, HasShadow=true, ShadowColor="Black", ShadowBlur=4, ShadowDepth=1.5, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x1F, 0x29, 0x37)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x4B, 0x55, 0x63)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=3, ShadowDepth=1, Opacity=0.8 }, Tooltip="Minimal gray" },
                new TextPresetStyleItem { Tag = "PresetNavyAccent", Name = "Navy", TextColor="#60A5FA", Bold=true, HasShadow=true, ShadowColor="#0F172A", ShadowBlur=8, ShadowDepth=3.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x0F, 0x1A, 0x2E)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x3B, 0x82, 0xF6)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0x60, 0xA5, 0xFA)), PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x0F,0x17,0x2A), BlurRadius=5, ShadowDepth=2, Opacity=0.9 }, Tooltip="Navy blue" },
                new TextPresetStyleItem { Tag = "PresetGoldenrod", Name = "Goldenrod", TextColor="#FCD34D", Bold=true, HasStroke=true, StrokeColor="Black", StrokeThickness=3.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x24, 0x1C, 0x0A)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)), PreviewTextColorBrush=CreateFrozenBrush(Color.FromRgb(0xFC, 0xD3, 0x4D)), PreviewEffect=new DropShadowEffect { Color=Colors.Black, BlurRadius=3, ShadowDepth=0, Opacity=1 }, Tooltip="Warm gold" },
                new TextPresetStyleItem { Tag = "PresetWhiteGlow", Name = "Sky Glow", TextColor="White", Bold=true, HasGlow=true, GlowColor="#00E5FF", GlowRadius=16.0, CardBgBrush=CreateFrozenBrush(Color.FromRgb(0x11, 0x22, 0x2D)), CardBorderBrush=CreateFrozenBrush(Color.FromRgb(0x38, 0xBD, 0xF8)), PreviewTextColorBrush=Brushes.White, PreviewEffect=new DropShadowEffect { Color=Color.FromRgb(0x00,0xE5,0xFF), BlurRadius=10, ShadowDepth=0, Opacity=1 }, Tooltip="Cyan aura" }
            });

            // Apply initial theme colors based on the current theme
            if (IsLightModeGlobal())
            {
                // The card brushes above are written for a dark panel, so only light mode needs an
                // adjustment at creation time. In dark mode UpdateTheme is not called here and
                // each preset keeps the brushes it was constructed with.
                foreach (var preset in _allTextPresets)
                {
                    // Passes true directly, because the enclosing check has already established
                    // light mode. RefreshTextPresets passes the queried value instead.
                    preset.UpdateTheme(true);
                }
            }

            // Update UI binding
            if (TextPresetsHost != null)
            {
                // The null check means a missing host is skipped silently, not treated as an
                // error. The plain List is assigned directly; a List raises no collection-change
                // notifications, which is acceptable here only because its contents never change
                // after this fill.
                TextPresetsHost.ItemsSource = _allTextPresets;
            }
        }

        /// <summary>
        /// Dynamically adjusts preset brushes when application theme (Light/Dark) changes.
        /// </summary>
        private void RefreshTextPresets()
        {
            // Before InitializeTextPresets has run there is nothing to re-theme, so this returns.
            // Initialization reads the current theme on its own, so a theme change that happens
            // before initialization is still reflected.
            if (_allTextPresets.Count == 0)
                return;

            // Queried once, outside the loop, so all presets receive the same value even if the
            // global theme changes during the loop.
            bool isLight = IsLightModeGlobal();
            foreach (var preset in _allTextPresets)
            {
                // Unlike initialization, this calls UpdateTheme for both themes. Switching back to
                // dark therefore passes false to every preset, rather than relying on the brushes
                // set at construction.
                preset.UpdateTheme(isLight);
            }
        }

        /// <summary>
        /// Handles clicking a preset card to apply its style to the loaded clip.
        /// </summary>
        private void PresetStyleItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clicks are ignored while _isUpdatingUI is set, and also when no clip is loaded,
            // since there is nothing to style. Both cases return without any feedback.
            if (_isUpdatingUI || _loadedClip == null) return;
            // The pattern match requires both a FrameworkElement sender and a string Tag. For
            // example, a card whose Tag is null or not a string does nothing, and no exception is
            // thrown.
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string presetTag)
            {
                // Only the tag string is passed on; the TextPresetStyleItem values are not read
                // here. Choosing the style from the tag is left entirely to ApplyTextPresetStyle.
                ApplyTextPresetStyle(presetTag);
            }
        }

        #endregion
    }
}
