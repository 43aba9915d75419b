/*
 * Builds the app's visual vocabulary in code: color and brush tokens, a gradient factory, and
 * factory methods that each return a freshly styled Avalonia control (logotype, keycap, card,
 * buttons, price and paid-state panels, headings). Callers add the returned control to their own
 * layout, and nothing here keeps per-control state. Solid brushes are static instances shared by
 * every control that uses them, while Gradient() and OfferSurface() build a new brush on each
 * call. The logo bitmap is loaded once, on first use, and then reused by every GLogo call.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
namespace AldaLio.UI;

/// <summary>
/// AldaLio brand: a violet-to-electric-blue gradient on dark glass.
/// </summary>
public static class Brand
{
    /// <summary>
    /// Gradient endpoints: Gradient() runs Start at the top-left to End at the bottom-right, and
    /// BrandStartBrush paints Start as a solid fill.
    /// </summary>
    public static readonly Color Start = Color.Parse("#5F6FFF");
    public static readonly Color End = Color.Parse("#8A58FF");

    /// <summary>
    /// Static brushes reused by every control that references them, so one instance backs all text
    /// or surfaces of a given role.
    /// </summary>
    public static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#F8F7FC"));
    public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#A7ABB9"));
    public static readonly IBrush Faint = new SolidColorBrush(Color.Parse("#747989"));
    public static readonly IBrush CardBg = new SolidColorBrush(Color.Parse("#191B25"));
    public static readonly IBrush CardStroke = new SolidColorBrush(Color.Parse("#2A2D39"));
    public static readonly IBrush SubtleFill = new SolidColorBrush(Color.Parse("#20232E"));
    public static readonly IBrush PageBg = new SolidColorBrush(Color.Parse("#0D0E14"));

    /// <summary>
    /// AldaLio logo mark, used inside the logotype.
    /// </summary>
    private static readonly Lazy<Bitmap> GMark = new(() => new Bitmap(AssetLoader.Open(new Uri("avares://AldaLio/Assets/brand-g.png"))));
    /// <summary>
    /// Built from Start when the type initializes, so it holds the same color as the gradient's
    /// first stop.
    /// </summary>
    public static readonly IBrush BrandStartBrush = new SolidColorBrush(Start);
    public static readonly IBrush OfferLine = new SolidColorBrush(Color.Parse("#322B55"));
    public static readonly IBrush OfferAccent = new SolidColorBrush(Color.Parse("#B39CFF"));
    public static readonly IBrush OfferDim = new SolidColorBrush(Color.Parse("#6F62A8"));
    /// <summary>
    /// Display strings used as-is by PriceBanner; the currency symbol is part of the text.
    /// </summary>
    public const string ProPrice = "$29";
    public const string RegularPrice = "$100";

    /// <summary>
    /// Returns a new brush on every call, so each control that uses it gets its own instance.
    /// </summary>
    public static LinearGradientBrush Gradient() => new()
    {
        StartPoint = RelativePoint.TopLeft,
        EndPoint = RelativePoint.BottomRight,
        GradientStops = new GradientStops { new GradientStop(Start, 0), new GradientStop(End, 1) }
    };

    /// <summary>AldaLio logotype: Ctrl keycap + G mark, with a beta badge at larger sizes.</summary>
    public static Control GLogo(double size)
    {
        // Local factory for one keycap at the logo's height. It captures size, so every dimension
        // scales with it. Shadow strings go through FormattableString.Invariant so that a fraction
        // such as 1.5 (size 30 × 0.05) is written with a period in every culture.
        Border Key(string text, bool gradient, double width) => new()
        {
            Width = width,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.20),
            Background = gradient ? Gradient() : new SolidColorBrush(Color.Parse("#20222C")),
            BorderBrush = gradient ? null : new SolidColorBrush(Color.Parse("#3A3D4A")),
            BorderThickness = new Thickness(1),
            BoxShadow = gradient
                ? BoxShadows.Parse(FormattableString.Invariant($"0 {size * 0.05} {size * 0.14} 0 #2E8B5CF6"))
                : BoxShadows.Parse(FormattableString.Invariant($"0 {size * 0.05} {size * 0.14} 0 #24000000")),
            Child = new Grid
            {
                Children =
                {
                    new Border
                    {
                        // Sheen layer: the larger bottom margin (0.22 of size against 0.1 at the
                        // top) and the fade to transparent keep the highlight in the upper part of
                        // the key.
                        Margin = new Thickness(size * 0.12, size * 0.1, size * 0.12, size * 0.22),
                        CornerRadius = new CornerRadius(size * 0.13),
                        Background = new LinearGradientBrush
                        {
                            StartPoint = RelativePoint.TopLeft,
                            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                            GradientStops = { new GradientStop(Color.Parse(gradient ? "#47FFFFFF" : "#33FFFFFF"), 0),
                                              new GradientStop(Color.Parse("#00FFFFFF"), 1) }
                        }
                    },
                    new TextBlock
                    {
                        Text = text,
                        FontSize = gradient ? size * 0.54 : size * 0.33,
                        FontWeight = FontWeight.Black,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };

        // GMark.Value opens the bundled PNG only on the first GLogo call, and later logos reuse
        // the same Bitmap. If the asset can't be opened, the exception surfaces here on that first
        // call.
        var mark = new Image
        {
            Source = GMark.Value,
            Width = size * 1.08,
            Height = size,
            Stretch = Stretch.Uniform
        };
        // Gives the image an accessible name, since an Image has no text of its own.
        AutomationProperties.SetName(mark, "G");

        // The parts add up to the Grid width below: key 1.38 + spacing 0.12 + mark 1.08 = 2.58
        // times size. At size 30 that is 41.4 + 3.6 + 32.4 = 77.4.
        var logomark = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = size * 0.12,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Key("Ctrl", false, size * 1.38),
                mark
            }
        };

        // The Grid's single cell lays the badge over the logomark, and its top-right alignment
        // with -3 margins pushes it slightly past the corner. It shows only from size 38 up, so
        // the size-30 logo in the loader chip has no badge.
        return new Grid
        {
            Width = size * 2.58,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                logomark,
                new Border
                {
                    IsVisible = size >= 38,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -3, -3, 0),
                    Padding = new Thickness(3, 1),
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.Parse("#47C9B1")),
                    Child = new TextBlock { Text = "BETA", FontSize = 7, FontWeight = FontWeight.Bold, Foreground = PageBg }
                }
            }
        };
    }

    /// <summary>Dark keycap pill, for rendering shortcuts such as "Ctrl + E".</summary>
    public static Border Keycap(string text) => new()
    {
        Background = new SolidColorBrush(Color.Parse("#20222C")),
        BorderBrush = new SolidColorBrush(Color.Parse("#3A3D4A")),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(7),
        Padding = new Thickness(11, 5),
        BoxShadow = BoxShadows.Parse("0 1 1 0 #1F000000"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink }
    };

    /// <summary>
    /// Wraps child in the standard card surface; padH sets the left and right padding, padV the top
    /// and bottom.
    /// </summary>
    public static Border Card(Control child, double radius = 12, double padH = 14, double padV = 12) => new()
    {
        Background = CardBg,
        BorderBrush = CardStroke,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(padH, padV),
        Child = child
    };

    /// <summary>
    /// Each call takes its own brush from Gradient(). Callers may override properties afterwards,
    /// as PriceBanner does.
    /// </summary>
    public static Button PrimaryButton(string text) => new()
    {
        Content = text,
        Foreground = Brushes.White,
        Background = Gradient(),
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(20, 10),
        FontWeight = FontWeight.SemiBold,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Cursor = new Cursor(StandardCursorType.Hand)
    };

    /// <summary>
    /// Its fill has the same color value as SubtleFill, but it is a separate brush instance.
    /// </summary>
    public static Button SecondaryButton(string text) => new()
    {
        Content = text,
        Foreground = Brand.Ink,
        Background = new SolidColorBrush(Color.Parse("#20232E")),
        BorderBrush = Brand.CardStroke,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(16, 10),
        FontWeight = FontWeight.SemiBold,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Cursor = new Cursor(StandardCursorType.Hand)
    };

    /// <summary>
    /// Transparent background and no border, so only the muted text shows.
    /// </summary>
    public static Button GhostButton(string text) => new()
    {
        Content = text,
        Foreground = Brand.Muted,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(10, 8),
        FontWeight = FontWeight.SemiBold,
        Cursor = new Cursor(StandardCursorType.Hand)
    };

    /// <summary>
    /// Surface shared by PriceBanner and PaidStrip. The end point (1, 0) lies at the top-right, so
    /// the fade runs horizontally, left to right.
    /// </summary>
    private static LinearGradientBrush OfferSurface() => new()
    {
        StartPoint = RelativePoint.TopLeft,
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.Parse("#101219"), 0),
            new GradientStop(Color.Parse("#1D1838"), 1)
        }
    };

    /// <summary>Quiet, shrinkable $100→$29 launch-price lockup.</summary>
    public static Border PriceBanner(Action onBuy)
    {
        // All three texts align to the bottom, and the bottom margins of 5 and 6 lift the two
        // smaller texts slightly above the lower edge of the 36-size price.
        var price = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = ProPrice, FontSize = 36, FontFamily = new FontFamily("Georgia, serif"), Foreground = Brand.Ink, VerticalAlignment = VerticalAlignment.Bottom },
                new TextBlock { Text = RegularPrice, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brand.OfferDim, TextDecorations = TextDecorations.Strikethrough, Margin = new Thickness(0, 0, 0, 5), VerticalAlignment = VerticalAlignment.Bottom },
                new TextBlock { Text = "once", FontSize = 11, Foreground = Brand.Faint, Margin = new Thickness(0, 0, 0, 6), VerticalAlignment = VerticalAlignment.Bottom }
            }
        };

        var copy = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "LAUNCH PRICE", FontSize = 9.5, FontWeight = FontWeight.Black, Foreground = Brand.OfferAccent, LetterSpacing = 2 },
                price,
                new TextBlock { Text = "No limits. Mac, Windows and Android.", FontSize = 11.5, Foreground = Brand.Muted }
            }
        };

        // Assignments made after PrimaryButton override its padding and font size; the rest of its
        // styling stays.
        var cta = Brand.PrimaryButton("Get Pro");
        cta.Padding = new Thickness(15, 11);
        cta.FontSize = 12.5;
        cta.VerticalAlignment = VerticalAlignment.Center;
        // onBuy runs on every click and must not be null.
        cta.Click += (_, _) => onBuy();

        // Column 0 ("*") takes whatever width the Auto button column leaves. When MaxWidth or the
        // parent narrows the banner, the copy shrinks while the button keeps its size.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(copy);
        Grid.SetColumn(cta, 1);
        row.Children.Add(cta);

        // The 470 cap and left alignment stop the banner from stretching across wide parents.
        return new Border
        {
            Background = OfferSurface(),
            BorderBrush = Brand.OfferLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 15),
            MaxWidth = 470,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = row
        };
    }

    /// <summary>Inline paid-state treatment. It shares the launch-price visual language.</summary>
    public static Border PaidStrip()
    {
        // Rounded badge with the same gradient fill as PrimaryButton.
        var badge = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(11),
            Background = Gradient(),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "✦", FontSize = 14, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };

        var copy = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Pro, yours for good", FontSize = 13.5, FontWeight = FontWeight.Bold, Foreground = Brand.Ink },
                new TextBlock { Text = "No count, no length cap. Mac and Android too.", FontSize = 11.5, Foreground = Brand.Muted }
            }
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { badge, copy }
        };

        // Same frame as PriceBanner, except for a vertical padding of 13 rather than 15.
        return new Border
        {
            Background = OfferSurface(),
            BorderBrush = Brand.OfferLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 13),
            MaxWidth = 470,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = row
        };
    }

    /// <summary>
    /// Centred and wrapping, so long headings break onto further lines.
    /// </summary>
    public static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 26,
        FontWeight = FontWeight.Bold,
        Foreground = Brand.Ink,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };

    public static TextBlock Subtitle(string text) => new()
    {
        Text = text,
        FontSize = 15,
        Foreground = Brand.Muted,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };
}
