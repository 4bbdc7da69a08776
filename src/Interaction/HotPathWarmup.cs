using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using TypinatorExpansion.Diagnostics;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Forces the JIT to compile the expansion's hot-path methods on a background thread, so that
/// the first expansion is not slowed by cold method bodies.
///
/// .NET compiles each method body on first call. The expansion's hot path (the keyboard hook,
/// the per-keystroke wrapper calls, the per-expansion wrapper setup and evaluate calls) is
/// prepared up front so that it is ready when the first keystroke arrives.
/// </summary>
public static class HotPathWarmup
{
    private static readonly Logging.Log log = new();

    private static int _started;

    private const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    private static readonly string[] NativeNames =
        ["FindAndExpandAbbreviation", "ContainsTypinatorLang", "CreateEvaluationContext",
         "EvaluateTypinatorLang", "GetEvaluationContext"];

    /// <summary>
    /// Schedules the warm-up on a background thread. Safe to call more than once; only the
    /// first call starts the pass.
    /// </summary>
    public static void Start()
    {
        // The feature flag is checked before the exchange, so a disabled run never marks the
        // warm-up as started.
        if (!ExpansionConfig.HotPathWarmupEnabled || Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        try
        {
            var thread = new Thread(Run)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "HotPathWarmup",
            };
            thread.Start();
        }
        catch (Exception)
        {
            // The warm-up is only an optimization; never let it fail the caller.
        }
    }

    private static void Run()
    {
        var stopwatch = Stopwatch.StartNew();
        var prepared = 0;
        var skipped = 0;

        try
        {
            Type[] warmupTypes =
            [
                typeof(InterceptKeys), typeof(KeyboardListener), typeof(ModifierStateTracker),
                typeof(KeyboardHandler), typeof(TypinatorInputListener), typeof(HookThread),
                typeof(DurationHistogram), typeof(TypinatorExpansion.CoreLib.CoreLibManager),
                typeof(BlockedKeyQueue), typeof(TypinatorWrapper.Core.TypinatorCoreWrapper),
                typeof(TypinatorWrapper.Shared.Model.TypinatorCoreExpansion),
            ];

            foreach (var type in warmupTypes)
            {
                PrepareType(type, ref prepared, ref skipped);
            }

            PrepareNativeStubs(ref prepared, ref skipped);
        }
        catch (Exception)
        {
            // A partial warm-up is fine, every method left cold just JITs lazily.
        }

        // The summary is logged even after a failure, so the counts show how far the pass got.
        log.Info("[startup] hot-path warm-up: {} methods compiled, {} skipped, {}ms",
            prepared, skipped, (long)stopwatch.Elapsed.TotalMilliseconds);
    }

    private static void PrepareType(
        Type type,
        ref int prepared,
        ref int skipped
    )
    {
        // An open generic type has no concrete layout to compile against; its nested types are
        // skipped along with it.
        if (type.ContainsGenericParameters)
        {
            return;
        }

        foreach (var method in type.GetMethods(AllDeclared))
        {
            Prepare(method, ref prepared, ref skipped);
        }

        // Static constructors are left out because the Static flag is absent; they still run and
        // JIT on first use of the type.
        foreach (var constructor in type.GetConstructors(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            Prepare(constructor, ref prepared, ref skipped);
        }

        // Without the Static or Instance flags, nested types are still returned, and each one is
        // walked recursively with the same rules.
        foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            PrepareType(nested, ref prepared, ref skipped);
        }
    }

    private static void PrepareNativeStubs(ref int prepared, ref int skipped)
    {
        // The native entry points live in the wrapper's NativeMethods type; their managed
        // marshalling code would otherwise JIT on first call.
        var coreWrapperType = typeof(TypinatorWrapper.Core.TypinatorCoreWrapper);
        var nativeType = coreWrapperType.Assembly.GetType(
            coreWrapperType.Namespace + ".Native.NativeMethods"
        );
        // If the wrapper assembly has no such type, the native stubs simply stay cold; the managed
        // types are already counted.
        if (nativeType is null)
        {
            return;
        }

        foreach (var method in nativeType.GetMethods(AllDeclared))
        {
            // Only the named entry points are prepared, so other native methods keep their lazy
            // first-call cost.
            if (Array.Exists(NativeNames, name => method.Name == name))
            {
                Prepare(method, ref prepared, ref skipped);
            }
        }
    }

    private static void Prepare(
        MethodBase method,
        ref int prepared,
        ref int skipped
    )
    {
        // Abstract members have no body to compile, and open generics cannot be prepared without
        // concrete type arguments, so both are left out of both counts.
        if (method.IsAbstract || method.ContainsGenericParameters || method.IsGenericMethodDefinition)
        {
            return;
        }

        try
        {
            RuntimeHelpers.PrepareMethod(method.MethodHandle);
            ++prepared;
        }
        catch (Exception)
        {
            ++skipped; // defensive: a method that cannot be prepared is counted and skipped
        }
    }
}
