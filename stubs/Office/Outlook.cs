// Stands in for the Microsoft.Office.Interop.Outlook interop assembly (Outlook is a host program; none runs here).
namespace Microsoft.Office.Interop.Outlook;

public interface Application
{
    object ActiveWindow();
}

public interface Inspector
{
    object WordEditor { get; }
}

public interface Explorer
{
    object ActiveInlineResponseWordEditor { get; }
}
