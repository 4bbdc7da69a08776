/*
 * Event data carrying a Windows virtual-key code and its KeyState, exposing the matching WPF Key
 * on demand.
 */
using System;
using System.Windows.Input;

namespace TypinatorExpansion.Utils;

public class KeyPressedEventArgs(int virtualKeyCode, KeyState state) : EventArgs
{
    /// <summary>
    /// Converted from VirtualKeyCode on every read rather than stored, so it always matches that
    /// code.
    /// </summary>
    public Key KeyPressed => KeyInterop.KeyFromVirtualKey(VirtualKeyCode);
    public int VirtualKeyCode { get; private set; } = virtualKeyCode;
    public KeyState KeyState { get; private set; } = state;

    public override string ToString() => 
        $"KeyPressedEventArgs(KeyPressed={KeyPressed.ToString()},VirtualKeyCode={VirtualKeyCode.ToString()})";
}
