/*
 * Shows a small borderless, always-on-top chip with the size-30 logo, a caption and an
 * indeterminate progress bar. Construct it, then call ShowNearTop to display it and move it to the
 * top centre of the primary screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace AldaLio.UI;

/// <summary>
/// Small, undecorated startup chip shown while the app is busy, so it doesn't look hung.
/// </summary>
public sealed class LoaderWindow : Window
{
    public LoaderWindow()
    {
        // With no frame and no taskbar entry, and with ShowActivated false, the chip doesn't take
        // focus from the window in use. The transparent background lets the Border's rounded
        // corners show.
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        ShowActivated = false;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 13, 18, 14),
            Spacing = 11,
            Children =
            {
                Brand.GLogo(30),
                new StackPanel
                {
                    Spacing = 7,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Rewriting with AldaLio",
                            Foreground = Brushes.White,
                            FontSize = 13,
                            FontWeight = FontWeight.SemiBold
                        },
                        new ProgressBar
                        {
                            IsIndeterminate = true,
                            Height = 3,
                            Width = 150
                        }
                    }
                }
            }
        };

        Content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E6141118")),
            CornerRadius = new CornerRadius(14),
            Child = stack
        };
    }

    /// <summary>Shows the chip near the top of the primary screen.</summary>
    public void ShowNearTop()
    {
        Show();
        // Falls back to the first listed screen when no primary is reported. With no screen at
        // all, the window stays where Show placed it.
        var screen = Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
        if (screen != null)
        {
            var area = screen.WorkingArea;
            // An unset (NaN) Width counts as 200. For example, a work area at X 0 that is 1920
            // wide gives X = (1920 - 200) / 2 = 860, and Y lies 90 below the top of the area.
            var width = double.IsNaN(Width) ? 200 : Width;
            Position = new PixelPoint(
                area.X + (area.Width - (int)width) / 2,
                area.Y + 90);
        }
    }
}
