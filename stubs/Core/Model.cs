// Stands in for the native core wrapper's data model (TypinatorWrapper.Shared.Model), members as the program uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace TypinatorWrapper.Shared.Model;

public class TypinatorModel
{
    public DateTime Timestamp { get; set; }
    public Guid HostId { get; set; }
    public IList<TypinatorSet>? Sets { get; set; }
    /// <summary>Rules held outside any set.</summary>
    public IList<TypinatorRule>? Rules { get; set; }
    public IList<TypinatorHost>? Hosts { get; set; }
}

public class TypinatorSet
{
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public bool Deleted { get; set; }
    public int RulesCount { get; set; }
    public IList<TypinatorRule> Rules { get; set; } = new List<TypinatorRule>();
}

public class TypinatorRule
{
    public Guid? Id { get; set; }
    public Guid? SetId { get; set; }
    public string? Abbreviation { get; set; }
    public string? Expansion { get; set; }
    /// <summary>"text" (plain string), "base64" or "binary" (base64 of the raw bytes).</summary>
    public string? ExpansionEncoding { get; set; }
    /// <summary>MIME type, e.g. "text/plain", "text/html", "text/rtf", "image/png".</summary>
    public string? ExpansionType { get; set; }
    public bool Deleted { get; set; }
}

public class TypinatorHost
{
    public Guid Id { get; set; }
    public string? Location { get; set; }
    public string? Name { get; set; }
    public string? UserName { get; set; }
    public DateTime Timestamp { get; set; }
}

public class TypinatorModelMetaData
{
    public IList<TypinatorMetaData>? Sets { get; set; }
}

public class TypinatorMetaData
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public int RulesCount { get; set; }
}

public class TypinatorSetSubscription
{
    public Guid Id { get; set; }
}

public class TypinatorDataExtension
{
    public string? Key { get; set; }
    public string? Value { get; set; }
}

public class TypinatorCoreExpansionData
{
    public byte[] ExpansionData { get; set; } = Array.Empty<byte>();
    public string ExpansionType { get; set; } = "text/plain";
}

/// <summary>One matched and expanded abbreviation.</summary>
public class TypinatorCoreExpansion
{
    public string Input { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
    public string ExpansionType { get; set; } = "text/plain";
    public byte[] ExpansionData { get; set; } = Array.Empty<byte>();
    public string ExpansionDataAsText => Encoding.UTF8.GetString(ExpansionData ?? Array.Empty<byte>());
    public bool IsTextExpansion => ExpansionType.StartsWith("text/", StringComparison.OrdinalIgnoreCase);
    public bool IsBitmapExpansion => ExpansionType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    public bool IsHtmlExpansion => ExpansionType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;
    public bool IsRtfExpansion => ExpansionType.Equals("text/rtf", StringComparison.OrdinalIgnoreCase) ||
                                  ExpansionType.Equals("text/richtext", StringComparison.OrdinalIgnoreCase);
    public Guid RuleId { get; set; }
    public string ApplicationId { get; set; } = string.Empty;
    public int TotalExpansionLength { get; set; }
    public bool SuppressTerminator { get; set; }
    public int SuffixGraphemeCount { get; set; }
    /// <summary>Suffix length in UTF-8 bytes.</summary>
    public int SuffixLength { get; set; }
    public IList<SpecialAction> SpecialPositions { get; } = new List<SpecialAction>();
    /// <summary>Position of the first {paste} action, -1 when there is none.</summary>
    public int PastePosition => SpecialPositions.FirstOrDefault(s => s.Type == SpecialActionType.Paste)?.Pos ?? -1;
    public int ClipboardPosition { get; set; } = -1;
    public int CursorPosition { get; set; } = -1;
    public int CursorPositionCorrection { get; set; }
    public bool ExpansionCanceled { get; set; }
    public Guid EvaluationContextId { get; set; }

    public void SetExpansionData(string text) => ExpansionData = Encoding.UTF8.GetBytes(text ?? string.Empty);

    public void SetExpansionData(byte[] data, string expansionType)
    {
        ExpansionData = data ?? Array.Empty<byte>();
        ExpansionType = expansionType;
    }
}

/// <summary>Variables of one evaluation, as the program fills them in.</summary>
public class EvaluationVariables
{
    public IDictionary<string, string> Clipboard { get; } = new Dictionary<string, string>();
    public IDictionary<string, string> Predefined { get; } = new Dictionary<string, string>();
    /// <summary>Values of named variables and input fields.</summary>
    public IDictionary<string, string> Variables { get; } = new Dictionary<string, string>();
}

public class TypinatorCoreEvaluationContext
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ApplicationId { get; set; } = string.Empty;
    public Guid RuleId { get; set; }
    /// <summary>Input fields left without a value by the last evaluation.</summary>
    public int UnevaluatedInteractiveCount { get; set; }
    public EvaluationVariables UpdatedVariables { get; } = new();
}

public enum SpecialActionType
{
    Key,
    Delay,
    /// <summary>Same action as <see cref="Delay"/> (the executor names it Wait).</summary>
    Wait = Delay,
    Paste
}

/// <summary>A key press, delay or paste at a position of the expanded text.</summary>
public class SpecialAction
{
    public int Pos { get; set; }
    public SpecialActionType Type { get; set; }
    public double DelaySec { get; set; }
    public int Count { get; set; }
    public string Key { get; set; } = string.Empty;

    /// <summary>Number of key strokes the action sends.</summary>
    public int GetKeyCount() => Type == SpecialActionType.Key ? Count : 0;

    public static SpecialAction CreatePaste(int pos) => new() { Pos = pos, Type = SpecialActionType.Paste };

    public static SpecialAction CreateKey(string key, int pos) => new() { Pos = pos, Type = SpecialActionType.Key, Key = key, Count = 1 };

    public static SpecialAction CreateDelay(double seconds, int pos) => new() { Pos = pos, Type = SpecialActionType.Delay, DelaySec = seconds };
}
