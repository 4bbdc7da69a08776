namespace TypinatorExpansion.Licensing;

/// <summary>Why the licence backend refused or failed a request.</summary>
public enum LicenseFailureKind
{
    Disabled,
    Expired,
    Inactive,
    TooManyActivations,
    TooManyTransfers,
    NotFound,
    Activation,
    Network,
    Transport,
    DeviceNotFound,
    InvalidCredentials,
    ClockTampered,
}

/// <summary>Licence types; names equal the SDK's licence type names (mapped by name).</summary>
public enum LicenseKind
{
    Unknown,
    Perpetual,
    TimeLimited,
    Consumption,
    Subscription,
}

/// <summary>Result of a trial request; Sent/NotOffered are the UI's names for Success/NotAvailable.</summary>
public enum TrialRequestResult
{
    Success,
    Sent = Success,
    NotAvailable,
    NotOffered = NotAvailable,
    InternetRequired,
    Failed,
}

public enum OtherLicenseCheckResult
{
    Switched,
    NoOtherLicense,
    NotATrial,
    WrongPassword,
    InternetRequired,
    Failed,
}

/// <summary>An installed licence as the licence class sees it; backend failures surface as <see cref="LicenseBackendException"/>.</summary>
public interface ILicenseHandle
{
    LicenseKind Type();
    bool IsTrial();
    bool IsExpired();
    bool IsValid();
    int DaysPassedSinceLastCheck();
    DateTime ValidityPeriod();
    DateTime ValidityWithGracePeriod();
    DateTime GracePeriodEndDateTime();
    string OrderStoreId();
    string Metadata();
    string User();
    LicenseUserInfo? LicenseUser();
    long? ServerId();
    string? OwnerReference();
    bool IsStatusActive();
    bool IsStatusExpired();
    IReadOnlyList<LicenseFeatureInfo> Features();
    IReadOnlyList<LicenseCustomField> CustomFields();
    void LocalCheck();
    void Check();
    void Deactivate(bool deleteLocalFile);
    void Release();
}

/// <summary>The licence server and local licence storage behind <see cref="CymedorLicense"/>.</summary>
public interface ILicenseBackend
{
    string? HardwareId { get; }
    void Configure(LicenseBackendSettings settings, Action<string>? phase = null);
    void SetHardwareIdOverride(string hardwareId);
    void Initialize();
    string LicenseFilePath();
    ILicenseHandle? CurrentLicense();
    ILicenseHandle ActivateLicense(LicenseActivationRequest request);
    IReadOnlyList<long> GetUserLicenseIds(string email, string password);
    IReadOnlyList<UserLicenseInfo> GetUserLicenses(string email, string password);
    IReadOnlyList<long> GetCustomerLicenseIds(string email);
    LicenseActivationRequest? GetTrialLicense(string? email, string policyName);
    void ClearLocalStorage();
}
