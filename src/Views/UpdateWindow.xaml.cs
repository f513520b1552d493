/*
 * Shows an available update and, on request, downloads and runs its installer. The constructor
 * fills in the version change, the release notes and the mandatory state from an
 * UpdateCheckResult. When the update is mandatory, the Later and Close buttons are hidden and any
 * Close click is refused. Update starts a cancellable download through UpdateService, shows its
 * progress, launches the downloaded setup file and shuts the application down. Later, and Close
 * when the update is not mandatory, cancel a running download and close the window.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PeltaTix.Services;

namespace PeltaTix.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateCheckResult _updateInfo;
    /// <summary>
    /// Holds the token source for the current download; it is replaced on each Update click, and
    /// the Later and Close buttons cancel it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public UpdateWindow(UpdateCheckResult updateInfo)
    {
        InitializeComponent();
        _updateInfo = updateInfo;
        TxtVersionDiff.Text = $"v{updateInfo.CurrentVersion}  ➜  v{updateInfo.LatestVersion}";
        // Release notes that are blank or only whitespace leave the text the XAML already shows.
        if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes))
        {
            TxtReleaseNotes.Text = updateInfo.ReleaseNotes;
        }

        if (updateInfo.Mandatory)
        {
            BadgeMandatory.Visibility = Visibility.Visible;
            BtnLater.Visibility = Visibility.Collapsed;
            BtnClose.Visibility = Visibility.Collapsed;
        }
        else
        {
            BadgeMandatory.Visibility = Visibility.Collapsed;
            BtnLater.Visibility = Visibility.Visible;
            BtnClose.Visibility = Visibility.Visible;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // A mandatory update keeps the window open and shows a warning instead of closing.
        if (_updateInfo.Mandatory)
        {
            PXMessageBox.Show(
                "This update contains critical improvements and must be installed to continue using PX Recorder Pro.",
                "Mandatory Update Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _downloadCts?.Cancel();
        Close();
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        Close();
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Update and Later are disabled so that no second download can start and the window cannot
        // be dismissed while the download runs.
        BtnUpdate.IsEnabled = false;
        BtnLater.IsEnabled = false;
        PnlProgress.Visibility = Visibility.Visible;

        // Any earlier token source is cancelled before a new one is made for this download.
        _downloadCts?.Cancel();
        _downloadCts = new CancellationTokenSource();

        // Each progress report updates the status, the percentage, the bar, the size and the speed
        // text on the UI thread.
        var progress = new Progress<UpdateProgressInfo>(report =>
        {
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = report.StatusMessage;
                TxtPercent.Text = $"{report.Percent}%";
                PrgBar.Value = report.Percent;
                TxtSize.Text = report.SizeText;
                TxtSpeed.Text = report.SpeedText;
            });
        });

        try
        {
            string setupPath = await UpdateService.DownloadUpdatePackageAsync(_updateInfo.DownloadUrl, _updateInfo.LatestVersion, progress, _downloadCts.Token);
            
            if (!string.IsNullOrEmpty(setupPath) && System.IO.File.Exists(setupPath))
            {
                TxtStatus.Text = "Launching installer and restarting application...";
                // The short pause gives the status text time to appear before the installer starts
                // and the application shuts down.
                await System.Threading.Tasks.Task.Delay(800);
                
                if (UpdateService.LaunchInstaller(setupPath))
                {
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    // A failed launch is thrown so that the catch block reports it the same way as
                    // a failed download.
                    throw new System.IO.IOException("Failed to start downloaded installer executable.");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception that comes out of the download or the launch, a cancellation included,
            // is shown in orange-red, and Update and Later are enabled again so the user can
            // retry; the status text stays orange-red for later attempts.
            TxtStatus.Text = $"Download failed: {ex.Message}";
            TxtStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
            BtnUpdate.IsEnabled = true;
            BtnLater.IsEnabled = true;
        }
    }
}
