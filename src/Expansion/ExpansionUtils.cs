/*
 * Turns stored rule expansions into image bytes, WinRT streams, WPF image sources or display text.
 * ExpansionAsText picks a text form from the rule's encoding and MIME type.
 * ExpandToImageSource(TypinatorRule) base64-decodes the rule and passes a stream to the stream
 * overload, which sniffs the real image format with System.Drawing before choosing a WPF decoder.
 * Most failures are logged and become null, an empty string or an empty BitmapImage, while
 * ExpandBase64 lets a FormatException reach its caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using TypinatorExpansion.Logging;
using TypinatorWrapper.Shared.Model;
using Windows.Storage.Streams;

namespace TypinatorExpansion.Expansion;

public static class ExpansionUtils
{
    public static RandomAccessStreamReference? ConvertToRandomAccessImageStream(byte[] memoryBytes)
    {
        try
        {
            IRandomAccessStream ms = new InMemoryRandomAccessStream();
            using (DataWriter dw = new DataWriter(ms.GetOutputStreamAt(0)))
            {
                dw.WriteBytes(memoryBytes);
                // StoreAsync moves the writer's buffered bytes into the stream, and Wait makes the
                // method synchronous; without it the returned stream would be empty.
                dw.StoreAsync().AsTask().Wait();
                dw.FlushAsync().AsTask().Wait();
                return RandomAccessStreamReference.CreateFromStream(ms);
            }
        }
        catch (Exception e)
        {
            // Any failure here leads to the null return below.
            log.Warn("Could not convert image to stream", e);
        }
        return null;
    }

    public static byte[]? ExpandToImageBytes(object? expanded, string mimeType)
    {
        if (expanded is null) return null;
        try
        {
            // A byte array is returned as the same array, a string is base64-decoded, and any
            // other object type gives an empty array rather than null.
            byte[] bytes = Array.Empty<byte>();
            if (expanded is byte[] binary)
            {
                bytes = binary;
            }
            else
            {
                // Invalid base64 throws FormatException, caught below so the method returns null.
                if (expanded is string base64)
                    bytes = Convert.FromBase64String(base64);
            }
            return bytes;
        }
        catch (Exception e)
        {
            log.Warn("Could not convert expansion into image", e);
        }
        return null;
    }

    public static string ExpansionAsText(TypinatorRule rule)
    {
        // A null Expansion does not stop here, because null?.Length == 0 is false; it falls
        // through and ends as string.Empty.
        if (rule.Expansion?.Length == 0) return string.Empty;
        byte[]? bytes;
        try
        {
            // Three cases: base64 is decoded to text; binary with a non-text MIME type becomes a
            // size label, e.g. "QUJD" gives "bytes[3]"; other binary is decoded to text only when
            // longer than 100 characters. Anything else, or undecodable data, returns the stored
            // string.
            if (rule.ExpansionEncoding == "base64")
            {
                return ExpandBase64(rule.Expansion) ?? string.Empty;
            }
            else if (rule.ExpansionEncoding == "binary" && rule.ExpansionType != null &&
                     !rule.ExpansionType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                if (rule.Expansion != null && TryDecodeBase64(rule.Expansion, out bytes))
                    return $@"bytes[{bytes.Length}]";
            }
            else
            {
                if (rule.ExpansionEncoding == "binary"
                    && rule.Expansion?.Length > 100
                    && TryDecodeBase64(rule.Expansion, out bytes))
                    return Encoding.Default.GetString(bytes);
            }
        }
        catch (FormatException)
        {
            // swallow parsing errors
        }
        catch (Exception e)
        {
            log.Warn(e.Message);
        }
        // Also reached after a FormatException from the base64 branch, so bad base64 text is shown
        // as stored.
        return rule.Expansion ?? string.Empty;
    }

    public static System.Windows.Media.ImageSource ExpandToImageSource(TypinatorRule rule)
    {
        byte[] bytes = Array.Empty<byte>();
        try
        {
            // The rule holds the image as base64 (encoding base64 or binary); ExpansionAsText would
            // give a size label or decoded text instead.
            bytes = Convert.FromBase64String(rule.Expansion ?? string.Empty);
            if (bytes.Length > 0)
            {
                using MemoryStream stream = new MemoryStream(bytes);
                stream.Position = 0;
                // The stream is disposed on return, which works because every decoder path in the
                // overload loads pixels with BitmapCacheOption.OnLoad.
                return ExpandToImageSource(stream, rule.ExpansionType!);
            }
            log.Warn("Found empty expansion bytes for rule {}", rule.Id);
        }
        catch (NotSupportedException)
        {
            // If expansion is a multiply-encoded image, decode it again
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // Each pass treats the previous result as UTF-8 base64 text and decodes one
                    // more layer, up to 10 layers. A FileFormatException or other error moves on
                    // to decode the already-decoded bytes again, while a FormatException ends with
                    // an empty image.
                    bytes = Convert.FromBase64String(Utf8.GetString(bytes));
                    using MemoryStream stream = new MemoryStream(bytes);
                    stream.Position = 0;
                    return ExpandToImageSource(stream, rule.ExpansionType!);
                }
                catch (FileFormatException) { }
                catch (FormatException fe)
                {
                    log.Warn("Not a valid base64 string in #{}", i, fe);
                    return new System.Windows.Media.Imaging.BitmapImage();
                }
                catch (Exception e)
                {
                    log.Warn("Could not convert base64-encoded expansion (len={}) of rule {} for abbreviation {} into image type {} #{}", bytes.Length, rule.Id, rule.Abbreviation, rule.ExpansionType!, i, e);
                }
            }
        }
        catch (FileFormatException ffe)
        {
            log.Warn("Could not convert expansion (len={}) of rule {} for abbreviation {} into image", bytes.Length, rule.Id, rule.Abbreviation, ffe);
        }
        catch (Exception e)
        {
            log.Warn("Could not convert expansion of rule {} for abbreviation {} into image", rule.Id, rule.Abbreviation, e);
        }
        // Reached for empty bytes or after a logged failure; callers get an empty image instead of
        // an exception.
        return new System.Windows.Media.Imaging.BitmapImage();
    }

    internal static System.Windows.Media.ImageSource ExpandToImageSource(MemoryStream memoryStream, string mimeType)
    {
        try
        {
            // The detected format overrides the declared type, e.g. PNG bytes declared as
            // "image/jpeg" go to the PNG decoder. If System.Drawing cannot read the data, the
            // declared type is kept.
            using (Image img = Image.FromStream(memoryStream))
            {
                if (Equals(img.RawFormat, System.Drawing.Imaging.ImageFormat.Bmp)) mimeType = "image/bmp";
                if (Equals(img.RawFormat, System.Drawing.Imaging.ImageFormat.Gif)) mimeType = "image/gif";
                if (Equals(img.RawFormat, System.Drawing.Imaging.ImageFormat.Jpeg)) mimeType = "image/jpeg";
                if (Equals(img.RawFormat, System.Drawing.Imaging.ImageFormat.Png)) mimeType = "image/png";
                if (Equals(img.RawFormat, System.Drawing.Imaging.ImageFormat.Tiff)) mimeType = "image/tiff";
                if (Equals(img.RawFormat, System.Drawing.Imaging.ImageFormat.Wmf)) mimeType = "image/wmf";
            }
        }
        catch (Exception) { }
        // Image.FromStream has read from the stream, so it must be rewound or the WPF decoder
        // would start mid-data.
        memoryStream.Position = 0;
        switch (mimeType)
        {
            case "image/bmp":
                System.Windows.Media.Imaging.BitmapImage bmpImage = new System.Windows.Media.Imaging.BitmapImage();
                bmpImage.BeginInit();
                // OnLoad decodes everything during EndInit, so the caller may dispose the stream
                // afterwards.
                bmpImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmpImage.StreamSource = memoryStream;
                bmpImage.EndInit();
                return bmpImage;
            case "image/png":
                System.Windows.Media.Imaging.PngBitmapDecoder pngDecoder = new System.Windows.Media.Imaging.PngBitmapDecoder(memoryStream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // Only the first frame is returned for multi-frame data.
                return pngDecoder.Frames[0];
            case "image/jpg":
            case "image/jpeg":
                System.Windows.Media.Imaging.JpegBitmapDecoder jpgDecoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(memoryStream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                return jpgDecoder.Frames[0];
            default:
                // BitmapDecoder.Create picks the codec from the stream content and handles GIF,
                // TIFF and others. It throws NotSupportedException for unknown data, which starts
                // the multi-decode loop in the caller.
                System.Windows.Media.Imaging.BitmapDecoder genericDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(memoryStream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                return genericDecoder.Frames[0];
        }
    }

    public static string? ExpandBase64(string? expansion)
    {
        if (expansion == null) return null;
        // Invalid base64 throws FormatException here, with no catch in this method.
        byte[] data = Convert.FromBase64String(expansion);
        return Encoding.Default.GetString(data);
    }

    /// <summary>Decodes base64 into a buffer sized for the input. Returns false and an empty bytes array on failure.</summary>
    private static bool TryDecodeBase64(string input, out byte[] bytes)
    {
        // Four base64 characters hold at most three bytes, plus three bytes of slack; e.g. "QUJD"
        // (4 chars) gets a 6-byte buffer and writes 3.
        int buffLength = (input.Length >> 2) * 3 + 3; // integer division will round to floor
        byte[] buffer = new byte[buffLength];
        if (Convert.TryFromBase64String(input, buffer, out int bytesWritten))
        {
            // The result is trimmed to the bytes actually written, so the extra slack never
            // reaches callers.
            bytes = buffer.AsSpan(0, bytesWritten).ToArray();
            return true;
        }
        bytes = [];
        return false;
    }


    /// <summary>
    /// A null text gives an empty array, never null.
    /// </summary>
    public static byte[] ToByteArray(string? expansionText) => expansionText != null ? Encoding.UTF8.GetBytes(expansionText) : [];

    private static readonly UTF8Encoding Utf8 = new UTF8Encoding();

    private static Log log = new Log();

}
