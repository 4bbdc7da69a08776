using System;
using System.Threading;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;
using Microsoft.Office.Interop.Word;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WordSelection = Microsoft.Office.Interop.Word.Selection;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WdPasteDataType = Microsoft.Office.Interop.Word.WdPasteDataType;
using WdRecoveryType = Microsoft.Office.Interop.Word.WdRecoveryType;

namespace TypinatorExpansion.OfficeAutomation
{
    /// <summary>
    /// Automation when Word is the active Office product (non-Outlook).
    /// <see cref="GenericOfficeAutomation.GetSelection"/> returns Word's <c>Selection</c>
    /// via the <c>Word.Application</c> ProgId, so
    /// <see cref="GenericOfficeAutomation.SendBackspace"/>,
    /// <see cref="GenericOfficeAutomation.SendTextToActiveDocument"/>,
    /// <see cref="GenericOfficeAutomation.SendLeftToActiveDocument"/>,
    /// <see cref="GenericOfficeAutomation.SendRightToActiveDocument"/> and
    /// <see cref="GenericOfficeAutomation.SendLineJumpsToActiveDocument"/>
    /// are used unchanged.
    ///
    /// The image path pastes the clipboard bitmap via <see cref="PasteAsPictureRobust"/>.
    /// </summary>
    public class WordOfficeAutomation : GenericOfficeAutomation
    {
        /// <summary>
        /// Single shared instance used by the static helpers at the bottom of this class.
        /// </summary>
        public static WordOfficeAutomation Instance = new WordOfficeAutomation();
        private static Log log = new Log();

        private const string Progid = "Word.Application";
        private static readonly Guid WordClsid = ClsidFromProgId(Progid);
        private static readonly Type? WordAppType = TypeFromProgId(Progid);

        /// <summary>
        /// the GUID of Word.Application
        /// </summary>
        protected override Guid AppClsid => WordClsid;
        /// <summary>
        /// the system type if Word.Application
        /// </summary>
        protected override Type? AppType => WordAppType;

        /// <summary>
        /// deletes backward the given count via direct access to the selection range
        /// </summary>
        protected override bool DeleteByRange(int count)
        {
            // Up to three attempts, pausing 25 ms between them, only for COM errors that
            // IsIgnorableComException accepts.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                WordApplication? app = null;
                WordSelection? sel = null;
                WordRange? rng = null;
                try
                {
                    ClearInputSyncState();
                    app = (WordApplication?)GetActiveOfficeApplication(AppClsid);
                    sel = app?.Selection;
                    if (sel == null) return false;

                    int end = sel.End;
                    // Word positions start at 0, so end 0 means the caret is at the very start.
                    if (end <= 0) return false;

                    // Clamped at zero; for example, end 2 and count 4 deletes the 2 characters
                    // that exist.
                    int start = Math.Max(0, end - count);
                    if (end - start <= 0) return false;

                    // A copy of the selection range is widened, which leaves the visible selection
                    // as it is until the delete.
                    rng = sel.Range;
                    rng.SetRange(start, end);
                    rng.Delete(Type.Missing, Type.Missing);
                    return true;
                }
                catch (Exception ex) when (IsIgnorableComException(ex))
                {
                    if (attempt < 3) Thread.Sleep(25);
                    continue;
                }
                catch (Exception e)
                {
                    log.Warn("Word range deletion failed (HRESULT={}): {}", e.HResult, e.Message);
                    return false;
                }
                finally
                {
                    ReleaseCom(rng);
                    ReleaseCom(sel);
                    ReleaseCom(app);
                }
            }
            return false;
        }

        /// <summary>
        /// Image paste in Word: pastes the clipboard bitmap into the selection using
        /// Selection.PasteSpecial with wdPasteBitmap. Falls back to the base implementation
        /// when Word is not available or the paste fails.
        /// </summary>
        protected override bool PasteAsPictureRobust()
        {
            WordApplication? app = null;
            WordSelection? sel = null;
            try
            {
                app = (WordApplication?)GetActiveOfficeApplication(AppClsid);
                // With no running Word instance, the method falls through to the base
                // implementation.
                if (app != null)
                {
                    sel = app.Selection;
                    sel.PasteSpecial(Type.Missing, false, Type.Missing, false, WdPasteDataType.wdPasteBitmap);
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Warn("Error pasting to Word as picture: {}", e.Message, e);
            }
            finally
            {
                ReleaseCom(sel);
                ReleaseCom(app);
            }

            // Reached both when Word was unavailable and after a failed paste.
            return base.PasteAsPictureRobust();
        }

        /// <summary>
        /// Paste implementation that afterwards appends trailing paragraphs for expansions 
        /// supporting that.
        /// </summary>
        protected override bool DoPaste(bool isBitmap)
        {
            // Trailing paragraphs are appended only after a successful base paste.
            if (!base.DoPaste(isBitmap)) return false;

            try
            {
                AppendTrailingParagraphsIfNeeded();
            }
            catch (Exception e)
            {
                log.Warn("Could not append trailing paragraphs in Word: {}", e.Message, e);
            }

            // Still true when appending paragraphs failed, because the pasted content is already
            // in the document.
            return true;
        }

        /// <summary>
        /// Types one paragraph mark per trailing paragraph of the active expansion at the current
        /// selection; does nothing for a count of zero or when Word is unavailable.
        /// </summary>
        private void AppendTrailingParagraphsIfNeeded()
        {
            int trailingParagraphs = TrailingParagraphsOfActiveExpansion();
            if (trailingParagraphs == 0) return;

            WordApplication? app = null;
            WordSelection? sel = null;
            try
            {
                app = (WordApplication?)GetActiveOfficeApplication(AppClsid);
                sel = app?.Selection;
                if (sel == null) return;

                for (int i = 0; i < trailingParagraphs; i++)
                {
                    sel.TypeParagraph();
                }
            }
            finally
            {
                ReleaseCom(sel);
                ReleaseCom(app);
            }
        }

        /// <summary>
        /// Both the Word process check and focus in the editing surface are needed before any Word
        /// automation is used.
        /// </summary>
        private static bool UseWordAutomation() =>
            ExpansionSettings.IsWinword && IsFocusInWordEditingSurface();

        /// <summary>
        /// Sends "count" left/backspace keystrokes using the Word automation.
        /// </summary>
        public static bool SendDelete(int count) => UseWordAutomation() && Instance.SendBackspace(count);

        /// <summary>
        /// Inserts plain "text" at the caret of Word using the Word automation.
        /// </summary>
        public static bool SendText(string text) => UseWordAutomation() && Instance.SendTextToActiveDocument(text);

        /// <summary>
        /// Like <see cref="PasteToActiveDocument"/>, but only attempted when
        /// <see cref="ExpansionSettings.IsWinword"/> is <c>true</c>.
        /// </summary>
        public static bool Paste(bool isBitmap) => UseWordAutomation() && Instance.PasteToActiveDocument(isBitmap);

        /// <summary>
        /// Sends "count" cursor-left keystrokes using the Word automation.
        /// </summary>
        public static bool SendLeft(int count) => UseWordAutomation() && Instance.SendLeftToActiveDocument(count);

        /// <summary>
        /// Sends "count" cursor-right keystrokes using the Word automation.
        /// </summary>
        public static bool SendRight(int count) => UseWordAutomation() && Instance.SendRightToActiveDocument(count);

        /// <summary>
        /// Sends "count" line jump keystrokes using the Word automation.
        /// </summary>
        public static bool SendLineJumps(int count) => UseWordAutomation() && Instance.SendLineJumpsToActiveDocument(count);
    }
}
