/*
 * Names Windows virtual-key codes as ulong constants for comparison against key values. The class
 * holds no state and no methods, and each value is a compile-time constant. Because the members
 * are internal, only code in the same assembly can use them.
 */
namespace TypinatorExpansion.Utils
{
    public static class VirtualKeyCode
    {
        /// <summary>
        /// The four arrow keys take consecutive codes 0x25 through 0x28, in the order left, up,
        /// right, down.
        /// </summary>
        internal const ulong VK_LEFT = 0x25;
        internal const ulong VK_UP = 0x26;
        internal const ulong VK_RIGHT = 0x27;
        internal const ulong VK_DOWN = 0x28;
        internal const ulong VK_RETURN = 0x0D;
        internal const ulong VK_ESCAPE = 0x1B;
        internal const ulong VK_SHIFT = 0x10;
        /// <summary>
        /// VK_SHIFT, VK_CONTROL and VK_MENU do not tell left from right; the sided variants further
        /// down carry their own codes from 0xA0 to 0xA5, so a check against one form does not match
        /// the other.
        /// </summary>
        internal const ulong VK_CONTROL = 0x11;
        internal const ulong VK_MENU = 0x12; // Alt key
        internal const ulong VK_CAPITAL = 0x14; // Caps Lock
        internal const ulong VK_NUMLOCK = 0x90;
        internal const ulong VK_SCROLL = 0x91;
        internal const ulong VK_LSHIFT = 0xA0;
        internal const ulong VK_RSHIFT = 0xA1;
        internal const ulong VK_LCONTROL = 0xA2;
        internal const ulong VK_RCONTROL = 0xA3;
        internal const ulong VK_LMENU = 0xA4;
        internal const ulong VK_RMENU = 0xA5;
        internal const ulong VK_LWIN = 0x5B;
        internal const ulong VK_RWIN = 0x5C;
        internal const ulong VK_APPS = 0x5D; // Context menu key
        internal const ulong VK_BACK = 0x08; // Backspace
        internal const ulong VK_TAB = 0x09;
        internal const ulong VK_CLEAR = 0x0C;
        /// <summary>
        /// VK_ENTER repeats VK_RETURN's value 0x0D, so both name the same key and cannot appear
        /// together as case labels in one switch.
        /// </summary>
        internal const ulong VK_ENTER = 0x0D;
        internal const ulong VK_DELETE = 0x2E;
        internal const ulong VK_SPACE = 0x20;
        internal const ulong VK_PRIOR = 0x21; // Page Up
        internal const ulong VK_NEXT = 0x22; // Page Down
        internal const ulong VK_END = 0x23;
        internal const ulong VK_HOME = 0x24;
        internal const ulong VK_PRINT = 0x2A;
        internal const ulong VK_SNAPSHOT = 0x2C; // Print Screen
        internal const ulong VK_INSERT = 0x2D;
        internal const ulong VK_HELP = 0x2F;
        /// <summary>
        /// F1 to F24 run consecutively from 0x70 to 0x87, so key Fn is VK_F1 + n - 1; for F5 that
        /// is 0x70 + 4 = 0x74.
        /// </summary>
        internal const ulong VK_F1 = 0x70;
        internal const ulong VK_F2 = 0x71;
        internal const ulong VK_F3 = 0x72;
        internal const ulong VK_F4 = 0x73;
        internal const ulong VK_F5 = 0x74;
        internal const ulong VK_F6 = 0x75;
        internal const ulong VK_F7 = 0x76;
        internal const ulong VK_F8 = 0x77;
        internal const ulong VK_F9 = 0x78;
        internal const ulong VK_F10 = 0x79;
        internal const ulong VK_F11 = 0x7A;
        internal const ulong VK_F12 = 0x7B;
        internal const ulong VK_F13 = 0x7C;
        internal const ulong VK_F14 = 0x7D;
        internal const ulong VK_F15 = 0x7E;
        internal const ulong VK_F16 = 0x7F;
        internal const ulong VK_F17 = 0x80;
        internal const ulong VK_F18 = 0x81;
        internal const ulong VK_F19 = 0x82;
        internal const ulong VK_F20 = 0x83;
        internal const ulong VK_F21 = 0x84;
        internal const ulong VK_F22 = 0x85;
        internal const ulong VK_F23 = 0x86;
        internal const ulong VK_F24 = 0x87;
        /// <summary>
        /// Keypad digits run from 0x60 to 0x69, so digit d is VK_NUMPAD0 + d; digit 7 gives 0x67.
        /// </summary>
        internal const ulong VK_NUMPAD0 = 0x60;
        internal const ulong VK_NUMPAD1 = 0x61;
        internal const ulong VK_NUMPAD2 = 0x62;
        internal const ulong VK_NUMPAD3 = 0x63;
        internal const ulong VK_NUMPAD4 = 0x64;
        internal const ulong VK_NUMPAD5 = 0x65;
        internal const ulong VK_NUMPAD6 = 0x66;
        internal const ulong VK_NUMPAD7 = 0x67;
        internal const ulong VK_NUMPAD8 = 0x68;
        internal const ulong VK_NUMPAD9 = 0x69;
        /// <summary>
        /// The keypad operator keys continue the same block from 0x6A to 0x6F, directly after
        /// VK_NUMPAD9.
        /// </summary>
        internal const ulong VK_MULTIPLY = 0x6A;
        internal const ulong VK_ADD = 0x6B;
        internal const ulong VK_SEPARATOR = 0x6C;
        internal const ulong VK_SUBTRACT = 0x6D;
        internal const ulong VK_DECIMAL = 0x6E;
        internal const ulong VK_DIVIDE = 0x6F;
    }
}
