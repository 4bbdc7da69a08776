using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Utils;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Classifies which virtual-key codes are treated as modifier keys.
/// </summary>
public static class ModifierVirtualKeys
{
  /// <summary>
  /// Returns true when <paramref name="vkCode"/> is one of the eight tracked modifier keys:
  /// LeftCtrl, RightCtrl, LeftAlt, RightAlt, LeftShift, RightShift, LeftWindows, RightWindows.
  /// </summary>
  public static bool IsModifier(int vkCode) =>
    vkCode is (int)VirtualKeyCodes.LeftCtrl or (int)VirtualKeyCodes.RightCtrl
           or (int)VirtualKeyCodes.LeftAlt  or (int)VirtualKeyCodes.RightAlt
           or (int)VirtualKeyCodes.LeftShift or (int)VirtualKeyCodes.RightShift
           or (int)VirtualKeyCodes.LeftWindows or (int)VirtualKeyCodes.RightWindows;

  /// <summary>
  /// Returns the marker character for <paramref name="vkCode"/>, or '\0' if the
  /// vkCode has no tap marker.
  /// </summary>
  public static char TapMarker(int vkCode) => (VirtualKeyCodes)vkCode switch
  {
    VirtualKeyCodes.Ctrl or VirtualKeyCodes.LeftCtrl or VirtualKeyCodes.RightCtrl => CoreLibManager.UTF_CTRL,
    VirtualKeyCodes.Alt or VirtualKeyCodes.LeftAlt or VirtualKeyCodes.RightAlt => CoreLibManager.UTF_ALT,
    VirtualKeyCodes.Shift or VirtualKeyCodes.LeftShift or VirtualKeyCodes.RightShift => CoreLibManager.UTF_SHIFT,
    VirtualKeyCodes.LeftWindows or VirtualKeyCodes.RightWindows => CoreLibManager.UTF_WIN,
    VirtualKeyCodes.Apps => CoreLibManager.UTF_APPS,
    _ => '\0',
  };

  /// <summary>Returns true if the VK code has an assigned marker.</summary>
  public static bool HasTapMarker(int vkCode) => TapMarker(vkCode) != '\0';

  /// <summary>
  /// All eight tracked modifier virtual-key codes.
  /// </summary>
  public static readonly VirtualKeyCodes[] All = new[]
  {
    VirtualKeyCodes.LeftCtrl, VirtualKeyCodes.RightCtrl,
    VirtualKeyCodes.LeftAlt,  VirtualKeyCodes.RightAlt,
    VirtualKeyCodes.LeftShift, VirtualKeyCodes.RightShift,
    VirtualKeyCodes.LeftWindows, VirtualKeyCodes.RightWindows,
  };
}
