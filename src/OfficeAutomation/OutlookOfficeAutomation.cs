using System;
using System.Runtime.InteropServices;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;
using OlInspector = Microsoft.Office.Interop.Outlook.Inspector;
using OlExplorer = Microsoft.Office.Interop.Outlook.Explorer;
using OlApplication = Microsoft.Office.Interop.Outlook.Application;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordSelection = Microsoft.Office.Interop.Word.Selection;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WdSelectionType = Microsoft.Office.Interop.Word.WdSelectionType;
using WdPasteDataType = Microsoft.Office.Interop.Word.WdPasteDataType;

namespace TypinatorExpansion.OfficeAutomation
{
    /// <summary>
    /// Automation when Outlook uses the built-in Word editor (inspector replying/composing email).
    /// Extends <see cref="GenericOfficeAutomation"/> and overrides the lot since
    /// Outlook doesn't support directly accessing a message's body range and
    /// thus operates on the whole Word editor window.
    /// </summary>
    public class OutlookOfficeAutomation: GenericOfficeAutomation
    {
        /// <summary>
        /// Single shared instance used by the static helpers at the bottom of this class; they all
        /// route through it.
        /// </summary>
        public static OutlookOfficeAutomation Instance = new OutlookOfficeAutomation();
        private static Log log = new Log();

        private const string Progid = "Outlook.Application";
        /// <summary>
        /// Resolved once at type load; the lookup depends on Outlook's registration, not on Outlook
        /// running.
        /// </summary>
        private static readonly Guid OutlookClsid = ClsidFromProgId(Progid);
        /// <summary>
        /// Null when the ProgId is not registered, which is why AppType is nullable.
        /// </summary>
        private static readonly Type? OutlookAppType = TypeFromProgId(Progid);

        /// <summary>
        /// the GUID of Outlook.Application
        /// </summary>
        protected override Guid AppClsid => OutlookClsid;
        /// <summary>
        /// the system type if Outlook.Application
        /// </summary>
        protected override Type? AppType => OutlookAppType;

        /// <summary>
        /// Gets the selection object of Outlook's Word editor or <b>null</b>.
        /// </summary>
        protected override object? GetSelection()
        {
            WordDocument? doc = null;
            WordApplication? app = null;

            try
            {
                // GetWordDoc already returns null when focus is outside the Word editing surface,
                // so no selection is handed out there.
                doc = GetWordDoc();
                if (doc == null) return null;

                // Each COM object obtained here is released in the finally block, including when
                // the method returns early.
                app = doc.Application;
                return app?.Selection;
            }
            finally
            {
                // Release order is the reverse of acquisition: the application before the document
                // it came from.
                ReleaseCom(app);
                ReleaseCom(doc);
            }
        }

        /// <summary>
        /// True while Outlook is the active application but the focus is not in its Word editing surface.
        /// </summary>
        public static bool ImageExpansionBlockedAtFocus() =>
            ExpansionSettings.IsOutlook && !IsFocusInWordEditingSurface();

        /// <summary>
        /// Inserts plain "text" at the current caret position of Outlook's Word editor.
        /// </summary>
        /// <returns> true if text was sent successfully, false otherwise.</returns>
        public bool SendTextToOutlook(string text)
        {
            WordDocument? doc = null;
            WordApplication? app = null;
            WordSelection? sel = null;

            try
            {
                doc = GetWordDoc();
                if (doc == null) return false;
                app = doc.Application;
                sel = app?.Selection;
                // A null selection throws here and is caught below, so the method reports false
                // instead of failing.
                sel!.TypeText(text);
                return true;
            }
            catch (Exception e)
            {
                log.Warn("SendTextToOutlook failed: {}", e.Message);
                return false;
            }
            finally
            {
                ReleaseCom(sel);
                ReleaseCom(app);
                ReleaseCom(doc);
            }
        }

        /// <summary>
        /// Performs a backspace-equivalent by deleting the last characters at the current selection
        /// using Word Application selection deletion. Falls back to base implementation on error.
        /// Returns false when the active editor cannot be driven by <see cref="GetWordDoc"/>.
        /// </summary>
        protected override bool DoSendBackspace(int count)
        {
            // All four references start null so the finally block can release whatever was
            // obtained before an early return or exception.
            WordDocument? doc = null;
            WordApplication? app = null;
            WordSelection? sel = null;
            WordRange? rng = null;
            try
            {
                doc = GetWordDoc();
                if (doc == null) return false;
                app = doc.Application;
                sel = app?.Selection;

                int end = sel!.End;
                // Nothing to delete when the caret is at the start of the document.
                if (end <= 0) return false;

                // Clamped at zero so a count larger than the text before the caret deletes only
                // what exists; for example, end 3 and count 5 gives start 0, which deletes 3
                // characters.
                int start = Math.Max(0, end - count);
                // Covers count zero or negative, where nothing is deleted and false is returned.
                if (end - start <= 0) return false;

                // Works on a copy of the selection's range so that widening it with SetRange does
                // not change the visible selection first.
                rng = sel.Range;
                rng.SetRange(start, end);
                rng.Delete(Type.Missing, Type.Missing);
                return true;
            }
            catch (Exception e)
            {
                log.Warn("SendBackspaceToOutlook failed: {}", e.Message);
            }
            finally
            {
                ReleaseCom(rng);
                ReleaseCom(sel);
                ReleaseCom(app);
                ReleaseCom(doc);
            }
            // Only reached after an exception; the early returns above give false without trying
            // the keystroke path.
            return base.DoSendBackspace(count); // fallback to the generic range delete and TypeBackspace
        }

        /// <summary>
        /// Plain paste (Selection.Paste) into Outlook's Word editor.
        /// </summary>
        protected override bool SendRegularPaste()
        {
            WordDocument? doc = null;
            WordApplication? app = null;
            WordSelection? sel = null;
            try
            {
                doc = GetWordDoc();
                if (doc == null) return false;
                app = doc.Application;
                sel = app?.Selection;
                sel!.Paste();
                return true;
            }
            catch (Exception e)
            {
                log.Warn("PasteToOutlook failed: {}", e.Message);
                return false;
            }
            finally
            {
                ReleaseCom(sel);
                ReleaseCom(app);
                ReleaseCom(doc);
            }
        }

        /// <summary>
        /// Acquires a <see cref="WordDocument"/> for use in automations.
        /// Returns null when the focus is not in a Word editing surface or the Word editor
        /// can't be obtained.
        /// </summary>
        protected Microsoft.Office.Interop.Word.Document? GetWordDoc()
        {
            // Checked before touching COM so that no Outlook objects are obtained while focus is
            // elsewhere.
            if (!IsFocusInWordEditingSurface())
                return null;

            OlApplication? app = null;
            Object? activeWindow = null;
            try
            {
                app = (OlApplication?)GetActiveOfficeApplication(AppClsid);
                if (app == null) return null;

                // The active window is either a compose or read window (Inspector) or the main
                // window (Explorer), where replies are edited inline.
                activeWindow = app.ActiveWindow();

                if (activeWindow is OlInspector insp)
                    return insp.WordEditor as WordDocument;

                if (activeWindow is OlExplorer expl)
                    return expl.ActiveInlineResponseWordEditor as WordDocument;

                return null;
            }
            finally
            {
                // Only the window and application are released; the document returned above stays
                // alive for the caller.
                ReleaseCom(activeWindow);
                ReleaseCom(app);
            }
        }


        /// <summary>
        /// Pastes from clipboard to Word using Selection.PasteSpecial, which accepts various paste formats.
        /// </summary>
        /// <param name="dataType"> controls paste format and thus formatting.</param>
        protected bool PasteSpecialToOutlook(WdPasteDataType? dataType = null)
        {
            WordDocument? doc = null;
            WordApplication? app = null;
            WordSelection? sel = null;
            try
            {
                doc = GetWordDoc();
                if (doc == null) return false;
                app = doc.Application;
                sel = app?.Selection;
                // Unlike the other paths, a missing selection is checked rather than left to
                // throw.
                if (sel == null) return false;

                // With a data type, Link and DisplayAsIcon are passed as false; without one, every
                // argument is left to Word's default.
                if (dataType.HasValue)
                    sel.PasteSpecial(Type.Missing, false, Type.Missing, false, dataType.Value, Type.Missing, Type.Missing);
                else
                    sel.PasteSpecial(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                return true;
            }
            catch (Exception)
            {
                // Failures are swallowed without logging so the caller can move on to the next
                // paste format.
                return false;
            }
            finally
            {
                ReleaseCom(sel);
                ReleaseCom(app);
                ReleaseCom(doc);
            }
        }

        /// <summary>
        /// Pastes from clipboard to Outlook using Selection.PasteSpecial WdPasteText format as plain text.
        /// </summary>
        public bool PasteAsText()
        {
            // Both checks run before any COM call, and the paste is skipped when focus has left
            // the Word editing surface.
            return UseOutlookAutomation() && PasteSpecialToOutlook(WdPasteDataType.wdPasteText);
        }

        /// <summary>
        /// Pastes HTML from clipboard to Outlook using Selection.PasteSpecial WdPasteHTML format.
        /// </summary>
        protected bool PasteAsHtml()
        {
            return UseOutlookAutomation() && PasteSpecialToOutlook(WdPasteDataType.wdPasteHTML);
        }

        /// <summary>
        /// Like paste as HTML, but with RTF format.
        /// </summary>
        protected bool PasteAsRtf()
        {
            return UseOutlookAutomation() && PasteSpecialToOutlook(WdPasteDataType.wdPasteRTF);
        }

        /// <summary>
        /// Pastes the clipboard bitmap into Outlook content using Selection.PasteSpecial wdPasteBitmap
        /// </summary>
        protected override bool PasteAsPicture()
        {
            return UseOutlookAutomation() && PasteSpecialToOutlook(WdPasteDataType.wdPasteBitmap);
        }

        /// <summary>
        /// With Outlook automation active this becomes a plain Selection.Paste; otherwise the base
        /// class handles it.
        /// </summary>
        protected override bool PasteKeepSourceFormatting()
        {
            if (UseOutlookAutomation())
                return SendRegularPaste();
            return base.PasteKeepSourceFormatting();
        }

        /// <summary>
        /// Dispatches a paste from the clipboard to Outlook's Word editor using the
        /// paste format appropriate for the current expansion (picture for bitmap, HTML/RTF/text
        /// when those formats are the expansion's, regular paste otherwise) and finishes with any
        /// trailing paragraphs. Returns <c>false</c> when nothing could be pasted.
        /// </summary>
        protected override bool DoPaste(bool isBitmap)
        {
            // Format selection below depends on the active expansion, so without one nothing is
            // pasted.
            if (ExpansionHandler.ActiveExpansion == null)
                return false;

            bool didPaste = false;
            try
            {
                // Use appropriate paste format depending on clipboard content
                if (isBitmap && PasteAsPicture())
                    return true;

                // Only the first matching format is tried; a failure there falls through to the
                // keep-formatting paste, not to the other formats.
                if (ExpansionHandler.ActiveExpansion.IsHtmlExpansion && PasteAsHtml())
                    didPaste = true;
                else if (ExpansionHandler.ActiveExpansion.IsRtfExpansion && PasteAsRtf())
                    didPaste = true;
                else if (ExpansionHandler.ActiveExpansion.IsTextExpansion && PasteAsText())
                    didPaste = true;

                if (!didPaste)
                {
                    if (PasteKeepSourceFormatting())
                        didPaste = true;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the paste calls end the method with false, and no paragraphs are
                // appended.
                log.Warn("Error pasting to Outlook: {}", e.Message);
                return false;
            }

            // Append trailing paragraph marks only once a paste has actually happened.
            if (didPaste)
            {
                try
                {
                    // Failure here is logged but does not change the result, since the expansion
                    // text is already in place.
                    AppendTrailingParagraphsIfNeeded();
                }
                catch (Exception e)
                {
                    log.Warn("Could not append trailing paragraphs in Word: {}", e.Message, e);
                }
            }

            return didPaste;
        }

        /// <summary>
        /// After pasting expansions containing trailing paragraphs, we need to also
        /// append them after pasting.
        /// </summary>
        private void AppendTrailingParagraphsIfNeeded()
        {
            // Zero means the expansion ends without paragraph breaks, so no COM objects are
            // touched.
            int trailingParagraphs = TrailingParagraphsOfActiveExpansion();
            if (trailingParagraphs == 0) return;

            WordDocument? doc = null;
            WordApplication? app = null;
            WordSelection? sel = null;
            try
            {
                doc = GetWordDoc();
                if (doc == null) return;

                app = doc.Application;
                sel = app?.Selection;
                if (sel == null) return;

                // One TypeParagraph per trailing paragraph; for example, a count of 2 inserts two
                // paragraph marks after the caret.
                for (int i = 0; i < trailingParagraphs; i++)
                    sel.TypeParagraph();
            }
            finally
            {
                ReleaseCom(sel);
                ReleaseCom(app);
                ReleaseCom(doc);
            }
        }

        /// <summary>
        /// Outlook automation is used only while Outlook is active and the focus is in its Word editing surface.
        /// </summary>
        private static bool UseOutlookAutomation() =>
            ExpansionSettings.IsOutlook && IsFocusInWordEditingSurface();

        /// <summary>
        /// Sends "count" left/backspace keystrokes using the Outlook automation team.
        /// </summary>
        public static bool SendDelete(int count) => ExpansionSettings.IsOutlook && Instance.SendBackspace(count);

        /// <summary>
        /// Inserts plain "text" at the caret of Outlook's Word inspector using the Outlook automation team.
        /// </summary>
        public static bool SendText(string text) => ExpansionSettings.IsOutlook && Instance.SendTextToActiveDocument(text);

        /// <summary>
        /// Like <see cref="PasteToActiveDocument"/>, but only attempted when
        /// <see cref="ExpansionSettings.IsOutlook"/> is <c>true</c>.
        /// </summary>
        public static bool Paste(bool isBitmap) => ExpansionSettings.IsOutlook && Instance.PasteToActiveDocument(isBitmap);

        /// <summary>
        /// Sends "count" cursor-left keystrokes using the Outlook automation team.
        /// </summary>
        public static bool SendLeft(int count) => ExpansionSettings.IsOutlook && Instance.SendLeftToActiveDocument(count);

        /// <summary>
        /// Sends "count" cursor-right keystrokes using the Outlook automation team.
        /// </summary>
        public static bool SendRight(int count) => ExpansionSettings.IsOutlook && Instance.SendRightToActiveDocument(count);

        /// <summary>
        /// Sends "count" line jump keystrokes using the Outlook automation team.
        /// </summary>
        public static bool SendLineJumps(int count) => ExpansionSettings.IsOutlook && Instance.SendLineJumpsToActiveDocument(count);
    }
}
