using TypinatorExpansion.External;
using TypinatorExpansion.Utils;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Puts key-up events for modifiers that are still down in front of injected keys, so a held Ctrl/Alt/Win/Shift
/// does not turn the injected keys into shortcuts.
/// </summary>
internal static class KeyboardInputComposer
{
    /// <summary>
    /// Number of modifiers that are down now, not counting <paramref name="modifierDown"/>, the one the caller
    /// holds itself.
    /// </summary>
    public static int GetActiveInterferingModifiers(VirtualKeyCodes modifierDown)
    {
        int count = 0;
        foreach (var vk in ModifierVirtualKeys.All)
            if (vk != modifierDown && IsDown(vk))
                count++;
        return count;
    }

    /// <summary>
    /// Appends a key-up for every modifier that is down when <paramref name="count"/> (from
    /// <see cref="GetActiveInterferingModifiers"/>) is not zero; the hook is told to ignore these ups.
    /// </summary>
    public static void AppendNeutralizedModifiers(List<Input> input, ModifierStateTracker modifiers, int count)
    {
        if (count <= 0) return;
        foreach (var vk in ModifierVirtualKeys.All)
        {
            if (!IsDown(vk)) continue;
            var flags = KeyEvents.KeyUp;
            if (ExtendedKeyDetector.IsExtended((int)vk)) flags |= KeyEvents.ExtendedKey;
            modifiers.IncrementIgnoreUp((int)vk);
            input.Add(new Input
            {
                Type = (int)InputType.Keyboard,
                In = new InputUnion
                {
                    Ki = new KeyboardInput
                    {
                        WVk = (ushort)vk, WScan = VirtualKeyScanCache.GetScan((int)vk), DwFlags = (uint)flags
                    }
                }
            });
        }
    }

    private static bool IsDown(VirtualKeyCodes vk) => (WindowsNative.GetAsyncKeyState((int)vk) & 0x8000) != 0;
}
