// Stands in for the Microsoft.Office.Interop.PowerPoint interop assembly (PowerPoint is a host program; none runs here).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint;

public interface Application
{
    DocumentWindow ActiveWindow { get; }
    CommandBars CommandBars { get; }
}

public interface DocumentWindow
{
    Selection Selection { get; }
    View View { get; }
}

public interface Selection
{
    PpSelectionType Type { get; }
    TextRange TextRange { get; }
}

public interface TextRange
{
    int Start { get; }
    int Length { get; }
    object Parent { get; }
    TextRange Characters(int Start, int Length);
    void Delete();
    TextRange Paste();
    TextRange PasteSpecial(PpPasteDataType DataType, MsoTriState DisplayAsIcon, string IconFileName, int IconIndex, string IconLabel, MsoTriState Link);
}

public interface TextFrame
{
    TextRange TextRange { get; }
}

public interface View
{
    object Slide { get; }
}

public interface Slide
{
    Shapes Shapes { get; }
}

public interface Shapes
{
    ShapeRange PasteSpecial(PpPasteDataType DataType, MsoTriState DisplayAsIcon, string IconFileName, int IconIndex, string IconLabel, MsoTriState Link);
}

public interface ShapeRange { }

/// <summary>
/// Declares only ppSelectionText, which has the interop's value. The PowerPoint interop enum also
/// names the none, slides and shapes selection kinds.
/// </summary>
public enum PpSelectionType
{
    ppSelectionText = 3,
}

public enum PpPasteDataType
{
    ppPasteDefault = 0,
    ppPasteBitmap = 1,
    ppPasteText = 7,
    ppPasteHTML = 8,
    ppPasteRTF = 9,
}
