using System.Diagnostics;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace TypinatorExpansion.ClipboardLib;

/// <summary>Data packages whose formats are rendered only when the target reads them; records that moment.</summary>
public static class LazyClipboardProvider
{
    private static readonly ManualResetEvent Consumed = new(false);
    private static volatile bool _isConsumed;
    private static long _consumedTimestamp;

    /// <summary>Signalled once the target has read the data; reset with IsConsumed = false.</summary>
    public static WaitHandle ConsumedWaitHandle => Consumed;

    public static bool IsConsumed
    {
        get => _isConsumed;
        set
        {
            if (value)
            {
                Interlocked.Exchange(ref _consumedTimestamp, Stopwatch.GetTimestamp());
                _isConsumed = true;
                Consumed.Set();
            }
            else
            {
                _isConsumed = false;
                Consumed.Reset();
            }
        }
    }

    /// <summary>Milliseconds since the target read the data; long.MaxValue when it has not.</summary>
    public static long MillisSinceConsumed => _isConsumed
        ? (Stopwatch.GetTimestamp() - Interlocked.Read(ref _consumedTimestamp)) * 1000 / Stopwatch.Frequency
        : long.MaxValue;

    /// <summary>The same formats as the direct package (HTML or RTF as the app supports, plus plain text), rendered on request.</summary>
    public static DataPackage CreateLazyDataPackage(string text, string mimeType)
    {
        DataPackage dataPackage = new() { RequestedOperation = DataPackageOperation.None, Properties = { Title = "Lazy Loaded Content", Description = "Content is rendered when it is pasted" } };
        if (CoreLibManager.IsHtml(mimeType) && ExpansionSettings.HtmlSupport)
        {
            Provide(dataPackage, StandardDataFormats.Html, () => HtmlFormatHelper.CreateHtmlFormat(text));
        }
        else if (CoreLibManager.IsHtml(mimeType) && ExpansionSettings.RtfSupport)
        {
            Provide(dataPackage, StandardDataFormats.Rtf, () => ExpansionHandler.ConvertHtmlToRtf(text));
        }
        else if (CoreLibManager.IsRichText(mimeType) && ExpansionSettings.RtfSupport)
        {
            Provide(dataPackage, StandardDataFormats.Rtf, () => text);
        }
        Provide(dataPackage, StandardDataFormats.Text, () => ClipboardLibHelper.ExtractPlainText(text, mimeType));
        return dataPackage;
    }

    public static DataPackage CreateLazyDataPackage(RandomAccessStreamReference image)
    {
        DataPackage dataPackage = new() { RequestedOperation = DataPackageOperation.None, Properties = { Title = "Lazy Loaded Content", Description = "Bitmap is rendered when it is pasted" } };
        Provide(dataPackage, StandardDataFormats.Bitmap, () => image);
        return dataPackage;
    }

    private static void Provide(DataPackage dataPackage, string formatId, Func<object> render)
    {
        dataPackage.SetDataProvider(formatId, request =>
        {
            DataProviderDeferral deferral = request.GetDeferral();
            try
            {
                object data = render();
                // An empty conversion sets no data (the format is still offered, but empty).
                if (data is not string s || s.Length > 0)
                {
                    request.SetData(data);
                }
                IsConsumed = true;
            }
            catch (Exception e)
            {
                ClipboardLibHelper.log.Warn("Could not render clipboard format {}", formatId, e);
            }
            finally
            {
                deferral.Complete();
            }
        });
    }
}
