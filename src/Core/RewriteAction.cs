namespace AldaLio.Core;

/// <summary>
/// One user-visible rewrite command: its own hotkey (or a typed trigger),
/// its own instructions, and optionally its own provider/model.
/// </summary>
public class RewriteAction
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "New action";
    public uint KeyCode { get; set; }        // 0 = no global hotkey
    public uint Modifiers { get; set; }
    public string HotkeyDisplay { get; set; } = "";
    public string Trigger { get; set; } = ""; // optional typed alias
    public string Prompt { get; set; } = "";

    public string ProviderId { get; set; } = "aldalio";
    public string Model { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// An unknown ProviderId resolves to AldaLio.
    /// </summary>
    public ProviderKind Provider => Providers.FromId(ProviderId);
    public bool HasHotkey => KeyCode != 0;

    /// <summary>
    /// Null means valid. Only the first problem is reported, so the name is checked before the
    /// prompt.
    /// </summary>
    public string? ValidationError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Name)) return "Give this action a name.";
            if (string.IsNullOrWhiteSpace(Prompt)) return "Add instructions for the rewrite.";
            return null;
        }
    }

    /// <summary>Default starter action.</summary>
    public static RewriteAction Starter() => new()
    {
        Name = "Fix grammar",
        KeyCode = 0x47, // G
        Modifiers = 0x0002,
        HotkeyDisplay = "Ctrl+G",
        Prompt = "Fix spelling and grammar. Preserve the original meaning, tone, and language.",
        ProviderId = "aldalio",
        Model = "",
    };
}
