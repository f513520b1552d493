/*
 * Drives the small transition editor on the timeline: it shows the type and duration of one side,
 * In or Out, of a clip's transitions, lets the user change the type from a combo box, and lets the
 * user step or type the duration. The fields _selectedTransitionClip and _selectedTransitionType
 * decide which clip and side every edit goes to. _isUpdatingCboTransType mutes the combo handler
 * while code changes the selection, and _lastAnimatedClip/_lastAnimatedType limit the bounce to
 * real selection changes. Each edit calls RaiseTimelineChanged, changes the clip, calls
 * RedrawClips, and then calls FlushUndoState on the enclosing VideoEditorView.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        // Transition controller helpers

        private void ShowTransitionControllerPanel(TimelineClip clip, string type)
        {
            // When the panel element is missing, the method returns without updating anything.
            if (TransitionControllerPanel == null) return;

            // Only the exact string "In" selects the In side; any other value, including "Out",
            // reads the Out-side type and duration.
            string transType = type == "In" ? clip.TransitionInType : clip.TransitionOutType;
            double duration = type == "In" ? clip.TransitionInDuration : clip.TransitionOutDuration;

            LblTransName.Text = transType;
            LblTransName.Foreground = Brushes.White;

            // Dynamic text marquee animation
            double textWidth = 0;
            // Measures the rendered width of the name with the label's own font and the current
            // DPI scale, so it can be compared with the label's visible width in
            // device-independent pixels.
            if (!string.IsNullOrEmpty(transType))
            {
                var ft = new FormattedText(
                    transType,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(LblTransName.FontFamily, LblTransName.FontStyle, LblTransName.FontWeight, LblTransName.FontStretch),
                    LblTransName.FontSize,
                    Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                textWidth = ft.Width;
            }

            double visibleWidth = 70; // Visible width of the name label
            if (TransNameTranslation != null)
            {
                // Passing null removes any marquee still running from an earlier selection, so the
                // local X value of 0 applies again before a new animation may start.
                TransNameTranslation.BeginAnimation(TranslateTransform.XProperty, null);
                TransNameTranslation.X = 0;

                if (textWidth > visibleWidth)
                {
                    // Worked example: a name 120 px wide against 70 visible gives a scroll
                    // distance of 58, targetX -58, and a duration of max(2, 58/15) ≈ 3.87 s; a
                    // short name never scrolls.
                    double scrollDistance = textWidth - visibleWidth + 8; // add padding
                    double targetX = -scrollDistance;

                    double speed = 15.0; // pixels per second
                    double durationSecs = Math.Max(2.0, Math.Abs(targetX) / speed);

                    // After a 1 s delay, the text slides from 5 to targetX, reverses back, and
                    // repeats forever until it is cleared here or in
                    // HideTransitionControllerPanel.
                    var scrollAnim = new DoubleAnimation
                    {
                        From = 5,
                        To = targetX,
                        Duration = TimeSpan.FromSeconds(durationSecs),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(1.0)
                    };
                    TransNameTranslation.BeginAnimation(TranslateTransform.XProperty, scrollAnim);
                }
            }

            // Shows the duration with one decimal, so a 2-second transition reads "2.0s".
            TxtTransDuration.Text = $"{duration:F1}s";
            // SetResourceReference keeps these brushes bound to their resource keys, so they
            // follow theme changes, unlike the fixed brushes assigned with TryFindResource below.
            TxtTransDuration.SetResourceReference(ForegroundProperty, "PPro_TextPrimaryBrush");
            TxtTransDuration.SetResourceReference(BackgroundProperty, "PPro_SurfaceRaisedBrush");
            TxtTransDuration.IsEnabled = true;
            BtnTransDec.IsEnabled = true;
            BtnTransInc.IsEnabled = true;
            TransCtrlIcon.Fill = Brushes.Gold;

            TransitionControllerPanel.Visibility = Visibility.Visible;

            // Active colors for the transition panel
            TransitionControllerPanel.Background = TryFindResource("PPro_SurfaceRaisedBrush") as Brush 
                ?? new SolidColorBrush(Color.FromArgb(238, 20, 17, 26));
            TransitionControllerPanel.BorderBrush = TryFindResource("PrimaryAccentBrush") as Brush 
                ?? new SolidColorBrush(Color.FromArgb(255, 155, 81, 224));

            // Show/Hide In/Out individual buttons depending on isIn/isOut states
            bool isIn = clip.TransitionInDuration > 0 && clip.TransitionInType != "None";
            bool isOut = clip.TransitionOutDuration > 0 && clip.TransitionOutType != "None";

            if (BtnSelectTransIn != null)
            {
                BtnSelectTransIn.Visibility = isIn ? Visibility.Visible : Visibility.Collapsed;
                // The button for the side being edited gets the accent fill and a thicker border;
                // the other side's button gets the plain look.
                if (type == "In")
                {
                    BtnSelectTransIn.Background = TryFindResource("PrimaryAccentBrush") as Brush 
                        ?? new SolidColorBrush(Color.FromArgb(255, 155, 81, 224));
                    BtnSelectTransIn.BorderBrush = TryFindResource("PrimaryAccentBrush") as Brush 
                        ?? new SolidColorBrush(Color.FromArgb(255, 187, 136, 255));
                    BtnSelectTransIn.BorderThickness = new Thickness(1.5);
                }
                else
                {
                    BtnSelectTransIn.Background = Brushes.Transparent;
                    BtnSelectTransIn.BorderBrush = TryFindResource("PPro_BorderBrush") as Brush 
                        ?? new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                    BtnSelectTransIn.BorderThickness = new Thickness(1.0);
                }
            }

            if (BtnSelectTransOut != null)
            {
                BtnSelectTransOut.Visibility = isOut ? Visibility.Visible : Visibility.Collapsed;
                if (type == "Out")
                {
                    BtnSelectTransOut.Background = TryFindResource("PrimaryAccentBrush") as Brush 
                        ?? new SolidColorBrush(Color.FromArgb(255, 155, 81, 224));
                    BtnSelectTransOut.BorderBrush = TryFindResource("PrimaryAccentBrush") as Brush 
                        ?? new SolidColorBrush(Color.FromArgb(255, 187, 136, 255));
                    BtnSelectTransOut.BorderThickness = new Thickness(1.5);
                }
                else
                {
                    BtnSelectTransOut.Background = Brushes.Transparent;
                    BtnSelectTransOut.BorderBrush = TryFindResource("PPro_BorderBrush") as Brush 
                        ?? new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                    BtnSelectTransOut.BorderThickness = new Thickness(1.0);
                }
            }

            if (TransCtrlSeparator1 != null)
            {
                // The separator appears only when both selector buttons are visible.
                TransCtrlSeparator1.Visibility = (isIn && isOut) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Transition Type mini selector
            if (CboTransType != null)
            {
                // Setting SelectedItem below raises SelectionChanged; the flag makes
                // CboTransType_SelectionChanged return, so showing the panel never writes back to
                // the clip or records an edit.
                _isUpdatingCboTransType = true;
                CboTransType.IsEnabled = true;
                CboTransType.SetResourceReference(BackgroundProperty, "PPro_SurfaceRaisedBrush");
                CboTransType.SetResourceReference(ForegroundProperty, "PPro_TextPrimaryBrush");

                bool matched = false;
                // Items are matched by their content text against the clip's transition type.
                foreach (ComboBoxItem item in CboTransType.Items)
                {
                    if (item.Content.ToString() == transType)
                    {
                        CboTransType.SelectedItem = item;
                        matched = true;
                        break;
                    }
                }
                // A type not found in the list is added as a new item. It stays in Items, so later
                // calls match it instead of adding it again.
                if (!matched && !string.IsNullOrEmpty(transType) && transType != "None")
                {
                    var customItem = new ComboBoxItem { Content = transType };
                    CboTransType.Items.Add(customItem);
                    CboTransType.SelectedItem = customItem;
                }
                else if (transType == "None")
                {
                    // "None" selects the first item. An empty type leaves the previous selection
                    // in place.
                    CboTransType.SelectedIndex = 0;
                }
                _isUpdatingCboTransType = false;
            }

            // Bounce the panel ONLY IF selection has changed
            if (clip != _lastAnimatedClip || type != _lastAnimatedType)
            {
                _lastAnimatedClip = clip;
                _lastAnimatedType = type;

                var bounceAnim = new DoubleAnimation
                {
                    From = -10,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.4),
                    EasingFunction = new BounceEase { Bounces = 2, Bounciness = 2.0 }
                };
                // The panel drops from 10 px above its place to 0 over 0.4 s with two bounces.
                TransCtrlTranslation.BeginAnimation(TranslateTransform.YProperty, bounceAnim);
            }
        }

        private void HideTransitionControllerPanel()
        {
            if (TransitionControllerPanel == null) return;

            TransitionControllerPanel.Visibility = Visibility.Collapsed;
            // Restores the placeholder text and the secondary brush in place of the white used for
            // an active transition.
            LblTransName.Text = "Select transition";
            LblTransName.SetResourceReference(TextBlock.ForegroundProperty, "PPro_TextSecondaryBrush");

            if (TransNameTranslation != null)
            {
                TransNameTranslation.BeginAnimation(TranslateTransform.XProperty, null);
                TransNameTranslation.X = 0;
            }

            TxtTransDuration.Text = "--s";
            TxtTransDuration.SetResourceReference(ForegroundProperty, "PPro_TextMutedBrush");
            TxtTransDuration.SetResourceReference(BackgroundProperty, "SubtleSurfaceBrush");
            TxtTransDuration.IsEnabled = false;
            BtnTransDec.IsEnabled = false;
            BtnTransInc.IsEnabled = false;
            TransCtrlIcon.Fill = Brushes.Gray;

            // Hide In/Out selector buttons
            if (BtnSelectTransIn != null)
            {
                BtnSelectTransIn.Visibility = Visibility.Collapsed;
            }
            if (BtnSelectTransOut != null)
            {
                BtnSelectTransOut.Visibility = Visibility.Collapsed;
            }
            if (TransCtrlSeparator1 != null)
            {
                TransCtrlSeparator1.Visibility = Visibility.Collapsed;
            }

            // Mini selector placeholder
            if (CboTransType != null)
            {
                // The flag keeps the cleared selection from reaching the clip through
                // CboTransType_SelectionChanged.
                _isUpdatingCboTransType = true;
                CboTransType.IsEnabled = false;
                CboTransType.Background = new SolidColorBrush(Color.FromArgb(17, 255, 255, 255));
                CboTransType.SelectedIndex = -1;
                _isUpdatingCboTransType = false;
            }

            TransitionControllerPanel.Background = TryFindResource("PPro_SurfaceBrush") as Brush 
                ?? new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            TransitionControllerPanel.BorderBrush = TryFindResource("PPro_BorderBrush") as Brush 
                ?? new SolidColorBrush(Color.FromArgb(37, 255, 255, 255));
            // Clearing these makes the next ShowTransitionControllerPanel bounce, even when it
            // shows the same clip and side again.
            _lastAnimatedClip = null;
            _lastAnimatedType = null;
        }

        private void BtnSelectTransIn_Click(object sender, RoutedEventArgs e)
        {
            // Switches the editor to the In side of the clip already selected; nothing happens
            // when no clip is selected.
            if (_selectedTransitionClip != null)
            {
                SelectTransition(_selectedTransitionClip, "In");
            }
        }

        private void BtnSelectTransOut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTransitionClip != null)
            {
                SelectTransition(_selectedTransitionClip, "Out");
            }
        }

        private void CboTransType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by code, and any change while no clip or side is
            // selected.
            if (_isUpdatingCboTransType || _selectedTransitionClip == null || string.IsNullOrEmpty(_selectedTransitionType))
                return;

            if (CboTransType.SelectedItem is ComboBoxItem item)
            {
                // Falls back to "None" when ToString returns null.
                string selectedName = item.Content.ToString() ?? "None";
                // RaiseTimelineChanged runs before the clip is changed, and the same order is used
                // in UpdateSelectedTransitionDuration.
                RaiseTimelineChanged();

                if (_selectedTransitionType == "In")
                {
                    _selectedTransitionClip.TransitionInType = selectedName;
                    // Choosing "None" sets the duration to 0, so the side no longer counts as
                    // present. A real type on a side whose duration is effectively zero gets a 1.0
                    // s default, so the transition appears right away.
                    if (selectedName == "None")
                    {
                        _selectedTransitionClip.TransitionInDuration = 0;
                    }
                    else if (_selectedTransitionClip.TransitionInDuration <= 0.0001)
                    {
                        _selectedTransitionClip.TransitionInDuration = 1.0;
                    }
                }
                else
                {
                    _selectedTransitionClip.TransitionOutType = selectedName;
                    if (selectedName == "None")
                    {
                        _selectedTransitionClip.TransitionOutDuration = 0;
                    }
                    else if (_selectedTransitionClip.TransitionOutDuration <= 0.0001)
                    {
                        _selectedTransitionClip.TransitionOutDuration = 1.0;
                    }
                }

                RedrawClips();
                // After "None" the side is gone, so the selection is dropped; otherwise the panel
                // is rebuilt to show the new type.
                if (selectedName == "None")
                {
                    DeselectTransition();
                }
                else
                {
                    ShowTransitionControllerPanel(_selectedTransitionClip, _selectedTransitionType);
                }
                // Looks up the nearest VideoEditorView ancestor; when there is none, no undo flush
                // happens.
                FindParent<VideoEditorView>(this)?.FlushUndoState();
            }
        }

        private void BtnTransDec_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTransitionClip == null || string.IsNullOrEmpty(_selectedTransitionType)) return;
            double currentDur = _selectedTransitionType == "In" 
                ? _selectedTransitionClip.TransitionInDuration 
                : _selectedTransitionClip.TransitionOutDuration;
            // The floor is 0.1 s, so 0.15 becomes 0.1 rather than 0.05. Stepping down never
            // removes a transition; only choosing "None" does that.
            UpdateSelectedTransitionDuration(Math.Max(0.1, currentDur - 0.1));
        }

        private void BtnTransInc_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTransitionClip == null || string.IsNullOrEmpty(_selectedTransitionType)) return;
            double currentDur = _selectedTransitionType == "In" 
                ? _selectedTransitionClip.TransitionInDuration 
                : _selectedTransitionClip.TransitionOutDuration;
            // The ceiling is half the clip length. Example: on a 3.0 s clip, 1.45 + 0.1 is capped
            // at 1.5.
            double halfClip = _selectedTransitionClip.DurationSeconds / 2.0;
            UpdateSelectedTransitionDuration(Math.Min(halfClip, currentDur + 0.1));
        }

        private void TxtTransDuration_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits. Marking the event handled stops it from being processed further
            // after the value is applied and focus is cleared.
            if (e.Key == Key.Enter)
            {
                ApplyTransitionDurationFromTextBox();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void TxtTransDuration_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyTransitionDurationFromTextBox();
        }

        private void ApplyTransitionDurationFromTextBox()
        {
            if (_selectedTransitionClip == null || string.IsNullOrEmpty(_selectedTransitionType)) return;
            // Removes every "s" and trims whitespace, so "2.5s" becomes "2.5". Parsing uses the
            // invariant culture, so the decimal separator must be a point.
            string text = TxtTransDuration.Text.Replace("s", "").Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                double halfClip = _selectedTransitionClip.DurationSeconds / 2.0;
                // Clamps to [0.1, half the clip]; for example, 5 on a 3.0 s clip becomes 1.5. On a
                // 0.1 s clip the ceiling is 0.05, and the outer Max still returns 0.1.
                double clampedVal = Math.Max(0.1, Math.Min(halfClip, val));
                UpdateSelectedTransitionDuration(clampedVal);
            }
            else
            {
                // Text that cannot be parsed changes nothing on the clip; the box is reset to the
                // stored duration.
                double currentDur = _selectedTransitionType == "In" 
                    ? _selectedTransitionClip.TransitionInDuration 
                    : _selectedTransitionClip.TransitionOutDuration;
                TxtTransDuration.Text = $"{currentDur:F1}s";
            }
        }

        private void UpdateSelectedTransitionDuration(double newDuration)
        {
            // Every caller already checks this, but the guard also covers direct calls with
            // nothing selected.
            if (_selectedTransitionClip == null || string.IsNullOrEmpty(_selectedTransitionType)) return;

            RaiseTimelineChanged();
            if (_selectedTransitionType == "In")
            {
                _selectedTransitionClip.TransitionInDuration = newDuration;
            }
            else
            {
                _selectedTransitionClip.TransitionOutDuration = newDuration;
            }

            // Rewrites the box so it shows the value actually stored after clamping, in the same
            // one-decimal format.
            TxtTransDuration.Text = $"{newDuration:F1}s";
            RedrawClips();
            FindParent<VideoEditorView>(this)?.FlushUndoState();
        }

        public static List<string> GetAllTransitions()
        {
            // The list is built on the first call and cached in a static field shared by every
            // instance; later calls return the same list object.
            if (_allTransitions == null)
            {
                // "None" is added before the catalog names, but the sort that follows puts it in
                // alphabetical order rather than necessarily first.
                _allTransitions = new List<string> { "None" };
                _allTransitions.AddRange(TransitionCatalog.Names);

                // Sort alphabetically for clean user experience
                _allTransitions = _allTransitions.OrderBy(x => x).ToList();
            }
            return _allTransitions;
        }
    }
}
