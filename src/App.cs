/*
 * Runs the tray-resident desktop app. At startup it loads stored settings and routes the rewrite
 * coordinator's and the hot-key manager's callbacks onto the UI thread. It then registers one
 * global hot key per enabled action, builds the tray menu, and opens either settings or
 * onboarding. A hot-key press either runs its action through the coordinator or, while one of the
 * app's windows is active, is handed to the active action editor. Settings and onboarding windows
 * are single reused instances, and closing one clears its field.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using AldaLio.Core;
using AldaLio.Interop;
using HotKeyManager = AldaLio.Interop.HotKeyManager;
using AldaLio.Services;
using AldaLio.UI;

namespace AldaLio;

public class App : Application
{
    private readonly HotKeyManager _hotkeys = new();
    private readonly RewriteCoordinator _coordinator = new();
    private LoaderWindow? _loader;
    private SettingsWindow? _settingsWindow;
    private OnboardingWindow? _onboardingWindow;
    /// <summary>
    /// Kept so the account label can be rewritten whenever the cloud account reports a change.
    /// </summary>
    private NativeMenuItem? _activateMenuItem;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing every window must not end the process: the app stays in the tray, and only
            // the Quit item calls Shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        Store.Load();
        AppMeasurement.Start();
        ProviderConfiguration.RefreshInBackground(false);

        // Each callback is posted to the UI thread, so windows are created and changed only there.
        _coordinator.LoaderShow = () => Dispatcher.UIThread.Post(ShowLoader);
        _coordinator.LoaderHide = () => Dispatcher.UIThread.Post(HideLoader);
        _coordinator.ErrorReported = message => Dispatcher.UIThread.Post(() => FlashMessage(message));
        _coordinator.LimitReached = () => Dispatcher.UIThread.Post(OnLimitReached);

        _hotkeys.RegistrationFailed = message =>
            Dispatcher.UIThread.Post(() => FlashMessage(message));
        // Each press arrives with the action id and a window value, and it is dropped unless
        // FocusedText.IsWindowFocused accepts that window.
        _hotkeys.Start((id, window) =>
            Dispatcher.UIThread.Post(() =>
            {
                if (!FocusedText.IsWindowFocused(window)) return;

                OnHotKey(id);
            }));
        ReloadHotKeys();
        BuildTray();

        // Hot keys are re-registered whenever the cloud account reports a change.
        CloudAccount.Changed += () => Dispatcher.UIThread.Post(ReloadHotKeys);
        CloudAccount.ResumeSignInAsync();
        if (Store.IsSignedIn)
        {
            CloudAccount.SyncAccountAsync();
        }

        // Posted rather than called, so the window opens after this method returns; a later launch
        // of a second process raises ActivationRequested and reopens it.
        Dispatcher.UIThread.Post(ShowMainWindow);
        Program.ActivationRequested += () => Dispatcher.UIThread.Post(ShowMainWindow);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The id is the action's index in Store.Actions, as assigned by ReloadHotKeys. While any app
    /// window is active, a press is not run but passed to the active ActionEditorWindow so the
    /// shortcut can be captured there; if the active window is not an editor, the press is ignored.
    /// </summary>
    private void OnHotKey(int id)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.Windows.Any(window => window.IsActive))
            {
                if (id >= 0 && id < Store.Actions.Count)
                {
                    var editor = desktop.Windows.OfType<ActionEditorWindow>()
                        .FirstOrDefault(window => window.IsActive);
                    editor?.CaptureRegisteredShortcut(Store.Actions[id]);
                }
                return;
            }
        }

        // The bounds check discards ids that no longer match an action in the list.
        if (id >= 0 && id < Store.Actions.Count)
        {
            _coordinator.Run(Store.Actions[id]);
        }
    }

    private void ShowMainWindow()
    {
        if (Store.HasOnboarded())
        {
            ShowSettings();
        }
        else
        {
            ShowOnboarding();
        }
    }

    /// <summary>
    /// Registers one hot key per enabled action that has a hot key, using its list index as id, so
    /// gaps appear: with actions 0 and 2 eligible and action 1 disabled, ids 0 and 2 are
    /// registered, and OnHotKey maps them back by index.
    /// </summary>
    private void ReloadHotKeys()
    {
        var hotkeys = new System.Collections.Generic.List<HotKeyManager.HotKey>();
        for (var i = 0; i < Store.Actions.Count; i++)
        {
            var action = Store.Actions[i];
            if (action.Enabled && action.HasHotkey)
            {
                hotkeys.Add(new HotKeyManager.HotKey(i, action.Modifiers, action.KeyCode));
            }
        }
        _hotkeys.SetHotKeys(hotkeys);
    }

    /// <summary>
    /// Called when the settings window reports edited actions: hot keys are rebuilt and, when
    /// signed in, prompts are pushed to the cloud account.
    /// </summary>
    private void OnActionsEdited()
    {
        ReloadHotKeys();
        if (Store.IsSignedIn)
        {
            CloudAccount.PushPromptsAsync();
        }
    }

    /// <summary>
    /// An active cloud license outranks being signed in, which outranks being signed out.
    /// </summary>
    private static string AccountMenuLabel() =>
        Store.CloudLicenseActive ? "AldaLio Pro ✓"
        : Store.IsSignedIn ? "Activate AldaLio…"
        : "Sign in to AldaLio…";

    private void BuildTray()
    {
        var menu = new NativeMenu();
        var settings = new NativeMenuItem("Settings…");
        settings.Click += (_, _) => ShowSettings();
        var onboard = new NativeMenuItem("Show Tutorial…");
        onboard.Click += (_, _) => ShowOnboarding();
        var activate = new NativeMenuItem(AccountMenuLabel());
        activate.Click += (_, _) => ShowSettings();
        _activateMenuItem = activate;
        // The Activate item's header is refreshed on each account change so it follows the label
        // rules above.
        CloudAccount.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            if (_activateMenuItem != null)
            {
                _activateMenuItem.Header = AccountMenuLabel();
            }
        });
        var quit = new NativeMenuItem("Quit AldaLio");
        quit.Click += (_, _) =>
        {
            // Hot keys are released before shutdown, since this item is the explicit exit path.
            _hotkeys.Dispose();
            (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        };
        menu.Add(settings);
        menu.Add(onboard);
        menu.Add(activate);
        menu.Add(quit);

        var tray = new TrayIcon
        {
            ToolTipText = "AldaLio",
            Menu = menu,
            IsVisible = true,
            Icon = AppIcon()
        };
        tray.Clicked += (_, _) => ShowSettings();
        TrayIcon.SetIcons(this, new TrayIcons { tray });
    }

    /// <summary>
    /// Reuses the open settings window; its Closed handler clears the field, so the next call
    /// builds a new one with fresh event subscriptions.
    /// </summary>
    private void ShowSettings()
    {
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow { Icon = AppIcon() };
            _settingsWindow.ActionsChanged += OnActionsEdited;
            _settingsWindow.ShowTutorialRequested += ShowOnboarding;
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void ShowOnboarding()
    {
        if (_onboardingWindow != null)
        {
            _onboardingWindow.Activate();
            return;
        }
        _onboardingWindow = new OnboardingWindow { Icon = AppIcon() };
        // Hot keys are reloaded both on completion and on close, so actions set up during
        // onboarding are registered either way.
        _onboardingWindow.Completed += ReloadHotKeys;
        _onboardingWindow.Closed += (_, _) =>
        {
            _onboardingWindow = null;
            ReloadHotKeys();
        };
        _onboardingWindow.Show();
        _onboardingWindow.Activate();
    }

    private void OnLimitReached()
    {
        FlashMessage("You've used your 1000 free rewrites. Activate AldaLio to keep rewriting.");
        ShowActivation();
    }

    private void ShowActivation()
    {
        ShowSettings();
    }

    private void ShowLoader()
    {
        // The loader window is created once and afterwards only shown or hidden.
        _loader ??= new LoaderWindow { Icon = AppIcon() };
        _loader.ShowNearTop();
    }

    private void HideLoader() => _loader?.Hide();

    /// <summary>
    /// Shows a borderless, topmost toast that does not take focus and closes itself after three
    /// seconds.
    /// </summary>
    private void FlashMessage(string message)
    {
        var window = new Window
        {
            SystemDecorations = SystemDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            CanResize = false,
            ShowActivated = false,
            Background = Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#E6B00020")),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10),
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    MaxWidth = 320,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };
        window.Show();
        var screen = window.Screens.Primary;
        if (screen != null)
        {
            var area = screen.WorkingArea;
            // Centers horizontally by assuming a 220-pixel width rather than measuring: on a
            // 1920-wide working area starting at 0, the left edge lands at 850, 90 pixels below
            // the top.
            window.Position = new PixelPoint(area.X + (area.Width - 220) / 2, area.Y + 90);
        }
        DispatcherTimer.RunOnce(() => window.Close(), TimeSpan.FromSeconds(3));
    }

    private static WindowIcon? _icon;

    /// <summary>
    /// Caches the icon once loaded; if loading throws, null is returned and the next call tries
    /// again.
    /// </summary>
    private static WindowIcon? AppIcon()
    {
        if (_icon != null) return _icon;
        try
        {
            _icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AldaLio/Assets/icon.png")));
        }
        catch
        {
            _icon = null;
        }
        return _icon;
    }
}
