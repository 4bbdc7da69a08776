using TypinatorExpansion.ClipboardLib;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Logging;
using TypinatorExpansion.Utils;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>
/// Injects the keystrokes around the expansion text itself.
/// <para>
/// A <see cref="TypinatorCoreExpansion.ProcessedSpecialActions"/> entry records the position in the
/// expanded output a key press, wait or paste should happen at; the text between entries is what the
/// expansion provides. Walking the list is what turns an expansion into <c>text, {left}, text</c>.
/// </para>
/// </summary>
internal static class SpecialActionExecutor
{
    private static readonly Log log = new();

    /// <summary>
    /// Carries out the expansion's key presses, waits and pastes at their positions.
    /// </summary>
    /// <returns><see langword="false"/> when the expansion is plain text, which is written in full, so there is nothing here to do.</returns>
    public static bool Execute(ExpansionExecutionContext context)
    {
        if (!context.Plan.HasSpecialActions)
        {
            return false;
        }

        string expansionText = context.Expansion.ExpansionDataAsText!;

        // Each special action is a key press, a wait, or a {paste}, and the text between one and the next is what
        // the expansion itself provides.

        int localCursorPosition = context.CursorPosition;

        // Start of the next text segment; it advances to each in-range action's position, so the
        // text before that action is written before the action runs.
        int nextPositionStart = 0;
        foreach (SpecialAction action in context.Plan.SpecialActions)
        {
            // An action beyond the end of the text runs without moving the segment start; a null
            // text also skips this block.
            if (action.Pos <= expansionText?.Length)
            {
                int textLength = action.Pos - nextPositionStart;
                if (textLength > 0)
                {
                    if (context.Expansion.IsTextExpansion)
                    {
                        // Substring is safe here because nextPositionStart never exceeds action.Pos,
                        // which is within the text.
                        WritePartialExpansionText(expansionText.Substring(nextPositionStart, textLength), context.Expansion);
                    }
                    else
                    {
                        log.Warn("Found non-text expansion for partial expansion at pos {}!", nextPositionStart);
                    }
                }

                nextPositionStart = action.Pos;
            }

            switch (action.Type)
            {
                case SpecialActionType.Key:
                    int keySkip = HandleKeyAction(action);
                    // The expected output length grows by the key count the action reports, or by
                    // zero when Count is zero.
                    context.OutputLengthDelta += keySkip;
                    break;
                case SpecialActionType.Wait:
                    // The wait may let focus or the stored handle change, so the handle is saved
                    // and put back, then that window is brought to the front again.
                    nint windowBefore = ExpansionConfig.ActiveExpansionWindowHandle;
                    // DelaySec is in seconds, so 0.5 gives a 500 ms wait; the cast drops any
                    // fraction of a millisecond.
                    KeyboardSender.WaitMillis((int)(action.DelaySec * 1000));
                    ExpansionConfig.ActiveExpansionWindowHandle = windowBefore;
                    External.WindowsNative.EnsureForegroundWindow(ExpansionConfig.ActiveExpansionWindowHandle, null);
                    break;
                case SpecialActionType.Paste:
                    // The user's clipboard has to be restored before a {paste} action, so that it pastes what the user
                    // had copied; if the restore fails, the paste is skipped.
                    if (!ClipboardLibHelper.ForceRestorePendingClipboard("{paste} action"))
                    {
                        log.Warn("Paste action skipped: the user's clipboard could not be restored first");
                        ExpansionConfig.NotifyClipboardUnavailable();
                        break;
                    }

                    // A cursor position after this action moves along with the pasted text.
                    ClipboardLibHelper.SendPasteAction();

                    // Line endings are folded to a single \n so that a pasted CRLF counts as one
                    // character, in line with the text's own positions.
                    int pasteLength = ClipboardLibHelper.GetClipboardContentAsText(false).ReplaceLineEndings("\n").Length;
                    context.OutputLengthDelta += pasteLength;
                    // Only a cursor position after the paste point is shifted; one at or before it
                    // is left as it is.
                    if (localCursorPosition > action.Pos)
                    {
                        localCursorPosition += pasteLength;
                    }

                    break;
            }
        }

        // The adjusted cursor is written back once, after every action has been applied.
        context.CursorPosition = localCursorPosition;

        // Anything left after the last action is written last.
        if (nextPositionStart < expansionText?.Length && context.Expansion.IsTextExpansion)
        {
            WritePartialExpansionText(expansionText.Substring(nextPositionStart), context.Expansion);
        }

        return true;
    }

    private static void WritePartialExpansionText(string text, TypinatorCoreExpansion contextExpansion)
    {
        if (contextExpansion.IsHtmlExpansion)
        {
            // For an HTML expansion each segment is reduced to plain text before it is written.
            text = HtmlTextExtractor.ToPlainText(text);
        }

        // The policy decides per segment whether to paste through the clipboard or type key by
        // key.
        if (ClipboardDecisionPolicy.ShouldPasteTextSegment(text))
        {
            ClipboardLibHelper.CopyViaClipboard(text, "text/plain");
        }
        else
        {
            KeyboardHandler.SendText(text, ExpansionSettings.WaitBetweenKeyEvents);
        }
    }

    private static int HandleKeyAction(SpecialAction key)
    {
        // A count of zero sends nothing and adds nothing to the output length.
        if (key.Count == 0)
        {
            return 0;
        }

        // Normalizing comes before translation, so modifier prefixes such as "c-" are already
        // tokens when the final key is looked up.
        key.Key = SpecialKeyTranslator.NormalizeTypinatorKeyExpression(key.Key);
        key.Key = SpecialKeyTranslator.Translate(key.Key);

        // At least 1 ms, so even a zero setting leaves a gap between key events.
        int waitDuration = Math.Max(ExpansionSettings.WaitBetweenKeyEvents, 1);

        KeyboardSender.WaitMillis(waitDuration);

        for (int i = 0; i < key.Count; i++)
        {
            // A single character is typed as text; anything longer is treated as a key token
            // sequence.
            if (key.Key.Length == 1)
            {
                KeyboardHandler.SendText(key.Key, waitDuration);
            }
            else
            {
                BetterSendKeys.SendWait(key.Key, 0);
                KeyboardSender.WaitMillis(waitDuration);
            }
        }

        return key.GetKeyCount();
    }
}
