using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PeltaTix.Controls
{
    /// <summary>
    /// A TextBlock that types its Text out one character at a time while IsTyping is true and it is
    /// loaded. Outside a live visual tree (for example when rendered straight to a bitmap) the full
    /// text is shown.
    /// </summary>
    public class TypewriterTextBlock : TextBlock
    {
        public static readonly DependencyProperty IsTypingProperty = DependencyProperty.Register(
            nameof(IsTyping), typeof(bool), typeof(TypewriterTextBlock),
            new PropertyMetadata(false, (d, e) => ((TypewriterTextBlock)d).Restart()));

        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        private string _fullText = string.Empty;
        private int _shown;

        public bool IsTyping
        {
            get => (bool)GetValue(IsTypingProperty);
            set => SetValue(IsTypingProperty, value);
        }

        public TypewriterTextBlock()
        {
            _timer.Tick += Timer_Tick;
            Loaded += (s, e) => Restart();
            Unloaded += (s, e) => Stop();
        }

        private void Restart()
        {
            Stop();
            if (!IsTyping || !IsLoaded) return;
            _fullText = Text ?? string.Empty;
            _shown = 0;
            Text = string.Empty;
            _timer.Start();
        }

        private void Stop()
        {
            if (!_timer.IsEnabled) return;
            _timer.Stop();
            Text = _fullText;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _shown++;
            if (_shown >= _fullText.Length)
            {
                Stop();
                return;
            }
            Text = _fullText.Substring(0, _shown);
        }
    }
}
