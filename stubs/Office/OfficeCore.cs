// Stands in for the Microsoft.Office.Core (Office shared) interop assembly (Office is a host program; none runs here).
namespace Microsoft.Office.Core;

public interface CommandBars
{
    void ExecuteMso(string idMso);
}

public enum MsoTriState
{
    msoFalse = 0,
}
