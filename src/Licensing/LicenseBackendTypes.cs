/*
 * Declares the data shapes used with the license backend: an exception tagged with a
 * LicenseFailureKind, backend settings, an activation request, and records for user, feature,
 * license and custom-field data. The activation request leaves its key and password out of JSON
 * serialization and masks them in its text form.
 */
using System.Text.Json.Serialization;

namespace TypinatorExpansion.Licensing;

public sealed class LicenseBackendException : Exception
{
    public LicenseBackendException(LicenseFailureKind kind, string message, Exception? inner = null) : base(message, inner)
    {
        Kind = kind;
    }

    public LicenseFailureKind Kind { get; }
}

public sealed record LicenseBackendSettings(
    string ProductCode,
    string CustomerAccount,
    string AppName,
    string AppVersion,
    uint LocalGracePeriodHours,
    string LicenseFilePath);

public sealed record LicenseActivationRequest(
    [property: JsonIgnore] string? Key,
    string User,
    [property: JsonIgnore] string? Password,
    long? ServerId)
{
    public override string ToString()
    {
        // Overrides the record's default ToString so logging a request never prints the key or
        // password: a null secret shows as "none" and any other value as "<hidden>".
        return $"LicenseActivationRequest {{ Key = {(Key is null ? "none" : "<hidden>")}, User = {User}, Password = {(Password is null ? "none" : "<hidden>")}, ServerId = {ServerId} }}";
    }
}

public sealed record LicenseUserInfo(string FirstName, string LastName, string Email);

public sealed record LicenseFeatureInfo(string Code);

public sealed record UserLicenseInfo(
    long Id,
    bool IsTrial,
    bool IsActive,
    bool IsEnabled,
    bool IsExpired,
    IReadOnlyList<string> FeatureCodes);

public sealed record LicenseCustomField(string Name, string Value);
