/*
 * Filters an animated text template library and turns a chosen template into a text clip on the
 * timeline. RefreshTemplateCards narrows the full template list by category and then by search
 * text, and binds the result to the card host. Clicking a card records it as the selected
 * template, previews it and starts a copy drag. Double-clicking a card, or using the insert
 * button, adds a text clip at the playhead, sets it up from the template and opens the Text
 * workspace to edit it. InsertSelectedTemplate chooses only from the filtered list, so that list
 * must be refreshed whenever a filter changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace PeltaTix.Views;

public partial class PropertiesPanelControl : UserControl
{
    /// <summary>
    /// Unfiltered source list that RefreshTemplateCards reads on every refresh.
    /// </summary>
    private List<AnimatedTextTemplate> _allAnimTemplates = new List<AnimatedTextTemplate>();
    /// <summary>
    /// Replaced with a new list on each refresh and also bound as the card source, so
    /// InsertSelectedTemplate chooses from exactly the cards on screen.
    /// </summary>
    private List<AnimatedTextTemplate> _filteredAnimatedTemplates = new List<AnimatedTextTemplate>();
    private string _templateSearchText = "";
    /// <summary>
    /// The literal "All" means no category filter.
    /// </summary>
    private string _templateActiveCategory = "All";

    // ---- Animated Template Library Methods ----

    // Template most recently clicked or double-clicked by the user.
    private AnimatedTextTemplate _selectedAnimatedTemplate;

    /// <summary>
    /// If the card host does not exist yet, this returns early and the filtered list keeps its old
    /// contents.
    /// </summary>
    private void RefreshTemplateCards()
    {
        if (TemplateCardsHost == null) return;

        // Filter by category
        IEnumerable<AnimatedTextTemplate> results = _allAnimTemplates;
        if (_templateActiveCategory != "All")
            results = results.Where(t => t.Category == _templateActiveCategory);

        // Filter by search text
        if (!string.IsNullOrWhiteSpace(_templateSearchText))
        {
            // A term matches the name, the preview text or the category, ignoring case, so "low"
            // matches a "Lower Third" template. Search text that is empty or only whitespace
            // applies no filter.
            results = results.Where(t =>
                t.Name.Contains(_templateSearchText, StringComparison.OrdinalIgnoreCase) ||
                t.PreviewText.Contains(_templateSearchText, StringComparison.OrdinalIgnoreCase) ||
                t.Category.Contains(_templateSearchText, StringComparison.OrdinalIgnoreCase));
        }

        // ToList runs the deferred filters once, so later changes to the filter fields do not
        // alter this list.
        _filteredAnimatedTemplates = results.ToList();
        TemplateCardsHost.ItemsSource = _filteredAnimatedTemplates;
    }

    private void TplCategory_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string category)
        {
            _templateActiveCategory = category;
            RefreshTemplateCards();

            // Force immediate responsive card width adjustment after RefreshTemplateCards
            UpdateResponsiveCardWidth(this.ActualWidth > 0 ? this.ActualWidth : 320);

            // Also schedule another update for the next layout pass to ensure ItemsControl has measured
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // Runs again at Loaded priority, after layout, so the width is measured on the new
                // cards. Uses 320 while ActualWidth is still 0.
                UpdateResponsiveCardWidth(this.ActualWidth > 0 ? this.ActualWidth : 320);
            }));
        }
    }

    private void TemplateCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click's second press is ignored here, so it does not start a second preview and
        // drag.
        if (e.ClickCount == 2) return; // let double click handle it

        if (sender is FrameworkElement fe && fe.DataContext is AnimatedTextTemplate tpl)
        {
            _selectedAnimatedTemplate = tpl;
            // Preview in Program Monitor before drag
            var editor = FindParent<VideoEditorView>(this);
            editor?.PreviewArea?.ShowTextTemplateDemo(tpl);

            SetStatusMessage($"Previewing '{tpl.Name}' in Program Monitor. Drag to timeline or double-click to insert.");

            // Create drag data with the template
            var data = new DataObject("AnimatedTextTemplate", tpl);
            // DoDragDrop does not return until the drag is dropped or cancelled, and a click
            // without movement also returns.
            DragDrop.DoDragDrop(fe, data, DragDropEffects.Copy);
        }
    }

    private void TemplateCard_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AnimatedTextTemplate tpl)
        {
            InsertAnimatedTemplate(tpl);
        }
    }

    public void InsertAnimatedTemplate(AnimatedTextTemplate tpl)
    {
        var editor = FindParent<VideoEditorView>(this);
        var timeline = editor?.TimelineTool?.InnerTimelineControl;
        if (timeline == null) { SetStatusMessage("No timeline available."); return; }

        // The clip goes on track "T1" at the playhead. The code then treats the timeline's
        // selected clip as the new clip.
        double time = timeline.PlayheadSeconds;
        timeline.AddTextClipAt("T1", time);

        var clip = timeline.SelectedClip;
        // If nothing is selected after adding, only the status message is shown.
        if (clip != null)
        {
            clip.Name = tpl.PreviewText.Replace("\n", " ");
            clip.TextColor = tpl.Accent;
            clip.IsAnimatedText = true;
            clip.TransitionInType = tpl.TransitionIn;
            clip.TransitionInDuration = 0.8;
            clip.TransitionOutType = "None";
            clip.TransitionOutDuration = 0;
            // Only Bold, Black and ExtraBold set bold, so for example SemiBold does not.
            clip.TextBold = tpl.FontWeight == "Bold" || tpl.FontWeight == "Black" || tpl.FontWeight == "ExtraBold";
            clip.TextItalic = tpl.FontStyle == "Italic";
            clip.TextPositionX = 0;
            // Lower Third and Caption templates are placed 120 down on Y; every other category
            // stays at 0.
            clip.TextPositionY = tpl.Category == "Lower Third" || tpl.Category == "Caption"
                ? 120
                : 0;

            // Parse duration
            if (!string.IsNullOrEmpty(tpl.Duration) && double.TryParse(tpl.Duration.Replace("s", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double dur) && dur > 0)
            {
                // For "2.5s" the "s" is removed and 2.5 is parsed with the invariant culture, so
                // the decimal point works in any locale. A missing, unparsable, zero or negative
                // duration leaves the clip's duration unchanged.
                clip.DurationSeconds = dur;
                clip.OriginalDuration = dur;
            }

            timeline.RedrawClips();

            // Shows the text overlay at the insert time, which is the playhead position read
            // before the clip was added.
            editor?.PreviewArea?.SetTextOverlay(clip, time);
            editor?.PropertiesPanel?.LoadClipProperties(clip);

            // Open the text editor so the user can modify the text
            ShowTextEditPopup(clip);
        }

        SetStatusMessage($"Inserted '{tpl.Name}' — modify text in the panel.");
    }

    /// <summary>
    /// Opens the properties panel with the Text tab and the clip's text content ready for editing.
    /// </summary>
    public void ShowTextEditPopup(TimelineClip clip)
    {
        if (clip == null) return;

        // Switch to Text workspace tab
        var editor = FindParent<VideoEditorView>(this);
        // The tab is checked only when it is not already checked. SwitchWorkspace below is called
        // in either case.
        if (editor?.WsText != null && !editor.WsText.IsChecked.GetValueOrDefault())
            editor.WsText.IsChecked = true;

        SwitchWorkspace("Text");

        // Load properties into the panel (populates TextContentBox and all text fields)
        LoadClipProperties(clip);

        // Focus the text content box so user can immediately edit
        if (TextContentBox != null)
        {
            TextContentBox.Focus();
            // Selecting all lets typing replace the template's preview text at once.
            TextContentBox.SelectAll();
        }

        SetStatusMessage($"Editing: '{clip.Name}' — modify text in the panel on the right.");
    }

    // ---- Template library event handlers ----

    private void TxtSearchTemplates_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Each text change refilters immediately.
            _templateSearchText = tb.Text;
            RefreshTemplateCards();
        }
    }

    private void CboTemplateCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem cbi)
        {
            // Items whose content is not a string give null and are ignored.
            string cat = cbi.Content as string;
            if (cat != null)
            {
                _templateActiveCategory = cat;
                RefreshTemplateCards();
            }
        }
    }

    private void GraphicsTemplatesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the element under the pointer. A double-click on empty space keeps the
        // earlier selection.
        if (e.OriginalSource is FrameworkElement fe && fe.DataContext is AnimatedTextTemplate tpl)
            _selectedAnimatedTemplate = tpl;
        InsertSelectedTemplate();
    }

    private void BtnInsertTemplate_Click(object sender, RoutedEventArgs e)
    {
        InsertSelectedTemplate();
    }

    private void InsertSelectedTemplate()
    {
        // Insertion needs at least one visible card.
        if (_filteredAnimatedTemplates != null && _filteredAnimatedTemplates.Count > 0)
        {
            // Inserts the user-selected template if it is in the current filtered list, otherwise
            // the first one. Nothing happens when the filter matches nothing.
            var tpl = _selectedAnimatedTemplate != null && _filteredAnimatedTemplates.Contains(_selectedAnimatedTemplate)
                ? _selectedAnimatedTemplate
                : _filteredAnimatedTemplates[0];
            // Uses the same insert path as a double-click on a card.
            InsertAnimatedTemplate(tpl);
        }
    }
}
