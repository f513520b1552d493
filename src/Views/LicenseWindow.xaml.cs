/*
 * Runs license activation for the shared main view model inside a draggable window that shows this
 * machine's hardware ID. On activate, the typed key is normalized and checked against the view
 * model's ban and active-license state. It is then tried online, with a local check used only when
 * the server cannot be reached. A successful key is written back to the view model, saved at once,
 * and the window closes itself two seconds later.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PeltaTix.ViewModels;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// License state is read from and written back to this view model, so changes here are seen
        /// by the rest of the app.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// Computed once in the constructor and reused for display, the clipboard, and both online
        /// and offline validation.
        /// </summary>
        private readonly string _hwid;

        public LicenseWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _hwid = HardwareIdHelper.GetHardwareId();

            HwidBox.Text = _hwid;
            LicenseKeyBox.Text = _vm.LicenseKey;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void CopyHwid_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_hwid);
            ShowStatus("Hardware ID copied to clipboard!", Brushes.DeepSkyBlue);
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Upper-casing and trimming make " abc-1 " match a stored "ABC-1" in the comparisons
            // below.
            var key = LicenseKeyBox.Text.Trim().ToUpper();
            if (string.IsNullOrEmpty(key))
            {
                ShowStatus("Please enter a valid license key.", Brushes.OrangeRed);
                return;
            }

            if (_vm.IsDeviceBanned)
            {
                ShowStatus("This workstation has been restricted by the administrator.", Brushes.OrangeRed);
                return;
            }

            // Only an unexpired Pro license with the same key stops here; an expired one falls
            // through and is reactivated.
            if (_vm.IsProVersion && _vm.LicenseKey == key && _vm.LicenseExpiryDate is DateTime currentExp && currentExp.ToUniversalTime() > DateTime.UtcNow)
            {
                ShowStatus("This license is already active.", Brushes.DeepSkyBlue);
                return;
            }

            ShowStatus("Connecting to ValvaTra license server...", Brushes.DeepSkyBlue);
            // Disabled while the request runs; every early return and the catch block turn it back
            // on.
            ActivateButton.IsEnabled = false;

            try
            {
                // Attempt online activation against the license server
                var result = await OnlineLicenseService.ActivateLicenseOnlineAsync(_hwid, key);

                DateTime expiresUtc;
                string customerPlan = "Pro";

                // A missing server expiry becomes 100 years ahead, which the 50-year test below
                // reports as Lifetime.
                if (result.Success)
                {
                    // Online activation succeeded
                    expiresUtc = result.ExpiryDate ?? DateTime.UtcNow.AddYears(100);
                    customerPlan = result.Plan ?? "Pro";
                }
                else
                {
                    // Server was reachable: show its rejection reason
                    if (result.ServerReachable)
                    {
                        ShowStatus(result.Message, Brushes.OrangeRed);
                        ActivateButton.IsEnabled = true;
                        return;
                    }
                    
                    // Offline fallback when the server cannot be reached
                    if (!ValidateLicenseOffline(key))
                    {
                        ShowStatus("Invalid License Key or does not match this machine's Hardware ID.", Brushes.OrangeRed);
                        ActivateButton.IsEnabled = true;
                        return;
                    }

                    // Check cryptographically signed expiry date inside key
                    if (SignedLicense.IsSignedKey(key))
                    {
                        // Expiry and plan carried inside a signed key replace the 100-year and
                        // "Pro" defaults.
                        SignedLicense.TryValidate(key, _hwid, out var exp, out var plan);
                        expiresUtc = exp;
                        customerPlan = plan;
                    }
                    else
                    {
                        // Unsigned key, default 100 years
                        expiresUtc = DateTime.UtcNow.AddYears(100);
                    }
                }

                // The replace prompt comes only after the new key has passed validation; answering
                // anything but Yes leaves the current license untouched.
                if (_vm.IsProVersion && _vm.LicenseKey != key && _vm.LicenseExpiryDate is DateTime dExp && dExp.ToUniversalTime() > DateTime.UtcNow)
                {
                    if (PXMessageBox.Show("You already have an active license. Do you want to replace it with this new key?", "Active License Found", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        ActivateButton.IsEnabled = true;
                        return;
                    }
                }
                
                // Key, expiry, Pro flag and check time are all set before the settings are saved.
                _vm.LicenseKey = key;
                _vm.LicenseExpiryDate = expiresUtc;
                _vm.IsProVersion = true;
                _vm.LastLicenseCheckDate = DateTime.UtcNow;
                
                // Force immediate persist settings
                _vm.RequestSaveSettings();
                _vm.SaveSettings();

                // A 100-year default shows as "Pro (Lifetime)", while an expiry two years out
                // shows the plan with its local yyyy-MM-dd date.
                string statusMsg = expiresUtc > DateTime.UtcNow.AddYears(50)
                    ? $"{customerPlan} (Lifetime)"
                    : $"{customerPlan} (Valid until {expiresUtc.ToLocalTime():yyyy-MM-dd})";

                ShowStatus($"🎉 Successfully Activated! {statusMsg}", Brushes.LimeGreen);
                
                // The delay keeps the success message visible; the handler stops the timer so
                // Close runs only once.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    Close();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // Errors from the online call or the settings save end up here and leave the
                // window open for another try.
                ShowStatus("Activation Error: " + ex.Message, Brushes.OrangeRed);
                ActivateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The local check binds the key to this machine's ID and discards the validator's out
        /// value.
        /// </summary>
        private bool ValidateLicenseOffline(string key)
        {
            return LicenseManager.ValidateAnyLicenseKey(key, _hwid, out _);
        }

        /// <summary>
        /// Each call replaces the previous message and color and makes the text visible.
        /// </summary>
        private void ShowStatus(string message, Brush color)
        {
            StatusText.Text = message;
            StatusText.Foreground = color;
            StatusText.Visibility = Visibility.Visible;
        }
    }
}
