using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Interfaces;
using TypinatorWrapper.Shared.Model;

namespace ExpanderApp;

/// <summary>What the expansion path asks of the program, over the program's core.</summary>
public sealed class ExpansionHelper(AppCoreLibManager core) : IExpansionHelper
{
    public string GetRuleExpansion(Guid ruleId) => core.GetRule(ruleId)?.Expansion ?? string.Empty;

    public bool InputVariableValuesModal(string expanded, TypinatorCoreEvaluationContext evaluationContext) =>
        InputVariablesDialog.Ask(expanded, evaluationContext);

    public void ExpandRule(Guid? ruleId) => core.ExpandRule(ruleId);

    /// <summary>Expands the text as a rule of its own (plain text, no abbreviation to delete).</summary>
    public void ExpandText(string text) => core.ExpandLoadedRule(new TypinatorRule
    {
        Expansion = text,
        ExpansionEncoding = "text",
        ExpansionType = CoreLibManager.TEXT_PLAIN
    });
}
