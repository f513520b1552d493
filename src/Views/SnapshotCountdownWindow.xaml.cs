/*
 * A countdown overlay that the caller drives: build it with the starting seconds, call UpdateCount
 * on each tick, and after it closes read IsCancelled to learn whether the user aborted. The window
 * does no timing of its own. It opens near the top of the primary screen and can be dragged.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PeltaTix.Views;

/// <summary>
/// Lightweight overlay countdown timer floating at the top edge of the display.
/// </summary>
public partial class SnapshotCountdownWindow : Window
{
    public bool IsCancelled { get; private set; } = false;

    public SnapshotCountdownWindow(int initialSeconds)
    {
        InitializeComponent();

        // Position purely horizontally center, vertically near-top safe edge area
        double screenWidth = SystemParameters.PrimaryScreenWidth;
        // Centres a box assumed to be 360 DIPs wide; for example, a width of 1920 gives Left 780,
        // and narrow screens clamp to 20.
        Left = Math.Max(20, (screenWidth - 360) / 2);
        Top = 45;

        UpdateCount(initialSeconds);
    }

    public void UpdateCount(int secondsRemaining)
    {
        CountdownNumberText.Text = secondsRemaining.ToString();

        // Pop animation scaling effect from 1.3x to 1.0x
        try
        {
            // The same animation drives both axes for a uniform pop, and each call restarts it
            // from 1.3.
            var scaleAnim = new DoubleAnimation
            {
                From = 1.3,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            NumberScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            NumberScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        }
        catch { }
    }

    private void Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button is no longer down, so that exception is
            // swallowed.
            try { DragMove(); } catch { }
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The flag is set before Close, so code that runs when the window closes already sees
            // the cancellation.
            IsCancelled = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        IsCancelled = true;
        Close();
    }
}
