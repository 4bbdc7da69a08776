namespace TypinatorExpansion.Interaction;

/// <summary>Which virtual keys SendInput must flag as extended keys (KEYEVENTF_EXTENDEDKEY).</summary>
internal static class ExtendedKeyDetector
{
    public static bool IsExtended(int virtualKeyCode) => virtualKeyCode switch
    {
        0x03 => true,                 // Cancel (Ctrl+Break)
        >= 0x21 and <= 0x28 => true,  // PageUp, PageDown, End, Home, arrows
        0x2C or 0x2D or 0x2E => true, // PrintScreen, Insert, Delete
        0x5B or 0x5C or 0x5D => true, // Windows keys, Apps
        0x6F => true,                 // numpad Divide
        0x90 => true,                 // NumLock
        0xA3 or 0xA5 => true,         // RightCtrl, RightAlt
        _ => false
    };
}
