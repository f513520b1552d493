/*
 * Manages the single visual effect on the player viewport grid, and reads the playhead time from
 * an ancestor editor view. Blur, HSL and clearing all go through SetPlayerEffectSafely, so the
 * grid holds at most one effect at a time. A failed assignment falls back to no effect, with the
 * preview player made fully opaque. Mirroring negates the horizontal scale of each named scale
 * transform in place, so applying it twice restores the original orientation.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class PreviewAreaControl : UserControl
    {
        private double GetCurrentPlayheadSeconds()
        {
            // Walks up the visual tree until it finds a UserControl whose runtime type name is
            // exactly VideoEditorView.
            DependencyObject node = VisualTreeHelper.GetParent(this);
            while (node != null && !(node is UserControl && node.GetType().Name == "VideoEditorView"))
            {
                node = VisualTreeHelper.GetParent(node);
            }
            if (node != null)
            {
                // Member access is resolved at run time, so a missing member or a failed cast
                // throws and is swallowed here.
                dynamic view = node;
                try
                {
                    dynamic tc = view.InnerTimelineControl;
                    if (tc != null)
                    {
                        dynamic tool = tc.TimelineTool;
                        if (tool != null)
                        {
                            return (double)tool.PlayheadSeconds;
                        }
                    }
                }
                catch { }
            }
            // Returned when no matching ancestor exists, when any link in the chain is null, or
            // when the lookup throws.
            return 0.0;
        }
        private void ClearEffectsOnAllTrackPlayers()
        {
            // All player effects share the grid's one Effect slot, so clearing it removes whatever
            // was applied.
            SetPlayerEffectSafely(null);
        }

        private void ApplyPreviewMirror(bool enabled)
        {
            // Passing false leaves the scales as they are; it does not undo an earlier flip.
            if (!enabled) return;
            try
            {
                // Negating keeps the magnitude, so a scale of 1.5 becomes -1.5 rather than -1.
                if (PlayerScale != null) PlayerScale.ScaleX = -PlayerScale.ScaleX;
                if (PictureScale != null) PictureScale.ScaleX = -PictureScale.ScaleX;
                if (Scale_V1 != null) Scale_V1.ScaleX = -Scale_V1.ScaleX;
                if (Scale_V2 != null) Scale_V2.ScaleX = -Scale_V2.ScaleX;
                if (ImageScale_V1 != null) ImageScale_V1.ScaleX = -ImageScale_V1.ScaleX;
                if (ImageScale_V2 != null) ImageScale_V2.ScaleX = -ImageScale_V2.ScaleX;
            }
            catch { }
        }

        private void ApplyBlurToAllPlayers(double radius)
        {
            try
            {
                // A new instance is built on every call, so the reference check in
                // SetPlayerEffectSafely never skips a blur.
                var blur = new BlurEffect() { Radius = radius };
                SetPlayerEffectSafely(blur);
            }
            catch
            {
                SetPlayerEffectSafely(null);
            }
        }

        private void ApplyHslToAllPlayers(HslEffect hsl)
        {
            try
            {
                // A null or shaderless HSL effect clears any current effect instead of applying
                // nothing.
                if (hsl == null || !hsl.HasShader)
                {
                    SetPlayerEffectSafely(null);
                    return;
                }

                var hardwareTier = System.Windows.Media.RenderCapability.Tier;
                // The shift keeps the upper 16 bits of the tier value; only a nonzero result lets
                // the shader through.
                var tier = hardwareTier >> 16;
                if (tier > 0)
                {
                    SetPlayerEffectSafely(hsl);
                }
                else
                {
                    SetPlayerEffectSafely(null);
                }
            }
            catch
            {
                SetPlayerEffectSafely(null);
            }
        }
        private void SetPlayerEffectSafely(System.Windows.Media.Effects.Effect? effect)
        {
            if (PlayerViewportGrid == null) return;
            // Skips reassigning the same instance, for example the same HslEffect passed on
            // repeated calls.
            if (ReferenceEquals(PlayerViewportGrid.Effect, effect)) return;
            try
            {
                PlayerViewportGrid.Effect = effect;
            }
            catch (Exception)
            {
                // If applying the effect fails, clear it and keep the player visible.
                try
                {
                    PlayerViewportGrid.Effect = null;
                }
                catch { }
                try
                {
                    // Restores full opacity so the player stays visible after the effect is
                    // dropped.
                    if (PreviewPlayer != null) PreviewPlayer.Opacity = 1.0;
                }
                catch { }
            }
        }
    }
}
