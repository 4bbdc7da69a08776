namespace TypinatorExpansion.Utils;

/// <summary>Whether a key event presses or releases the key.</summary>
public enum KeyState
{
    Down,
    Up
}
