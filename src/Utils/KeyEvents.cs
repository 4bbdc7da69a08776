namespace TypinatorExpansion.Utils;

/// <summary>KEYBDINPUT.dwFlags of a SendInput key event.</summary>
[Flags]
public enum KeyEvents
{
    KeyDown = 0x0000,
    ExtendedKey = 0x0001,
    KeyUp = 0x0002,
    Unicode = 0x0004,
    ExtendedKeyDown = ExtendedKey | KeyDown,
    ExtendedKeyUp = ExtendedKey | KeyUp
}
