/*
 * Drives a running Office application through late-bound COM: it attaches to the instance the user
 * already has open, fetches its Selection object and invokes members on it by name to type text,
 * delete backwards, move the caret and paste. Subclasses supply the application's CLSID and type
 * through AppClsid and AppType; in this base class both are empty, so every Selection-based call
 * returns false. Backspace and paste go through InvokeOnAppThread, which can marshal them onto a
 * registered dispatcher with a bounded wait, while typing and caret moves run on the calling
 * thread after a hung-window check. Paste runs a chain of strategies inside a time-limited retry
 * loop. A backspace loop that fails partway records in shared static state how many characters it
 * had already removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.OfficeAutomation
{
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class GenericOfficeAutomation
    {
        private static Log log = new Log();
        /// <summary>
        /// Shared instance; the class keeps only static state and constants, so one object serves
        /// every caller.
        /// </summary>
        public static GenericOfficeAutomation Instance = new GenericOfficeAutomation();

        /// <summary>
        /// Member names handed to InvokeMember; late binding resolves them by name at run time, so
        /// a wrong name surfaces only as an exception during the call.
        /// </summary>
        protected const string Selection = "Selection";
        protected const string Options = "Options";
        protected const string MPasteFormatFromExternalSource = "PasteFormatFromExternalSource";
        protected const string MPaste = "Paste";
        protected const string MPasteSpecial = "PasteSpecial";
        protected const string Moveleft = "MoveLeft";
        protected const string Moveright = "MoveRight";
        protected const string Moveup = "MoveUp";
        protected const string Endkey = "EndKey";
        protected const string Delete = "Delete";
        protected const string Collapse = "Collapse";
        protected const string Typebackspace = "TypeBackspace";
        protected const string Typetext = "TypeText";

        // Classic Win32 edit-surface window class of the Word document body.
        protected const string WordEditorWindowClass = "_WwG";

        /// <summary>
        /// Wall-clock limit for DoPasteWithRetry: once more than 4000 ms have passed, no further
        /// attempt starts, even if attempts remain.
        /// </summary>
        private const int PasteRetryBudgetMs = 4000;
        /// <summary>
        /// How long InvokeOnDispatcher blocks the input thread waiting for the app thread before it
        /// tries to withdraw the work.
        /// </summary>
        private const int UiCallTimeoutMs = 15000;

        /// <summary>
        /// Class names of the focused window that count as the editable area; they are compared
        /// ordinally, so case must match exactly.
        /// </summary>
        private static readonly string[] WordEditorClasses = new string[] { WordEditorWindowClass };
        private static readonly string[] PowerPointEditorClasses = new string[] { "mdiClass", "paneClassDC" };

        /// <summary>
        /// Returns an HRESULT; a negative value means no registered running instance was found for
        /// the CLSID.
        /// </summary>
        [DllImport("oleaut32.dll", SetLastError = true)]
        protected static extern int GetActiveObject(
            ref Guid rclsid,
            IntPtr pvReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppunk
        );

        [DllImport("ole32.dll", SetLastError = true)]
        protected static extern int CLSIDFromProgID(
            [MarshalAs(UnmanagedType.LPWStr)] string lpszProgID,
            out Guid pclsid
        );

        /// <summary>
        /// Overridden by each application subclass. Guid.Empty makes GetActiveOfficeApplication
        /// return null and a null AppType makes GetSelection return null, so the base class does no
        /// COM work.
        /// </summary>
        protected virtual Guid AppClsid => Guid.Empty;
        protected virtual Type AppType => null;

        /// <summary>
        /// Used by subclasses in static initialisers, such as OneNoteClsid, so each lookup happens
        /// once per type.
        /// </summary>
        protected static Guid ClsidFromProgId(string progId)
        {
            Guid clsid;
            CLSIDFromProgID(progId, out clsid);
            return clsid;
        }

        // Null when the ProgID is not registered, as on Windows; Mono throws here instead.
        protected static Type TypeFromProgId(string progId)
        {
            try { return Type.GetTypeFromProgID(progId); } catch (NotImplementedException) { return null; }
        }


        /// <summary>
        /// Reads Application.Selection from the running instance. The application reference is
        /// released in finally right after the read, while the returned Selection belongs to the
        /// caller, who must pass it to ReleaseCom.
        /// </summary>
        protected virtual object GetSelection()
        {
            object app = GetActiveOfficeApplication(AppClsid);
            if (app == null || AppType == null)
            {
                return null;
            }

            try
            {
                return AppType.InvokeMember(
                    Selection,
                    BindingFlags.GetProperty,
                    null,
                    app,
                    null
                );
            }
            finally
            {
                ReleaseCom(app);
            }
        }

        /// <summary>
        /// Returns the live application object or null. The caller owns the returned reference and
        /// releases it with ReleaseCom; failures are logged and never thrown.
        /// </summary>
        protected static object GetActiveOfficeApplication(Guid clsid)
        {
            if (clsid == Guid.Empty)
            {
                return null;
            }

            try
            {
                // GetActiveObject attaches to the instance the user already has running.
                // Commands run against that live instance, which must never be quit here.
                int hr = GetActiveObject(ref clsid, IntPtr.Zero, out object activeObject);

                // A negative hr is a failing HRESULT; the null check also covers a success code
                // that delivers no object.
                if (hr < 0 || activeObject == null)
                {
                    log.Info($"GetActiveObject for {clsid} failed (hr=0x{hr:X8}): app not running, not yet in the ROT, or different elevation");
                    return null;
                }

                return activeObject;
            }
            catch (Exception ex)
            {
                log.Warn($"Failed to get active Office application", ex);
            }
            return null;
        }

        /// <summary>
        /// True when keyboard focus is in Word's document body window, and also true when the focus
        /// cannot be determined.
        /// </summary>
        protected static bool IsFocusInWordEditingSurface()
        {
            return IsForegroundFocusInWindowClass(WordEditorClasses, "Word");
        }

        protected static bool IsFocusInPowerPointEditingSurface()
        {
            return IsForegroundFocusInWindowClass(PowerPointEditorClasses, "PowerPoint");
        }

        /// <summary>
        /// Finds the window with keyboard focus in the foreground window's thread and compares its
        /// class name with editorClasses. Every path that cannot decide returns true, so callers
        /// carry on as if focus were in the editor: no foreground window, no thread, no GUI info,
        /// no focused window, or any exception. False comes only from a known focus window whose
        /// class matches no entry.
        /// </summary>
        private static bool IsForegroundFocusInWindowClass(string[] editorClasses, string surfaceName)
        {
            try
            {
                IntPtr foreground = WindowsNative.GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                {
                    return true;
                }

                uint threadId = WindowsNative.GetWindowThreadProcessId(foreground, out _);
                if (threadId == 0)
                {
                    return true;
                }

                // cbSize must hold the structure size before GetGUIThreadInfo is called, or the
                // native call fails.
                GuiThreadInfo info = new GuiThreadInfo
                {
                    cbSize = (uint)Marshal.SizeOf<GuiThreadInfo>()
                };
                if (!WindowsNative.GetGUIThreadInfo(threadId, ref info) || info.hwndFocus == IntPtr.Zero)
                {
                    return true;
                }

                // The 64-character buffer holds at most 63 characters, so a longer class name is
                // truncated and cannot equal any of the short entries.
                StringBuilder className = new StringBuilder(64);
                WindowsNative.GetClassName(info.hwndFocus, className, className.Capacity);
                string classNameValue = className.ToString();

                for (int i = 0; i < editorClasses.Length; i++)
                {
                    if (string.Equals(classNameValue, editorClasses[i], StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Decrements the runtime callable wrapper's reference count for COM objects. Null and
        /// plain .NET objects are skipped, and release errors are swallowed so cleanup in finally
        /// blocks never throws.
        /// </summary>
        protected static void ReleaseCom(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
                // Ignore release errors
            }
        }

        /// <summary>
        /// Types text at the Selection with TypeText on the calling thread after the hung check.
        /// Returns false when there is no selection or the call throws; every exception is logged,
        /// transient COM ones included.
        /// </summary>
        public virtual bool SendTextToActiveDocument(string text)
        {
            if (IsTargetHung(Typetext))
            {
                return false;
            }

            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }

                selection?.GetType().InvokeMember(
                    Typetext,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    new object[] { text }
                );
                return true;
            }
            catch (Exception exception)
            {
                log.Warn($"TypeText failed: {exception.Message}");
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Entry point for deleting count characters before the caret. It clears the
        /// partial-deletion counter first, so PartiallyDeletedCount reflects only this call. It
        /// then runs DoSendBackspace through InvokeOnAppThread, and any exception from the dispatch
        /// is logged and reported as false.
        /// </summary>
        public virtual bool SendBackspace(int count)
        {
            ResetPartiallyDeleted();
            try
            {
                return InvokeOnAppThread(() => DoSendBackspace(count), nameof(SendBackspace));
            }
            catch (Exception ex)
            {
                log.Warn($"SendBackspace failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Zero or negative counts succeed without touching the document. Counts of 1 or 2 use
        /// TypeBackspace directly, and larger counts try one range deletion first. Example: count 5
        /// extends the selection 5 characters left and deletes it; only if that returns false do 5
        /// TypeBackspace calls follow.
        /// </summary>
        protected virtual bool DoSendBackspace(int count)
        {
            if (count <= 0)
            {
                return true;
            }

            // Prefer range deletion for the longer expansion text when possible.
            // Timeout-related TypeBackspace failures can be slow and still delete characters.
            if (count > 2 && DeleteByRange(count))
            {
                return true;
            }

            return SendMultipleTypeBackspace(count);
        }

        /// <summary>
        /// Extends the selection count characters to the left and deletes it in one call. Transient
        /// COM failures return false without logging and other failures are logged; either way the
        /// caller falls back to TypeBackspace.
        /// </summary>
        protected virtual bool DeleteByRange(int count)
        {
            object selection = null;
            bool extended = false;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }
                selection.GetType().InvokeMember(
                    Moveleft,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    new object[] { 1, count, 1 }  // unit, count, extend = 1
                );
                // From here the selection is extended, so finally must collapse it if Delete
                // throws.
                extended = true;
                selection.GetType().InvokeMember(
                    Delete,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    null
                );
                // Delete succeeded, so there is nothing left to collapse.
                extended = false;
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception exception)
            {
                log.Warn($"Range deletion failed: {exception.Message}");
            }
            finally
            {
                // A failed Delete leaves the selection extended; it is collapsed back to the caret
                // (wdCollapseEnd), so the backspace fallback deletes only count characters.
                if (extended)
                {
                    try { selection.GetType().InvokeMember(Collapse, BindingFlags.InvokeMethod, null, selection, new object[] { 0 }); }
                    catch (Exception) { }
                }
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Moves the caret count characters left without extending the selection (last argument 0),
        /// on the calling thread after the hung check.
        /// </summary>
        public virtual bool SendLeftToActiveDocument(int count)
        {
            if (IsTargetHung(Moveleft))
            {
                return false;
            }

            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }
                selection.GetType().InvokeMember(
                    Moveleft,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    new object[] { 1, count, 0 }
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception exception)
            {
                log.Warn($"Left keys failed: {exception.Message}");
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Calls MoveUp with unit 5 and count, then EndKey with unit 5, neither extending the
        /// selection, so the caret finishes at the end position of the unit it moved to.
        /// </summary>
        public virtual bool SendLineJumpsToActiveDocument(int count)
        {
            if (IsTargetHung("Line jumps"))
            {
                return false;
            }

            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }

                selection.GetType().InvokeMember(
                    Moveup,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    new object[] { 5, count, 0 }
                );
                selection.GetType().InvokeMember(
                    Endkey,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    new object[] { 5, 0 }
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception exception)
            {
                log.Warn($"Line jumps failed: {exception.Message}");
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Same shape as SendLeftToActiveDocument, but with MoveRight.
        /// </summary>
        public virtual bool SendRightToActiveDocument(int count)
        {
            if (IsTargetHung(Moveright))
            {
                return false;
            }

            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }
                selection.GetType().InvokeMember(
                    Moveright,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    new object[] { 1, count, 0 }
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception exception)
            {
                log.Warn($"Right keys failed: {exception.Message}");
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        // How many backspaces the last failed SendBackspace had already performed
        // (0 when nothing partial was recorded).
        private static int _partiallyDeleted;

        /// <summary>
        /// Accessed with Volatile because the counter can be written on the app thread and read by
        /// callers on another thread.
        /// </summary>
        public static int PartiallyDeletedCount => Volatile.Read(ref _partiallyDeleted);

        public static void ResetPartiallyDeleted() => Volatile.Write(ref _partiallyDeleted, 0);

        /// <summary>
        /// One TypeBackspace on a Selection that was already fetched; virtual so a subclass can
        /// replace the per-character step.
        /// </summary>
        protected virtual void TypeBackspaceOnce(object selection)
        {
            selection.GetType().InvokeMember(
                Typebackspace,
                BindingFlags.InvokeMethod,
                null,
                selection,
                null
            );
        }

        /// <summary>
        /// Fallback deletion: one TypeBackspace per character on a single Selection. performed
        /// counts completed calls, so if the fourth of 6 throws, _partiallyDeleted becomes 3 and
        /// RemainingAfterPartialDelete(6, 3) leaves 3 for another method. A null selection returns
        /// false without recording anything.
        /// </summary>
        protected virtual bool SendMultipleTypeBackspace(int count)
        {
            object selection = null;
            int performed = 0;
            try
            {
                selection = GetSelection();
                if (selection == null) return false;

                for (int i = 0; i < count; i++)
                {
                    TypeBackspaceOnce(selection);
                    performed++;
                }
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                Volatile.Write(ref _partiallyDeleted, performed);
                return false;
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _partiallyDeleted, performed);
                log.Warn($"Multiple TypeBackspace failed after {performed} of {count}: {ex.Message}");
                return false;
            }
            finally
            {
                ReleaseCom(selection);
            }
        }

        /// <summary>
        /// Tries PasteSpecial with each listed DataType in turn and returns true at the first call
        /// that does not throw. Transient COM errors move silently to the next format; other errors
        /// are logged and also move on. False means every format failed.
        /// </summary>
        protected virtual bool PasteAsPictureRobust()
        {
            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }
                // For Word, use specific paste format constants
                var formatAttempts = new Dictionary<int, string>
                {
                    { 4, "Bitmap" },          // wdPasteBitmap
                    { 9, "Enhanced Metafile" }, // wdPasteEnhancedMetafile  
                    { 3, "Metafile Picture" }, // wdPasteMetafilePicture
                    { 5, "Device Independent Bitmap" }, // wdPasteDeviceIndependentBitmap
                    { 8, "Shape" }              // wdPasteShape
                };

                foreach (var format in formatAttempts)
                {
                    try
                    {
                        // Seven positional PasteSpecial arguments; only DataType changes between
                        // attempts.
                        object[] parameters = new object[]
                        {
                            Type.Missing,     // IconIndex
                            false,            // Link
                            Type.Missing,     // Placement
                            false,            // DisplayAsIcon
                            format.Key,       // DataType (specific format)
                            Type.Missing,     // IconFileName
                            Type.Missing      // IconLabel
                        };

                        selection.GetType().InvokeMember(
                            MPasteSpecial,
                            BindingFlags.InvokeMethod,
                            null,
                            selection,
                            parameters
                        );
                        return true;
                    }
                    catch (Exception ex) when (IsIgnorableComException(ex))
                    {
                    }
                    catch (Exception exception)
                    {
                        log.Warn($"Format {format.Value} failed: {exception.Message}", exception);
                        continue;
                    }
                }
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception exception)
            {
                log.Warn($"Robust picture paste failed: {exception.Message}", exception);
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Values meant for PasteSpecial's DataType; GetParameters decides when a value is actually
        /// sent.
        /// </summary>
        protected enum WordPasteFormat
        {
            KeepSourceFormatting = 0, // wdFormatOriginalFormatting
            Picture = 3               // wdFormatPicture
        }
        /// <summary>
        /// Runs Selection.PasteSpecial with the arguments from GetParameters. Transient COM errors
        /// return false without logging; others are logged.
        /// </summary>
        protected bool SendPasteSpecialWithFormat(WordPasteFormat format = WordPasteFormat.KeepSourceFormatting)
        {
            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }

                object[] parameters = GetParameters(format);

                selection.GetType().InvokeMember(
                    MPasteSpecial,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    parameters
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception ex)
            {
                log.Warn($"PasteSpecial with format {format} failed: {ex.Message}", ex);
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Builds the seven positional PasteSpecial arguments, with the optional ones as
        /// Type.Missing and Link and DisplayAsIcon false. Only Picture fills DataType, with 3;
        /// KeepSourceFormatting sends Type.Missing there, so its value 0 never reaches the call.
        /// </summary>
        protected static object[] GetParameters(WordPasteFormat format)
        {
            return new object[]
            {
                Type.Missing,     // IconIndex
                false,            // Link
                Type.Missing,     // Placement
                false,            // DisplayAsIcon
                format == WordPasteFormat.Picture ? (int)WordPasteFormat.Picture : Type.Missing,  // DataType
                Type.Missing,     // IconFileName
                Type.Missing      // IconLabel
            };
        }

        /// <summary>
        /// First step of SmartPasteKeepFormatting; virtual so a subclass can substitute its own
        /// keep-formatting paste.
        /// </summary>
        protected virtual bool PasteKeepSourceFormatting()
        {
            return SendPasteSpecialWithFormat(WordPasteFormat.KeepSourceFormatting);
        }

        /// <summary>
        /// Runs the Paste command through Application.CommandBars.ExecuteMso rather than through
        /// the Selection. A null AppType or missing CommandBars returns false. Both COM objects are
        /// released in finally, commandBars first.
        /// </summary>
        protected bool PasteCommandBar()
        {
            object app = null;
            object commandBars = null;
            try
            {

                app = GetActiveOfficeApplication(AppClsid);
                if (app == null)
                {
                    return false;
                }

                commandBars = AppType?.InvokeMember(
                    "CommandBars",
                    BindingFlags.GetProperty,
                    null,
                    app,
                    null
                );
                if (commandBars == null)
                {
                    return false;
                }
                commandBars.GetType().InvokeMember(
                    "ExecuteMso",
                    BindingFlags.InvokeMethod,
                    null,
                    commandBars,
                    new object[] { MPaste }
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception exception)
            {
                log.Warn("Error on PasteCommandBar paste: " + exception.Message);
            }
            finally
            {
                ReleaseCom(commandBars);
                ReleaseCom(app);
            }
            return false;
        }

        /// <summary>
        /// PasteSpecial with every optional argument Type.Missing and no DataType, so the
        /// application picks the format.
        /// </summary>
        protected bool SendPasteSpecialKeepFormatting()
        {
            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }

                object[] parameters = new object[]
                {
                    Type.Missing,     // IconIndex
                    false,            // Link
                    Type.Missing,     // Placement
                    false,            // DisplayAsIcon
                    Type.Missing,     // DataType
                    Type.Missing,     // IconFileName
                    Type.Missing      // IconLabel
                };

                selection.GetType().InvokeMember(
                    MPasteSpecial,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    parameters
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception ex)
            {
                log.Warn(
                    $"PasteSpecial Keep Formatting failed: {ex.Message}",
                    ex
                );
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }

        /// <summary>
        /// Sets Options.PasteFormatFromExternalSource to 0 for the duration of one plain
        /// Selection.Paste, then restores the saved value in finally. If Options cannot be read,
        /// the option is left alone and the paste still runs.
        /// </summary>
        protected bool SendPasteKeepSourceFormattingAlternative()
        {
            object app = null;
            object options = null;
            object selection = null;
            object originalValue = null;

            try
            {
                app = GetActiveOfficeApplication(AppClsid);
                if (app == null)
                {
                    return false;
                }

                options = AppType?.InvokeMember(
                    Options,
                    BindingFlags.GetProperty,
                    null,
                    app,
                    null
                );

                originalValue = options?.GetType().InvokeMember(
                    MPasteFormatFromExternalSource,
                    BindingFlags.GetProperty,
                    null,
                    options,
                    null
                );

                options?.GetType().InvokeMember(
                    MPasteFormatFromExternalSource,
                    BindingFlags.SetProperty,
                    null,
                    options,
                    new object[] { 0 }
                );

                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }
                selection?.GetType().InvokeMember(
                    MPaste,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    null
                );

                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception ex)
            {
                log.Warn($"Alternative paste keep formatting failed: {ex.Message}", ex);
            }
            finally
            {
                // Restores the setting on every exit path, including the early return when no
                // selection is found. It runs only when both options and the saved value are
                // non-null, so a failed read is never written back.
                if (options != null && originalValue != null)
                {
                    try
                    {
                        options.GetType().InvokeMember(
                            MPasteFormatFromExternalSource,
                            BindingFlags.SetProperty,
                            null,
                            options,
                            new object[] { originalValue }
                        );
                    }
                    catch (Exception restoreException)
                    {
                        log.Warn($"Could not restore Word's PasteFormatFromExternalSource option: {restoreException.Message}");
                    }
                }

                // Released in reverse order of acquisition: selection, options, then the
                // application.
                ReleaseCom(selection);
                ReleaseCom(options);
                ReleaseCom(app);
            }
            return false;
        }

        /// <summary>
        /// Picture paste: the specific formats first, then PasteSpecial with the Picture DataType
        /// as the last resort.
        /// </summary>
        protected virtual bool PasteAsPicture()
        {
            // First try robust approach
            if (PasteAsPictureRobust())
            {
                return true;
            }

            // Fall back to PasteSpecial with the picture format
            return SendPasteSpecialWithFormat(WordPasteFormat.Picture);
        }

        /// <summary>
        /// Keep-formatting chain: the first strategy that returns true ends it, and plain
        /// Selection.Paste runs only when all four before it fail. Each step fetches and releases
        /// its own COM objects.
        /// </summary>
        protected bool SmartPasteKeepFormatting()
        {
            if (PasteKeepSourceFormatting()) return true;
            if (SendPasteSpecialKeepFormatting()) return true;
            if (SendPasteKeepSourceFormattingAlternative()) return true;
            if (PasteCommandBar()) return true;
            return SendRegularPaste();
        }

        /// <summary>
        /// Last step of the chain; no format arguments or options are involved.
        /// </summary>
        protected virtual bool SendRegularPaste()
        {
            object selection = null;
            try
            {
                selection = GetSelection();
                if (selection == null)
                {
                    return false;
                }
                selection.GetType().InvokeMember(
                    MPaste,
                    BindingFlags.InvokeMethod,
                    null,
                    selection,
                    null
                );
                return true;
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                return false;
            }
            catch (Exception ex)
            {
                log.Warn($"Regular paste failed: {ex.Message}", ex);
            }
            finally
            {
                ReleaseCom(selection);
            }
            return false;
        }
        /// <summary>
        /// One paste attempt. For bitmaps, a picture paste is tried first; if it fails, the
        /// keep-formatting chain runs as it does for text. Returns false instead of throwing, so
        /// DoPasteWithRetry decides whether to try again.
        /// </summary>
        protected virtual bool DoPaste(bool isBitmap)
        {
            try
            {
                // PasteSpecial / Paste are COM sync calls into Word's UI message pump, which Word only honours 
                // while no outgoing SendMessage is mid-flight on its thread: while one is, it rejects the call outright.
                ClearInputSyncState();

                if (isBitmap)
                {
                    if (PasteAsPicture())
                    {
                        return true;
                    }
                }

                // For text, strict "keep source formatting" paste.
                if (SmartPasteKeepFormatting())
                {
                    return true;
                }
            }
            catch (Exception ex) when (IsIgnorableComException(ex))
            {
                // Transient COM error - allow the retry loop to try again.
            }
            catch (Exception exception)
            {
                log.Warn($"Paste failed: {exception.Message}", exception);
            }
            return false;
        }

        // Ends any synchronous sent message the current thread is still handling.
        protected static void ClearInputSyncState()
        {
            try
            {
                // ReplyMessage only has an effect while a sent message is being handled, so it is
                // gated on InSendMessage; errors from either call are swallowed.
                if (WindowsNative.InSendMessage())
                {
                    WindowsNative.ReplyMessage(IntPtr.Zero);
                }
            }
            catch
            {
            }
        }

        // HResults treated as transient, left for the retry loop.
        // E_POINTER / E_FAIL / RPC_E_CANTCALLOUT_ININPUTSYNCCALL:
        // Word refuses Office COM sync calls outright while an outgoing SendMessage
        // is mid-flight on its UI thread.
        protected static bool IsIgnorableComException(Exception ex)
        {
            // Matches the exact HResult of a COMException. Any other exception type or HResult is
            // not transient, and callers log it.
            return ex is COMException comException &&
                (comException.HResult == unchecked((int)0x80004003) ||
                 comException.HResult == unchecked((int)0x80004005) ||
                 comException.HResult == unchecked((int)0x8001010D));
        }

        /// <summary>
        /// Runs DoPaste up to retryCount times with delayMs between attempts, within
        /// PasteRetryBudgetMs. The budget is checked only before the second and later attempts, so
        /// the first always runs; if attempt 2 ends at 4100 ms, attempt 3 never starts. A sleep
        /// follows every failed attempt, including the last.
        /// </summary>
        private bool DoPasteWithRetry(bool isBitmap, int retryCount = 5, int delayMs = 30)
        {
            // When the active expansion's text ends in CR or LF, -1 is stored in its
            // CursorPositionCorrection. This happens before any attempt and whether or not the
            // paste succeeds.
            if (ExpansionHandler.ActiveExpansion != null)
            {
                if (
                    ExpansionHandler.ActiveExpansion.ExpansionDataAsText.EndsWith('\r') ||
                    ExpansionHandler.ActiveExpansion.ExpansionDataAsText.EndsWith('\n')
                   )
                {
                    ExpansionHandler.ActiveExpansion.CursorPositionCorrection = -1;
                }
            }

            Stopwatch clock = Stopwatch.StartNew();

            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                if (attempt > 1 && clock.ElapsedMilliseconds > PasteRetryBudgetMs)
                {
                    log.Warn($"Office paste: giving up after {clock.ElapsedMilliseconds}ms ({attempt - 1} of {retryCount} attempts)");
                    break;
                }

                try
                {
                    if (DoPaste(isBitmap))
                    {
                        return true;
                    }
                }
                catch (Exception ex) when (IsIgnorableComException(ex))
                {
                    log.Warn($"Word/Office paste rejected during input sync call, retry {attempt}/{retryCount}");
                }

                Thread.Sleep(delayMs);
            }
            return false;
        }
        /// <summary>
        /// The whole retry loop runs as one unit through InvokeOnAppThread. With a dispatcher
        /// registered, the hung check and the 15 s wait apply once, not per attempt.
        /// </summary>
        public virtual bool PasteToActiveDocument(bool isBitmap)
        {
            return InvokeOnAppThread(() => DoPasteWithRetry(isBitmap), MPaste);
        }

        /// <summary>
        /// Number of line breaks at the end of the active text expansion.
        /// </summary>
        protected static int TrailingParagraphsOfActiveExpansion()
        {
            TypinatorCoreExpansion activeExpansion = ExpansionHandler.ActiveExpansion;
            // Non-text expansions and empty text both count as zero.
            if (activeExpansion == null || !activeExpansion.IsTextExpansion)
            {
                return 0;
            }

            string expansionText = activeExpansion.ExpansionDataAsText;
            if (string.IsNullOrEmpty(expansionText))
            {
                return 0;
            }

            return CountTrailingLineBreaks(expansionText);
        }

        /// <summary>
        /// Counts line breaks from the end: CRLF counts once, and each lone CR or LF counts once;
        /// scanning stops at the first other character. Example: "ab\r\n\n" gives 2 (the last LF,
        /// then the CRLF), and "x\n\r" also gives 2 because LF followed by CR is two separate
        /// breaks. An empty string gives 0, and a null string throws.
        /// </summary>
        public static int CountTrailingLineBreaks(string text)
        {
            int breaks = 0;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                if (text[i] == '\n')
                {
                    breaks++;
                    // Steps over the CR of a CRLF pair so the pair counts only once.
                    if (i > 0 && text[i - 1] == '\r')
                    {
                        i--;
                    }
                }
                else if (text[i] == '\r')
                {
                    breaks++;
                }
                else
                {
                    break;
                }
            }
            return breaks;
        }


        // With a hung target, COM calls queue behind its wedged message loop and
        // would block the input thread, so they are skipped.
        private static bool IsTargetHung(string what)
        {
            // A zero handle means no target window is known, and nothing is skipped.
            IntPtr target = ExpansionConfig.ActiveExpansionWindowHandle;
            if (target == IntPtr.Zero || !WindowsNative.IsHungAppWindow(target))
            {
                return false;
            }
            log.Warn($"{what} skipped: the target application is not responding");
            return true;
        }

        private static bool InvokeOnAppThread(Func<bool> action, string what)
        {
            // When an app dispatcher is registered, the COM work is marshalled onto that thread;
            // otherwise it runs directly on the calling thread.
            var dispatcher = ExpansionConfig.AppDispatcher;
            // Without a dispatcher the action runs inline, so neither the hung-window check here
            // nor the timeout applies.
            if (dispatcher == null)
            {
                return action();
            }
            return InvokeOnDispatcher(dispatcher, action, what);
        }

        // Kept apart so that the inline path runs where the runtime lacks the generic dispatcher members (Mono).
        private static bool InvokeOnDispatcher(Dispatcher dispatcher, Func<bool> action, string what)
        {
            if (IsTargetHung(what))
            {
                return false;
            }

            // Posts onto the app thread; all of the COM work is executed there.
            var operation = dispatcher.InvokeAsync(() =>
            {
                // Exceptions are caught on the app thread and turned into false, so failures reach
                // the waiting thread as a plain result.
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    log.Warn($"{what} failed on the UI thread: {ex.Message}");
                    return false;
                }
            });

            // Wait for the work the app thread does, *never* indefinitely.
            // The input thread is blocked while this waits.

            DispatcherOperationStatus status = operation.Wait(TimeSpan.FromMilliseconds(UiCallTimeoutMs));

            // The action already catches its own exceptions, so Result is whatever true or false
            // it returned.
            if (status == DispatcherOperationStatus.Completed)
            {
                return operation.Result;
            }

            // Abort succeeds only while the operation is still queued. It then never runs, so
            // reporting false is accurate.
            if (operation.Abort())
            {
                log.Warn($"{what} did not start within {UiCallTimeoutMs}ms and was withdrawn");
                return false;
            }

            // Already running on the app thread, so it is left to finish.
            // Repeating it would paste or delete twice.
            log.Warn($"{what} is still running on the UI thread after {UiCallTimeoutMs}ms; not repeating it");
            return true;
        }
    }
}
