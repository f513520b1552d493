/*
 * Builds a message dialog from code. The constructor fills in the title, text and an icon glyph,
 * then adds one button per MessageBoxButton answer; each button stores its result and closes the
 * window. Show runs on the application's UI thread, makes the main window the owner when it is
 * visible, and blocks in ShowDialog until a result is set. Escape and the close button both go
 * through Dismiss, which picks the fallback answer and sets IsCancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PeltaTix.Views
{
    /// <summary>
    /// The program's own message box: a borderless dialog with the same buttons and results as
    /// System.Windows.MessageBox. Shown modeless it also serves as a cancellable progress note.
    /// </summary>
    public partial class PXMessageBox : Window
    {
        /// <summary>
        /// Kept so that Dismiss can pick the fallback answer for the buttons shown.
        /// </summary>
        private readonly MessageBoxButton _button;

        /// <summary>
        /// Stays None unless a button or Dismiss closes the box. Closing it any other way leaves
        /// None.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        /// <summary>True when the user closed the box without choosing a button.</summary>
        public bool IsCancelled { get; private set; }

        public bool CenterOnScreen
        {
            get => WindowStartupLocation == WindowStartupLocation.CenterScreen;
            // Setting false selects CenterOwner. The value only takes effect before the window is
            // shown.
            set => WindowStartupLocation = value ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        }

        public PXMessageBox(string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            InitializeComponent();
            _button = button;
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            IconText.Text = image switch
            {
                MessageBoxImage.Error => "⛔",
                MessageBoxImage.Warning => "⚠",
                MessageBoxImage.Question => "?",
                MessageBoxImage.Information => "ℹ",
                _ => string.Empty
            };
            // Images with no glyph, such as None, collapse the icon element.
            IconText.Visibility = string.IsNullOrEmpty(IconText.Text) ? Visibility.Collapsed : Visibility.Visible;

            // Buttons are added left to right in the standard order. The first is the default, so
            // Enter picks OK or Yes.
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    AddButton("OK", MessageBoxResult.OK, true);
                    AddButton("Cancel", MessageBoxResult.Cancel, false);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton("Yes", MessageBoxResult.Yes, true);
                    AddButton("No", MessageBoxResult.No, false);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("Yes", MessageBoxResult.Yes, true);
                    AddButton("No", MessageBoxResult.No, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false);
                    break;
                default:
                    AddButton("OK", MessageBoxResult.OK, true);
                    break;
            }
        }

        public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // A call from another thread is marshalled through a blocking Invoke, and its answer
            // is returned, so the window is always created on the UI thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => Show(message, title, button, image));
            }

            var box = new PXMessageBox(message, title, button, image);
            var owner = Application.Current?.MainWindow;
            // A hidden main window is not used as owner; the box is centred on screen instead.
            if (owner != null && owner.IsVisible)
            {
                box.Owner = owner;
            }
            else
            {
                box.CenterOnScreen = true;
            }
            box.ShowDialog();
            return box.Result;
        }

        /// <summary>
        /// Meant for a box shown modeless as a progress note. It changes a control, so call it on
        /// the UI thread.
        /// </summary>
        public void UpdateMessage(string message)
        {
            MessageText.Text = message;
        }

        private void AddButton(string text, MessageBoxResult result, bool isDefault)
        {
            var btn = new Button
            {
                Content = text,
                Width = 80,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault
            };
            // Result is set before Close, so it is in place when ShowDialog returns. IsCancelled
            // stays false on this path.
            btn.Click += (s, e) =>
            {
                Result = result;
                Close();
            };
            ButtonPanel.Children.Add(btn);
        }

        /// <summary>
        /// Closing without a button gives the answer the standard message box gives: Cancel where
        /// there is one, No for Yes/No, otherwise OK.
        /// </summary>
        private void Dismiss()
        {
            IsCancelled = true;
            // For example, YesNo gives No and a lone OK gives OK.
            Result = _button switch
            {
                MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                _ => MessageBoxResult.OK
            };
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Dismiss();

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Dismiss();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer down, and the exception is ignored
            // so a click cannot fail.
            try { DragMove(); } catch { }
        }
    }
}
