/*
 * Reads and rewrites global-hotkey text such as "Ctrl+Alt+Y". TryParse splits the text on '+'.
 * Every part but the last must be a distinct modifier, and the last part must be a key. The result
 * is a Hotkey built from the modifier flags, the key's canonical name and its virtual-key code.
 * Normalize runs the same parse and returns that Hotkey's ToString(), so stored text is always
 * something a parse produced. IsValid is the same parse with the result thrown away.
 */
namespace FreeMyMemory.Core.Pages;

using System.Globalization;

/// <summary>
/// The hotkey's text form: "Ctrl+Alt+Y", modifiers first, one key last. Parse and Normalize
/// are one deterministic map, so the text the user reads back is the text the hotkey runs on
/// -- the settings page uses both, on save.
/// </summary>
public static class HotkeyFormat
{
    public static bool IsValid(string? text) => TryParse(text, out _);

    /// <summary>Parses a combination written as "A+B+...+Key"; the key must take a modifier.</summary>
    public static bool TryParse(string? text, out Hotkey? hotkey)
    {
        hotkey = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Splitting on '+' leaves no way to name a plus key. "Ctrl++" splits into parts with empty
        // strings, and an empty part is neither a modifier nor a key, so it fails.
        string[] parts = text.Split('+');
        // One part means no modifier at all, as in "Y" or "Ctrl" alone.
        if (parts.Length < 2) return false;

        HotkeyModifiers modifiers = HotkeyModifiers.None;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            HotkeyModifiers m = Modifier(parts[i].Trim());
            // An unknown name or a repeated modifier fails the whole parse instead of being
            // ignored. "Ctrl+Control+Y" fails because both names map to the same flag.
            if (m == HotkeyModifiers.None || modifiers.HasFlag(m)) return false;
            modifiers |= m;
        }
        // A bare key ("Y") would fire while typing; the combination must carry a modifier.
        bool hasCarrier = (modifiers & (HotkeyModifiers.Alt | HotkeyModifiers.Ctrl | HotkeyModifiers.Win)) != 0;
        // So "Shift+Y" fails even though it has a modifier: Shift does not count as a carrier.
        if (!hasCarrier) return false;

        // The pattern both rejects a null from KeyOf and deconstructs the tuple. The Hotkey keeps
        // KeyOf's upper-cased name, not the spelling that was typed.
        if (KeyOf(parts[^1].Trim()) is not var (normalName, keyValue)) return false;
        hotkey = new Hotkey(modifiers, normalName, keyValue);
        return true;
    }

    /// <summary>
    /// The canonical text for a (possibly sloppy) combination -- modifiers in the settled
    /// Ctrl→Alt→Shift→Win order, the key upper-cased -- or null when there is no such hotkey.
    /// </summary>
    public static string? Normalize(string? text) => TryParse(text, out Hotkey? hotkey) ? hotkey!.ToString() : null;

    private static HotkeyModifiers Modifier(string s) => s.ToUpperInvariant() switch
    {
        "CTRL" or "CONTROL" => HotkeyModifiers.Ctrl,
        "ALT" => HotkeyModifiers.Alt,
        "SHIFT" => HotkeyModifiers.Shift,
        "WIN" or "WINDOWS" => HotkeyModifiers.Win,
        _ => HotkeyModifiers.None,
    };

    /// <summary>The name typed after the modifiers, and its Win32 virtual-key code.</summary>
    private static (string Name, int Value)? KeyOf(string s)
    {
        // Invariant upper-casing makes "y" and "f5" match the same way under any current culture.
        string name = s.ToUpperInvariant();
        if (name.Length == 1)
        {
            // A single letter is its own code; a single digit is VK_0..VK_9 = '0'..'9'.
            if (name[0] is (>= 'A' and <= 'Z') or (>= '0' and <= '9')) return (name, name[0]);
            return null;
        }
        // F1..F24 are VK_F1 (112) .. VK_F24 (135). "F0" and "F05" are not keys.
        if (name.Length is 2 or 3 && name[0] == 'F' && name[1] != '0'
            && int.TryParse(name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
            && n is >= 1 and <= 24)
        {
            // The name is rebuilt from n, so "f7" comes back as "F7". Worked example: "F12" gives
            // n = 12 and code 112 + 12 - 1 = 123. NumberStyles.None refuses whitespace or a sign
            // after the F, so "F 1" fails.
            return ("F" + n.ToString(CultureInfo.InvariantCulture), 112 + n - 1);
        }
        // Keys beyond letters, digits and F1..F24 are not part of this surface.
        return null;
    }
}
