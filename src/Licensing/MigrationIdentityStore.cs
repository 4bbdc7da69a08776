/*
 * Keeps a per-user JSON record in a data folder that holds the current hardware id, encrypted with
 * Windows DPAPI, together with a SHA-256 machine binding and version metadata. EnsureWritten is
 * the entry point: it reads any existing record through TryRead, decides whether a write is needed
 * and hands off to Write, which serializes a FileDto and moves it into place. TryRead turns every
 * read failure into null, so callers treat a damaged file like a missing one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Licensing;

public static class MigrationIdentityStore
{
    public const string FileName = "MigrationIdentity.json";
    /// <summary>
    /// TryRead rejects any file whose "v" differs from this value, so raising it discards records
    /// in the old layout.
    /// </summary>
    public const int FormatVersion = 1;
    public const string AlgorithmName = "Default";
    public const string SdkName = "LicenseSpring.NetSDK";

    private static readonly Log log = new Log();
    /// <summary>
    /// The same entropy goes to both Protect and Unprotect; changing it makes every existing record
    /// unreadable, and TryRead then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Typinator.MigrationIdentity.v1");
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

    public sealed record Identity(string HardwareId, string Binding, string Algorithm,
        string AppVersion, string Sdk, DateTime CreatedUtc);

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed class FileDto
    {
        [JsonPropertyName("v")] public int Version { get; set; }
        [JsonPropertyName("hardwareIdProtected")] public string HardwareIdProtected { get; set; } = "";
        [JsonPropertyName("binding")] public string Binding { get; set; } = "";
        [JsonPropertyName("algorithm")] public string Algorithm { get; set; } = "";
        [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
        [JsonPropertyName("sdk")] public string Sdk { get; set; } = "";
        [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; set; }
    }

    /// <summary>The migration record in a data folder.</summary>
    public static string FilePath(string folder) => Path.Combine(folder, FileName);

    /// <summary>
    /// SHA-256 of the raw machine id as lowercase hex.
    /// </summary>
    public static string ComputeBinding(string machineId)
    {
        // SHA-256 yields 32 bytes, so the binding is always 64 lowercase hex characters, and the
        // raw machine id itself is not written to the record.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineId)));
    }

    /// <summary>
    /// Writes (or refreshes) the record for the given hardware id.
    /// A record for the same hardware id that already has a machine binding is left as it is;
    /// its creation time is kept when it is refreshed.
    /// </summary>
    public static bool EnsureWritten(string? folder, string? hardwareId, string appVersion, Func<string?> machineIdSource)
    {
        if (string.IsNullOrWhiteSpace(hardwareId)) return false; // no current-scheme activation here
        try
        {
            var existing = TryRead(folder);
            if (existing != null
                && existing.HardwareId == hardwareId
                && !string.IsNullOrEmpty(existing.Binding))
                return false; // already up to date

            // An exception from the caller-supplied source is logged by type name only and treated
            // like a null machine id, which gives an empty binding instead of aborting the write.
            string? machineId = null;
            try { machineId = machineIdSource(); }
            catch (Exception x) { log.Warn("Migration identity: machine binding unavailable ({})", x.GetType().Name); }
            var binding = string.IsNullOrEmpty(machineId) ? "" : ComputeBinding(machineId!);

            // Machine-id miss on a re-check: keep whatever we already have, try again next start.
            if (existing != null && existing.HardwareId == hardwareId && binding.Length == 0)
                return false;

            // The creation time carries over only when the hardware id is unchanged; a new id gets
            // the current UTC time.
            Write(folder!, hardwareId!, binding, appVersion,
                existing?.HardwareId == hardwareId ? existing.CreatedUtc : null);
            log.Info("Migration identity persisted (machine binding {})",
                binding.Length > 0 ? "present" : "MISSING");
            return true;
        }
        catch (Exception x)
        {
            log.Warn("Migration identity could not be persisted", x);
            return false;
        }
    }

    public static Identity? TryRead(string? folder)
    {
        try
        {
            var path = FilePath(folder);
            if (!File.Exists(path)) return null;
            var dto = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
            if (dto == null || dto.Version != FormatVersion || string.IsNullOrEmpty(dto.HardwareIdProtected)) return null;
            // Unprotect uses CurrentUser scope, so a file copied from another Windows user fails
            // here and falls into the catch.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(dto.HardwareIdProtected), Entropy, DataProtectionScope.CurrentUser);
            var hardwareId = Encoding.UTF8.GetString(raw);
            if (string.IsNullOrEmpty(hardwareId)) return null;
            return new Identity(hardwareId, dto.Binding, dto.Algorithm, dto.AppVersion, dto.Sdk, dto.CreatedUtc);
        }
        catch (Exception) { return null; } // corrupt/unreadable: behaves as if absent
    }

    private static void Write(string folder, string hardwareId, string binding, string appVersion, DateTime? createdUtc = null)
    {
        Directory.CreateDirectory(folder); // no-op when the folder exists
        var protectedId = ProtectedData.Protect(Encoding.UTF8.GetBytes(hardwareId), Entropy, DataProtectionScope.CurrentUser);
        var dto = new FileDto
        {
            Version = FormatVersion,
            HardwareIdProtected = Convert.ToBase64String(protectedId),
            Binding = binding,
            Algorithm = AlgorithmName,
            AppVersion = appVersion,
            Sdk = SdkName,
            CreatedUtc = createdUtc ?? DateTime.UtcNow
        };
        var path = FilePath(folder);
        var tmp = path + ".tmp";
        // The record is written to a .tmp file and then moved over the target, so the file at the
        // final path is replaced whole and a partial write stays under the .tmp name.
        // UTF8Encoding(false) omits the byte order mark.
        File.WriteAllText(tmp, JsonSerializer.Serialize(dto, JsonOptions), new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }
}
