namespace AldaLio.Core;

public static class LegacyExampleDefaults
{
    /// <summary>
    /// Example rewrites once shipped bound to Groq. Move unchanged copies without
    /// a shortcut to the AldaLio provider when no Groq key is set; changed prompts
    /// and shortcut-bound copies remain the user's.
    /// </summary>
    public static bool Repair(RewriteAction action, bool hasGroqKey)
    {
        // Only a name found here whose prompt is exactly unchanged qualifies. True means the
        // action was modified.
        if (hasGroqKey || action.HasHotkey || action.ProviderId != "groq"
            || !Prompts.TryGetValue(action.Name, out var oldPrompt)
            || oldPrompt != action.Prompt) return false;
        action.ProviderId = "aldalio";
        action.Model = "";
        return true;
    }

    /// <summary>
    /// Values must match the shipped prompt text character for character, including the en dash.
    /// </summary>
    private static readonly Dictionary<string, string> Prompts = new()
    {
        ["Fix grammar"] = "Fix spelling and grammar. Preserve my tone and meaning.",
        ["Professional"] = "Rewrite this in a polished, professional tone.",
        ["Summarize"] = "Summarize this in 2–3 concise sentences.",
        ["Translate → English"] = "Translate this into natural, fluent English.",
        ["Shorten"] = "Make this shorter and clearer without losing meaning.",
        ["Friendly"] = "Make this warmer and more friendly, while keeping it clear.",
    };
}
