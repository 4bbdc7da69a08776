using System;
using System.Runtime.InteropServices;
using System.Threading;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

namespace TypinatorExpansion.OfficeAutomation
{
    /// <summary>
    /// Automation when Microsoft Powerpoint is active.
    /// <b>Does not work well</b>, but occasionally there is good compatibility.
    /// </summary>
    public class PowerpointOfficeAutomation : GenericOfficeAutomation
    {
        /// <summary>
        /// Single shared instance used by the static helpers at the bottom of this class.
        /// </summary>
        public static PowerpointOfficeAutomation Instance = new PowerpointOfficeAutomation();
        private static Log log = new Log();

        private const string Progid = "PowerPoint.Application";
        private static readonly Guid PowerpointClsid = ClsidFromProgId(Progid);
        private static readonly Type? PowerpointAppType = TypeFromProgId(Progid);

        /// <summary>
        /// Member names for the late-bound InvokeMember calls in GetSelection.
        /// </summary>
        private const string Activepresentation = "ActivePresentation";
        private const string Windows = "Windows";
        private const string Item = "Item";

        /// <summary>
        /// the GUID of PowerPoint.Application
        /// </summary>
        protected override Guid AppClsid => PowerpointClsid;
        /// <summary>
        /// the system type of PowerPoint.Application
        /// </summary>
        protected override Type? AppType => PowerpointAppType;

        /// <summary>
        /// Gets the selection object of Powerpoint (or null, if not acquirable).
        /// </summary>
        protected override object? GetSelection()
        {
            object? app = null;
            object? activePresentation = null;
            object? windows = null;
            object? firstWindow = null;

            try
            {
                app = GetActiveOfficeApplication(AppClsid);
                if (app == null) return null;

                // Late binding through reflection; a null AppType makes this null, so the method
                // returns null.
                activePresentation = AppType?.InvokeMember(
                    Activepresentation,
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    app,
                    null
                );
                if (activePresentation == null) return null;

                windows = activePresentation.GetType().InvokeMember(
                    PowerpointOfficeAutomation.Windows,
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    activePresentation,
                    null
                );
                if (windows == null) return null;

                // Window collections are indexed from 1, so Item(1) is the first window of the
                // active presentation.
                firstWindow = windows.GetType().InvokeMember(
                    Item,
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    windows,
                    new object[] { 1 }
                );
                if (firstWindow == null) return null;

                // The selection itself is returned unreleased and becomes the caller's to release;
                // the intermediate objects are released below.
                return firstWindow.GetType().InvokeMember(
                    Selection,
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    firstWindow,
                    null
                );
            }
            finally
            {
                ReleaseCom(firstWindow);
                ReleaseCom(windows);
                ReleaseCom(activePresentation);
                ReleaseCom(app);
            }
        }

        /// <summary>
        /// Deletes 'count' chars to the left of the caret via the active text range.
        /// </summary>
        protected override bool DoSendBackspace(int count)
        {
            // A zero or negative count is treated as nothing to do and counts as success.
            if (count <= 0) return true;
            return DeleteByRange(count);
        }

        /// <summary>
        /// Powerpoint doesn't allow sending keys directly. Not implemented.
        /// </summary>
        public override bool SendTextToActiveDocument(string text) => false;

        /// <summary>
        /// Not supported: Powerpoint doesn't allow sending keys directly.
        /// </summary>
        public override bool SendLeftToActiveDocument(int count) => false;

        /// <summary>
        /// Not supported: Powerpoint doesn't allow sending keys directly.
        /// </summary>
        public override bool SendRightToActiveDocument(int count) => false;

        /// <summary>
        /// Not supported: Powerpoint doesn't allow sending keys directly.
        /// </summary>
        public override bool SendLineJumpsToActiveDocument(int count) => false;

        /// <summary>
        /// Deletes backward for the given count via the active text range.
        /// Assumes ASCII character.
        /// </summary>
        protected override bool DeleteByRange(int count)
        {
            // Up to three attempts, pausing 25 ms between them, but only for COM errors that
            // IsIgnorableComException accepts; any other error ends at once.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                Application? app = null;
                DocumentWindow? window = null;
                Selection? sel = null;
                TextRange? range = null;
                TextFrame? textFrame = null;
                TextRange? frameRange = null;
                TextRange? target = null;
                try
                {
                    // Cleared on every attempt, before any COM access.
                    ClearInputSyncState();
                    app = (Application?)GetActiveOfficeApplication(AppClsid);
                    if (app == null) return false;

                    window = app.ActiveWindow;
                    sel = window?.Selection;
                    // Only text selections have a caret inside text; shape or slide selections are
                    // not handled here.
                    if (sel == null || sel.Type != PpSelectionType.ppSelectionText) return false;

                    range = sel.TextRange;
                    if (range == null) return false;

                    int start = range.Start;
                    // Text positions here start at 1, so a start of 1 means the caret is before
                    // the first character.
                    if (start <= 1) return false;

                    // Clamped at 1; for example, start 4 and count 5 gives newStart 1 and length
                    // 3.
                    int newStart = Math.Max(1, start - count);
                    int length = start - newStart;
                    if (length <= 0) return false;

                    // The range is re-read from the whole text frame so that Characters is applied
                    // to frame positions, not positions relative to the selection.
                    textFrame = (TextFrame)range.Parent;
                    frameRange = textFrame.TextRange;
                    target = frameRange.Characters(newStart, length);
                    target.Delete();

                    return true;
                }
                catch (Exception ex) when (IsIgnorableComException(ex))
                {
                    // The last failed attempt does not sleep; the loop ends and false is returned.
                    if (attempt < 3) Thread.Sleep(25);
                    continue;
                }
                catch (Exception e)
                {
                    log.Warn("PowerPoint backspace failed (HRESULT={}): {}", e.HResult, e.Message);
                    return false;
                }
                finally
                {
                    ReleaseCom(target);
                    ReleaseCom(frameRange);
                    ReleaseCom(textFrame);
                    ReleaseCom(range);
                    ReleaseCom(sel);
                    ReleaseCom(window);
                    ReleaseCom(app);
                }
            }

            return false;
        }

        /// <summary>
        /// Maps the active expansion's format to the paste data type used by the methods below,
        /// <see cref="PpPasteDataType.ppPasteBitmap"/> when the clipboard holds a bitmap.
        /// </summary>
        /// <returns> the PowerPoint paste data type to use.</returns>
        private PpPasteDataType GetPasteDataType(bool isBitmap)
        {
            // A bitmap takes precedence over the expansion's own format.
            if (isBitmap) return PpPasteDataType.ppPasteBitmap;
            if (ExpansionHandler.ActiveExpansion != null && ExpansionHandler.ActiveExpansion.IsHtmlExpansion)
                return PpPasteDataType.ppPasteHTML;
            if (ExpansionHandler.ActiveExpansion != null && ExpansionHandler.ActiveExpansion.IsRtfExpansion)
                return PpPasteDataType.ppPasteRTF;
            // Plain text is also used when there is no active expansion.
            return PpPasteDataType.ppPasteText;
        }

        /// <summary>
        /// Pastes the clipboard into the current text range of a text selection
        /// (in place if something is selected). Falls back between individual paste-formats, and as
        /// a last resort to a default paste.
        /// </summary>
        /// <returns> <c>true</c> if some probably working inline paste was performed, 
        /// false if this method didn't work and further fallbacks have to be tried.</returns>
        private static bool PasteAtCursorPosition(Selection sel, PpPasteDataType type)
        {
            // Callers must pass a text selection; any other kind returns false with nothing
            // pasted.
            if (sel.Type != PpSelectionType.ppSelectionText) return false;

            TextRange? selectionRange = null;
            TextFrame? textFrame = null;
            TextRange? frameRange = null;
            TextRange? target = null;
            TextRange? paste = null;
            bool targetIsSelectionRange = false;
            try
            {
                try
                {
                    selectionRange = sel.TextRange;
                    // A non-empty selection is pasted over, replacing the selected text.
                    if (selectionRange!.Length > 0)
                    {
                        target = selectionRange;
                        // Target is then the same object as selectionRange, so the finally block
                        // must release it only once.
                        targetIsSelectionRange = true;
                    }
                    else
                    {
                        // An empty range at the caret, so the paste inserts without replacing
                        // anything. Start is a frame position, so Characters is applied to the
                        // whole text frame, as in DeleteByRange.
                        textFrame = (TextFrame)selectionRange.Parent;
                        frameRange = textFrame.TextRange;
                        target = frameRange.Characters(selectionRange.Start, 0);
                    }

                    if (target == null) return false;
                    // A null result counts as a failure and moves on to the next method, like an
                    // exception does.
                    paste = target.PasteSpecial(type, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse);
                    if (paste != null) return true;
                }
                catch (Exception)
                {
                    // retry without dataType
                }

                // retry without specific pasting format
                try
                {
                    if (target == null) return false;
                    paste = target.PasteSpecial(PpPasteDataType.ppPasteDefault, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse);
                    if (paste != null) return true;
                }
                catch (Exception)
                {
                    // fall through to plain paste
                }

                // out of options so do a simple paste
                try
                {
                    if (target == null) return false;
                    paste = target.Paste();
                    if (paste != null) return true;
                }
                catch (Exception e)
                {
                    log.Warn("PasteAtCursorPosition failed with every method (last: Paste): {}", e.Message);
                }

                return false;
            }
            finally
            {
                ReleaseCom(paste);
                // Skipped when target is selectionRange, which is released on the next line.
                if (!targetIsSelectionRange) ReleaseCom(target);
                ReleaseCom(frameRange);
                ReleaseCom(textFrame);
                ReleaseCom(selectionRange);
            }
        }

        /// <summary>
        /// Powerpoint doesn't allow sending keys directly, so pastes directly
        /// with instance methods; handles both edit modes of Powerpoint.
        /// </summary>
        private bool PasteAtCursor(bool isBitmap)
        {
            Application? app = null;
            DocumentWindow? window = null;
            Selection? sel = null;
            View? view = null;
            Slide? currSlide = null;
            Shapes? shapes = null;
            ShapeRange? pasteShapes = null;
            CommandBars? commandBars = null;
            try
            {
                app = (Application?)GetActiveOfficeApplication(AppClsid);
                if (app == null) return false;

                window = app.ActiveWindow;
                sel = window?.Selection;
                if (sel != null)
                {
                    PpPasteDataType dataType = GetPasteDataType(isBitmap);
                    // Bitmaps always take the slide-shape path, even with a text caret.
                    if (!isBitmap && sel.Type == PpSelectionType.ppSelectionText)
                    {
                        if (PasteAtCursorPosition(sel, dataType)) return true;
                        // A failed text paste does not fall through to the shape or ExecuteMso
                        // paths; the base DoPaste is tried by the caller.
                        return false;
                    }
                    else
                    {
                        try
                        {
                            view = window!.View;
                            // Throws when the view has no single slide; the catch then moves on to
                            // the ExecuteMso fallback.
                            currSlide = (Slide?)view.Slide;
                            shapes = currSlide!.Shapes;
                            pasteShapes = shapes.PasteSpecial(dataType, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse);
                            return true;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Error on powerpoint shape paste: " + e.Message);
                        }
                    }
                }

                // last fallback in any case
                try
                {
                    commandBars = app.CommandBars;
                    // Runs the ribbon Paste command; reached when there is no selection or the
                    // shape paste threw.
                    commandBars.ExecuteMso(MPaste);
                    return true;
                }
                catch (Exception e)
                {
                    log.Warn("Error on powerpoint mso paste: " + e.Message);
                }

                return false;
            }
            finally
            {
                ReleaseCom(commandBars);
                ReleaseCom(pasteShapes);
                ReleaseCom(shapes);
                ReleaseCom(currSlide);
                ReleaseCom(view);
                ReleaseCom(sel);
                ReleaseCom(window);
                ReleaseCom(app);
            }
        }

        /// <summary>
        /// Paste implementation that handles multi-executions (paste as picture check and global fallback paste).
        /// </summary>
        protected override bool DoPaste(bool isBitmap)
        {
            // The base paste runs only when every path in PasteAtCursor has failed.
            if (PasteAtCursor(isBitmap)) return true;

            return base.DoPaste(isBitmap);
        }

        /// <summary>
        /// Unlike the Outlook helpers, every static entry point here also requires focus in the
        /// PowerPoint editing surface.
        /// </summary>
        private static bool UsePowerpointAutomation() =>
            ExpansionSettings.IsPowerpoint && IsFocusInPowerPointEditingSurface();

        /// <summary>
        /// Sends "count" left/backspace keystrokes using the Powerpoint automation.
        /// </summary>
        public static bool SendDelete(int count) => UsePowerpointAutomation() && Instance.SendBackspace(count);

        /// <summary>
        /// Inserts plain "text" at the caret of Powerpoint using the Powerpoint automation.
        /// </summary>
        public static bool SendText(string text) => UsePowerpointAutomation() && Instance.SendTextToActiveDocument(text);

        /// <summary>
        /// Like <see cref="PasteToActiveDocument"/>, but only attempted when
        /// <see cref="ExpansionSettings.IsPowerpoint"/> is <c>true</c>.
        /// </summary>
        public static bool Paste(bool isBitmap) => UsePowerpointAutomation() && Instance.PasteToActiveDocument(isBitmap);

        /// <summary>
        /// Sends "count" cursor-left keystrokes using the Powerpoint automation.
        /// </summary>
        public static bool SendLeft(int count) => UsePowerpointAutomation() && Instance.SendLeftToActiveDocument(count);

        /// <summary>
        /// Sends "count" cursor-right keystrokes using the Powerpoint automation.
        /// </summary>
        public static bool SendRight(int count) => UsePowerpointAutomation() && Instance.SendRightToActiveDocument(count);

        /// <summary>
        /// Sends "count" line jump keystrokes using the Powerpoint automation.
        /// </summary>
        public static bool SendLineJumps(int count) => UsePowerpointAutomation() && Instance.SendLineJumpsToActiveDocument(count);
    }
}
