/*
 * Keeps the streaming settings controls in step with a MainViewModel in the DataContext: the
 * platform radio buttons, the stream key shown in a masked PasswordBox or a plain TextBox, and the
 * server URL preset. Data moves both ways. View-model PropertyChanged events for StreamKey and
 * StreamPlatform update the controls, and edits in either key box are written back to StreamKey
 * and mirrored into the other box. The shared _isUpdatingKey flag stops these updates from
 * triggering one another without end. Loading the view and swapping the DataContext both run a
 * full sync, and a blank server URL is filled from the current platform's preset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class StreamView : UserControl
    {
        /// <summary>
        /// Set while code is writing the key into a box or the view model. Setting Password raises
        /// PasswordChanged, setting Text raises TextChanged, and setting StreamKey can raise
        /// PropertyChanged, so without this flag each write would echo back through the other
        /// handlers.
        /// </summary>
        private bool _isUpdatingKey = false;

        public StreamView()
        {
            InitializeComponent();
            this.Loaded += StreamView_Loaded;
            this.DataContextChanged += StreamView_DataContextChanged;
        }

        private void StreamView_Loaded(object sender, RoutedEventArgs e)
        {
            SyncWithViewModel();
        }

        private void StreamView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unsubscribed so that changes to it no longer reach this view
            // after the DataContext is swapped.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldVm)
            {
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            }
            // Any INotifyPropertyChanged context is subscribed, but the sync methods only do
            // anything when the context is a MainViewModel.
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newVm)
            {
                newVm.PropertyChanged += ViewModel_PropertyChanged;
            }
            SyncWithViewModel();
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.StreamKey))
            {
                SyncKeyFromViewModel();
            }
            else if (e.PropertyName == nameof(MainViewModel.StreamPlatform))
            {
                SyncPlatformRadio();
            }
        }

        private void SyncWithViewModel()
        {
            if (DataContext is MainViewModel vm)
            {
                // The platform is synced first because it may replace an unknown platform with
                // YouTube before the key and the preset are used.
                SyncPlatformRadio();
                SyncKeyFromViewModel();
                
                // If it's blank, re-apply platform default
                if (string.IsNullOrEmpty(vm.StreamServerUrl))
                {
                    vm.ApplyPlatformPreset(vm.StreamPlatform);
                }
            }
        }

        private void SyncKeyFromViewModel()
        {
            // Returns when a key write is already in progress, for example when one of the key
            // handlers sets StreamKey and the view model reports the change.
            if (_isUpdatingKey) return;
            if (DataContext is MainViewModel vm)
            {
                _isUpdatingKey = true;
                try
                {
                    var currentKey = vm.StreamKey ?? string.Empty;
                    // Each box is written only when its value differs, which avoids raising change
                    // events for values that are already shown.
                    if (StreamKeyBox != null && StreamKeyBox.Password != currentKey)
                    {
                        StreamKeyBox.Password = currentKey;
                    }
                    if (StreamKeyVisibleBox != null && StreamKeyVisibleBox.Text != currentKey)
                    {
                        StreamKeyVisibleBox.Text = currentKey;
                    }
                }
                finally
                {
                    _isUpdatingKey = false;
                }
            }
        }

        private void SyncPlatformRadio()
        {
            if (DataContext is MainViewModel vm)
            {
                var platform = vm.StreamPlatform;
                // Platforms are compared ignoring case, so "youtube" checks the YouTube button and
                // is left as it is in the view model. A null, empty or unknown value such as
                // "Twitch" is replaced with "YouTube".
                if (string.IsNullOrEmpty(platform) || 
                    (!platform.Equals("YouTube", StringComparison.OrdinalIgnoreCase) && 
                     !platform.Equals("Facebook", StringComparison.OrdinalIgnoreCase) && 
                     !platform.Equals("Custom", StringComparison.OrdinalIgnoreCase)))
                {
                    vm.StreamPlatform = "YouTube";
                    platform = "YouTube";
                }

                // Checking a radio button raises Platform_Checked, which compares ignoring case
                // and so does not write the platform back again.
                if (RbYouTube != null) RbYouTube.IsChecked = platform.Equals("YouTube", StringComparison.OrdinalIgnoreCase);
                if (RbFacebook != null) RbFacebook.IsChecked = platform.Equals("Facebook", StringComparison.OrdinalIgnoreCase);
                if (RbCustom != null) RbCustom.IsChecked = platform.Equals("Custom", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void Platform_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag != null)
            {
                if (DataContext is MainViewModel vm)
                {
                    // Tag is already known to be non-null here, so Content is used only if Tag's
                    // ToString returns null.
                    var tag = rb.Tag.ToString() ?? rb.Content?.ToString() ?? "YouTube";
                    // The platform is written only when it differs, ignoring case, which keeps a
                    // reported change from bouncing between the view model and the radio buttons.
                    if (!string.Equals(vm.StreamPlatform, tag, StringComparison.OrdinalIgnoreCase))
                    {
                        vm.StreamPlatform = tag;
                    }
                    
                    // After a platform switch, both key boxes are reloaded from the view model's
                    // StreamKey.
                    SyncKeyFromViewModel();
                }
            }
        }

        private void ShowKeyToggle_Click(object sender, RoutedEventArgs e)
        {
            if (StreamKeyVisibleBox == null || StreamKeyBox == null) return;

            // Whichever box is being shown is filled from the box being hidden, so the key the
            // user sees stays the same when switching between masked and plain display.
            if (StreamKeyVisibleBox.Visibility == Visibility.Visible)
            {
                StreamKeyVisibleBox.Visibility = Visibility.Collapsed;
                StreamKeyBox.Visibility = Visibility.Visible;
                StreamKeyBox.Password = StreamKeyVisibleBox.Text;
            }
            else
            {
                StreamKeyVisibleBox.Visibility = Visibility.Visible;
                StreamKeyBox.Visibility = Visibility.Collapsed;
                StreamKeyVisibleBox.Text = StreamKeyBox.Password;
            }
        }

        private void StreamKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingKey) return;
            if (DataContext is MainViewModel vm && StreamKeyBox != null)
            {
                // The flag keeps the mirrored Text write from raising TextChanged back into the
                // view model, and keeps a PropertyChanged for StreamKey from writing the boxes
                // while they are being updated.
                _isUpdatingKey = true;
                try
                {
                    vm.StreamKey = StreamKeyBox.Password;
                    if (StreamKeyVisibleBox != null)
                    {
                        StreamKeyVisibleBox.Text = StreamKeyBox.Password;
                    }
                }
                finally
                {
                    _isUpdatingKey = false;
                }
            }
        }

        private void StreamKeyVisibleBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingKey) return;
            if (DataContext is MainViewModel vm && StreamKeyVisibleBox != null)
            {
                // This mirrors the PasswordChanged handler in the opposite direction, with the
                // same flag guarding against echoed events.
                _isUpdatingKey = true;
                try
                {
                    vm.StreamKey = StreamKeyVisibleBox.Text;
                    if (StreamKeyBox != null)
                    {
                        StreamKeyBox.Password = StreamKeyVisibleBox.Text;
                    }
                }
                finally
                {
                    _isUpdatingKey = false;
                }
            }
        }

        private void PasteStreamKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    // Clipboard text is trimmed, so a key copied with surrounding spaces or a
                    // trailing newline is stored without them; text that is empty after trimming
                    // leaves the key unchanged.
                    var clipText = Clipboard.GetText().Trim();
                    if (!string.IsNullOrEmpty(clipText))
                    {
                        if (DataContext is MainViewModel vm)
                        {
                            vm.StreamKey = clipText;
                            // The boxes are refreshed directly; if PropertyChanged has already
                            // updated them, the value checks in SyncKeyFromViewModel make this
                            // call write nothing.
                            SyncKeyFromViewModel();
                        }
                    }
                }
            }
            catch
            {
                // Ignore clipboard exceptions
            }
        }

        private void CopyStreamKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is MainViewModel vm)
                {
                    if (!string.IsNullOrEmpty(vm.StreamKey))
                    {
                        // The confirmation is shown only after SetText returns, so a clipboard
                        // failure skips it.
                        Clipboard.SetText(vm.StreamKey);
                        PXMessageBox.Show("Stream Key copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch
            {
                // Ignore clipboard exceptions
            }
        }

        private void ClearStreamKey_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.StreamKey = string.Empty;
                SyncKeyFromViewModel();
            }
        }

        private void OpenPlatformDashboard_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && !string.IsNullOrEmpty(vm.PlatformDashboardUrl))
            {
                try
                {
                    // UseShellExecute set to true lets the operating system open the URL with the
                    // default handler, which starts no process if there is a launch error; such
                    // errors are ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = vm.PlatformDashboardUrl,
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Ignore launch exceptions
                }
            }
        }

        private void ResetDefaultUrl_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Applies the current platform's preset again, which is also how a blank server
                // URL is filled during a sync.
                vm.ApplyPlatformPreset(vm.StreamPlatform);
            }
        }
    }
}
