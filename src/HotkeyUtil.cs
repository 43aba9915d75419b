/*
 * Converts an Avalonia key press into the key code, modifier flags and display text used to
 * register and show a global shortcut. FromKeyEvent rejects unsupported keys and presses without
 * any modifier. VkFromKey and KeyName cover the same key set, and KeyName falls back to the enum
 * name.
 */
using Avalonia.Input;

namespace AldaLio;

public static class HotkeyUtil
{
    /// <summary>Builds a Windows virtual-key code plus modifier flags from an Avalonia key event.</summary>
    public static (uint keyCode, uint mods, string display)? FromKeyEvent(Key key, KeyModifiers modifiers)
    {
        // A zero code means the key has no mapping, so the press cannot become a shortcut.
        var vk = VkFromKey(key);
        if (vk == 0)
        {
            return null;
        }
        // Alt is 1, Ctrl 2, Shift 4 and Meta 8, so Ctrl+Shift yields 6.
        uint mods = 0;
        if (modifiers.HasFlag(KeyModifiers.Control)) mods |= 2u;
        if (modifiers.HasFlag(KeyModifiers.Alt)) mods |= 1u;
        if (modifiers.HasFlag(KeyModifiers.Shift)) mods |= 4u;
        if (modifiers.HasFlag(KeyModifiers.Meta)) mods |= 8u;
        // A bare key without modifiers is rejected.
        if (mods == 0)
        {
            return null;
        }
        return (vk, mods, Display(key, modifiers));
    }

    /// <summary>
    /// Letters and digits map to their uppercase ASCII codes (Key.C gives 0x43, Key.D7 gives 0x37).
    /// F1 to F12 run from 0x70, so F5 gives 0x74. Other keys use the fixed table or 0.
    /// </summary>
    private static uint VkFromKey(Key key)
    {
        if (key >= Key.A && key <= Key.Z)
        {
            return (uint)('A' + (key - Key.A));
        }
        if (key >= Key.D0 && key <= Key.D9)
        {
            return (uint)('0' + (key - Key.D0));
        }
        if (key >= Key.F1 && key <= Key.F12)
        {
            return (uint)(0x70 + (key - Key.F1));
        }
        return key switch
        {
            Key.Space => 0x20,
            Key.OemComma => 0xBC,
            Key.OemPeriod => 0xBE,
            Key.OemMinus => 0xBD,
            Key.OemPlus => 0xBB,
            Key.OemQuestion => 0xBF,
            Key.OemSemicolon => 0xBA,
            _ => 0
        };
    }

    /// <summary>
    /// Modifier prefixes always come in Ctrl, Alt, Shift, Win order whatever the press order, e.g.
    /// Ctrl+Shift+K.
    /// </summary>
    private static string Display(Key key, KeyModifiers modifiers)
    {
        var text = "";
        if (modifiers.HasFlag(KeyModifiers.Control)) text += "Ctrl+";
        if (modifiers.HasFlag(KeyModifiers.Alt)) text += "Alt+";
        if (modifiers.HasFlag(KeyModifiers.Shift)) text += "Shift+";
        if (modifiers.HasFlag(KeyModifiers.Meta)) text += "Win+";
        return text + KeyName(key);
    }

    private static string KeyName(Key key)
    {
        if (key >= Key.A && key <= Key.Z)
        {
            return key.ToString();
        }
        if (key >= Key.D0 && key <= Key.D9)
        {
            // Digit keys print as the bare digit instead of an enum name such as D7.
            return ((char)('0' + (key - Key.D0))).ToString();
        }
        if (key >= Key.F1 && key <= Key.F12)
        {
            return key.ToString();
        }

        return key switch
        {
            Key.Space => "Space",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemMinus => "-",
            Key.OemPlus => "=",
            Key.OemQuestion => "/",
            Key.OemSemicolon => ";",
            _ => key.ToString()
        };
    }
}
