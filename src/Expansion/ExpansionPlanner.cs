using TypinatorExpansion.Interaction;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>Builds the plan and context of an expansion once its target window is in front.</summary>
internal static class ExpansionPlanner
{
    public static ExpansionExecutionContext CreateContext(TypinatorCoreExpansion expansion, bool requiresDeletion)
    {
        var plan = CreatePlan(expansion, requiresDeletion);
        return new ExpansionExecutionContext
        {
            Expansion = expansion,
            RequiresDeletion = requiresDeletion,
            Plan = plan,
            // The user's held modifiers are released last, once nothing here can fail; the handler restores them.
            RestoredModifiers = KeyboardHandler.StoreAndReleaseModifiers(maskAltMenu: true),
            CursorPosition = expansion.CursorPosition,
            // Text typed after the abbreviation stays: the caret jumps over it before deleting.
            OldCursorPos = requiresDeletion ? Math.Max(0, expansion.SuffixGraphemeCount) : 0,
        };
    }

    static ExpansionPlan CreatePlan(TypinatorCoreExpansion expansion, bool requiresDeletion)
    {
        var actions = expansion.SpecialPositions;
        string text = expansion.IsTextExpansion ? expansion.ExpansionDataAsText ?? "" : "";
        bool writesSomething = !expansion.IsTextExpansion || text.Length > 0
            || actions.Any(a => a.Type == SpecialActionType.Paste);
        // A key pressed before any text (e.g. {left} first) would act on the selection instead of replacing it.
        bool startsWithKey = actions.Any(a => a.Pos <= 0 && a.Type == SpecialActionType.Key);
        return new ExpansionPlan
        {
            TotalExpansionLength = expansion.TotalExpansionLength,
            MimeType = expansion.ExpansionType,
            UseClipboard = ClipboardDecisionPolicy.MustUseClipboard(expansion),
            DeletionCount = requiresDeletion ? CountDeletion(expansion) : 0,
            WriteReplacesSelection = writesSomething && !startsWithKey,
            SpecialActions = actions,
        };
    }

    /// <summary>
    /// Graphemes of the abbreviation in the field. A swallowed trigger that was the abbreviation's own last
    /// character never reached the field (the input lost it), so one less is deleted then.
    /// </summary>
    static int CountDeletion(TypinatorCoreExpansion expansion)
    {
        string abbreviation = expansion.Abbreviation ?? "";
        if (abbreviation.Length == 0) return 0;
        bool unitsOnly = ExpansionSettings.DisableGraphemeCount;
        int count = CursorJumpCounter.CountChars(abbreviation, unitsOnly);

        string input = expansion.Input ?? "";
        var inputElements = StringInfoElements(input);
        int keep = Math.Max(0, inputElements.Count - Math.Max(0, expansion.SuffixGraphemeCount));
        string typed = string.Concat(inputElements.Take(keep));
        var abbreviationElements = StringInfoElements(abbreviation);
        string withoutLast = string.Concat(abbreviationElements.Take(abbreviationElements.Count - 1));
        if (!typed.EndsWith(abbreviation, StringComparison.OrdinalIgnoreCase)
            && typed.EndsWith(withoutLast, StringComparison.OrdinalIgnoreCase))
            count -= CursorJumpCounter.CountChars(abbreviationElements[abbreviationElements.Count - 1], unitsOnly);

        return Math.Max(0, count);
    }

    static List<string> StringInfoElements(string text)
    {
        var elements = new List<string>();
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) elements.Add(e.GetTextElement());
        return elements;
    }
}
