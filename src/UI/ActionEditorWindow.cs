/*
 * Edits a RewriteAction in place through a dialog covering name, shortcut, prompt, provider, model
 * and enabled flag. The constructor fills the controls from the action's current values, and name
 * and prompt edits plus every captured shortcut rerun ValidateDraft, which enables Save and
 * reports conflicts. Key capture runs while _capturing is set, through OnKeyDown or
 * CaptureRegisteredShortcut, and writes the shortcut into the action at once. OnSave may ask
 * whether to replace an action that holds the same shortcut, recording its id in ReplacesActionId,
 * then copies the fields into the action and closes with true.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using AldaLio.Core;

namespace AldaLio.UI;

public sealed class ActionEditorWindow : Window
{
    /// <summary>
    /// The caller's action object itself receives every change; no copy is edited.
    /// </summary>
    readonly RewriteAction _action;
    readonly TextBox _name, _prompt, _modelText;
    readonly TextBlock _validation;
    readonly ComboBox _modelCombo, _provider;
    readonly CheckBox _enabled;
    readonly Button _hotkeyButton, _save;
    /// <summary>
    /// True from a click on the shortcut button until a key is captured, Escape is pressed or
    /// CaptureRegisteredShortcut runs; OnKeyDown ignores keys otherwise.
    /// </summary>
    bool _capturing;
    /// <summary>
    /// Set only when the user chose to replace a conflicting action, so the caller can read it
    /// after a true result.
    /// </summary>
    public string? ReplacesActionId { get; private set; }

    /// <summary>
    /// Copies key code, modifiers and display text from the given action, ends capture and
    /// revalidates; does nothing when no capture is active.
    /// </summary>
    internal void CaptureRegisteredShortcut(RewriteAction existing)
    {
        if (!_capturing) return;
        _action.KeyCode = existing.KeyCode;
        _action.Modifiers = existing.Modifiers;
        _action.HotkeyDisplay = existing.HotkeyDisplay;
        _hotkeyButton.Content = existing.HotkeyDisplay;
        _capturing = false;
        ValidateDraft();
    }

    public ActionEditorWindow(RewriteAction action)
    {
        _validation = new TextBlock { Foreground = Brand.Muted, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _action = action;
        Title = "Edit action"; Width = 480; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brand.PageBg;
        _name = new TextBox { Text = action.Name };
        _modelCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _modelText = new TextBox { Text = action.Model };
        // Picking a model copies it into the text box, which is what OnSave reads, so a typed name
        // not in the list is also kept.
        _modelCombo.SelectionChanged += (_, _) => { if (_modelCombo.SelectedItem is string m) _modelText.Text = m; };
        _hotkeyButton = new Button
        {
            Content = string.IsNullOrEmpty(action.HotkeyDisplay) ? "Click, then press keys…" : action.HotkeyDisplay,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _hotkeyButton.Click += (_, _) =>
        {
            _capturing = true;
            _hotkeyButton.Content = "Press keys… (Esc to cancel)";
        };
        _prompt = new TextBox { Text = action.Prompt, AcceptsReturn = true, MinHeight = 90, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _provider = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Items follow Providers.Selectable order, so SelectedIndex maps back by index; a provider
        // missing from the list gives -1 and no selection.
        _provider.ItemsSource = Providers.Selectable.Select(p => Providers.DisplayName(p)).ToList();
        _provider.SelectedIndex = Providers.Selectable.ToList().IndexOf(action.Provider);
        // A negative index falls back to the first provider, and switching provider replaces any
        // model text with that provider's default.
        _provider.SelectionChanged += (_, _) => { var p = Providers.Selectable[_provider.SelectedIndex < 0 ? 0 : _provider.SelectedIndex]; UpdateModelField(p, Providers.DefaultModel(p)); };
        // A blank stored model starts as the provider's default.
        UpdateModelField(action.Provider, string.IsNullOrWhiteSpace(action.Model) ? Providers.DefaultModel(action.Provider) : action.Model);
        _enabled = new CheckBox { Content = "Enabled", IsChecked = action.Enabled };
        _save = new Button { Content = "Save", IsDefault = true };
        _save.Click += (_, _) => OnSave();
        _name.TextChanged += (_, _) => ValidateDraft();
        _prompt.TextChanged += (_, _) => ValidateDraft();
        // Must follow the creation of _save and _validation, which it writes; with an empty name
        // or prompt Save starts disabled.
        ValidateDraft();
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(false);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel); buttons.Children.Add(_save);
        var root = new StackPanel { Spacing = 8, Margin = new Thickness(18) };
        root.Children.Add(Label("Name")); root.Children.Add(_name);
        root.Children.Add(Label("Shortcut")); root.Children.Add(_hotkeyButton);
        root.Children.Add(Label("Prompt")); root.Children.Add(_prompt);
        root.Children.Add(_validation);
        root.Children.Add(Label("Provider")); root.Children.Add(_provider);
        root.Children.Add(Label("Model")); root.Children.Add(_modelCombo); root.Children.Add(_modelText);
        root.Children.Add(_enabled); root.Children.Add(buttons);
        Content = new ScrollViewer { Content = root };
        KeyDown += OnKeyDown;
    }

    static TextBlock Label(string text) => new TextBlock { Text = text, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Brand.Ink, Margin = new Thickness(0, 6, 0, 0) };

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_capturing) return;
        if (e.Key == Key.Escape) { _capturing = false; _hotkeyButton.Content = string.IsNullOrEmpty(_action.HotkeyDisplay) ? "Click, then press keys…" : _action.HotkeyDisplay; e.Handled = true; return; }
        // A modifier on its own keeps capture running so the combination can finish, such as Ctrl
        // held before K.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;
        // A null result leaves capture on, so the user can try another combination.
        var r = HotkeyUtil.FromKeyEvent(e.Key, e.KeyModifiers);
        if (r != null)
        {
            _action.KeyCode = r.Value.keyCode; _action.Modifiers = r.Value.mods; _action.HotkeyDisplay = r.Value.display;
            _hotkeyButton.Content = r.Value.display;
            _capturing = false; e.Handled = true;
            ValidateDraft();
        }
    }

    /// <summary>
    /// Setting SelectedIndex fires the combo's handler, which overwrites the text box, so the text
    /// is set back afterwards: with selected "x" not in the list, the combo shows entry 0 and the
    /// text box still shows "x". With no list, only the text box is shown.
    /// </summary>
    void UpdateModelField(ProviderKind p, string selected)
    {
        var models = Providers.Models(p);
        if (models.Length > 0)
        {
            _modelCombo.ItemsSource = models;
            var idx = Array.IndexOf(models, selected);
            _modelCombo.SelectedIndex = idx >= 0 ? idx : 0;
            _modelCombo.IsVisible = true;
            _modelText.Text = selected;
            _modelText.IsVisible = true;
        }
        else { _modelText.Text = selected; _modelCombo.IsVisible = false; _modelText.IsVisible = true; }
    }

    /// <summary>
    /// Async so it can await the conflict question without blocking the window.
    /// </summary>
    async void OnSave()
    {
        // Blank name or prompt leaves the window open without a message here.
        if (string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_prompt.Text)) return;
        var conflict = ShortcutAssignments.Conflict(_action, Store.Actions);
        if (conflict is not null)
        {
            var choice = new Window { Title = "Shortcut already assigned", Width = 430, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brand.PageBg, Icon = Icon };
            var replace = Brand.PrimaryButton("Replace existing action");
            // Both default and cancel, so Enter and Escape choose changing the shortcut.
            var change = new Button { Content = "Change shortcut", IsDefault = true, IsCancel = true };
            replace.Click += (_, _) => choice.Close(true);
            change.Click += (_, _) => choice.Close(false);
            choice.Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = _action.HotkeyDisplay + " is used by “" + conflict.Name + "”. Replace that action, or choose a different shortcut.", Foreground = Brand.Ink, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    replace,
                    change
                }
            };
            // Save stays disabled while the question is open, so another click cannot start a
            // second OnSave.
            _save.IsEnabled = false;
            var replaceConflict = await choice.ShowDialog<bool>(this);
            _save.IsEnabled = true;
            // Declining restarts capture and keeps the window open.
            if (!replaceConflict) { _capturing = true; _hotkeyButton.Content = "Press a different shortcut… (Esc to cancel)"; return; }
            // The store may change while the question is open; if the conflicting action is gone
            // nothing is saved.
            if (!Store.Actions.Any(action => action.Id == conflict.Id))
            {
                _validation.Text = "The action list changed. Save again to check the shortcut.";
                _validation.IsVisible = true;
                return;
            }
            ReplacesActionId = conflict.Id;
        }
        // Text cannot be null here, since the guard above rejects null as whitespace.
        _action.Name = _name.Text!.Trim(); _action.Prompt = _prompt.Text!.Trim();
        var kind = Providers.Selectable[_provider.SelectedIndex < 0 ? 0 : _provider.SelectedIndex];
        _action.ProviderId = Providers.Id(kind);
        var model = (_modelText.Text ?? "").Trim();
        _action.Model = string.IsNullOrWhiteSpace(model) ? Providers.DefaultModel(kind) : model;
        // An indeterminate checkbox counts as enabled.
        _action.Enabled = _enabled.IsChecked ?? true;
        Close(true);
    }

    /// <summary>
    /// The name message takes precedence over the prompt message. A conflict alone never disables
    /// Save, because OnSave offers to replace the other action.
    /// </summary>
    void ValidateDraft()
    {
        var message = string.IsNullOrWhiteSpace(_name.Text) ? "Give this action a name." :
            string.IsNullOrWhiteSpace(_prompt.Text) ? "Add instructions for the rewrite." : null;
        var conflict = ShortcutAssignments.Conflict(_action, Store.Actions);
        _save.IsEnabled = message is null;
        _validation.Text = message ?? (conflict is null ? "" : "This shortcut is already assigned to “" + conflict.Name + "”. Save to replace it, or change the shortcut.");
        _validation.IsVisible = message is not null || conflict is not null;
    }
}
