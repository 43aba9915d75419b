/*
 * Builds the settings window, in which a left rail of four buttons switches among four scrolling
 * panes stacked in one grid, with only one pane visible at a time. The panes are not static:
 * shared panels created in the constructor are cleared and rebuilt from the store by
 * RefreshActions (both action lists and the offer strip), RenderAccount (sign-in and licence
 * cards) and RenderAppUpdateCard (the update card placed on two panes). Account,
 * remote-configuration and updater change events are subscribed in the constructor, posted to the
 * UI thread and unsubscribed on Closed. Action edits go through a modal editor, then the store is
 * saved, the lists are rebuilt and ActionsChanged is raised for outside listeners.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AldaLio.Core;
using AldaLio.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AldaLio.UI;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Holds one row per stored action on the Actions pane; RefreshActions clears and refills it
    /// together with _homeActionsPanel.
    /// </summary>
    private readonly StackPanel _actionsPanel;
    private readonly StackPanel _accountPanel;
    /// <summary>
    /// Message returned by the last sign-in attempt. While it is non-null it is shown instead of
    /// the live account status in the signed-out card, and DoSignIn resets it to null at the start
    /// of each attempt.
    /// </summary>
    private string _signInMsg;
    /// <summary>
    /// Kept so the Opened handler can resync the checkbox after measurement starts.
    /// BuildGeneralPane assigns it during the constructor.
    /// </summary>
    private CheckBox _measurementSwitch;
    /// <summary>
    /// Same rows as _actionsPanel, but RefreshActions adds only the first four actions here.
    /// </summary>
    private readonly StackPanel _homeActionsPanel;
    /// <summary>
    /// _offerPanel, _usageText and _statusText are rebuilt by RenderOffer on every account or
    /// action refresh.
    /// </summary>
    private readonly StackPanel _offerPanel;
    private readonly TextBlock _usageText;
    private readonly TextBlock _statusText;
    /// <summary>
    /// The two hosts receive separate but identical update cards, because one Avalonia control can
    /// have only one parent.
    /// </summary>
    private readonly StackPanel _appUpdateHost;
    private readonly StackPanel _generalUpdateHost;
    /// <summary>
    /// Raised after every change that saves the action list: a checkbox toggle, a delete, or a
    /// saved edit.
    /// </summary>
    public event Action ActionsChanged;
    public event Action ShowTutorialRequested;

    public SettingsWindow()
    {
        _accountPanel = new StackPanel { Spacing = 10 };
        _homeActionsPanel = new StackPanel { Spacing = 0 };
        _offerPanel = new StackPanel { Spacing = 10 };
        _usageText = new TextBlock { FontSize = 11.5, Foreground = Brand.Faint };
        _statusText = new TextBlock { FontSize = 12.5, Foreground = Brand.Muted, VerticalAlignment = VerticalAlignment.Center };
        _appUpdateHost = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        _generalUpdateHost = new StackPanel { Spacing = 10 };
        Title = "AldaLio";
        // Runs each time the window gains focus, so account and remote configuration state are
        // refreshed whenever the user returns to it.
        Activated += async (_, _) =>
        {
            ProviderConfiguration.RefreshInBackground(force: true);
            await CloudAccount.RefreshAsync();
        };
        Width = 820;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brand.PageBg;

        // Must be created before the panes are built, because BuildActionsPane adds this panel to
        // its list.
        _actionsPanel = new StackPanel { Spacing = 0 };

        // This is the same control as _generalUpdateHost; it is placed on the General pane below
        // the trouble report.
        Control updateBanner = BuildUpdateAvailableRow();

        // Four panes sit in one grid, only the selected one is visible.
        var content = new Grid();
        var homePane = Pane(BuildHomePane());
        var actionsPane = Pane(BuildActionsPane());
        var keysPane = Pane(BuildKeysPane());
        var generalPane = Pane(BuildGeneralPane(updateBanner));
        content.Children.Add(homePane);
        content.Children.Add(actionsPane);
        content.Children.Add(keysPane);
        content.Children.Add(generalPane);
        // Home starts visible. This matches the first rail button, which is styled as selected
        // below.
        actionsPane.IsVisible = keysPane.IsVisible = generalPane.IsVisible = false;

        // The rail.
        var rail = new StackPanel { Spacing = 3, Margin = new Thickness(10, 12, 10, 12) };
        rail.Children.Add(new Border { Child = Brand.GLogo(20), Margin = new Thickness(6, 2, 0, 14), HorizontalAlignment = HorizontalAlignment.Left });
        // Array order gives the rail order and pairs each glyph and label with its pane; Home
        // comes first so buttons[0] is its button.
        var pages = new[] { ("⌂", "Home", homePane), ("≡", "Actions", actionsPane), ("✦", "AI keys", keysPane), ("⚙", "General", generalPane) };
        var buttons = new List<Button>();
        foreach (var (glyph, label, pane) in pages)
        {
            var button = RailButton(glyph, label);
            // The handler closes over the shared pages array and buttons list. By the time any
            // click happens, the loop has finished filling the list, so every button is restyled.
            button.Click += (_, _) =>
            {
                // Every pane is hidden, then only the picked one comes back.
                foreach (var (_, _, other) in pages) other.IsVisible = false;
                pane.IsVisible = true;
                foreach (var other in buttons) StyleRail(other, false);
                StyleRail(button, true);
            };
            buttons.Add(button);
            rail.Children.Add(button);
        }
        StyleRail(buttons[0], true);

        var version = new TextBlock { Text = "AldaLio " + AppVersion, FontSize = 11, Foreground = Brand.Faint, Margin = new Thickness(6, 14, 0, 0) };
        rail.Children.Add(version);

        var railPanel = new Border
        {
            Width = 176,
            Background = new SolidColorBrush(Color.Parse("#101219"), 1),
            BorderBrush = Brand.CardStroke,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = rail,
        };

        // The Auto column sizes to the 176-wide rail, and the star column gives the remaining
        // width to the pane grid.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        layout.Children.Add(railPanel);
        Grid.SetColumn(content, 1);
        layout.Children.Add(content);
        Content = layout;

        // Both calls run RenderOffer, so the status line, offer strip and usage text are filled
        // before the window first shows.
        RefreshActions();
        RenderAccount();
        // One handler serves both configuration and updater changes, because either can change
        // whether the update card is shown and what it holds.
        CloudAccount.Changed += OnCloudChanged;
        ProviderConfiguration.Changed += OnUpdateConfigurationChanged;
        AppUpdater.Shared.Changed += OnUpdateConfigurationChanged;
        // Draws the card once from whatever configuration is already cached; the refresh started
        // next fires Changed when it completes.
        RenderAppUpdateCard();
        // Refresh the remote configuration in the background.
        ProviderConfiguration.RefreshInBackground(force: true);
        // Each subscription is removed on close, so a closed window is no longer rebuilt by later
        // events.
        Closed += (_, _) => CloudAccount.Changed -= OnCloudChanged;
        Closed += (_, _) => ProviderConfiguration.Changed -= OnUpdateConfigurationChanged;
        Closed += (_, _) => AppUpdater.Shared.Changed -= OnUpdateConfigurationChanged;
        // After measurement starts, the switch is enabled when measurement is configured or
        // already on, so a user who has it on can still turn it off. IsChecked is set to the real
        // state; the equality check in the change handler makes this assignment a no-op there.
        Opened += async (_, _) =>
        {
            await AppMeasurement.Start();
            if (_measurementSwitch is not null)
            {
                _measurementSwitch.IsEnabled = AppMeasurement.Configured || AppMeasurement.Enabled;
                _measurementSwitch.IsChecked = AppMeasurement.Enabled;
            }
        };
    }

    /// <summary>
    /// Horizontal scrolling is disabled so the pane gets the viewport width, and wrapping text
    /// breaks at that width instead of growing sideways.
    /// </summary>
    private static ScrollViewer Pane(Control content) => new() { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    /// <summary>
    /// RailButton gives the button a left-only border 2 units thick, kept transparent until
    /// StyleRail colours it as the selection marker.
    /// </summary>
    private static Button RailButton(string glyph, string label)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        content.Children.Add(new TextBlock { Text = glyph, FontSize = 13, Width = 16, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(2, 0, 0, 0),
            BorderBrush = Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Foreground = Brand.Muted,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
    }

    /// <summary>
    /// Sets the selected look (accent text, accent left border, tinted background) or resets to
    /// muted text with transparent border and background. The rail click handler calls it for every
    /// button, then once for the chosen one.
    /// </summary>
    private static void StyleRail(Button button, bool on)
    {
        button.Foreground = on ? Brand.OfferAccent : Brand.Muted;
        button.BorderBrush = on ? Brand.OfferAccent : Brushes.Transparent;
        button.Background = on ? new SolidColorBrush(Color.Parse("#191332"), 1) : Brushes.Transparent;
    }

    private static TextBlock PaneTitle(string text) => new() { Text = text, FontSize = 19, FontWeight = FontWeight.Bold, Foreground = Brand.Ink };

    private static TextBlock PaneSub(string text) => new() { Text = text, FontSize = 12.5, Foreground = Brand.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };

    private static TextBlock SmallLabel(string text) => new()
    {
        Text = text,
        FontSize = 10,
        FontWeight = FontWeight.Bold,
        Foreground = Brand.Faint,
        LetterSpacing = 1.6,
    };

    /// <summary>The quiet "+ New action" row the mockup uses instead of a button.</summary>
    private Button AddActionButton()
    {
        var button = new Button
        {
            Content = "＋  New action",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brand.OfferAccent,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(2, 14),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // A new action is passed with isNew true, so the editor works on this fresh object
        // directly. The action joins the store only if the dialog returns true. Home and Actions
        // each build their own button through this method.
        button.Click += (_, _) => EditAction(new RewriteAction(), isNew: true);
        return button;
    }

    private static Border Hairline() => new() { Height = 1, Background = Brand.CardStroke, Margin = new Thickness(0) };

    /// <summary>
    /// Stacks, top to bottom: the status line, the offer strip, the app update host, the usage
    /// text, and the first actions with an add row between hairlines.
    /// </summary>
    private Control BuildHomePane()
    {
        // Status line, as in the mockup: a small dot, then the shortcut held.
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        status.Children.Add(new Border
        {
            Width = 7,
            Height = 7,
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#4FD1A1"), 1),
            VerticalAlignment = VerticalAlignment.Center,
        });
        status.Children.Add(_statusText);

        var panel = new StackPanel { Spacing = 0, Margin = new Thickness(26, 22, 26, 26) };
        panel.Children.Add(status);
        // Margins are set here rather than at creation, because these panels are created in the
        // constructor before their placement is known.
        _offerPanel.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(_offerPanel);
        panel.Children.Add(_appUpdateHost);
        _usageText.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(_usageText);

        var label = SmallLabel("YOUR ACTIONS");
        label.Margin = new Thickness(0, 26, 0, 8);
        panel.Children.Add(label);

        var stack = new StackPanel { Spacing = 0, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Hairline());
        stack.Children.Add(_homeActionsPanel);
        stack.Children.Add(AddActionButton());
        stack.Children.Add(Hairline());
        panel.Children.Add(stack);
        return panel;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the rebuild is posted to the dispatcher instead
    /// of touching controls directly.
    /// </summary>
    private void OnUpdateConfigurationChanged()
    {
        Dispatcher.UIThread.Post(RenderAppUpdateCard);
    }

    /// <summary>
    /// Combines the remote update card for this platform with the shared updater's state, then
    /// rebuilds both hosts with the same content.
    /// </summary>
    private void RenderAppUpdateCard()
    {
        var snapshot = ProviderConfiguration.Current();
        var card = AppUpdateCard.Read(snapshot, "windows");
        var updater = AppUpdater.Shared;
        var state = updater.State;
        // No update is offered for a version that is not newer than the one running.
        if (card?.Version is { } remote && AppUpdateDownload.CompareVersions(remote, AppVersion) <= 0)
        {
            card = null;
        }
        // The card shows when a newer version is offered or the updater is past Idle. If the stage
        // is Idle, visible therefore implies a non-null card, so the Idle branch of the message
        // text below always has card.Message to read.
        var visible = card is not null || state.Stage != AppUpdateStage.Idle;
        foreach (var host in new[] { _appUpdateHost, _generalUpdateHost })
        {
            // Clearing first means a hidden host holds no stale buttons bound to an older card.
            host.Children.Clear();
            host.IsVisible = visible;
            if (!visible) continue;
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock { Text = card?.Title ?? "Update AldaLio", FontSize = 15, Foreground = Brand.Ink, FontWeight = FontWeight.SemiBold });
            // While Idle, the card's own message is shown; at every other stage, the updater's
            // message replaces it.
            content.Children.Add(new TextBlock { Text = state.Stage == AppUpdateStage.Idle ? card.Message : state.Message, Foreground = Brand.Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            if (state.Stage == AppUpdateStage.Idle)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Downloads and installs the update, then restarts AldaLio. Your settings and sign-in stay saved.",
                    Foreground = Brand.Muted,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            if (updater.Busy)
            {
                // Progress is a fraction scaled to the 0–100 bar. For example, 0.42 gives a bar
                // value of 42 and the text "42% downloaded" through the P0 format. A null progress
                // makes the bar indeterminate and shows no text.
                content.Children.Add(new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = (state.Progress ?? 0) * 100,
                    IsIndeterminate = state.Progress is null,
                    Height = 6,
                });
                if (state.Progress is { } progress)
                {
                    content.Children.Add(new TextBlock { Text = $"{progress:P0} downloaded", Foreground = Brand.Muted, FontSize = 12 });
                }
            }
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // Local helper that wires the click and adds the button to this host's row. Each host
            // gets its own buttons, all calling the same updater.
            void AddButton(string label, Action click, bool primary = false)
            {
                var button = primary ? Brand.PrimaryButton(label) : Brand.SecondaryButton(label);
                button.Click += (_, _) => click();
                buttons.Children.Add(button);
            }
            // The update button is offered only while nothing is running, the update has not
            // completed, and a card exists to update from. After an error the label becomes "Retry
            // update". The completion callback shuts down the desktop application lifetime; the
            // cast assumes the app runs with a classic desktop lifetime.
            if (!updater.Busy && state.Stage != AppUpdateStage.Complete && card is not null)
            {
                AddButton(
                    state.Stage == AppUpdateStage.Error ? "Retry update" : "Update and restart",
                    () => updater.Update(card, () =>
                    {
                        ((IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).Shutdown();
                    }),
                    primary: true);
            }
            // Cancel appears only while downloading. Dismiss appears when the updater is idle but
            // not in the Idle stage, for example after an error or completion.
            if (state.Stage == AppUpdateStage.Downloading)
            {
                AddButton("Cancel", updater.Cancel);
            }
            else if (!updater.Busy && state.Stage != AppUpdateStage.Idle)
            {
                AddButton("Dismiss", updater.Dismiss);
            }
            content.Children.Add(buttons);
            host.Children.Add(Brand.Card(content, 14, 16, 16));
        }
    }

    private Control BuildActionsPane()
    {
        var stack = new StackPanel { Spacing = 0, Margin = new Thickness(26, 22, 26, 26) };
        stack.Children.Add(PaneTitle("Actions"));
        stack.Children.Add(PaneSub("Each action has its own prompt and shortcut. Selected text is rewritten on its own; otherwise the shortcut selects the whole editor first."));

        var list = new StackPanel { Spacing = 0, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
        list.Children.Add(Hairline());
        list.Children.Add(_actionsPanel);
        list.Children.Add(AddActionButton());
        list.Children.Add(Hairline());
        stack.Children.Add(list);
        return stack;
    }

    private Control BuildKeysPane()
    {
        var stack = new StackPanel { Spacing = 0, Margin = new Thickness(26, 22, 26, 26) };
        stack.Children.Add(PaneTitle("Your own AI key"));
        stack.Children.Add(PaneSub("Optional. The built-in AI needs no key. Add one only if you would rather call a provider directly. Keys are stored with Windows DPAPI and are sent to that provider alone."));

        var keys = new StackPanel { Spacing = 10, Margin = new Thickness(0, 18, 0, 0), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        // One key card per entry in Providers.All, in that order.
        foreach (var provider in Providers.All)
        {
            keys.Children.Add(BuildProviderKeyRow(provider));
        }
        stack.Children.Add(keys);
        return stack;
    }

    private Control BuildGeneralPane(Control updateBanner)
    {
        var stack = new StackPanel { Spacing = 0, Margin = new Thickness(26, 22, 26, 26) };
        stack.Children.Add(PaneTitle("General"));
        stack.Children.Add(PaneSub("Account, behaviour and the legal bits live here, so the rest of the app can stay about writing."));

        // The account panel is created in the constructor and only given its placement here;
        // RenderAccount fills it.
        _accountPanel.Margin = new Thickness(0, 18, 0, 0);
        _accountPanel.MaxWidth = 560;
        _accountPanel.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(_accountPanel);

        // Rewrite trouble report and update card
        var troubleAndUpdate = new StackPanel { Spacing = 10, Margin = new Thickness(0, 18, 0, 0), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        troubleAndUpdate.Children.Add(BuildTroubleReportRow());
        troubleAndUpdate.Children.Add(updateBanner);
        stack.Children.Add(troubleAndUpdate);

        // IsEnabled uses the same rule as the Opened handler, so the switch can be turned on only
        // when measurement is configured, and off whenever it is on.
        var measurement = new CheckBox { Content = "Measure Facebook ads (optional)", IsChecked = AppMeasurement.Enabled, IsEnabled = AppMeasurement.Configured || AppMeasurement.Enabled, Foreground = Brand.Ink, Margin = new Thickness(0, 20, 0, 0) };
        var measurementNote = new TextBlock
        {
            Text = "AldaLio shares installation, activity and sign-in events and verified purchases with Meta to measure Facebook ads. A hashed email and account identifier help match activity and purchases after sign-in. Your writing, prompts and API keys are never shared. You can turn this off anytime.",
            Foreground = Brand.Muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        // measurementBusy stops re-entry. When a failed SetEnabled resets IsChecked, this handler
        // fires again, and the flag blocks a second call while the first is still pending.
        var measurementBusy = false;
        _measurementSwitch = measurement;
        measurement.IsCheckedChanged += async (_, _) =>
        {
            // The handler also returns when the box already matches AppMeasurement.Enabled. This
            // covers programmatic resyncs, such as the one in the Opened handler.
            if (measurementBusy || (measurement.IsChecked == true) == AppMeasurement.Enabled) return;
            measurementBusy = true;
            var result = await AppMeasurement.SetEnabled(measurement.IsChecked == true, false);
            // A non-null result is treated as an error message: it replaces the note text, and the
            // box is reset to the actual enabled state.
            if (result is not null)
            {
                measurementNote.Text = result;
                measurement.IsChecked = AppMeasurement.Enabled;
            }
            measurementBusy = false;
        };
        stack.Children.Add(measurement);
        stack.Children.Add(measurementNote);

        var legal = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 18, 0, 0) };
        legal.Children.Add(LinkText("Privacy policy", "https://rewriter.example/privacy", Brand.BrandStartBrush));
        legal.Children.Add(LinkText("Terms", "https://rewriter.example/terms", Brand.BrandStartBrush));
        legal.Children.Add(LinkText("Request a feature", "https://rewriter.example/report?platform=windows", Brand.BrandStartBrush));
        legal.Children.Add(LinkText("Delete account", "https://rewriter.example/delete-account", new SolidColorBrush(Color.Parse("#FF6B7A"), 1)));
        stack.Children.Add(legal);

        var tour = Brand.GhostButton("Show the tutorial again");
        tour.HorizontalAlignment = HorizontalAlignment.Left;
        tour.Margin = new Thickness(0, 10, 0, 0);
        // The tutorial itself is shown by whoever handles ShowTutorialRequested; this window only
        // raises the event.
        tour.Click += (_, _) => ShowTutorialRequested?.Invoke();
        stack.Children.Add(tour);
        return stack;
    }

    private TextBlock LinkText(string text, string url, IBrush brush)
    {
        var link = new TextBlock { Text = text, Foreground = brush, FontSize = 12, Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center };
        // The URL is opened on any pointer press on the text, through OpenUrl.
        link.PointerPressed += (_, _) => OpenUrl(url);
        return link;
    }

    /// <summary>
    /// Sets the status line from the first action that has a shortcut label. Then it shows either
    /// the paid strip, hiding the usage text, or the price banner with the free rewrites left.
    /// </summary>
    private void RenderOffer()
    {
        _offerPanel.Children.Clear();
        var key = Store.Actions.FirstOrDefault(a => !string.IsNullOrEmpty(a.HotkeyDisplay))?.HotkeyDisplay;
        _statusText.Text = key is null ? "On. Set a shortcut in Actions" : $"On. Select text and press {key}";
        if (Store.CloudLicenseActive)
        {
            _offerPanel.Children.Add(Brand.PaidStrip());
            _usageText.Text = "";
            _usageText.IsVisible = false;
            return;
        }
        _offerPanel.Children.Add(Brand.PriceBanner(CloudAccount.OpenCheckout));
        // Limit is clamped to at least 1 and remaining to at least 0. For example, limit 50 with
        // 53 used shows "0 of 50". A stored limit of 0 with none used shows "1 of 1". N0 adds
        // group separators, such as 1,000 in an English culture.
        var limit = Math.Max(Store.CloudFreeLimit, 1);
        var remaining = Math.Max(limit - Store.CloudFreeUsed, 0);
        _usageText.IsVisible = true;
        _usageText.Text = $"{remaining:N0} of {limit:N0} free rewrites left, up to 1,000 characters each.";
    }

    private void OnCloudChanged()
    {
        // The licence state can change on a worker thread, and the panels it rebuilds are
        // live controls that must be touched from the UI thread.
        Dispatcher.UIThread.Post(() => { RenderAccount(); RefreshActions(); });
    }

    /// <summary>
    /// Starts with RenderOffer so the offer strip and status line always match the account card
    /// being drawn. It then shows either a sign-in card or the signed-in identity card plus a
    /// licence card.
    /// </summary>
    private void RenderAccount()
    {
        _accountPanel.Children.Clear();
        RenderOffer();
        if (!Store.IsSignedIn)
        {
            var wrap = new StackPanel { Spacing = 10 };
            wrap.Children.Add(new TextBlock { Text = "Try 50 built-in rewrites before signing in. Sign in for 1,000 account rewrites and sync across Mac, Windows and phone. No API key is needed.", Foreground = Brand.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            // The button label has three states: "Sign in" when idle, "Continue in browser" when a
            // pending sign-in can be resumed, and "Opening your browser…" otherwise. It is
            // clickable except while signing in without a resumable step.
            var button = Brand.PrimaryButton(CloudAccount.SigningIn ? (CloudAccount.CanContinueSignIn ? "Continue in browser" : "Opening your browser…") : "Sign in with Google");
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.IsEnabled = !CloudAccount.SigningIn || CloudAccount.CanContinueSignIn;
            button.Click += async (_, _) => await DoSignIn();
            wrap.Children.Add(button);
            // The stored attempt message takes precedence; the live account status is shown only
            // during sign-in, and nothing is shown when both are empty.
            var status = _signInMsg ?? (CloudAccount.SigningIn ? CloudAccount.Status : "");
            if (!string.IsNullOrEmpty(status))
            {
                wrap.Children.Add(new TextBlock { Text = status, Foreground = Brand.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            }
            _accountPanel.Children.Add(Brand.Card(wrap, 12, 14, 12));
            return;
        }
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // An empty stored email falls back to the plain text "Signed in".
        info.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(Store.CloudEmail) ? "Signed in" : Store.CloudEmail, FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink });
        info.Children.Add(new TextBlock { Text = "Signed in with Google", Foreground = Brand.Muted, FontSize = 12 });
        var signOut = Brand.SecondaryButton("Sign out");
        signOut.VerticalAlignment = VerticalAlignment.Center;
        signOut.Click += async (_, _) =>
        {
            // Signing out releases this device's slot, so confirm first.
            if (await ConfirmSignOut()) CloudAccount.SignOut();
        };
        grid.Children.Add(info);
        grid.Children.Add(signOut);
        Grid.SetColumn(signOut, 1);
        _accountPanel.Children.Add(Brand.Card(grid, 12, 14, 12));

        var license = new StackPanel { Spacing = 8 };
        // Three licence cases. An active licence shows Pro. A plan of "pro" without an active
        // licence means the account is Pro but this device has no slot, so a retry button is
        // offered. Anything else shows free usage with refresh and buy links.
        if (Store.CloudLicenseActive)
        {
            license.Children.Add(new TextBlock { Text = "Pro: built-in AI is on", FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink });
            license.Children.Add(new TextBlock { Text = "Free-trial count and text-length limits are removed. Fair-use limits apply.", Foreground = Brand.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
        else if (Store.CloudPlan == "pro")
        {
            license.Children.Add(new TextBlock { Text = "This PC's Pro slot is already in use", FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink });
            license.Children.Add(new TextBlock { Text = "Sign out of AldaLio on the old PC to release the slot, then retry here. Your Pro account remains active.", Foreground = Brand.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            var retry = Brand.SecondaryButton("Retry device slot");
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            // Retry just refreshes the account; any change comes back through
            // CloudAccount.Changed, which rebuilds this panel.
            retry.Click += async (_, _) => await CloudAccount.RefreshAsync();
            license.Children.Add(retry);
        }
        else
        {
            license.Children.Add(new TextBlock { Text = $"Built-in AI: {Store.CloudFreeUsed} of {Store.CloudFreeLimit} free rewrites used, up to 1,000 characters each. Pro and your own provider keys have no trial text limit.", Foreground = Brand.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            license.Children.Add(new TextBlock { Text = "Pro is linked to your purchase email. Sign in using that email; no activation code is needed.", Foreground = Brand.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            var refresh = Brand.SecondaryButton("Refresh Pro status");
            refresh.HorizontalAlignment = HorizontalAlignment.Left;
            refresh.Click += async (_, _) => await CloudAccount.RefreshAsync();
            license.Children.Add(refresh);
            var buy = new TextBlock { Text = "Buy Pro: 29 USD one-time ↗", Foreground = Brand.BrandStartBrush, FontSize = 12 };
            buy.Cursor = new Cursor(StandardCursorType.Hand);
            buy.PointerPressed += (_, _) => CloudAccount.OpenCheckout();
            license.Children.Add(buy);
        }
        _accountPanel.Children.Add(Brand.Card(license, 12, 14, 12));
    }

    /// <summary>
    /// Modal confirmation owned by this window. Only the Sign out button closes it with true.
    /// Closing it any other way yields the default false from ShowDialog&lt;bool&gt;, so sign-out
    /// does not happen.
    /// </summary>
    private async Task<bool> ConfirmSignOut()
    {
        var dialog = new Window { Title = "Sign out of AldaLio?", Width = 390, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brand.PageBg };
        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Pro stays linked to your email. This releases this PC's device slot.", Foreground = Brand.Ink, TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = Brand.SecondaryButton("Cancel"); cancel.Click += (_, _) => dialog.Close(false);
        var signOut = Brand.PrimaryButton("Sign out"); signOut.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(cancel); buttons.Children.Add(signOut); panel.Children.Add(buttons);
        dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Clears the old message and renders first, so the button shows its in-progress label. The
    /// callback lets the sign-in flow request re-renders from any thread while it runs. The
    /// returned message is kept and shown until the next attempt.
    /// </summary>
    private async Task DoSignIn()
    {
        _signInMsg = null;
        RenderAccount();
        _signInMsg = await CloudAccount.SignInAsync(() => Dispatcher.UIThread.Post(RenderAccount));
        RenderAccount();
    }

    private static string AppVersion => Store.AppVersion;

    /// <summary>
    /// UseShellExecute hands the URL to the operating system's default handler. Any failure is
    /// swallowed, so a link press never throws into the UI.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private Control BuildUpdateAvailableRow()
    {
        // Returns the General pane's update host, which RenderAppUpdateCard fills and shows or
        // hides.
        return _generalUpdateHost;
    }

    /// <summary>
    /// Three-column header: the logo at a fixed size, the title and hint stretching in the middle,
    /// and a tutorial button that raises ShowTutorialRequested.
    /// </summary>
    private Control BuildHeader()
    {
        var logo = Brand.GLogo(48);

        var titleStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock { Text = "AldaLio", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = Brand.Ink });
        titleStack.Children.Add(new TextBlock { Text = "Select text in a supported field, press your shortcut, and it is rewritten in place.", Foreground = Brand.Muted, FontSize = 13 });

        var tutorial = Brand.GhostButton("Tutorial");
        tutorial.VerticalAlignment = VerticalAlignment.Center;
        tutorial.Foreground = Brand.BrandStartBrush;
        tutorial.Click += (_, _) => ShowTutorialRequested?.Invoke();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        logo.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(logo, 0);
        Grid.SetColumn(titleStack, 1);
        Grid.SetColumn(tutorial, 2);
        grid.Children.Add(logo);
        grid.Children.Add(titleStack);
        grid.Children.Add(tutorial);
        return grid;
    }

    /// <summary>
    /// Built once, when the General pane is built, from the store's trouble flag and last error.
    /// When there is no trouble, a hidden empty Border is returned so the caller can still add a
    /// control.
    /// </summary>
    private Control BuildTroubleReportRow()
    {
        if (!Store.RewriteTrouble)
        {
            return new Border { IsVisible = false };
        }
        var text = new StackPanel { Spacing = 2 };
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(new TextBlock
        {
            Text = "Last rewrite didn't go through",
            FontWeight = FontWeight.SemiBold,
            Foreground = Brand.Ink,
        });
        // An empty or whitespace-only error falls back to a generic request to send the details.
        var details = Store.LastError;
        text.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(details) ? "Send the details to the developer so we can look into it." : details,
            Foreground = Brand.Muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        // A small extra line is added only when the helper returns a non-null tier label.
        var geminiTier = GeminiErrors.TierLabel();
        if (geminiTier is not null)
        {
            text.Children.Add(new TextBlock { Text = "Gemini key: " + geminiTier, Foreground = Brand.Muted, FontSize = 11 });
        }
        var sentLabel = new TextBlock
        {
            Text = "Report sent: thank you. We'll look into it.",
            Foreground = new SolidColorBrush(Color.Parse("#0E9F6E"), 1),
            FontSize = 12,
            IsVisible = false,
        };
        text.Children.Add(sentLabel);

        var send = Brand.PrimaryButton("Send report to developer");
        send.VerticalAlignment = VerticalAlignment.Center;
        // After sending, the button is hidden and the thank-you label shown, so the report can be
        // sent only once from this banner.
        send.Click += (_, _) =>
        {
            RewriteClient.SendReport();
            send.IsVisible = false;
            sentLabel.IsVisible = true;
        };
        var dismiss = Brand.GhostButton("Dismiss");
        dismiss.VerticalAlignment = VerticalAlignment.Center;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(send);
        actions.Children.Add(dismiss);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(text);
        grid.Children.Add(actions);

        var banner = new Border
        {
            Margin = new Thickness(0, 8, 0, 4),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.Parse("#FFF6E7"), 1),
            Child = grid,
        };
        // Attached only after the banner exists, because the handler hides the banner. It also
        // clears the store flag so the banner is not rebuilt next time.
        dismiss.Click += (_, _) => { Store.SetRewriteTrouble(false); banner.IsVisible = false; };
        return banner;
    }

    /// <summary>
    /// Rebuilds both action lists from Store.Actions. It also reruns RenderOffer, because the
    /// status line names the first action's shortcut.
    /// </summary>
    private void RefreshActions()
    {
        _actionsPanel.Children.Clear();
        _homeActionsPanel.Children.Clear();
        RenderOffer();
        if (Store.Actions.Count == 0)
        {
            _actionsPanel.Children.Add(EmptyActionsNote());
            _homeActionsPanel.Children.Add(EmptyActionsNote());
            return;
        }
        // A snapshot used for both passes. For example, with six actions the Actions pane gets six
        // rows and Home gets the first four.
        var actions = Store.Actions.ToList();
        foreach (var action in actions)
        {
            _actionsPanel.Children.Add(BuildActionRow(action));
        }
        foreach (var action in actions.Take(4))
        {
            // Each action gets a separate row control on each pane, since one control cannot sit
            // in two panels.
            _homeActionsPanel.Children.Add(BuildActionRow(action));
        }
    }

    private static TextBlock EmptyActionsNote() => new TextBlock
    {
        Text = "No actions yet.",
        Foreground = Brand.Muted,
        FontSize = 12.5,
        Margin = new Thickness(2, 14, 0, 14),
    };

    /// <summary>
    /// One card per action: name and provider with model, a keycap or "No shortcut", an enabled
    /// checkbox, and Edit and Delete buttons.
    /// </summary>
    private Control BuildActionRow(RewriteAction action)
    {
        // As in the mockup: name, then the shortcut held, then provider and model quiet beneath.
        var names = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Text = action.Name, FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink });
        names.Children.Add(new TextBlock { Text = Providers.DisplayName(action.Provider) + " · " + action.Model, Foreground = Brand.Muted, FontSize = 12 });

        Control keycap;
        if (!string.IsNullOrEmpty(action.HotkeyDisplay))
        {
            keycap = new Border { Margin = new Thickness(8, 0), Child = Brand.Keycap(action.HotkeyDisplay) };
        }
        else
        {
            keycap = new TextBlock { Text = "No shortcut", Foreground = Brand.Faint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        }

        var enabled = new CheckBox { IsChecked = action.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        enabled.IsCheckedChanged += (_, _) =>
        {
            // A null check state is treated as enabled. The change is saved at once, without
            // rebuilding the lists.
            action.Enabled = enabled.IsChecked ?? true;
            Store.SaveActions();
            ActionsChanged?.Invoke();
        };

        var edit = new Button { Content = "Edit", Margin = new Thickness(4, 0), CornerRadius = new CornerRadius(7) };
        edit.Click += (_, _) => EditAction(action, isNew: false);
        var delete = new Button { Content = "Delete", Margin = new Thickness(4, 0), CornerRadius = new CornerRadius(7) };
        // Delete removes the action, saves, and rebuilds both lists so the row disappears from
        // Home and Actions alike.
        delete.Click += (_, _) =>
        {
            Store.Actions.Remove(action);
            Store.SaveActions();
            RefreshActions();
            ActionsChanged?.Invoke();
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto") };
        Grid.SetColumn(names, 0);
        Grid.SetColumn(keycap, 1);
        Grid.SetColumn(enabled, 2);
        Grid.SetColumn(edit, 3);
        Grid.SetColumn(delete, 4);
        grid.Children.Add(names);
        grid.Children.Add(keycap);
        grid.Children.Add(enabled);
        grid.Children.Add(edit);
        grid.Children.Add(delete);
        return Brand.Card(grid, 12, 14, 12);
    }

    /// <summary>
    /// Opens the action editor against a copy. Only Save writes back to the store, so Cancel
    /// leaves the action untouched.
    /// </summary>
    private async void EditAction(RewriteAction action, bool isNew)
    {
        // An existing action is edited through a clone, so a cancelled dialog leaves the stored
        // object untouched. A new action has no stored copy yet, so it is edited directly.
        var working = isNew ? action : Clone(action);
        var editor = new ActionEditorWindow(working) { Icon = Icon };
        if (!await editor.ShowDialog<bool>(this)) return;
        // A non-null id means the editor reported that this action's shortcut replaces the action
        // with that id.
        var replacedId = editor.ReplacesActionId;
        if (replacedId is not null)
        {
            // Build the complete next state; a null result means it was rejected.
            var next = ShortcutAssignments.Replace(working, Store.Actions, replacedId);
            if (next is null) return;
            // The same list object is cleared and refilled in place, not replaced, so every holder
            // of Store.Actions sees the new order.
            Store.Actions.Clear(); Store.Actions.AddRange(next);
            Store.PreserveExplicitProviderChoice(replacedId);
        }
        else if (isNew)
        {
            Store.Actions.Add(working);
            Store.PreserveExplicitProviderChoice(working.Id);
        }
        else
        {
            Store.PreserveExplicitProviderChoice(action.Id);
            // CopyInto writes the edits back into the original object that the store list already
            // holds, keeping its Id.
            CopyInto(working, action);
        }
        // The save, rebuild and event run only on the three successful paths above. A cancelled
        // dialog or a rejected replacement returns earlier without touching the store.
        Store.SaveActions();
        RefreshActions();
        ActionsChanged?.Invoke();
    }

    /// <summary>
    /// Builds one provider card: a masked key box loaded from the store, plus a base URL box for
    /// the OpenAI-compatible kind only, with Save, Delete, a status line and an optional key link.
    /// </summary>
    private Control BuildProviderKeyRow(ProviderKind provider)
    {
        var keyBox = new TextBox { Text = Store.GetApiKey(provider), PasswordChar = '•' };
        var stack = new StackPanel { Spacing = 6 };
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        headerRow.Children.Add(new TextBlock { Text = Providers.DisplayName(provider), FontWeight = FontWeight.SemiBold, Foreground = Brand.Ink, VerticalAlignment = VerticalAlignment.Center });
        if (Providers.IsFree(provider))
        {
            headerRow.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#D8F3E6"), 1), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "FREE", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#0E9F6E"), 1) } });
        }
        stack.Children.Add(headerRow);
        if (Providers.Blurb(provider).Length > 0)
        {
            stack.Children.Add(new TextBlock { Text = Providers.Blurb(provider), FontSize = 11, Foreground = Brand.Muted, TextWrapping = TextWrapping.Wrap });
        }
        stack.Children.Add(keyBox);
        TextBox? baseBox = null;
        if (provider == ProviderKind.OpenAICompatible)
        {
            baseBox = new TextBox { Text = Store.BaseUrl(provider), Watermark = "Base URL (https://…/v1)" };
            stack.Children.Add(baseBox);
        }
        if (Providers.FreeLimitNote(provider).Length > 0)
        {
            stack.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#D8F3E6"), 1), CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 5), Child = new TextBlock { Text = Providers.FreeLimitNote(provider), FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#0E7A5A"), 1), TextWrapping = TextWrapping.Wrap } });
        }
        var save = Brand.PrimaryButton("Save");
        var status = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var del = Brand.GhostButton("Delete");
        del.VerticalAlignment = VerticalAlignment.Center;
        del.Foreground = new SolidColorBrush(Color.Parse("#C0362B"), 1);
        del.IsVisible = Store.HasApiKey(provider);

        save.Click += async (_, _) =>
        {
            // The key is sanitized before use. A key that sanitizes to empty does nothing; removal
            // goes through Delete instead.
            var normalized = RewriteClient.SanitizeKey(keyBox.Text ?? "");
            if (normalized.Length == 0) return;
            // Writing the box fires TextChanged, which clears the status. This happens before
            // "Testing…" is set, so that text stays visible.
            keyBox.Text = normalized;
            // The key and base URL are stored before the test runs, so a key that fails validation
            // stays saved and only the status reports the failure.
            Store.SetApiKey(provider, normalized);
            if (provider == ProviderKind.OpenAICompatible && baseBox is not null)
            {
                Store.SetBaseUrl(provider, baseBox.Text ?? "");
            }
            del.IsVisible = true;
            // Save is disabled during the test so a second click cannot start an overlapping
            // validation.
            save.IsEnabled = false;
            status.Foreground = Brand.Muted;
            status.Text = "Testing…";
            // The base URL is passed only for the OpenAI-compatible kind, and null otherwise. A
            // null result is treated as success; any other value is shown as the failure reason.
            var result = await RewriteClient.ValidateKeyAsync(provider, normalized, provider == ProviderKind.OpenAICompatible ? (baseBox?.Text ?? "") : null);
            save.IsEnabled = true;
            if (result is null)
            {
                status.Foreground = new SolidColorBrush(Color.Parse("#0E9F6E"), 1);
                status.Text = "Saved ✓";
            }
            else
            {
                status.Foreground = new SolidColorBrush(Color.Parse("#C0362B"), 1);
                status.Text = "Failed: " + result;
            }
        };
        del.Click += (_, _) =>
        {
            Store.DeleteApiKey(provider);
            // Clearing the key box also fires TextChanged and clears the status, which is why
            // "Deleted" is set after it.
            keyBox.Text = "";
            if (baseBox is not null) baseBox.Text = "";
            del.IsVisible = false;
            status.Foreground = Brand.Muted;
            status.Text = "Deleted";
        };
        // Any edit to the key hides a stale "Saved" or "Failed" status.
        keyBox.TextChanged += (_, _) => status.Text = "";

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(save);
        row.Children.Add(del);
        row.Children.Add(status);
        // The key link is added only when the provider has a non-empty key URL. Its label says
        // "free" for providers marked free.
        if (Providers.ApiKeyUrl(provider).Length > 0)
        {
            var url = Providers.ApiKeyUrl(provider);
            var getKey = new TextBlock { Text = Providers.IsFree(provider) ? "Get a free key ↗" : "Get a key ↗", Foreground = Brand.BrandStartBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
            getKey.PointerPressed += (_, _) => OpenUrl(url);
            row.Children.Add(getKey);
        }
        stack.Children.Add(row);
        return Brand.Card(stack, 10, 14, 10);
    }

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeight.SemiBold,
        Foreground = Brand.Ink,
        Margin = new Thickness(0, 10, 0, 0),
    };

    /// <summary>
    /// Copies every editable field, including Id, so the working copy keeps the action's identity
    /// in the editor. A field added to RewriteAction must also be added here and in CopyInto, or
    /// editor changes to it will not reach the stored action.
    /// </summary>
    private static RewriteAction Clone(RewriteAction a) => new()
    {
        Id = a.Id,
        Name = a.Name,
        KeyCode = a.KeyCode,
        Modifiers = a.Modifiers,
        HotkeyDisplay = a.HotkeyDisplay,
        Prompt = a.Prompt,
        ProviderId = a.ProviderId,
        Model = a.Model,
        Enabled = a.Enabled,
    };

    /// <summary>
    /// Copies the same fields as Clone except Id, so the destination keeps its identity and its
    /// place in the store list.
    /// </summary>
    private static void CopyInto(RewriteAction src, RewriteAction dst)
    {
        dst.Name = src.Name;
        dst.KeyCode = src.KeyCode;
        dst.Modifiers = src.Modifiers;
        dst.HotkeyDisplay = src.HotkeyDisplay;
        dst.Prompt = src.Prompt;
        dst.ProviderId = src.ProviderId;
        dst.Model = src.Model;
        dst.Enabled = src.Enabled;
    }
}
