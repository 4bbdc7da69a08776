using System.Diagnostics;
using System.Text;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// The live identity of a resolved window owner: process id, process name, and executable path.
/// </summary>
public sealed class ActiveProcessInfo
{
    /// <summary>
    /// Limited query access can be granted for elevated processes where full query access is
    /// refused.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int MaxPathChars = 260;
    private const int MaxExtendedPathChars = 32768;

    private static readonly Log log = new();

    public int Id { get; }
    public string ProcessName { get; }
    /// <summary>Full image path when it could be read; otherwise null.</summary>
    public string? ExecutablePath { get; }

    private ActiveProcessInfo(int id, string processName, string? executablePath)
    {
        Id = id;
        ProcessName = processName;
        ExecutablePath = executablePath;
    }

    /// <summary>
    /// Builds the identity of the process with the given id. Falls back to the .NET Process
    /// lookup, which still names the process when its image path is not readable. Returns null
    /// when the process cannot be found.
    /// </summary>
    public static ActiveProcessInfo? Resolve(uint processId)
    {
        nint handle = WindowsNative.OpenProcess(
            ProcessQueryLimitedInformation, bInheritHandle: false, processId);
        if (handle != IntPtr.Zero)
        {
            try
            {
                var buffer = new StringBuilder(MaxPathChars);
                // On input this holds the buffer size in characters; on success the API overwrites
                // it with the path length, not counting the terminator.
                uint capacity = (uint)buffer.Capacity;
                if (!WindowsNative.QueryFullProcessImageName(handle, 0, buffer, ref capacity))
                {
                    // Retry at the extended-length path limit before giving up.
                    buffer = new StringBuilder(MaxExtendedPathChars);
                    capacity = (uint)buffer.Capacity;
                    if (!WindowsNative.QueryFullProcessImageName(handle, 0, buffer, ref capacity))
                        buffer = null;
                }
                // Capacity is the written length only after a successful call; a zero-length
                // result is treated as unreadable and falls through to the Process lookup.
                if (buffer != null && capacity > 0)
                {
                    string path = buffer.ToString(0, (int)capacity);
                    string name = Path.GetFileNameWithoutExtension(path);
                    return new ActiveProcessInfo((int)processId, name, path);
                }
            }
            finally { WindowsNative.CloseHandle(handle); }
        }

        // This fallback runs when OpenProcess is denied or the path cannot be read, and it yields
        // only the process name with a null path.
        try
        {
            // A dead or unknown id throws ArgumentException here; that is turned into a null
            // result.
            using var process = Process.GetProcessById((int)processId);
            return new ActiveProcessInfo((int)processId, process.ProcessName, null);
        }
        catch (Exception)
        {
            return null; // the process is gone or cannot be read
        }
    }
}
