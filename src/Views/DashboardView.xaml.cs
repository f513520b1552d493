using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace PeltaTix.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }

        private void ToolbarButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button with a string Tag is handled, and only once the text box exists; any
            // other sender does nothing.
            if (sender is Button btn && btn.Tag is string tag && TickerMainTextBox != null)
            {
                // Color and Mark only open the button's context menu, anchored to the button; the
                // actual markup is written by ColorMenuItem_Click or MarkMenuItem_Click.
                if (tag == "Color" || tag == "Mark")
                {
                    if (btn.ContextMenu != null)
                    {
                        btn.ContextMenu.PlacementTarget = btn;
                        btn.ContextMenu.IsOpen = true;
                    }
                    return;
                }

                if (tag == "Diamond")
                {
                    InsertAtCursor(" ◆ ");
                    return;
                }
                if (tag == "Time")
                {
                    InsertAtCursor(" [TIME] ");
                    return;
                }
                if (tag == "Live")
                {
                    // The Live marker comes already wrapped in a COLOR tag with a fixed hex value.
                    InsertAtCursor(" [COLOR:#FF3B30]● LIVE[/COLOR] ");
                    return;
                }

                string selectedText = TickerMainTextBox.SelectedText;
                int selectionStart = TickerMainTextBox.SelectionStart;

                if (string.IsNullOrEmpty(selectedText))
                {
                    if (tag == "B" || tag == "I" || tag == "U")
                    {
                        string tagStr = $"[{tag}][/{tag}]";
                        TickerMainTextBox.Text = TickerMainTextBox.Text.Insert(selectionStart, tagStr);
                        TickerMainTextBox.CaretIndex = selectionStart + tag.Length + 2;
                        TickerMainTextBox.Focus();
                        return;
                    }
                }

                string openTag = "", closeTag = "";
                // An unknown tag leaves openTag empty, so nothing is written; Size and Font use
                // fixed defaults here.
                switch (tag)
                {
                    case "B": openTag = "[B]"; closeTag = "[/B]"; break;
                    case "I": openTag = "[I]"; closeTag = "[/I]"; break;
                    case "U": openTag = "[U]"; closeTag = "[/U]"; break;
                    case "Size": openTag = "[SIZE:24]"; closeTag = "[/SIZE]"; break;
                    case "Font": openTag = "[FONT:Arial]"; closeTag = "[/FONT]"; break;
                }

                if (!string.IsNullOrEmpty(openTag))
                {
                    WrapSelection(openTag, closeTag);
                }
            }
        }

        /// <summary>
        /// Inserts at SelectionStart without replacing any selected text. Because Text is
        /// reassigned, the caret is set explicitly to just after the inserted text.
        /// </summary>
        private void InsertAtCursor(string textToInsert)
        {
            if (TickerMainTextBox == null) return;
            int selectionStart = TickerMainTextBox.SelectionStart;
            TickerMainTextBox.Text = TickerMainTextBox.Text.Insert(selectionStart, textToInsert);
            TickerMainTextBox.CaretIndex = selectionStart + textToInsert.Length;
            TickerMainTextBox.Focus();
        }

        private void ColorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string hex && TickerMainTextBox != null)
            {
                if (hex == "CUSTOM")
                {
                    // The hex string is built from the chosen color's R, G and B as two-digit
                    // uppercase hex, without alpha: R=255, G=128, B=0 gives #FF8000. If the dialog
                    // is cancelled, nothing is inserted.
                    var dialog = new System.Windows.Forms.ColorDialog();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string customHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                        WrapSelection($"[COLOR:{customHex}]", "[/COLOR]");
                    }
                    return;
                }
                // Preset menu items carry their hex value directly in Tag.
                WrapSelection($"[COLOR:{hex}]", "[/COLOR]");
            }
        }

        /// <summary>
        /// Follows the same path as ColorMenuItem_Click but writes MARK tags.
        /// </summary>
        private void MarkMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string hex && TickerMainTextBox != null)
            {
                if (hex == "CUSTOM")
                {
                    var dialog = new System.Windows.Forms.ColorDialog();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string customHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                        WrapSelection($"[MARK:{customHex}]", "[/MARK]");
                    }
                    return;
                }
                WrapSelection($"[MARK:{hex}]", "[/MARK]");
            }
        }

        private void CustomFontComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes raised before the view is loaded, and changes that only remove a
            // selection.
            if (!IsLoaded || e.AddedItems.Count == 0) return;
                
            if (CustomFontComboBox.SelectedItem is string selectedFont && TickerMainTextBox != null)
            {
                if (string.IsNullOrEmpty(TickerMainTextBox.SelectedText))
                {
                    int caret = TickerMainTextBox.CaretIndex;
                    string text = TickerMainTextBox.Text;
                    // With no selection and the caret on a non-whitespace character, the selection
                    // grows to the whole whitespace-delimited word. In "hello world" with the
                    // caret at 7, start goes back to 6 and end forward to 11, so "world" is
                    // selected.
                    if (caret < text.Length && !char.IsWhiteSpace(text[caret]))
                    {
                        int start = caret;
                        while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
                        int end = caret;
                        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                        TickerMainTextBox.Select(start, end - start);
                    }
                }

                // Without a selection, a non-empty box gets no markup; only an empty box gets an
                // empty pair.
                if (!string.IsNullOrEmpty(TickerMainTextBox.SelectedText) || TickerMainTextBox.Text.Length == 0)
                {
                    WrapSelection($"[FONT:{selectedFont}]", "[/FONT]");
                }
            }
        }

        private void CustomSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || e.AddedItems.Count == 0) return;
    
            object selectedItem = CustomSizeComboBox.SelectedItem;
            double size;
            // Only double items are accepted; any other item type leaves the text unchanged.
            if (selectedItem is double dSize)
            {
                size = dSize;
            }
            else
            {
                return;
            }

            if (TickerMainTextBox != null)
            {
                if (string.IsNullOrEmpty(TickerMainTextBox.SelectedText))
                {
                    int caret = TickerMainTextBox.CaretIndex;
                    string text = TickerMainTextBox.Text;
                    if (caret < text.Length && !char.IsWhiteSpace(text[caret]))
                    {
                        int start = caret;
                        while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
                        int end = caret;
                        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                        TickerMainTextBox.Select(start, end - start);
                    }
                }

                if (!string.IsNullOrEmpty(TickerMainTextBox.SelectedText) || TickerMainTextBox.Text.Length == 0)
                {
                    // The size is formatted by string interpolation, so 24.0 becomes "24" and
                    // fractional sizes use the current culture's decimal separator.
                    WrapSelection($"[SIZE:{size}]", "[/SIZE]");
                }
            }
        }

        /// <summary>
        /// Shared by every formatting path. It wraps the selection in openTag and closeTag after
        /// removing tags of the same kind from it.
        /// </summary>
        private void WrapSelection(string openTag, string closeTag)
        {
            if (TickerMainTextBox == null) return;
            string selectedText = TickerMainTextBox.SelectedText;
            int start = TickerMainTextBox.SelectionStart;
            
            if (string.IsNullOrEmpty(selectedText))
            {
                // With no selection, the empty pair is inserted and the caret is placed between
                // the two tags.
                string fullTag = openTag + closeTag;
                TickerMainTextBox.Text = TickerMainTextBox.Text.Insert(start, fullTag);
                TickerMainTextBox.CaretIndex = start + openTag.Length;
                TickerMainTextBox.Focus();
                return;
            }

            // Cancel existing tag logic:
            string tagName = string.Empty;
            // The tag kind is read from the prefix of openTag, ignoring case; an unrecognised
            // prefix leaves tagName empty and skips the removal step.
            if (openTag.StartsWith("[B]", StringComparison.OrdinalIgnoreCase)) tagName = "B";
            else if (openTag.StartsWith("[I]", StringComparison.OrdinalIgnoreCase)) tagName = "I";
            else if (openTag.StartsWith("[U]", StringComparison.OrdinalIgnoreCase)) tagName = "U";
            else if (openTag.StartsWith("[SIZE:", StringComparison.OrdinalIgnoreCase)) tagName = "SIZE";
            else if (openTag.StartsWith("[FONT:", StringComparison.OrdinalIgnoreCase)) tagName = "FONT";
            else if (openTag.StartsWith("[COLOR:", StringComparison.OrdinalIgnoreCase)) tagName = "COLOR";
            else if (openTag.StartsWith("[MARK:", StringComparison.OrdinalIgnoreCase)) tagName = "MARK";

            bool wasTagged = false;
            if (!string.IsNullOrEmpty(tagName))
            {
                string pattern = tagName == "B" || tagName == "I" || tagName == "U" 
                    ? $@"\[\/?{tagName}\]" 
                    : $@"\[{tagName}:[^\]]+\]|\[/{tagName}\]";
                
                string cleanText = Regex.Replace(selectedText, pattern, "", RegexOptions.IgnoreCase);
                if (tagName == "B" || tagName == "I" || tagName == "U")
                {
                    if (cleanText != selectedText)
                        wasTagged = true;
                }
                
                if (wasTagged && (tagName == "B" || tagName == "I" || tagName == "U"))
                {
                    selectedText = cleanText;
                    openTag = ""; closeTag = "";
                }
                else
                {
                    selectedText = cleanText;
                }
            }

            // Assigning SelectedText replaces the selection. Selecting "[B]hi[/B]" and pressing B
            // leaves "hi", while selecting "hi" leaves "[B]hi[/B]".
            TickerMainTextBox.SelectedText = openTag + selectedText + closeTag;
            TickerMainTextBox.Focus();

            // If cleaning left no content, the caret goes just after openTag, or to the original
            // start when the tags were toggled off.
            if (string.IsNullOrEmpty(selectedText))
            {
                TickerMainTextBox.SelectionStart = start + openTag.Length;
                TickerMainTextBox.SelectionLength = 0;
            }
        }
    }
}
