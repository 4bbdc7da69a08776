using System.Collections.Generic;
using System.Text.Json.Nodes;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.CoreLib;

/// <summary>
/// The synced directories a process sees from one <c>LocalSettings</c> snapshot, split into the
/// directories this process syncs read-write and the ones it only reads synced data from.
/// <para />
/// A directory whose mode is missing or unrecognised is held as read-write: typinator treats any
/// mode that is not explicitly "read only" as read-write.
/// </summary>
public sealed class SyncFolderSettings
{
    private static readonly Log log = new();

    /// <summary>A snapshot with no synced directories, e.g. when local settings cannot be read.</summary>
    public static readonly SyncFolderSettings Empty = new(new HashSet<string>(), new HashSet<string>());

    private SyncFolderSettings(HashSet<string> readWrite, HashSet<string> readOnly)
    {
        ReadWrite = readWrite;
        ReadOnly = readOnly;
    }

    public ISet<string> ReadWrite { get; }
    public ISet<string> ReadOnly { get; }

    /// <summary>Reads both folder settings from one <c>get_local_settings</c> payload.</summary>
    public static SyncFolderSettings Parse(JsonObject localSettings)
    {
        HashSet<string> readWrite = new(), readOnly = new();
        // Personal and team folders go into the same two sets, so a path listed in both settings
        // is kept only once per mode.
        foreach (string settingKey in new[] { "personal_synced_directories", "team_synced_directories" })
        {
            // A key that is missing or null adds nothing; AddDirectories returns early when it
            // gets null.
            if (localSettings.ContainsKey(settingKey))
                AddDirectories(localSettings[settingKey]?.AsArray(), readWrite, readOnly);
        }
        return new SyncFolderSettings(readWrite, readOnly);
    }

    /// <summary>True when both processes sync the same read-write folders and the same read-only folders.</summary>
    public bool SameFoldersAs(SyncFolderSettings other)
        => ReadWrite.SetEquals(other.ReadWrite) && ReadOnly.SetEquals(other.ReadOnly);

    public static string Describe(ISet<string> folders)
        => folders.Count > 0 ? string.Join(",", folders) : "None";

    private static void AddDirectories(JsonArray? syncDirEntries, HashSet<string> readWrite, HashSet<string> readOnly)
    {
        if (syncDirEntries == null) return;
        foreach (var jsonNode in syncDirEntries)
        {
            // Entries with no synced_dir are skipped entirely, whatever mode they declare.
            var syncDir = jsonNode?["synced_dir"]?.GetValue<string>();
            if (syncDir == null) continue;
            // An explicit synced_dir_mode wins; failing that, only a readonly flag set to true
            // gives "r", and everything else is held as "rw".
            var syncDirMode = jsonNode?["synced_dir_mode"]?.GetValue<string>()
                              ?? (jsonNode?["readonly"] != null
                                  && (jsonNode?["readonly"]?.GetValue<bool>() ?? false) ? "r" : "rw");
            // The comparison is exact, so only "r" counts as read-only; for example "R" or "ro" is
            // sorted into read-write.
            if (syncDirMode == "r")
                readOnly.Add(syncDir);
            else
                readWrite.Add(syncDir);
        }
    }
}
