/*
 * Hosts the main view model as the window's data context and wires window-level behavior around
 * it. On load the window maximizes, starts hotkeys, runs a background license check, opens a
 * project passed at startup if there is one, and later checks for updates. On close it releases
 * the hotkeys and disposes the view model. Title-bar handlers take over dragging, minimizing,
 * maximizing and closing, and window state plus width decide whether the sidebar shows: maximized
 * shows it, otherwise it needs at least 1100 pixels of width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PeltaTix.ViewModels;

namespace PeltaTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and also used as the DataContext, so the bindings and these
        /// handlers share one instance.
        /// </summary>
        private MainViewModel? _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            // When window is shown, initialize hotkeys
            Loaded += (s, e) =>
            {
                // Start maximized
                WindowState = WindowState.Maximized;
                UpdateMaximizeButtonVisual();
                if (_viewModel != null)
                {
                    // Hotkeys are set up only after the window has loaded, not in the constructor;
                    // CleanupHotkeys in the Closed handler undoes this.
                    _viewModel.InitializeHotkeys(this);
                    // Perform license verification in background on startup
                    _viewModel.CheckLicenseOnlineAsync(false);
                    // A project file given on the command line opens in the editor. Loaded reaches
                    // this window before its children, so the open waits until the editor and its
                    // timeline have run their own Loaded handlers.
                    if (App.StartupProjectPath != null)
                    {
                        _viewModel.IsVideoEditorVisible = true;
                        Dispatcher.BeginInvoke(new Action(() => VideoEditor.OpenProjectFile(App.StartupProjectPath)), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                // Perform update check in background on startup
                CheckForAppUpdatesAsync();
            };

            Closed += (s, e) =>
            {
                if (_viewModel != null)
                {
                    // Hotkeys are released before Dispose, so the view model is still intact while
                    // they are cleaned up.
                    _viewModel.CleanupHotkeys();
                    _viewModel.Dispose();
                }
            };

            // Set app Icon
            try
            {
                // Loads the icon from the assembly's resources; if the resource is missing or
                // fails to decode, the exception is swallowed and the window keeps its default
                // icon.
                Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/Images/app_icon.ico"));
            }
            catch { }
        }

        /// <summary>
        /// Async void so that Loaded can start it without awaiting; every exception is swallowed,
        /// so a failed check never reaches the user.
        /// </summary>
        private async void CheckForAppUpdatesAsync()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(2500); // Wait for UI to gracefully render first
                var updateInfo = await Services.UpdateService.CheckForUpdatesAsync();
                // The prompt appears only when an update exists and a download URL came back; if
                // either is missing, nothing is shown.
                if (updateInfo.HasUpdate && !string.IsNullOrEmpty(updateInfo.DownloadUrl))
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Owned by this window and shown modally, so it stays above the main
                        // window until dismissed.
                        var updateWindow = new PeltaTix.Views.UpdateWindow(updateInfo)
                        {
                            Owner = this
                        };
                        updateWindow.ShowDialog();
                    });
                }
            }
            catch { }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            UpdateMaximizeButtonVisual();
        }

        private void UpdateMaximizeButtonVisual()
        {
            if (BtnMaximizeWindow != null)
            {
                if (WindowState == WindowState.Maximized)
                {
                    // Restore icon
                    BtnMaximizeWindow.Content = "\uE923";
                    BtnMaximizeWindow.ToolTip = "Restore Down";
                }
                else
                {
                    // Maximize icon
                    BtnMaximizeWindow.Content = "\uE922";
                    BtnMaximizeWindow.ToolTip = "Maximize";
                }
            }

            // Sync sidebar visibility with window state and width
            if (DataContext is MainViewModel vm)
            {
                // Applies the same rule as Window_SizeChanged when the state changes: restoring to
                // a window 1000 pixels wide hides the sidebar, while 1280 wide shows it.
                if (WindowState == WindowState.Maximized)
                {
                    vm.IsSidebarVisible = true;
                }
                else
                {
                    vm.IsSidebarVisible = ActualWidth >= 1100.0;
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging works only in the normal state; DragMove throws if the left button is not
            // down, which the check and the empty catch both cover.
            if (WindowState == WindowState.Normal && e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    DragMove();
                }
                catch { }
            }
        }

        private void ToggleMaximize()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        // Titlebar custom menu invocation
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu directly beneath it on a left click, instead of
            // waiting for a right click.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void Logo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Clicking the logo returns to the dashboard through the view model's command,
                // with no parameter.
                vm.NavigateToDashboardCommand.Execute(null);
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                if (WindowState == WindowState.Maximized)
                {
                    // Each branch writes the property only when its value would change, so
                    // repeated size events during a resize leave it untouched.
                    if (!vm.IsSidebarVisible)
                    {
                        vm.IsSidebarVisible = true;
                    }
                }
                else
                {
                    if (ActualWidth < 1100.0)
                    {
                        if (vm.IsSidebarVisible)
                        {
                            vm.IsSidebarVisible = false;
                        }
                    }
                    else
                    {
                        if (!vm.IsSidebarVisible)
                        {
                            vm.IsSidebarVisible = true;
                        }
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
