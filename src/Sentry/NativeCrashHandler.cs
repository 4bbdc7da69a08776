using System.Diagnostics;
using System.Runtime.InteropServices;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Sentry;

/// <summary>
/// Native-crash telemetry through a process-wide unhandled-exception filter.
///
///   * reports metadata only (module + offset + code),
///   * chains to the previously installed filter,
///   * otherwise returns EXCEPTION_CONTINUE_SEARCH so the process still terminates normally.
///
/// Installed only when no debugger is attached.
/// </summary>
public static class NativeCrashHandler
{
    // ---- NTSTATUS codes we report on (winnt.h) ----
    private const uint EXCEPTION_ACCESS_VIOLATION     = 0xC0000005;
    /// <summary>
    /// Codes not listed here are ignored by Report; the stack-overflow code below is listed only so
    /// it can be excluded by name.
    /// </summary>
    private const uint EXCEPTION_IN_PAGE_ERROR        = 0xC0000006;
    private const uint EXCEPTION_ILLEGAL_INSTRUCTION  = 0xC000001D;
    private const uint EXCEPTION_INT_DIVIDE_BY_ZERO   = 0xC0000094;
    private const uint EXCEPTION_PRIV_INSTRUCTION     = 0xC0000096;
    private const uint STATUS_HEAP_CORRUPTION         = 0xC0000374;
    private const uint STATUS_STACK_BUFFER_OVERRUN    = 0xC0000409;
    private const uint EXCEPTION_STACK_OVERFLOW       = 0xC00000FD;

    /// <summary>CONTINUE_SEARCH 0 — let the runtime / default crash reporting proceed.</summary>
    private const int EXCEPTION_CONTINUE_SEARCH = 0;

    // Keeps the delegate alive for the process lifetime (unmanaged code holds a pointer to it).
    private static TypinatorExpansion.External.WindowsNative.TopLevelExceptionFilter? _handler;
    /// <summary>
    /// Null when no filter was installed before ours; otherwise the filter that every invocation is
    /// chained to after reporting.
    /// </summary>
    private static TypinatorExpansion.External.WindowsNative.TopLevelExceptionFilter? _previousFilter;
    private static IntPtr _handle = IntPtr.Zero;
    private static int _reported; // Interlocked — report at most one native crash per process.

    // Only these carry our code.
    private static readonly string[] WatchedModules = { "TypinatorCore.dll", "ClipboardLib.dll" };

    /// <summary>
    /// A static Log instance, so it exists before Install runs and is shared by all calls.
    /// </summary>
    private static readonly Log log = new();

    /// <summary>
    /// Installs the unhandled-exception filter. SetUnhandledExceptionFilter replaces the filter
    /// for the whole process, so the previous filter is kept and chained to.
    /// </summary>
    public static void Install()
    {
        // Install is idempotent: a non-zero handle means the filter is already in place, and
        // installing twice would chain the filter to itself.
        if (_handle != IntPtr.Zero)
            return;

        // Under a debugger, reporting would race the debugger and could swallow a breakpoint.
        if (Debugger.IsAttached || WindowsNative.IsDebuggerPresent())
        {
            log.Warn("Native crash handler NOT installed because a managed debugger is attached.");
            return;
        }

        // With Hot Reload / EnC active, delegate-based P/Invoke callbacks would FailFast.
        var modifiableAssemblies = Environment.GetEnvironmentVariable("DOTNET_MODIFIABLE_ASSEMBLIES");
        if (!string.IsNullOrEmpty(modifiableAssemblies))
        {
            log.Warn("Native crash handler NOT installed: DOTNET_MODIFIABLE_ASSEMBLIES='{}' " +
                     "(Hot Reload / EnC active — delegate-based P/Invoke callbacks would FailFast). " +
                     "Native crashes are only covered by the marker file in this session.", modifiableAssemblies);
            return;
        }

        try
        {
            // The delegate is stored in a static field before it is handed to native code, so it
            // cannot be collected while the process holds its pointer.
            _handler = OnUnhandledException;
            var previousPtr = WindowsNative.SetUnhandledExceptionFilter(_handler);
            _previousFilter = previousPtr == IntPtr.Zero
                ? null
                : Marshal.GetDelegateForFunctionPointer<WindowsNative.TopLevelExceptionFilter>(previousPtr);
            // _handle is set only after SetUnhandledExceptionFilter returned, so an exception
            // thrown earlier leaves Install free to be retried.
            _handle = Marshal.GetFunctionPointerForDelegate(_handler);

            log.Info("Native crash handler installed (watching {})", string.Join(", ", WatchedModules));
        }
        catch (Exception ex)
        {
            log.Warn("Failed to install native crash handler: {}", ex.Message, ex);
        }
    }

    /// <summary>
    /// Delegate target — exceptionPointers is a pointer to a native EXCEPTION_POINTERS,
    /// whose layout (ExceptionRecord ptr, ContextRecord ptr, …) is read by offset.
    /// </summary>
    private static int OnUnhandledException(IntPtr exceptionPointers)
    {
        // Reporting runs first and is isolated, so a failure while reporting still lets the
        // previous filter decide the outcome.
        try { Report(exceptionPointers); }
        catch { /* never let the handler itself throw */ }

        // Chain to the previously installed filter, if any.
        try
        {
            // The field is copied to a local so the null check and the call see the same delegate.
            var previous = _previousFilter;
            if (previous != null)
                return previous(exceptionPointers);
        }
        catch { /* a broken previous filter must not mask the real crash */ }

        // Zero means continue search: the crash proceeds to the default handling and the process
        // still ends.
        return EXCEPTION_CONTINUE_SEARCH;
    }

    private static int Report(IntPtr exceptionPointers)
    {
        try
        {
            // The return value is ignored by the caller; every path returns 0, and the early
            // returns only mean "nothing reported".
            if (exceptionPointers == IntPtr.Zero)
                return 0;

            // EXCEPTION_POINTERS: first field = ExceptionRecord pointer.
            var exceptionRecord = Marshal.ReadIntPtr(exceptionPointers);
            if (exceptionRecord == IntPtr.Zero)
                return 0;

            // EXCEPTION_RECORD: ExceptionCode is the first DWORD.
            var code = unchecked((uint)Marshal.ReadInt32(exceptionRecord));

            // Stack overflows are not reported.
            if (code == EXCEPTION_STACK_OVERFLOW)
                return 0;

            // HEAP_CORRUPTION / STACK_BUFFER_OVERRUN are reported even outside our modules.
            var isNonContinuable = code is STATUS_HEAP_CORRUPTION or STATUS_STACK_BUFFER_OVERRUN;

            // Heap corruption and stack buffer overrun bypass this code list; the other five codes
            // are reported only when the fault lies inside a watched module.
            if (!isNonContinuable && code is not (
                    EXCEPTION_ACCESS_VIOLATION or EXCEPTION_IN_PAGE_ERROR or
                    EXCEPTION_ILLEGAL_INSTRUCTION or EXCEPTION_INT_DIVIDE_BY_ZERO or
                    EXCEPTION_PRIV_INSTRUCTION))
                return 0;

            // ExceptionAddress follows ExceptionCode, ExceptionFlags and the nested
            // ExceptionRecord pointer.
            var address = Marshal.ReadIntPtr(exceptionRecord, 8 + IntPtr.Size);

            // On 64-bit the address is read at offset 16 (4 code + 4 flags + 8 nested pointer); on
            // 32-bit at offset 12.
            var module = FindWatchedModule(address, out var offset);
            if (module == null && !isNonContinuable)
                return 0; // not ours to report

            // Exchange returns the earlier value, so of several threads crashing at once only the
            // first reports; later crashes are never reported in this process.
            if (Interlocked.Exchange(ref _reported, 1) != 0)
                return 0; // first crash wins

            // A fault in a watched module becomes "TypinatorCore.dll+0x1A2B"; a non-continuable
            // fault elsewhere falls back to the absolute address as 16 hex digits.
            var location = module != null ? $"{module}+0x{offset:X}" : $"0x{address.ToInt64():X16}";
            var message = $"Native crash: 0x{code:X8} ({CodeName(code)}) at {location}";

            // The process may be terminating now — always leave the durable local marker.
            SentryHandler.WriteMarkerFile(message, true);

            // The marker file is written before sending, so the local record survives even if the
            // process dies during the network send.
            SentryHandler.CaptureMessage(message, scope =>
            {
                scope.Level = global::Sentry.SentryLevel.Fatal;
                scope.SetTag("source", "native-veh");
                scope.SetTag("native.code", $"0x{code:X8}");
                if (module != null)
                {
                    scope.SetTag("native.module", module);
                    scope.SetExtra("native.offset", $"0x{offset:X}");
                }
                scope.SetExtra("native.address", $"0x{address.ToInt64():X16}");
                scope.SetExtra("thread.id", Environment.CurrentManagedThreadId);
            }, true);
        }
        catch
        {
            // Reporting must never throw inside the filter.
        }

        return 0;
    }

    /// <summary>Resolves which of our modules contains the faulting address.</summary>
    private static string? FindWatchedModule(IntPtr address, out long offset)
    {
        offset = 0;
        if (address == IntPtr.Zero)
            return null;

        foreach (var name in WatchedModules)
        {
            // GetModuleHandleW does not add a reference, and a module that is not loaded returns
            // zero and is skipped.
            var handle = WindowsNative.GetModuleHandleW(name);
            if (handle == IntPtr.Zero)
                continue;

            if (!WindowsNative.K32GetModuleInformation(WindowsNative.GetCurrentProcess(), handle,
                    out var info, (uint)Marshal.SizeOf<WindowsNative.MODULEINFO>()))
                continue;

            var baseAddr = info.lpBaseOfDll.ToInt64();
            var addr = address.ToInt64();
            // The end bound is exclusive: base 0x10000000 with SizeOfImage 0x5000 covers up to
            // 0x10004FFF.
            if (addr >= baseAddr && addr < baseAddr + info.SizeOfImage)
            {
                offset = addr - baseAddr;
                return name;
            }
        }

        return null;
    }

    /// <summary>
    /// Only reached for codes that passed the filter in Report, so "UNKNOWN" is a fallback for the
    /// label alone.
    /// </summary>
    private static string CodeName(uint code) => code switch
    {
        EXCEPTION_ACCESS_VIOLATION     => "ACCESS_VIOLATION",
        EXCEPTION_IN_PAGE_ERROR        => "IN_PAGE_ERROR",
        EXCEPTION_ILLEGAL_INSTRUCTION  => "ILLEGAL_INSTRUCTION",
        EXCEPTION_INT_DIVIDE_BY_ZERO   => "INT_DIVIDE_BY_ZERO",
        EXCEPTION_PRIV_INSTRUCTION     => "PRIV_INSTRUCTION",
        STATUS_HEAP_CORRUPTION         => "HEAP_CORRUPTION",
        STATUS_STACK_BUFFER_OVERRUN    => "STACK_BUFFER_OVERRUN/FAIL_FAST",
        _                              => "UNKNOWN",
    };
}
