/*
 * Turns a key expression into simulated key presses. It reads the string from left to right.
 * Modifier tokens gather in a held list until the next key, which is sent between their presses
 * and releases. The list is then emptied, so each modifier applies to one key only. Keys and
 * modifiers go through the shared KeyboardSender and KeyboardHandler, and each modifier is
 * registered with the tracked modifier state, so the hook sees these keys as this program's own.
 */
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Utils;

/// <summary>
/// Sends a key expression such as <c>{CTRL}{SHIFT}{LEFT}</c>, <c>{ALT}+x</c> or <c>{TAB}</c> as key input.
/// Modifier tokens ({SHIFT} {CTRL} {ALT} {WIN}, optionally followed by "+") hold down for the next key;
/// unlike WinForms SendKeys, a plain "+" is no Shift.
/// </summary>
public static class BetterSendKeys
{
    private static readonly Log log = new();

    /// <summary>
    /// Modifier tokens are matched without regard to case and always press the left-hand key. For
    /// example, {ctrl} and {CTRL} both hold LeftCtrl.
    /// </summary>
    private static readonly Dictionary<string, VirtualKeyCodes> ModifierTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SHIFT"] = VirtualKeyCodes.LeftShift,
        ["CTRL"] = VirtualKeyCodes.LeftCtrl,
        ["ALT"] = VirtualKeyCodes.LeftAlt,
        ["WIN"] = VirtualKeyCodes.LeftWindows,
    };

    /// <summary>
    /// Several names map to the same key, so {BS}, {BKSP} and {BACKSPACE} all send Back.
    /// </summary>
    private static readonly Dictionary<string, VirtualKeyCodes> KeyTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SPACE"] = VirtualKeyCodes.Space,
        ["TAB"] = VirtualKeyCodes.Tab,
        ["ENTER"] = VirtualKeyCodes.Return,
        ["RETURN"] = VirtualKeyCodes.Return,
        ["ESC"] = VirtualKeyCodes.Escape,
        ["ESCAPE"] = VirtualKeyCodes.Escape,
        ["DELETE"] = VirtualKeyCodes.Delete,
        ["DEL"] = VirtualKeyCodes.Delete,
        ["BACKSPACE"] = VirtualKeyCodes.Back,
        ["BS"] = VirtualKeyCodes.Back,
        ["BKSP"] = VirtualKeyCodes.Back,
        ["LEFT"] = VirtualKeyCodes.Left,
        ["RIGHT"] = VirtualKeyCodes.Right,
        ["UP"] = VirtualKeyCodes.Up,
        ["DOWN"] = VirtualKeyCodes.Down,
        ["HOME"] = VirtualKeyCodes.Home,
        ["END"] = VirtualKeyCodes.End,
        ["INSERT"] = VirtualKeyCodes.Insert,
        ["INS"] = VirtualKeyCodes.Insert,
        ["PGUP"] = VirtualKeyCodes.PageUp,
        ["PGDN"] = VirtualKeyCodes.PageDown,
        ["APPS"] = VirtualKeyCodes.Apps,
    };

    /// <summary>Sends <paramref name="keys"/>, waiting <paramref name="waitBetweenEvents"/> ms before each event.</summary>
    public static void SendWait(string keys, int waitBetweenEvents)
    {
        if (string.IsNullOrEmpty(keys)) return;
        var held = new List<int>();
        int i = 0;
        while (i < keys.Length)
        {
            int vk = 0;
            string? text = null;
            // The search for '}' starts two characters on, so a one-character name can itself be
            // '}' or '+'. For example, "{}}" gives the name "}" and types that character. A lone
            // "{}" finds no '}' from i + 2, so both braces are typed as plain text.
            int close = keys[i] == '{' && i + 2 <= keys.Length ? keys.IndexOf('}', i + 2) : -1;
            if (close > 0)
            {
                string name = keys.Substring(i + 1, close - i - 1);
                i = close + 1;
                if (ModifierTokens.TryGetValue(name, out var modifier))
                {
                    held.Add((int)modifier);
                    // An optional '+' after a modifier is consumed, so "{ALT}+x" and "{ALT}x" send
                    // the same thing.
                    if (i < keys.Length && keys[i] == '+') i++;
                    continue;
                }

                // Names are tried in this order: named keys, then F1 to F24, then a single
                // character typed as text.
                if (KeyTokens.TryGetValue(name, out var key)) vk = (int)key;
                else if (TryFunctionKey(name, out int fk)) vk = fk;
                else if (name.Length == 1) text = name;
                else
                {
                    log.Warn("Unknown key token {{{}}} skipped", name);
                    // Any modifiers gathered before an unknown token are dropped with it, so they
                    // do not carry over to the key after it.
                    held.Clear();
                    continue;
                }
            }
            else
            {
                char c = keys[i++];
                // With modifiers held a letter or digit goes as its virtual key, so the shortcut is seen.
                if (held.Count > 0 && c < 128 && char.IsLetterOrDigit(c)) vk = char.ToUpperInvariant(c);
                else text = c.ToString();
            }

            Press(held, vk, text, waitBetweenEvents);
            held.Clear();
        }

        // Trailing modifiers without a key are tapped on their own.
        if (held.Count > 0) Press(held, 0, null, waitBetweenEvents);
    }

    private static bool TryFunctionKey(string name, out int vk)
    {
        vk = 0;
        if (name.Length < 2 || (name[0] != 'F' && name[0] != 'f') || !int.TryParse(name.Substring(1), out int n) ||
            n < 1 || n > 24) return false;
        // The function keys are consecutive codes, so "F5" gives F1 + 4. Names such as "F0", "F25"
        // or "Fx" fail the check and fall through.
        vk = (int)VirtualKeyCodes.F1 + n - 1;
        return true;
    }

    private static void Press(List<int> held, int vk, string? text, int wait)
    {
        var modifiers = KeyboardHandler.Modifiers;
        foreach (int modifier in held)
        {
            // Our own modifier presses must not be taken for the user's by the hook.
            modifiers.SetIgnoreDown(modifier, 1);
            KeyboardSender.SendKeyInternal(modifier, KeyEvents.KeyDown, wait);
        }

        if (vk != 0)
        {
            KeyboardSender.SendKeyInternal(vk, KeyEvents.KeyDown, wait);
            KeyboardSender.SendKeyInternal(vk, KeyEvents.KeyUp, wait);
        }
        else if (text != null)
        {
            KeyboardHandler.SendText(text, wait);
        }

        // Modifiers are released in the reverse order of their presses. Each release is registered
        // as ignored first, matching the ignored press above.
        for (int m = held.Count - 1; m >= 0; m--)
        {
            modifiers.IncrementIgnoreUp(held[m]);
            KeyboardSender.SendKeyInternal(held[m], KeyEvents.KeyUp, wait);
        }
    }
}
