/*
 * Code-behind for the settings panel that records hotkeys by capturing key presses in shortcut
 * text boxes and writing them to the MainViewModel found in DataContext. Each shortcut TextBox's
 * Tag string selects which key and modifier pair to set. The PreviewKeyDown handler swallows the
 * press, ignores presses of a modifier alone, and stores the key with the modifiers held at that
 * moment. The reset button hands off to the view model. If DataContext is not a MainViewModel,
 * neither handler changes anything.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using PeltaTix.ViewModels;

namespace PeltaTix.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void ResetHotkeys_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.ResetHotkeysToDefaults();
        }
    }

    private void ShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled first, so every press, even an ignored modifier or an unknown tag, is
        // kept from the TextBox as text input or navigation such as Tab.
        e.Handled = true;

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey; for
        // example, Alt+S arrives as System with SystemKey S.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // A modifier alone does not bind, so the binding waits for a real key. For example,
        // pressing Ctrl, then Shift, then R records R with Ctrl and Shift.
        if (key == Key.LeftCtrl || key == Key.RightCtrl || 
            key == Key.LeftAlt || key == Key.RightAlt || 
            key == Key.LeftShift || key == Key.RightShift || 
            key == Key.LWin || key == Key.RWin)
        {
            return;
        }

        // The Tag must match a case label exactly, since string switches are case-sensitive; an
        // unknown tag sets nothing.
        if (DataContext is MainViewModel viewModel && sender is TextBox textBox && textBox.Tag is string name)
        {
            // Read at the time of the event, so it reflects Ctrl, Alt, Shift and Windows as held
            // together with the key.
            var mods = Keyboard.Modifiers;
            switch (name)
            {
                // Each case overwrites one action's key and modifiers. Nothing here checks whether
                // another action already uses the same combination.
                case "StartStop":
                    viewModel.StartStopKey = key;
                    viewModel.StartStopModifiers = mods;
                    break;
                case "PauseResume":
                    viewModel.PauseResumeKey = key;
                    viewModel.PauseResumeModifiers = mods;
                    break;
                case "StopRecording":
                    viewModel.StopRecordingKey = key;
                    viewModel.StopRecordingModifiers = mods;
                    break;
                case "Screenshot":
                    viewModel.ScreenshotKey = key;
                    viewModel.ScreenshotModifiers = mods;
                    break;
                case "RegionScreenshot":
                    viewModel.RegionScreenshotKey = key;
                    viewModel.RegionScreenshotModifiers = mods;
                    break;
                case "Draw":
                    viewModel.DrawKey = key;
                    viewModel.DrawModifiers = mods;
                    break;
                case "Webcam":
                    viewModel.WebcamKey = key;
                    viewModel.WebcamModifiers = mods;
                    break;
                case "Mic":
                    viewModel.MicKey = key;
                    viewModel.MicModifiers = mods;
                    break;
                case "SystemAudio":
                    viewModel.SystemAudioKey = key;
                    viewModel.SystemAudioModifiers = mods;
                    break;
                case "Stream":
                    viewModel.StreamToggleKey = key;
                    viewModel.StreamToggleModifiers = mods;
                    break;
                case "MouseHighlight":
                    viewModel.MouseHighlightKey = key;
                    viewModel.MouseHighlightModifiers = mods;
                    break;
                
                // The drawing-canvas tool shortcuts follow the same pattern, each with its own
                // Tag.
                case "CanvasPen":
                    viewModel.CanvasPenKey = key;
                    viewModel.CanvasPenModifiers = mods;
                    break;
                case "CanvasHighlighter":
                    viewModel.CanvasHighlighterKey = key;
                    viewModel.CanvasHighlighterModifiers = mods;
                    break;
                case "CanvasRect":
                    viewModel.CanvasRectKey = key;
                    viewModel.CanvasRectModifiers = mods;
                    break;
                case "CanvasCircle":
                    viewModel.CanvasCircleKey = key;
                    viewModel.CanvasCircleModifiers = mods;
                    break;
                case "CanvasArrow":
                    viewModel.CanvasArrowKey = key;
                    viewModel.CanvasArrowModifiers = mods;
                    break;
                case "CanvasLine":
                    viewModel.CanvasLineKey = key;
                    viewModel.CanvasLineModifiers = mods;
                    break;
                case "CanvasText":
                    viewModel.CanvasTextKey = key;
                    viewModel.CanvasTextModifiers = mods;
                    break;
                case "CanvasEraser":
                    viewModel.CanvasEraserKey = key;
                    viewModel.CanvasEraserModifiers = mods;
                    break;
                case "CanvasCursor":
                    viewModel.CanvasCursorKey = key;
                    viewModel.CanvasCursorModifiers = mods;
                    break;
                case "CanvasColor":
                    viewModel.CanvasColorKey = key;
                    viewModel.CanvasColorModifiers = mods;
                    break;
                case "CanvasUndo":
                    viewModel.CanvasUndoKey = key;
                    viewModel.CanvasUndoModifiers = mods;
                    break;
                case "CanvasClear":
                    viewModel.CanvasClearKey = key;
                    viewModel.CanvasClearModifiers = mods;
                    break;
            }
        }
    }
}
