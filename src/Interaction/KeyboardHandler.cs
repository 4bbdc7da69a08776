namespace TypinatorExpansion.Interaction;

/// <summary>
/// The keyboard facade the program calls: holds the one <see cref="ModifierStateTracker"/> that the hook
/// feeds and hands it to <see cref="KeyboardSender"/>.
/// </summary>
public static class KeyboardHandler
{
    /// <summary>The modifier state shared by the low-level hook and every injection.</summary>
    internal static readonly ModifierStateTracker Modifiers = new();

    public static void WaitMillis(int millis) => KeyboardSender.WaitMillis(millis);

    /// <summary>Releases the held modifiers before an expansion; returns them for <see cref="RestoreModifiers"/>.</summary>
    public static List<int> StoreAndReleaseModifiers(bool maskAltMenu = false) =>
        Modifiers.StoreAndReleaseModifiers(maskAltMenu);

    public static void RestoreModifiers(List<int> modifiers) => Modifiers.RestoreModifiers(modifiers);

    public static void ValidateModifierKeys() => Modifiers.ValidateModifierKeys();

    public static void SendAltEnter(int waitBetweenEvents = 0) => KeyboardSender.SendAltEnter(Modifiers, waitBetweenEvents);

    public static void SendLeftKey(int count, bool withControl = false) =>
        KeyboardSender.SendLeftKey(count, Modifiers, withControl);

    public static void SendRightKey(int count) =>
        KeyboardSender.SendRightKey(count, Modifiers);

    public static void SendLineJumps(int count, int waitBetweenEvents = 0) =>
        KeyboardSender.SendLineJumps(count, Modifiers, waitBetweenEvents);

    public static void SendCharJumps(int count, int waitBetweenEvents = 0) =>
        KeyboardSender.SendCharJumps(count, Modifiers, waitBetweenEvents);

    /// <summary>
    /// Deletes and types in one batch. Callers pass <c>forceBackspace: !WriteReplacesSelection</c>: true means the
    /// abbreviation must really be erased.
    /// </summary>
    public static bool TrySendDeleteAndType(int deleteCount, string text, bool forceBackspace, int trailingLeftPresses = 0) =>
        KeyboardSender.TrySendDeleteAndType(deleteCount, text, Modifiers, forceBackspace, trailingLeftPresses);

    /// <summary>Deletes <paramref name="count"/> characters; <paramref name="forceBackspace"/> as in <see cref="TrySendDeleteAndType"/>.</summary>
    public static bool SendDelete(int count, int waitBetweenEvents = 0, bool forceBackspace = false) =>
        KeyboardSender.SendDelete(count, Modifiers, waitBetweenEvents, forceBackspace);

    public static void SendText(string text, int waitBetweenEvents = 0) =>
        KeyboardSender.SendText(text, Modifiers, waitBetweenEvents);

    public static void SendKeys(string keys, nint windowHandle, int waitBetweenEvents = 0) =>
        KeyboardSender.SendKeys(keys, windowHandle, waitBetweenEvents);

    public static void TriggerPasteInWindow(nint windowHandle, bool isBitmap) =>
        KeyboardSender.SendPasteKeyToWindow(windowHandle, isBitmap, Modifiers);
}
