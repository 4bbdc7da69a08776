// Stands in for the Microsoft.Office.Interop.Word interop assembly (Word is a host program; none runs here).
namespace Microsoft.Office.Interop.Word;

public interface Application
{
    Selection Selection { get; }
}

public interface Document
{
    Application Application { get; }
}

public interface Selection
{
    int End { get; }
    Range Range { get; }
    void TypeText(string Text);
    void TypeParagraph();
    void Paste();
    void PasteSpecial(object IconIndex, object Link, object Placement, object DisplayAsIcon, object DataType, object IconFileName = null, object IconLabel = null);
}

public interface Range
{
    void SetRange(int Start, int End);
    int Delete(object Unit, object Count);
}

public enum WdPasteDataType
{
    wdPasteRTF = 1,
    wdPasteText = 2,
    wdPasteBitmap = 4,
    wdPasteHTML = 10,
}

/// <summary>
/// Has no members here, unlike the Word interop enum, which names recovery types such as
/// wdFormatOriginalFormatting.
/// </summary>
public enum WdRecoveryType { }

public enum WdSelectionType { }
