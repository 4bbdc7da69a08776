// Stand-in for WinRT Windows.ApplicationModel.DataTransfer: holds the last data package in memory and shares its text with the Windows stand-in's clipboard.
using System.Runtime.InteropServices;
using System.Text;

namespace Windows.ApplicationModel.DataTransfer;

public enum DataPackageOperation
{
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
}

public static class StandardDataFormats
{
    public static string Text => "Text";
    public static string Bitmap => "Bitmap";
    public static string Html => "HTML Format";
    public static string Rtf => "Rich Text Format";
}

public sealed class ClipboardContentOptions
{
    public bool IsAllowedInHistory { get; set; } = true;
    public bool IsRoamable { get; set; } = true;
}

public sealed class DataPackagePropertySet
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public delegate void DataProviderHandler(DataProviderRequest request);

public sealed class DataProviderDeferral
{
    /// <summary>
    /// Does nothing here. In WinRT, completing the deferral tells the package that an asynchronous
    /// provider has finished. Render here reads the request's data as soon as the handler returns,
    /// so data set after that is not seen.
    /// </summary>
    public void Complete()
    {
    }
}

public sealed class DataProviderRequest
{
    internal DataProviderRequest(string formatId) => FormatId = formatId;

    public string FormatId { get; }
    internal object? Data { get; private set; }

    public void SetData(object value) => Data = value;

    public DataProviderDeferral GetDeferral() => new();
}

public sealed class DataPackage
{
    private readonly Dictionary<string, object> _data = new();
    private readonly Dictionary<string, DataProviderHandler> _providers = new();

    public DataPackageOperation RequestedOperation { get; set; } = DataPackageOperation.Copy;
    public DataPackagePropertySet Properties { get; } = new();

    public void SetData(string formatId, object value)
    {
        lock (_data)
        {
            _data[formatId] = value;
        }
    }

    public void SetText(string value) => SetData(StandardDataFormats.Text, value);

    public void SetDataProvider(string formatId, DataProviderHandler delayRenderer)
    {
        lock (_data)
        {
            _providers[formatId] = delayRenderer;
        }
    }

    internal bool HasFormat(string formatId)
    {
        lock (_data)
        {
            return _data.ContainsKey(formatId) || _providers.ContainsKey(formatId);
        }
    }

    // The format's data: set data, else rendered once by its provider.
    internal object? Render(string formatId)
    {
        DataProviderHandler? provider;
        lock (_data)
        {
            if (_data.TryGetValue(formatId, out object? value))
            {
                return value;
            }
            if (!_providers.TryGetValue(formatId, out provider))
            {
                return null;
            }
        }
        var request = new DataProviderRequest(formatId);
        provider(request);
        lock (_data)
        {
            _providers.Remove(formatId);
            if (request.Data != null)
            {
                _data[formatId] = request.Data;
            }
        }
        return request.Data;
    }

    internal void RenderAll()
    {
        string[] formats;
        lock (_data)
        {
            formats = _providers.Keys.ToArray();
        }
        foreach (string format in formats)
        {
            Render(format);
        }
    }
}

public static class Clipboard
{
    private static readonly object Lock = new();
    private static DataPackage? _content;

    public static event EventHandler<object>? ContentChanged;

    public static void SetContent(DataPackage content)
    {
        lock (Lock)
        {
            NativeClipboard.Publish(content);
            _content = content;
        }
        ContentChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Ignores the options and always returns true. WinRT applies the history and roaming settings
    /// and reports whether the content was set.
    /// </summary>
    public static bool SetContentWithOptions(DataPackage content, ClipboardContentOptions options)
    {
        SetContent(content);
        return true;
    }

    // Renders the delayed formats so the data stays after the package's owner is gone.
    public static void Flush()
    {
        lock (Lock)
        {
            _content?.RenderAll();
        }
    }

    // The package's text goes onto the Windows stand-in's clipboard as CF_UNICODETEXT, so Ctrl+V there inserts it. The stand-in has no
    // delayed rendering: a text provider is asked for its data here.
    private static class NativeClipboard
    {
        private const string Lib = "libwinstub.so";
        private const uint CfUnicodeText = 13;
        private const uint GmemMoveable = 0x0002;
        private const int ClipboardCantOpen = unchecked((int)0x800401D0);

        [DllImport(Lib)]
        private static extern bool OpenClipboard(IntPtr owner);

        [DllImport(Lib)]
        private static extern bool CloseClipboard();

        [DllImport(Lib)]
        private static extern bool EmptyClipboard();

        [DllImport(Lib)]
        private static extern IntPtr SetClipboardData(uint format, IntPtr hmem);

        [DllImport(Lib)]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [DllImport(Lib)]
        private static extern IntPtr GlobalLock(IntPtr hmem);

        [DllImport(Lib)]
        private static extern bool GlobalUnlock(IntPtr hmem);

        internal static void Publish(DataPackage content)
        {
            // Only the text format reaches the native clipboard here. WinRT offers every format of
            // the package there, including those with delayed providers.
            string? text = content.HasFormat(StandardDataFormats.Text) ? content.Render(StandardDataFormats.Text) as string : null;
            if (!OpenClipboard(IntPtr.Zero))
            {
                throw new COMException("The clipboard is held open by another window", ClipboardCantOpen);
            }
            try
            {
                EmptyClipboard();
                if (text != null)
                {
                    byte[] bytes = Encoding.Unicode.GetBytes(text + "\0");
                    IntPtr hmem = GlobalAlloc(GmemMoveable, (UIntPtr)bytes.Length);
                    Marshal.Copy(bytes, 0, GlobalLock(hmem), bytes.Length);
                    GlobalUnlock(hmem);
                    SetClipboardData(CfUnicodeText, hmem);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }
    }
}

public static class HtmlFormatHelper
{
    private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    private const string Prefix = "<html><body>\r\n<!--StartFragment-->";
    private const string Suffix = "<!--EndFragment-->\r\n</body></html>";

    // Wraps an HTML fragment in the CF_HTML header, whose offsets count UTF-8 bytes.
    public static string CreateHtmlFormat(string htmlFragment)
    {
        int headerLength = Encoding.UTF8.GetByteCount(string.Format(Header, 0, 0, 0, 0));
        int startFragment = headerLength + Encoding.UTF8.GetByteCount(Prefix);
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment);
        int endHtml = endFragment + Encoding.UTF8.GetByteCount(Suffix);
        return string.Format(Header, headerLength, endHtml, startFragment, endFragment) + Prefix + htmlFragment + Suffix;
    }
}
