/*
 * Caches the scan code for each virtual key 1 to 255, asking MapVirtualKey only on a key's first
 * lookup.
 */
using TypinatorExpansion.External;

namespace TypinatorExpansion.Interaction;

/// <summary>Scan codes of virtual keys (MapVirtualKey), looked up once per key.</summary>
internal static class VirtualKeyScanCache
{
    private const uint MAPVK_VK_TO_VSC = 0;
    private static readonly ushort[] Scans = new ushort[256];
    private static readonly bool[] Known = new bool[256];

    public static ushort GetScan(int virtualKeyCode)
    {
        // Codes outside 1 to 255 return 0 without any lookup.
        if (virtualKeyCode is <= 0 or > 255) return 0;
        if (Volatile.Read(ref Known[virtualKeyCode])) return Scans[virtualKeyCode];
        ushort scan;
        try
        {
            scan = (ushort)WindowsNative.MapVirtualKey((uint)virtualKeyCode, MAPVK_VK_TO_VSC);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            scan = 0;
        }
        Scans[virtualKeyCode] = scan;
        // Known is written after Scans, and volatilely, so a reader that sees true also sees the
        // stored scan code; two threads racing here both store the same value.
        Volatile.Write(ref Known[virtualKeyCode], true);
        return scan;
    }
}
