/*
 * Names the Windows virtual-key codes the program uses, with the values Windows gives them. The
 * generic Shift, Ctrl and Alt codes are separate values from their left and right variants.
 */
namespace TypinatorExpansion.Utils;

/// <summary>Windows virtual-key codes (the values of <see cref="VirtualKeyCode"/>).</summary>
public enum VirtualKeyCodes
{
    None = 0x00,
    Back = 0x08,
    Tab = 0x09,
    Return = 0x0D,
    Shift = 0x10,
    Ctrl = 0x11,
    Alt = 0x12,
    Escape = 0x1B,
    Space = 0x20,
    PageUp = 0x21,
    PageDown = 0x22,
    End = 0x23,
    Home = 0x24,
    Left = 0x25,
    Up = 0x26,
    Right = 0x27,
    Down = 0x28,
    Insert = 0x2D,
    Delete = 0x2E,
    V = 0x56,
    LeftWindows = 0x5B,
    RightWindows = 0x5C,
    Apps = 0x5D,
    F1 = 0x70,
    LeftShift = 0xA0,
    RightShift = 0xA1,
    LeftCtrl = 0xA2,
    RightCtrl = 0xA3,
    LeftAlt = 0xA4,
    RightAlt = 0xA5
}
