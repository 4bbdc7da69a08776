/*
 * Inserts image expansions into the current OneNote page by sending UpdatePageContent a page XML
 * fragment that carries the image bytes in Base64. OneNote exposes no Selection, so GetSelection
 * returns null and every inherited text, deletion and caret command fails here; only the paste
 * path is usable, and only for bitmaps. Paste first checks that OneNote is the active target, then
 * goes through the base dispatcher and retry loop, which calls the overridden DoPaste. DoPaste
 * reads the active expansion, converts it to bytes and writes it into the page whose ID comes from
 * Windows.CurrentWindow.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.OfficeAutomation
{
    public class OneNoteOfficeAutomation : GenericOfficeAutomation
    {
        private static Log log = new Log();
        public static OneNoteOfficeAutomation Instance = new OneNoteOfficeAutomation();

        // OneNote Application COM object, reached late-bound by its ProgID
        private const string Progid = "OneNote.Application";
        /// <summary>
        /// Resolved once at type initialisation. TypeFromProgId yields null when OneNote is not
        /// registered; the insert path does not depend on it because it calls members through the
        /// object's runtime type.
        /// </summary>
        private static readonly Guid OneNoteClsid = ClsidFromProgId(Progid);
        private static readonly Type OneNoteAppType = TypeFromProgId(Progid);

        // Schema 2013 namespace used for the inserted page fragment
        private const string OneNoteNamespace = "http://schemas.microsoft.com/office/onenote/2013/onenote";
        private const string MWindows = "Windows";
        private const string MCurrentWindow = "CurrentWindow";
        private const string MCurrentPageId = "CurrentPageId";
        private const string MUpdatePageContent = "UpdatePageContent";

        protected override Guid AppClsid => OneNoteClsid;
        protected override Type AppType => OneNoteAppType;


        // OneNote has no Selection object.
        protected override object GetSelection()
        {
            return null;
        }

        // Images only.
        public override bool PasteToActiveDocument(bool isBitmap)
        {
            // Text pastes are refused before any dispatching or retries happen.
            if (!isBitmap)
            {
                return false;
            }
            return base.PasteToActiveDocument(isBitmap);
        }

        /// <summary>
        /// One attempt inside the base retry loop. Transient COM errors return false quietly so the
        /// loop can retry; other errors are logged.
        /// </summary>
        protected override bool DoPaste(bool isBitmap)
        {
            if (!isBitmap)
            {
                return false;
            }

            try
            {
                return InsertActiveExpansionImage();
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception ex)
            {
                log.Warn($"OneNote image insert failed: {ex.Message}");
            }
            return false;
        }
        /// <summary>
        /// Only non-text expansions that convert to a non-empty byte array are inserted, and
        /// ExpansionType is passed on as the format hint.
        /// </summary>
        private bool InsertActiveExpansionImage()
        {
            TypinatorCoreExpansion expansion = ExpansionHandler.ActiveExpansion;
            if (expansion == null || expansion.IsTextExpansion)
            {
                return false;
            }

            byte[] imageBytes = ExpansionUtils.ExpandToImageBytes(expansion.ExpansionData, expansion.ExpansionType);
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return false;
            }

            return InsertImageIntoCurrentPage(imageBytes, expansion.ExpansionType);
        }

        //Insert the image
        private bool InsertImageIntoCurrentPage(byte[] imageBytes, string mimeType)
        {
            // Releases any pending sent message first, as the base paste does, before the
            // synchronous COM calls.
            ClearInputSyncState();
            object oneNoteApp = GetActiveOfficeApplication(AppClsid);
            if (oneNoteApp == null)
            {
                return false;
            }

            try
            {
                // A null or empty page ID means there is no current page, and the method returns
                // false before any XML is built.
                string pageId = GetCurrentPageId(oneNoteApp);
                if (string.IsNullOrEmpty(pageId))
                {
                    return false;
                }

                // Base64 output contains only letters, digits, +, / and =, so it can sit in the
                // XML text without escaping.
                string base64Image = Convert.ToBase64String(imageBytes);
                string imageFormat = GetOneNoteImageFormat(mimeType);
                string formatAttribute = imageFormat != null ? $" format=\"{imageFormat}\"" : string.Empty;

                // The fragment names the page by ID and holds one Outline with one image element.
                // The format attribute is left out when no hint was found.
                string pageChanges =
                    $"<one:Page xmlns:one=\"{OneNoteNamespace}\" ID=\"{pageId}\">" +
                    $"<one:Outline><one:OEChildren><one:OE><one:Image{formatAttribute}><one:Data>{base64Image}</one:Data></one:Image></one:OE></one:OEChildren></one:Outline>" +
                    $"</one:Page>";

                // Exceptions are not caught here; they propagate to DoPaste, which decides between
                // a quiet retry and a logged failure.
                oneNoteApp.GetType().InvokeMember(
                    MUpdatePageContent,
                    BindingFlags.InvokeMethod,
                    null,
                    oneNoteApp,
                    new object[] { pageChanges }
                );
                return true;
            }
            finally
            {
                ReleaseCom(oneNoteApp);
            }
        }

        // Current page ID via Windows.CurrentWindow.CurrentPageId
        private static string GetCurrentPageId(object app)
        {
            // Walks Windows.CurrentWindow.CurrentPageId, returning null at any missing link; a
            // non-string result also gives null through the as cast. Both intermediate COM objects
            // are released in finally, while the application stays with the caller.
            object windows = null;
            object currentWindow = null;
            try
            {
                windows = app.GetType().InvokeMember(MWindows, BindingFlags.GetProperty, null, app, null);
                if (windows == null)
                {
                    return null;
                }

                currentWindow = windows.GetType().InvokeMember(MCurrentWindow, BindingFlags.GetProperty, null, windows, null);
                if (currentWindow == null)
                {
                    return null;
                }

                return currentWindow.GetType().InvokeMember(MCurrentPageId, BindingFlags.GetProperty, null, currentWindow, null) as string;
            }
            finally
            {
                ReleaseCom(currentWindow);
                ReleaseCom(windows);
            }
        }

        // Format hints OneNote's Image element understands; null lets OneNote
        // determine the format from the bytes themselves.
        private static string GetOneNoteImageFormat(string mimeType)
        {
            // Matches substrings of the lowercased type in the order listed, and the first hit
            // wins: "image/jpeg" gives "jpg", "image/tiff" gives "tiff", and an unmatched type
            // such as "image/webp" gives null.
            if (string.IsNullOrEmpty(mimeType))
            {
                return null;
            }

            string type = mimeType.ToLowerInvariant();

            if (type.Contains("png")) return "png";
            if (type.Contains("jpg") || type.Contains("jpeg")) return "jpg";
            if (type.Contains("gif")) return "gif";
            if (type.Contains("bmp")) return "bmp";
            if (type.Contains("tif")) return "tiff";
            if (type.Contains("emf")) return "emf";
            if (type.Contains("wmf")) return "wmf";

            return null;
        }


        /// <summary>
        /// Returns false unless the settings report OneNote as the active application; otherwise
        /// hands off to the shared instance.
        /// </summary>
        public static bool Paste(bool isBitmap)
        {
            if (!ExpansionSettings.IsOneNote)
            {
                return false;
            }
            return Instance.PasteToActiveDocument(isBitmap);
        }
    }
}
