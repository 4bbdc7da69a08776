/*
 * Collects a value for each distinct input field in an expanded text and writes those values into
 * the evaluation context's variables. Ask finds the fields with one pattern, builds a modal dialog
 * with a label and a text box per name, and raises a global flag while the dialog is shown. Only
 * OK copies the box texts into the context; Cancel or closing the dialog returns false and leaves
 * the context unchanged.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TypinatorExpansion.Expansion;
using TypinatorWrapper.Shared.Model;

namespace ExpanderApp;

/// <summary>Asks for the values of the expansion's input fields {{name?prompt}}: one labelled text box each.</summary>
sealed class InputVariablesDialog : Form
{
    /// <summary>
    /// Group 1 is the name, which cannot contain braces or a question mark, and group 2 is the
    /// prompt, which may be empty; "{{city?Where?}}" gives name "city" and prompt "Where?", while
    /// "{{city}}" does not match at all.
    /// </summary>
    static readonly Regex InputField = new(@"\{\{([^{}?]+)\?([^{}]*)\}\}");

    readonly Dictionary<string, TextBox> _boxes = new();

    InputVariablesDialog(IEnumerable<Match> fields)
    {
        Text = ExpansionConfig.ASM_PRODUCT;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        foreach (var field in fields)
        {
            var name = field.Groups[1].Value;
            // A name that appears again gets no second box, so every occurrence receives one value
            // and the label uses the first occurrence's prompt.
            if (_boxes.ContainsKey(name))
                continue;
            var prompt = field.Groups[2].Value;
            // An empty prompt, as in "{{city?}}", falls back to the name as the label.
            layout.Controls.Add(new Label { Text = prompt.Length > 0 ? prompt : name, AutoSize = true, Anchor = AnchorStyles.Left });
            var box = new TextBox { Name = name, Width = 240 };
            layout.Controls.Add(box);
            _boxes[name] = box;
        }

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        layout.Controls.Add(ok);
        layout.Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(layout);
    }

    /// <summary>Shows the dialog; OK sets the values into the context's variables, Cancel returns false.</summary>
    public static bool Ask(string expanded, TypinatorCoreEvaluationContext evaluationContext)
    {
        using var dialog = new InputVariablesDialog(InputField.Matches(expanded).Cast<Match>());
        ExpansionConfig.IsInputVariablesWindowOpen = true;
        try
        {
            if (dialog.ShowDialog() != DialogResult.OK)
                return false;
        }
        finally
        {
            // Cleared in finally so the flag is reset even when ShowDialog throws.
            ExpansionConfig.IsInputVariablesWindowOpen = false;
        }

        // Reached only after OK, while the dialog is still undisposed; values already stored under
        // the same names are overwritten.
        foreach (var entry in dialog._boxes)
            evaluationContext.UpdatedVariables.Variables[entry.Key] = entry.Value.Text;
        return true;
    }
}
