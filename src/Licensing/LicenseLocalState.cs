/*
 * Keeps two pieces of licensing state under ExpansionConfig.LocalLicensePath. The first is the UTC
 * time of the last verified online contact, cached in memory and persisted as round-trip text. The
 * second is an order store id kept in a sidecar file. Each value has its own lock. Every file
 * error is caught and logged as a warning, and reads fall back to null. Call LoadLastOnlineCheck
 * to restore the in-memory time from disk; until then, or until RecordVerifiedOnlineContact runs,
 * WasOnlineCheckedToday returns false.
 */
using System.Globalization;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Licensing;

internal sealed class LicenseLocalState
{
    private static readonly Log log = new Log();

    /// <summary>
    /// Guards both the cached timestamp and its file, so a concurrent record and clear cannot leave
    /// memory and disk disagreeing.
    /// </summary>
    private readonly object _lastOnlineCheckLock = new();
    /// <summary>
    /// A null value means no known contact. Non-null values are UTC.
    /// </summary>
    private DateTime? _lastOnlineCheck;
    private readonly object _orderStoreIdFileLock = new();

    private static string OrderStoreIdFilePath =>
        Path.Combine(ExpansionConfig.LocalLicensePath, "OrderStoreId.key");

    private static string LastOnlineCheckFilePath =>
        Path.Combine(ExpansionConfig.LocalLicensePath, "LastOnlineCheck.key");

    public void RecordVerifiedOnlineContact()
    {
        var verifiedAt = DateTime.UtcNow;
        lock(_lastOnlineCheckLock)
        {
            // The memory is updated before the write, so a failed write still counts as today's
            // contact for the rest of this process.
            _lastOnlineCheck = verifiedAt;
            try
            {
                Directory.CreateDirectory(ExpansionConfig.LocalLicensePath);
                // The "o" format keeps the UTC kind (a trailing Z), which LoadLastOnlineCheck
                // reads back with RoundtripKind.
                File.WriteAllText(LastOnlineCheckFilePath,
                    verifiedAt.ToString("o", CultureInfo.InvariantCulture));
            }
            catch(Exception ex)
            {
                log.Warn("Failed to persist the last online check date: {}", ex.Message);
            }
        }
    }

    public bool WasOnlineCheckedToday()
    {
        DateTime? lastCheck;
        lock(_lastOnlineCheckLock)
        {
            lastCheck = _lastOnlineCheck;
        }

        // Days are compared by UTC date: a contact at 23:50 UTC followed by a check at 00:10 UTC
        // the next day returns false.
        var now = DateTime.UtcNow;
        // Guard against a clock rolled back before the recorded contact, which would otherwise count as "today".
        return lastCheck is { } checkedAt && checkedAt <= now && checkedAt.Date == now.Date;
    }

    public void LoadLastOnlineCheck()
    {
        try
        {
            DateTime? loaded = null;
            if(File.Exists(LastOnlineCheckFilePath) &&
               DateTime.TryParse(File.ReadAllText(LastOnlineCheckFilePath).Trim(),
                   CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                // A timestamp without zone information parses as Unspecified, and ToUniversalTime
                // treats it as local time.
                loaded = parsed.ToUniversalTime();
            }

            lock(_lastOnlineCheckLock)
            {
                // A missing or unparsable file resets the value to null. An exception while
                // reading leaves the earlier value unchanged.
                _lastOnlineCheck = loaded;
            }
        }
        catch(Exception ex)
        {
            log.Warn("Failed to read the last online check date: {}", ex.Message);
        }
    }

    public void ClearLastOnlineCheck()
    {
        lock(_lastOnlineCheckLock)
        {
            _lastOnlineCheck = null;
            try
            {
                // File.Delete is silent when the file is absent. Other failures are logged, and
                // the in-memory value stays cleared.
                File.Delete(LastOnlineCheckFilePath);
            }
            catch(Exception ex)
            {
                log.Warn("Failed to delete the last online check date: {}", ex.Message);
            }
        }
    }

    public void PersistOrderStoreId(string? orderStoreId)
    {
        // A null or empty id is ignored and leaves any stored id untouched.
        if(string.IsNullOrEmpty(orderStoreId))
        {
            return;
        }

        try
        {
            // Lock to protect fileWrite operations, this prevents reads from seeing a partially written file
            lock(_orderStoreIdFileLock)
            {
                // Skips the write when the trimmed file contents already equal the new id.
                if(File.Exists(OrderStoreIdFilePath) &&
                   File.ReadAllText(OrderStoreIdFilePath).Trim() == orderStoreId)
                {
                    return;
                }

                File.WriteAllText(OrderStoreIdFilePath, orderStoreId);
            }
        }
        catch(Exception ex)
        {
            log.Warn("Failed to persist order store id: {}", ex.Message);
        }
    }

    public string? ReadOrderStoreId()
    {
        try
        {
            // Lock should prevent reading a partially written file
            lock(_orderStoreIdFileLock)
            {
                if(!File.Exists(OrderStoreIdFilePath))
                {
                    return null;
                }
                var value = File.ReadAllText(OrderStoreIdFilePath).Trim();
                // A file that is empty or holds only whitespace reads as no id.
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }
        catch(Exception ex)
        {
            // Don't allow file read failure to crash the app, but should be avoided to ensure good functionality.
            log.Warn("Failed to read persisted order store id: {}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Performs a best-effort deletion of the persisted order store ID sidecar file.
    /// </summary>
    public void DeleteOrderStoreId()
    {
       try
       {
           // Shares the lock with persist and read, so a delete cannot interleave with a write in
           // progress.
           lock(_orderStoreIdFileLock)
           {
               File.Delete(OrderStoreIdFilePath);
           }
       }
       catch(Exception ex)
       {
           log.Warn("Failed to delete persisted order store id: {}", ex.Message);
       }
    }
}
