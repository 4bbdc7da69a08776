using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Interfaces;

/// <summary>What the expansion path asks of the program: rule text, the input-field dialog and expansions started from outside the hook.</summary>
public interface IExpansionHelper
{
    string GetRuleExpansion(Guid ruleId);
    bool InputVariableValuesModal(string expanded, TypinatorCoreEvaluationContext evaluationContext);
    void ExpandRule(Guid? ruleId);
    void ExpandText(string text);
}
