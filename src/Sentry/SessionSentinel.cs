using System;
using System.Globalization;
using System.IO;

namespace TypinatorExpansion.Sentry;

/// <summary>
/// Running-session sentinel: a small text file in a folder, holding the session start time,
/// the process ID, and the running version. It is created when a session begins and deleted
/// when it ends cleanly, so its presence is the "a session was in progress" signal.
///
/// <para>Presence at startup means the previous session ended some way other than clean exit —
/// not "crashed" specifically, because an uncontrolled kill (for example a reboot) leaves the
/// same file behind.</para>
/// </summary>
public static class SessionSentinel
{
    /// <summary>File name of the sentinel inside its folder.</summary>
    public const string FileName = "running-session.txt";

    /// <summary>
    /// Guards only _path; file operations run outside the lock, so two concurrent BeginSession
    /// calls can still race on the file itself.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Path of the sentinel this process created and owns, or null before
    /// <see cref="BeginSession"/> / after <see cref="EndSession"/>.</summary>
    private static string? _path;

    /// <summary>
    /// Detects then replaces the sentinel, as one unit.
    ///
    /// <para>Any file already present is the <i>previous</i> session — returned so the caller
    /// can act on an unclean end. The read happens before the replace, so the previous
    /// session's content is still there to be read.</para>
    ///
    /// <para>Returns null both when nothing was there (fresh install or clean previous exit)
    /// and when the file could not be read — the read fails closed to "no signal", never to a
    /// false "unclean". A folder that will not accept the sentinel just disables the signal
    /// for this session.</para>
    /// </summary>
    public static PreviousSession? BeginSession(string folder, string version)
    {
        // Combine does not create the folder; that happens only in the write step below, after the
        // old file has been read.
        var path = Path.Combine(folder, FileName);

        PreviousSession? previous = null;
        try
        {
            // Exists returning false covers both "no file" and "folder missing", so a first run
            // yields null without throwing.
            if (File.Exists(path))
            {
                // Parse runs before Delete, so a read failure skips the delete and the write below
                // overwrites the old file instead.
                previous = Parse(File.ReadAllLines(path));
                File.Delete(path);
            }
        }
        catch
        {
            // Unreadable or locked: report "unknown" rather than a false unclean-end signal,
            // and still try to write our own sentinel below.
        }

        // Runs even when the read step threw, so one bad leftover file does not disable the signal
        // for this session too.
        try
        {
            Directory.CreateDirectory(folder);
            // Local time, matching the AssumeLocal parse. Example content:
            // started=2024-01-02T03:04:05.678, pid=1234, version=1.0.
            File.WriteAllText(path, Format(DateTime.Now, Environment.ProcessId, version));

            // Set only after the write succeeded, so EndSession never deletes a file this process
            // did not write.
            lock (Gate)
                _path = path;
        }
        catch
        {
            // Leave _path null so EndSession becomes a no-op rather than deleting something
            // this process did not create.
        }

        return previous;
    }

    /// <summary>Deletes the sentinel this process created. No-op without a prior BeginSession,
    /// or when the file is already gone.</summary>
    public static void EndSession()
    {
        string? path;
        // Swap-and-clear under the lock makes a second EndSession, including a concurrent one, a
        // no-op.
        lock (Gate)
        {
            path = _path;
            _path = null;
        }

        if (path is null)
            return;

        try
        {
            // File.Delete does not throw when the file is already gone, so that case lands here
            // silently.
            File.Delete(path);
        }
        catch
        {
            // Best effort — a leftover file reads as an unclean end next launch, which is the
            // safe direction to be wrong in.
        }
    }

    /// <summary>Renders sentinel content for the three values it carries.
    /// The start time uses millisecond precision.</summary>
    public static string Format(DateTime startedLocal, int processId, string version)
        => "started=" + startedLocal.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + Environment.NewLine
         + "pid=" + processId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
         + "version=" + version + Environment.NewLine;

    /// <summary>
    /// Parses sentinel content into a previous-session record. Null unless the start time and
    /// process ID are present and well-formed — an unreadable previous session is treated as
    /// "no signal", never as a false unclean-end.
    /// </summary>
    public static PreviousSession? Parse(string[] lines)
    {
        DateTime? started = null;
        int? pid = null;
        string version = "";

        foreach (var line in lines)
        {
            // eq of 0 (empty key) or -1 (no '=') is skipped, so blank or malformed lines never
            // abort the parse.
            var eq = line.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();

            switch (key)
            {
                // A malformed value falls through the when clause and is ignored, leaving any
                // earlier valid value in place.
                case "started"
                    when DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss.fff",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var s):
                    started = s;
                    break;
                // NumberStyles.None rejects signs, spaces and separators, so "-5" or "1,000" leave
                // pid unset.
                case "pid"
                    when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var p):
                    pid = p;
                    break;
                // Optional: a missing version gives an empty string rather than a null result.
                case "version":
                    version = value;
                    break;
            }
        }

        // Duplicate keys resolve to the last well-formed occurrence.
        return started is { } startedLocal && pid is { } processId
            ? new PreviousSession(startedLocal, processId, version)
            : null;
    }
}
