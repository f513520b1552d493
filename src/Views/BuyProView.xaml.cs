/*
 * Drives a purchase page. Plan buttons fill in an amount and a plan name and open a payment
 * overlay. Contact buttons send the chosen plan plus hardware and system details through WhatsApp,
 * Telegram or Facebook. WhatsApp receives the text inside its link, while Telegram and Facebook
 * rely on the clipboard and a prompt telling the user to paste. The selected plan name is state
 * shared by the purchase request and the payment notification, and activation is handed to the
 * main view model's command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class BuyProView : UserControl
    {
        private const string WhatsAppLink = "https://wa.me/0000000000";
        private const string TelegramLink = "https://t.me/examplevendor";
        private const string FacebookLink = "https://www.facebook.com/examplevendor";
        /// <summary>
        /// The messages use this default until a plan button replaces it.
        /// </summary>
        private string _selectedPlanName = "Professional (1 Year)";

        public BuyProView()
        {
            InitializeComponent();
        }

        private void Plan_Click(object sender, RoutedEventArgs e)
        {
            // Button tags use the form "price|plan". For example, "$49|Basic" sets the amount to
            // 49, the plan to Basic and the title to "PAY FOR BASIC". Tags that do not split into
            // exactly two parts are ignored.
            if (sender is Button btn && btn.Tag is string tag)
            {
                string[] parts = tag.Split('|');
                if (parts.Length == 2)
                {
                    AmountInput.Text = parts[0].Replace("$", "");
                    _selectedPlanName = parts[1];
                    PlanTitleDisplay.Text = "PAY FOR " + _selectedPlanName.ToUpper();
                    PaymentOverlay.Visibility = Visibility.Visible;
                }
            }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Works only when the inherited data context is the main view model; otherwise the
            // click does nothing.
            if (DataContext is PeltaTix.ViewModels.MainViewModel vm)
            {
                vm.ActivateLicenseCommand.Execute(null);
            }
        }

        private string GetSupportMetadata()
        {
            string hwid = HardwareIdHelper.GetHardwareId();
            string machineName = Environment.MachineName;
            string os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            string ip = HardwareIdHelper.GetLocalIpAddresses();
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            return
                "🚀 PX RECORDER PRO PURCHASE REQUEST\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                "📅 Date: " + timestamp + "\n" +
                "💎 Plan Selected: " + _selectedPlanName + "\n" +
                "🔑 Hardware ID: " + hwid + "\n" +
                "🌐 IP Address: " + ip + "\n" +
                "💻 System Name: " + machineName + "\n" +
                "🖥️ OS: " + os + "\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                "Hello Admin!\n\n" +
                "I am interested in upgrading to PX Recorder Pro. I have selected the plan mentioned above. Please provide the payment instructions or verify my system details for activation.\n\n" +
                "Thank you!";
        }

        private void WhatsApp_Click(object sender, RoutedEventArgs e)
        {
            string metadata = GetSupportMetadata();
            // Percent-encoding keeps line breaks, emoji and symbols intact inside the query
            // parameter.
            string fullMessage = Uri.EscapeDataString(metadata);
            OpenUrl(WhatsAppLink + "?text=" + fullMessage);
        }

        private void Facebook_Click(object sender, RoutedEventArgs e)
        {
            string metadata = GetSupportMetadata();
            // These links carry no message text, so the details go to the clipboard and the user
            // is told to paste them before the page opens.
            Clipboard.SetText(metadata);
            PXMessageBox.Show("Hardware ID & payment details copied! Please paste them in our Facebook chat.", "Details Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            OpenUrl(FacebookLink);
        }

        private void Telegram_Click(object sender, RoutedEventArgs e)
        {
            string metadata = GetSupportMetadata();
            Clipboard.SetText(metadata);
            PXMessageBox.Show("Hardware ID & payment details copied! Please paste them in our Telegram chat.", "Details Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            OpenUrl(TelegramLink);
        }

        private void Binance_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same overlay as a plan click but leaves the amount and the plan unchanged.
            PaymentOverlay.Visibility = Visibility.Visible;
        }

        private void CloseBinance_Click(object sender, RoutedEventArgs e)
        {
            PaymentOverlay.Visibility = Visibility.Collapsed;
        }

        private void Amount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                // The tag text replaces the amount as it is, with no dollar sign stripped, unlike
                // Plan_Click.
                AmountInput.Text = tag;
            }
        }

        private void IHavePaid_Click(object sender, RoutedEventArgs e)
        {
            // The amount is read as typed; empty text gives an empty amount in the message.
            string amount = AmountInput.Text;
            string hwid = HardwareIdHelper.GetHardwareId();
            string machineName = Environment.MachineName;
            string ip = HardwareIdHelper.GetLocalIpAddresses();
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // A literal dollar sign comes before the amount's braces, so with 49 typed the line
            // reads "Amount Paid: $49".
            string fullMessage =
                "✅ PAYMENT NOTIFICATION (BINANCE PAY)\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                $"📅 Date: {timestamp}\n" +
                $"💰 Amount Paid: ${amount}\n" +
                $"💎 Plan: {_selectedPlanName}\n" +
                $"🔑 Hardware ID: {hwid}\n" +
                $"🌐 IP Address: {ip}\n" +
                $"💻 System Name: {machineName}\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                "Hello Admin!\n\n" +
                "I have successfully completed the payment via Binance Pay for PX Recorder Pro. I have the receipt screenshot ready to send. Please activate my license.\n\n" +
                "Thank you!";

            // Copy to clipboard so admin gets EVERYTHING
            Clipboard.SetText(fullMessage);

            PXMessageBox.Show("Payment details & Hardware ID copied! Please send them along with your receipt screenshot to our admin via WhatsApp.", "Details Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            // The same text is both on the clipboard and encoded into the WhatsApp link, so it is
            // prefilled in the chat and also ready to paste.
            OpenUrl(WhatsAppLink + "?text=" + Uri.EscapeDataString(fullMessage));
        }

        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // On failure the URL is shown to the user so it can be opened by hand.
                PXMessageBox.Show("Could not open the browser. Please visit: " + url, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
