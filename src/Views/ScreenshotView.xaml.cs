/*
 * Loads the screenshot view's XAML and adds no logic of its own.
 */
using System.Windows.Controls;

namespace PeltaTix.Views;

public partial class ScreenshotView : UserControl
{
    public ScreenshotView()
    {
        InitializeComponent();
    }
}
