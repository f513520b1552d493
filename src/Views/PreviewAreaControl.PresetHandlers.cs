/*
 * Routes clicks from the preview area's preset, overlay and quality buttons to the control's own
 * setters, each handler ignoring its sender and event arguments. A static helper hides any given
 * element.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PeltaTix.Views
{
    public partial class PreviewAreaControl : UserControl
    {
        private static readonly Random _rnd = new Random();

        /// <summary>
        /// Ratios are passed as doubles, so 16:9 arrives as about 1.778 and TikTok's 9:16 as
        /// 0.5625.
        /// </summary>
        private void PresetReels_Click(object s, RoutedEventArgs args) => SetAspectRatio(16.0 / 9.0);
        private void PresetTikTok_Click(object s, RoutedEventArgs args) => SetAspectRatio(9.0 / 16.0);
        private void PresetInstagram_Click(object s, RoutedEventArgs args) => SetAspectRatio(1.0);
        private void PresetFacebook_Click(object s, RoutedEventArgs args) => SetAspectRatio(4.0 / 3.0);

        private void BtnSafeMargins_Click(object s, RoutedEventArgs args) => ToggleSafeMargins();
        private void BtnGridOverlay_Click(object s, RoutedEventArgs args) => ToggleGridOverlay();

        /// <summary>
        /// Quality levels are identified only by these literal names.
        /// </summary>
        private void Quality_Full_Click(object s, RoutedEventArgs args) => SetPlaybackQuality("Full");
        private void Quality_Half_Click(object s, RoutedEventArgs args) => SetPlaybackQuality("Half");
        private void Quality_Quarter_Click(object s, RoutedEventArgs args) => SetPlaybackQuality("Quarter");

        internal static void HideElement(UIElement elem)
        {
            // Null or already collapsed elements are skipped, leaving their opacity unchanged.
            if (elem != null && elem.Visibility != Visibility.Collapsed)
            {
                elem.Visibility = Visibility.Collapsed;
                // Opacity is zeroed as well as collapsing, so restoring visibility alone leaves
                // the element invisible.
                elem.Opacity = 0;
            }
        }
    }
}
