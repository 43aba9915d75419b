using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AldaLio.Core;
using AldaLio.UI;
using Xunit;

namespace AldaLio.Tests;

public class OnboardingTests
{
    static void Click(Window window, string label) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.IsVisible && Equals(b.Content, label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void AddingTheExamplesAndSkippingSavesThemAndMarksOnboarded()
    {
        TestHome.Reset();
        // A culture that writes a comma as the decimal separator must not break the logo.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        OnboardingWindow window;
        try { window = new OnboardingWindow(); }
        finally { CultureInfo.CurrentCulture = culture; }
        var completed = false;
        window.Completed += () => completed = true;
        window.Show();

        Click(window, "Continue");
        Click(window, "Continue");
        Click(window, "+  Add these to my Actions");
        Assert.False(window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "✓  Added to your Actions")).IsEnabled);
        // Back to the setup page builds it again from the same key and sign-in panels.
        Click(window, "Continue");
        Click(window, "Continue");
        Click(window, "Back");
        Click(window, "Skip");

        Assert.True(completed);
        Store.Load();
        Assert.True(Store.HasOnboarded());
        // The starter action keeps its place and its shortcut; the recipe of the same name is not added twice.
        Assert.Equal(["Fix grammar", "Professional", "Summarize", "Translate → English", "Shorten", "Friendly"], Store.Actions.Select(a => a.Name));
        Assert.Equal("Ctrl+G", Store.Actions[0].HotkeyDisplay);
        Assert.All(Store.Actions, a => Assert.Equal(ProviderKind.AldaLio, a.Provider));
    }
}
