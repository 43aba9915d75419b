/*
 * Runs a six-page first-run wizard in one window by swapping what a single content host shows as a
 * page index changes. Navigate clamps the index and calls Render, which rebuilds the current page
 * from scratch along with the Back, Skip and Continue state and the progress dots. Pages read and
 * write the shared Store: the recipes page appends example actions, the setup page signs in
 * through CloudAccount or saves a validated provider key, and the shortcut page records keys into
 * the first action through the window's KeyDown handler. Skip or the final button calls Complete,
 * which saves actions, marks onboarding done, raises Completed and closes the window.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AldaLio.Core;
using AldaLio.Services;

namespace AldaLio.UI;

/// <summary>AldaLio's first-run guided setup.</summary>
public sealed class OnboardingWindow : Window
{
    /// <summary>
    /// Number of pages, valid indices 0 to 5; Render, Navigate and the Next button all compare
    /// against PageCount - 1 to find the last page.
    /// </summary>
    private const int PageCount = 6;
    /// <summary>
    /// Current page index, kept inside 0..PageCount-1 by the clamp in Navigate; it starts at 0, the
    /// welcome page.
    /// </summary>
    private int _page;
    private readonly ContentControl _host;
    private readonly StackPanel _dots;
    private readonly Button _backButton;
    private readonly Button _skipButton;
    private readonly Button _nextButton;

    /// <summary>
    /// Built once and reused on every visit to the setup page, so RefreshSetupHost can refill it
    /// without rebuilding the surrounding card.
    /// </summary>
    private readonly StackPanel _setupHost = new StackPanel { Spacing = 8 };
    /// <summary>
    /// Built once and reused on every visit, so RenderSignIn can refill it from
    /// CloudAccount.Changed even while another page is showing.
    /// </summary>
    private readonly StackPanel _signInHost = new StackPanel { Spacing = 8 };
    /// <summary>
    /// Provider picked in the combo box; it starts at the enum's default value and survives page
    /// changes, so a return to the setup page shows the same provider and its stored key.
    /// </summary>
    private ProviderKind _provider;

    /// <summary>
    /// Null until the shortcut page has been built once; OnKeyDown checks for null before using it.
    /// </summary>
    private Button _hotkeyButton;
    /// <summary>
    /// True only while the shortcut button waits for a key combination; OnKeyDown ignores every key
    /// while it is false.
    /// </summary>
    private bool _capturing;

    /// <summary>
    /// Raised by Complete just before the window closes; closing the window any other way does not
    /// raise it.
    /// </summary>
    public event System.Action Completed;

    public OnboardingWindow()
    {
        Title = "Welcome to AldaLio";
        Width = 760;
        Height = 620;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brand.PageBg;

        // Runs before the first Render so Store.Actions has at least one entry before the shortcut
        // page, the done page or OnKeyDown read Store.Actions[0]; the starter action lives only in
        // memory until something calls Store.SaveActions.
        EnsurePrimaryAction();

        _host = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(40, 8, 40, 0),
        };

        // Title bar row with the Skip link (right side)
        _skipButton = Brand.GhostButton("Skip");
        // Skip finishes onboarding at once, with the same saving and flagging as the last page's
        // button.
        _skipButton.Click += (_, _) => Complete();
        var titleBar = new Grid { Height = 40, Margin = new Thickness(16, 8, 16, 0) };
        _skipButton.HorizontalAlignment = HorizontalAlignment.Right;
        titleBar.Children.Add(_skipButton);

        // Bottom bar: Back ••••• dots ••••• Continue
        _backButton = Brand.GhostButton("Back");
        _backButton.Click += (_, _) => Navigate(-1);
        _dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _nextButton = Brand.PrimaryButton("Continue");
        // One handler covers both jobs: on pages 0 to 4 it advances, and on the last page, where
        // Render relabels the button, it finishes onboarding.
        _nextButton.Click += (_, _) =>
        {
            if (_page < PageCount - 1) Navigate(1);
            else Complete();
        };
        var bottomBar = new Grid
        {
            Margin = new Thickness(24, 12, 24, 18),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetColumn(_backButton, 0);
        var dotsHost = new Panel();
        dotsHost.Children.Add(_dots);
        Grid.SetColumn(dotsHost, 1);
        Grid.SetColumn(_nextButton, 2);
        bottomBar.Children.Add(_backButton);
        bottomBar.Children.Add(dotsHost);
        bottomBar.Children.Add(_nextButton);

        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(titleBar, Dock.Top);
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        root.Children.Add(titleBar);
        root.Children.Add(bottomBar);
        root.Children.Add(_host);
        Content = root;

        // Key events from inside the window reach this handler, so hotkey capture on the shortcut
        // page needs no separate focus target.
        KeyDown += OnKeyDown;

        // CloudAccount.Changed is a static event; the Closed handler unsubscribes so a closed
        // window is no longer referenced or re-rendered after sign-in changes.
        CloudAccount.Changed += OnCloudChanged;
        Closed += (_, _) => CloudAccount.Changed -= OnCloudChanged;

        // Draws page 0; every later page change goes through Navigate, and the recipe button also
        // calls Render to redraw its own page.
        Render();
    }

    private void OnCloudChanged()
    {
        // Posting keeps RenderSignIn on the UI thread whatever thread raises Changed, because it
        // rebuilds controls.
        Dispatcher.UIThread.Post(RenderSignIn);
    }

    /// <summary>
    /// Moves by delta pages, which is +1 from Continue or -1 from Back.
    /// </summary>
    private void Navigate(int delta)
    {
        // Leaving the shortcut page mid-capture must stop capture, otherwise a later keypress on
        // another page would be written into the first action's hotkey.
        _capturing = false;
        // Clamping keeps the index in range, for example page 0 with delta -1 gives Clamp(-1, 0,
        // 5) = 0, and page 5 with +1 stays at 5.
        _page = System.Math.Clamp(_page + delta, 0, PageCount - 1);
        Render();
    }

    private void Render()
    {
        // Every call builds a fresh control tree for the page, so each page reflects current Store
        // state, such as newly added recipes or a captured hotkey; the default arm covers page 5.
        _host.Content = _page switch
        {
            0 => BuildWelcome(),
            1 => BuildHowItWorks(),
            2 => BuildRecipes(),
            3 => BuildSetup(),
            4 => BuildShortcut(),
            _ => BuildDone(),
        };

        // Back is hidden on the first page, and Skip on the last page, where Continue already
        // completes.
        _backButton.IsVisible = _page > 0;
        _skipButton.IsVisible = _page < PageCount - 1;
        _nextButton.Content = _page < PageCount - 1 ? "Continue" : "Start Using AldaLio";

        // Dots are recreated on every render rather than updated; the current page gets a 22-wide
        // pill and the others 7-wide dots, and the 3.5 corner radius is half the 7 height, which
        // rounds their ends.
        _dots.Children.Clear();
        for (int i = 0; i < PageCount; i++)
        {
            bool selected = i == _page;
            _dots.Children.Add(new Border
            {
                Width = selected ? 22 : 7,
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                Background = selected ? Brand.Gradient() : new SolidColorBrush(Color.Parse("#33000000")),
            });
        }
    }

    /// <summary>
    /// Shared by Skip and the last page's button: it saves actions first, so the in-memory starter
    /// action from EnsurePrimaryAction is written out, then flags onboarding done, notifies
    /// listeners and closes.
    /// </summary>
    private void Complete()
    {
        Store.SaveActions();
        Store.SetOnboarded();
        Completed?.Invoke();
        Close();
    }

    // MARK: - Page 0: Welcome

    private static StackPanel Header(string title, string subtitle)
    {
        // Title above subtitle, six units apart; used at the top of every page.
        var sp = new StackPanel { Spacing = 6 };
        sp.Children.Add(Brand.Title(title));
        sp.Children.Add(Brand.Subtitle(subtitle));
        return sp;
    }

    /// <summary>
    /// Builds one row of a gradient tile with a check mark next to wrapping text; used on the
    /// welcome and done pages.
    /// </summary>
    private static Control Bullet(string text)
    {
        var check = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(6),
            Background = Brand.Gradient(),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "✓",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(check);
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 14,
            Foreground = Brand.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        return row;
    }

    /// <summary>
    /// Builds one fixed-width column of a numbered gradient circle, a bold title and a muted
    /// wrapping detail; the How it works page lines three of these up in a row.
    /// </summary>
    private static Control NumberedStep(int number, string title, string detail)
    {
        var dot = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            Background = Brand.Gradient(),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontSize = 17,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var col = new StackPanel { Spacing = 8, Width = 180 };
        col.Children.Add(dot);
        col.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brand.Ink,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        col.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12,
            Foreground = Brand.Muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        return col;
    }

    private Control BuildWelcome()
    {
        var logo = Brand.GLogo(88);
        logo.HorizontalAlignment = HorizontalAlignment.Center;

        var col = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        col.Children.Add(Bullet("Rewrites your selection in place in supported fields"));
        col.Children.Add(Bullet("Your prompts and shortcuts, one per task"));
        col.Children.Add(Bullet("Built-in AI uses our Azure service; AldaLio does not retain ordinary rewrite history"));

        // The last argument is the vertical spacing between the stacked sections.
        return CenteredStack(new Control[]
        {
            logo,
            Header("Welcome to AldaLio", "Polish your writing in standard text fields with one shortcut.\nNo manual chatbot or copy-paste loop."),
            col,
            new TextBlock
            {
                Text = "Beta release. This Windows build is unsigned; SmartScreen may show a warning.",
                FontSize = 12,
                Foreground = Brand.Muted,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 480,
            },
        }, 20);
    }

    // MARK: - Page 1: How it works

    private Control BuildHowItWorks()
    {
        // The three 180-wide step columns plus spacing set this row's width, which is not wrapped.
        var steps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
        steps.Children.Add(NumberedStep(1, "Select text", "Highlight text in a supported email, browser, notes, or chat field."));
        steps.Children.Add(NumberedStep(2, "Press your shortcut", "Hit the keys you assigned (default Ctrl+G)."));
        steps.Children.Add(NumberedStep(3, "It's rewritten", "The selection is replaced, in place."));

        var demo = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 460 };
        // The BEFORE card uses a monospace font and muted ink, and the AFTER card the default font
        // and full ink, to set the two texts apart.
        demo.Children.Add(DemoCard("BEFORE", "hey can u snd me the reprot by tmrw, thx", Brand.Faint, mono: true));
        demo.Children.Add(ArrowRow());
        demo.Children.Add(DemoCard("AFTER", "Hi, could you send me the report by tomorrow? Thanks!", Brand.BrandStartBrush, mono: false));

        return CenteredStack(new Control[] { Header("How it works", "Three steps, anywhere you type."), steps, demo }, 18);
    }

    /// <summary>
    /// Draws the Ctrl+G keycap and a down arrow between the demo cards; it is a fixed picture and
    /// does not read the user's shortcut.
    /// </summary>
    private static Control ArrowRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(Brand.Keycap("Ctrl+G"));
        row.Children.Add(new TextBlock { Text = "↓", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Brand.Muted, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Control DemoCard(string label, string text, IBrush tint, bool mono)
    {
        // A fixed 56-unit first column keeps the BEFORE and AFTER labels lined up, with the text
        // taking the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("56,*") };
        var labelBlock = new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeight.Black,
            Foreground = tint,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontFamily = mono ? new FontFamily("Consolas, Menlo, monospace") : FontFamily.Default,
            Foreground = mono ? Brand.Muted : Brand.Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(labelBlock, 0);
        Grid.SetColumn(textBlock, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(textBlock);

        // The cast requires tint to be a solid colour brush; any other brush type throws
        // InvalidCastException here. Its colour is reused at 8% opacity for the fill and 25% for
        // the border.
        var accent = ((ISolidColorBrush)tint).Color;
        return new Border
        {
            Background = new SolidColorBrush(accent, 0.08),
            BorderBrush = new SolidColorBrush(accent, 0.25),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12),
            Child = grid,
        };
    }

    // MARK: - Page 2: Recipes

    private readonly record struct Recipe(string Name, string Prompt, string Example, string Glyph);

    /// <summary>
    /// Six starter actions: Name doubles as the key used to detect what the user already has,
    /// Prompt becomes the action prompt, and Example and Glyph only decorate the card.
    /// </summary>
    private static readonly Recipe[] Recipes =
    [
        new("Fix grammar", "Fix spelling and grammar. Preserve my tone and meaning.", "typos & grammar, your tone", "✓"),
        new("Professional", "Rewrite this in a polished, professional tone.", "casual → polished business", "★"),
        new("Summarize", "Summarize this in 2–3 concise sentences.", "long text → key points", "≡"),
        new("Translate → English", "Translate this into natural, fluent English.", "any language → English", "🌐"),
        new("Shorten", "Make this shorter and clearer without losing meaning.", "trim the fluff", "✂"),
        new("Friendly", "Make this warmer and more friendly, while keeping it clear.", "add a human touch", "☺"),
    ];

    private Control BuildRecipes()
    {
        // Two columns, so the six recipes form three rows.
        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var recipe in Recipes)
            grid.Children.Add(RecipeCard(recipe));

        // When all six names already exist, the button turns into a disabled "Added" label instead
        // of an add button.
        var allAdded = AllRecipesAdded();
        var addButton = Brand.SecondaryButton(allAdded ? "✓  Added to your Actions" : "+  Add these to my Actions");
        addButton.HorizontalAlignment = HorizontalAlignment.Center;
        addButton.IsEnabled = !allAdded;
        // Render after adding rebuilds this page, so the button switches to its disabled "Added"
        // state.
        addButton.Click += (_, _) =>
        {
            AddExampleRecipes();
            Render();
        };

        var hint = new TextBlock
        {
            Text = "Examples use built-in AI. Assign a shortcut in Settings; your own provider key is optional.",
            FontSize = 12,
            Foreground = Brand.Muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        return CenteredStack(new Control[]
        {
            Header("One shortcut per task", "Create an action with its own prompt, model, and shortcut."),
            grid,
            new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children = { addButton, hint } },
        }, 14);
    }

    private static Control RecipeCard(Recipe recipe)
    {
        var glyph = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
            Background = Brand.Gradient(),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = recipe.Glyph,
                FontSize = 15,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = recipe.Name, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink });
        text.Children.Add(new TextBlock { Text = recipe.Example, FontSize = 12, Foreground = Brand.Muted });

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11 };
        content.Children.Add(glyph);
        content.Children.Add(text);
        var card = Brand.Card(content, 11, 12, 11);
        card.Margin = new Thickness(6);
        return card;
    }

    private static bool AllRecipesAdded()
    {
        // Names are lowercased on both sides, so the check ignores case; for example an existing
        // "fix grammar" action counts as the "Fix grammar" recipe.
        var names = new System.Collections.Generic.HashSet<string>(Store.Actions.Select(a => a.Name.ToLowerInvariant()));
        return Recipes.All(r => names.Contains(r.Name.ToLowerInvariant()));
    }

    private static void AddExampleRecipes()
    {
        // Same lowercased name set as AllRecipesAdded, so a recipe is added only when no action
        // with that name exists, and a second click adds nothing new.
        var existing = new System.Collections.Generic.HashSet<string>(Store.Actions.Select(a => a.Name.ToLowerInvariant()));
        foreach (var recipe in Recipes)
        {
            if (existing.Contains(recipe.Name.ToLowerInvariant())) continue;
            // Each new action is enabled and tied to the "aldalio" provider id, and it has no
            // hotkey yet; shortcuts are assigned later.
            Store.Actions.Add(new RewriteAction
            {
                Name = recipe.Name,
                Prompt = recipe.Prompt,
                ProviderId = "aldalio",
                Model = "",
                Enabled = true,
            });
        }
        // Saved right away rather than only in Complete, so the added actions persist even if the
        // window is closed without finishing.
        Store.SaveActions();
    }

    // MARK: - Page 3: Setup (sign in OR API key)

    private Control BuildSetup()
    {
        // Display names follow the order of Providers.All, so the combo's index maps straight back
        // into Providers.All; if _provider is not in the list, IndexOf gives -1 and nothing is
        // selected.
        var providerCombo = new ComboBox
        {
            ItemsSource = Providers.All.Select(Providers.DisplayName).ToList(),
            SelectedIndex = Providers.All.ToList().IndexOf(_provider),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        providerCombo.SelectionChanged += (_, _) =>
        {
            // A -1 index, meaning no selection, falls back to the first provider; the setup host
            // is then rebuilt for the new provider's stored key and fields.
            _provider = Providers.All[providerCombo.SelectedIndex < 0 ? 0 : providerCombo.SelectedIndex];
            RefreshSetupHost();
        };

        // Sign-in card (recommended)
        var signInCol = new StackPanel { Spacing = 10 };
        signInCol.Children.Add(StepLabel(1, "Sign in with Google"));
        signInCol.Children.Add(new TextBlock
        {
            Text = "Turns on the built-in AI. No API key is needed. The 1,000 free rewrites are shared across your account, with up to 1,000 characters each. Your actions sync across signed-in devices.",
            FontSize = 12,
            Foreground = Brand.Muted,
            TextWrapping = TextWrapping.Wrap,
        });
        // A revisit takes the host back from the previous visit's column first.
        (_signInHost.Parent as Panel)?.Children.Remove(_signInHost);
        // The persistent host moves into this visit's new column; its content comes from
        // RenderSignIn below, not from the column.
        signInCol.Children.Add(_signInHost);
        var signInCard = Brand.Card(signInCol, 12, 14, 12);

        // Fills the host for the current sign-in state each time the page is built, since the
        // state may have changed while another page was shown.
        RenderSignIn();

        // Own-key card (optional)
        var ownKeyCol = new StackPanel { Spacing = 10 };
        ownKeyCol.Children.Add(StepLabel(2, "Add your own AI key (optional)"));
        ownKeyCol.Children.Add(new TextBlock { Text = "Provider", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brand.Muted });
        ownKeyCol.Children.Add(providerCombo);
        (_setupHost.Parent as Panel)?.Children.Remove(_setupHost);
        // The own-key host is reused the same way, and RefreshSetupHost below fills it for the
        // provider selected now.
        ownKeyCol.Children.Add(_setupHost);
        var ownKeyCard = Brand.Card(ownKeyCol, 12, 14, 12);

        RefreshSetupHost();

        var crypto = new TextBlock
        {
            Text = "Your key is stored encrypted on this PC (Windows DPAPI) and is sent only to the provider you choose.",
            FontSize = 12,
            Foreground = Brand.Muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        return CenteredStack(new Control[]
        {
            Header("Sign in to AldaLio", "Use the built-in AI, or bring your own key."),
            signInCard,
            ownKeyCard,
            crypto,
        }, 16, maxWidth: 520);
    }

    /// <summary>
    /// Rebuilds only the sign-in host: a signed-in summary, or a sign-in button plus any status
    /// text from CloudAccount.
    /// </summary>
    private void RenderSignIn()
    {
        _signInHost.Children.Clear();
        // Once signed in, only a confirmation shows, with the email when one is known, and no
        // button.
        if (Store.IsSignedIn)
        {
            _signInHost.Children.Add(new TextBlock
            {
                Text = "Signed in" + (string.IsNullOrEmpty(Store.CloudEmail) ? "" : " as " + Store.CloudEmail) + ". Built-in AI is ready.",
                FontSize = 12,
                Foreground = Brand.Muted,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        // Three states: idle shows "Sign in with Google"; signing in with a resumable flow shows
        // "Continue in browser"; signing in without one shows "Opening your browser…" on a
        // disabled button.
        var signInButton = Brand.PrimaryButton(CloudAccount.SigningIn
            ? CloudAccount.CanContinueSignIn ? "Continue in browser" : "Opening your browser…"
            : "Sign in with Google");
        signInButton.HorizontalAlignment = HorizontalAlignment.Left;
        signInButton.IsEnabled = !CloudAccount.SigningIn || CloudAccount.CanContinueSignIn;
        signInButton.Click += async (_, _) =>
        {
            RenderSignIn(); // refreshing button state + live status
            // The callback posts RenderSignIn to the UI thread, so status updates during the flow
            // redraw the host while the await is pending.
            var error = await CloudAccount.SignInAsync(() => Dispatcher.UIThread.Post(RenderSignIn));
            // Redraws once the flow ends, so the button and status match the final state.
            RenderSignIn();
            // The error is appended after the redraw so it stays visible until the next
            // RenderSignIn call clears the host.
            if (error != null)
            {
                _signInHost.Children.Add(Brand.Subtitle(error));
            }
        };
        _signInHost.Children.Add(signInButton);

        // Progress or result text from CloudAccount shows under the button whenever it is
        // non-empty.
        if (!string.IsNullOrEmpty(CloudAccount.Status))
        {
            _signInHost.Children.Add(new TextBlock
            {
                Text = CloudAccount.Status,
                FontSize = 12,
                Foreground = Brand.Muted,
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    /// <summary>
    /// Rebuilds the own-key form for _provider: a masked key box filled from the stored key, a Base
    /// URL box only for the OpenAI-compatible kind, a save-and-test row and, when the provider has
    /// one, a link to get a key.
    /// </summary>
    private void RefreshSetupHost()
    {
        _setupHost.Children.Clear();

        var keyBox = new TextBox
        {
            Text = Store.GetApiKey(_provider),
            Watermark = "Paste your API key",
            PasswordChar = '•',
        };
        var reveal = new CheckBox { Content = "Show", IsChecked = false };
        // A PasswordChar of '\0' turns masking off, so ticking Show displays the key as plain
        // text.
        reveal.IsCheckedChanged += (_, _) => keyBox.PasswordChar = reveal.IsChecked == true ? '\0' : '•';

        var keyRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(keyBox, 0);
        Grid.SetColumn(reveal, 1);
        reveal.Margin = new Thickness(8, 0, 0, 0);
        reveal.VerticalAlignment = VerticalAlignment.Center;
        keyRow.Children.Add(keyBox);
        keyRow.Children.Add(reveal);
        _setupHost.Children.Add(keyRow);

        // Stays null unless the provider needs a base URL; OnSave checks the provider before
        // reading it.
        TextBox baseBox = null;
        if (_provider == ProviderKind.OpenAICompatible)
        {
            baseBox = new TextBox
            {
                Text = Store.BaseUrl(_provider),
                Watermark = "Base URL (https://…/v1)",
            };
            _setupHost.Children.Add(baseBox);
        }

        var save = Brand.PrimaryButton("Save & test key");
        var status = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        // Captured copy: a save started here validates and stores against this provider even if
        // _provider changes while the test is awaited.
        var provider = _provider;
        async void OnSave(object sender, RoutedEventArgs e)
        {
            // Input is sanitised before testing, and a null box text is treated as empty.
            var clean = RewriteClient.SanitizeKey(keyBox.Text ?? "");
            // The button stays disabled during the network test, so a second click can't start a
            // parallel validation.
            save.IsEnabled = false;
            status.Foreground = Brand.Muted;
            status.Text = "Testing…";
            // A base URL is passed only for the OpenAI-compatible kind, an empty string if its box
            // is missing; other providers get null. A null result means the key passed.
            var err = await RewriteClient.ValidateKeyAsync(provider, clean, provider == ProviderKind.OpenAICompatible ? (baseBox?.Text ?? "") : null);
            save.IsEnabled = true;

            if (err == null)
            {
                // Only a passing key is stored, and the box shows the sanitised form that was
                // saved; a failed test changes nothing stored and shows the error text.
                keyBox.Text = clean;
                Store.SetApiKey(provider, clean);
                if (provider == ProviderKind.OpenAICompatible && baseBox != null)
                    Store.SetBaseUrl(provider, baseBox.Text ?? "");
                status.Foreground = new SolidColorBrush(Color.Parse("#0E9F6E"));
                status.Text = "Saved ✓";
            }
            else
            {
                status.Foreground = new SolidColorBrush(Color.Parse("#C0362B"));
                status.Text = err;
            }
        }
        save.Click += OnSave;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(save);
        row.Children.Add(status);
        _setupHost.Children.Add(row);

        // The "Get a key" link appears only when the provider has a key URL, with "(free)" added
        // for providers marked free.
        var url = Providers.ApiKeyUrl(_provider);
        if (!string.IsNullOrEmpty(url))
        {
            var link = new Button
            {
                Content = "Get a key from " + Providers.DisplayName(_provider) + " ↗" + (Providers.IsFree(_provider) ? "  (free)" : ""),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 2),
                Foreground = Brand.BrandStartBrush,
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Opens the captured url in the system browser through OpenUrl.
            link.Click += (_, _) => OpenUrl(url);
            _setupHost.Children.Add(link);
        }
    }

    // MARK: - Page 4: Shortcut

    private Control BuildShortcut()
    {
        // Guarantees Store.Actions[0] exists, because this page edits the first action's hotkey.
        EnsurePrimaryAction();
        var primary = Store.Actions[0];

        // Shows the current hotkey, or a prompt when none is set; the field keeps this button so
        // OnKeyDown can update its label.
        _hotkeyButton = new Button
        {
            Content = string.IsNullOrEmpty(primary.HotkeyDisplay) ? "Click, then press keys…" : primary.HotkeyDisplay,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 150,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8),
            FontWeight = FontWeight.SemiBold,
        };
        _hotkeyButton.Click += (_, _) =>
        {
            // Clicking only arms capture; OnKeyDown records the next usable key combination.
            _capturing = true;
            _hotkeyButton.Content = "Press keys… (Esc to cancel)";
        };

        var glyph = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(11),
            Background = Brand.Gradient(),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "⚡",
                FontSize = 17,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = primary.Name, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink });
        text.Children.Add(new TextBlock { Text = "Your main action", FontSize = 12, Foreground = Brand.Muted });

        var actionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(glyph, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(_hotkeyButton, 2);
        text.Margin = new Thickness(12, 0, 0, 0);
        actionRow.Children.Add(glyph);
        actionRow.Children.Add(text);
        actionRow.Children.Add(_hotkeyButton);

        var card = Brand.Card(actionRow, 12, 14, 12);
        card.MaxWidth = 480;

        var note = new TextBlock
        {
            Text = "AldaLio registers this shortcut globally, even if another app already uses it.",
            FontSize = 12,
            Foreground = Brand.Muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        return CenteredStack(new Control[]
        {
            Header("Set your shortcut", "Pick the keys that trigger your main action.\nAfter selecting text, press them anywhere to rewrite it."),
            card,
            note,
        }, 18);
    }

    // MARK: - Page 5: Done

    private Control BuildDone()
    {
        // Guarantees the first action exists before reading its name and hotkey.
        EnsurePrimaryAction();
        var primary = Store.Actions[0];
        // Without a recorded hotkey the page shows "Ctrl+G" as the label; that is display text and
        // nothing is saved here.
        var combo = string.IsNullOrEmpty(primary.HotkeyDisplay) ? "Ctrl+G" : primary.HotkeyDisplay;

        var logo = Brand.GLogo(80);
        logo.HorizontalAlignment = HorizontalAlignment.Center;

        var comboRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        comboRow.Children.Add(Brand.Keycap(combo));
        comboRow.Children.Add(new TextBlock
        {
            Text = "runs " + primary.Name + ". Select text anywhere and press it to try now.",
            FontSize = 14,
            Foreground = Brand.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });

        var tipsCol = new StackPanel { Spacing = 14, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Center };
        tipsCol.Children.Add(comboRow);
        tipsCol.Children.Add(Bullet("Open the G icon in your system tray → Settings to add or edit actions."));
        tipsCol.Children.Add(Bullet("Give each action its own shortcut and AI model."));

        return CenteredStack(new Control[]
        {
            logo,
            Header("You're all set", "Here's how to start using AldaLio."),
            tipsCol,
        }, 18);
    }

    // MARK: - Key capture (shortcut page)

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Ignores keys unless capture is armed on the shortcut page.
        if (!_capturing || _hotkeyButton == null) return;

        // Escape cancels and restores the button's previous label, leaving the action unchanged.
        if (e.Key == Key.Escape)
        {
            _capturing = false;
            var action = Store.Actions[0];
            _hotkeyButton.Content = string.IsNullOrEmpty(action.HotkeyDisplay) ? "Click, then press keys…" : action.HotkeyDisplay;
            e.Handled = true;
            return;
        }

        // A lone modifier press returns without marking the event handled, so capture keeps
        // waiting until a non-modifier key arrives with the modifiers held.
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl
            || e.Key == Key.LeftAlt || e.Key == Key.RightAlt
            || e.Key == Key.LeftShift || e.Key == Key.RightShift
            || e.Key == Key.LWin || e.Key == Key.RWin) return;

        // FromKeyEvent yields a key code, modifiers and display text, or null; on null capture
        // stays armed and the user can try another combination.
        var captured = HotkeyUtil.FromKeyEvent(e.Key, e.KeyModifiers);
        if (captured != null)
        {
            // The captured combination goes into the first action and is saved at once, so it
            // persists even if onboarding is later left by closing the window.
            var action = Store.Actions[0];
            action.KeyCode = captured.Value.keyCode;
            action.Modifiers = captured.Value.mods;
            action.HotkeyDisplay = captured.Value.display;
            Store.SaveActions();

            _hotkeyButton.Content = captured.Value.display;
            _capturing = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Adds the starter action only when the list is empty, so calling it from several pages never
    /// adds a second one.
    /// </summary>
    private static void EnsurePrimaryAction()
    {
        if (Store.Actions.Count == 0)
            Store.Actions.Add(RewriteAction.Starter());
    }

    // MARK: - Layout helpers

    private static Border StepLabel(int number, string title)
    {
        var circle = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Brand.Gradient(),
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        label.Children.Add(circle);
        label.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Brand.Ink, VerticalAlignment = VerticalAlignment.Center });
        return new Border { Child = label };
    }

    /// <summary>
    /// Every page goes through here: children stack centred with the given spacing, optionally
    /// capped in width, inside a vertical-only ScrollViewer.
    /// </summary>
    private static Control CenteredStack(System.Collections.Generic.IEnumerable<Control> children, double spacing, double? maxWidth = null)
    {
        var stack = new StackPanel
        {
            Spacing = spacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The setup page passes 520 so its cards don't stretch across the window.
        if (maxWidth != null) stack.MaxWidth = maxWidth.Value;
        foreach (var child in children) stack.Children.Add(child);

        // Disabling horizontal scrolling makes wide text wrap to the window width, while pages
        // taller than the area between the bars scroll vertically.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = stack,
        };
    }

    /// <summary>
    /// Opens the url with the shell's default handler and ignores any failure, so a missing handler
    /// never breaks the wizard.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL, since without the shell Process.Start would
            // treat it as a program to run.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch { /* best effort */ }
    }
}
