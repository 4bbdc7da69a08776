using TypinatorExpansion.Logging;
using System.Linq;
using TypinatorWindows.App.DataProtection;
using LicenseSpring;

namespace TypinatorExpansion.LicenseSpring;

using System;
using System.Collections.Generic;
using TypinatorExpansion.Licensing;

/// <summary>
/// The LicenseSpring implementation of <see cref="ILicenseBackend"/>: the only
/// place that touches the vendor SDK.
///
/// Everything the SDK exposes is translated to local types and
/// <see cref="LicenseBackendException"/> at this boundary. SDK exceptions are caught
/// here, and no SDK type crosses this class's public surface (the interface
/// declares <c>ILicenseHandle</c>, not <c>ILicense</c>). The shipped key material
/// (salt / API key / shared key) is decrypted into SDK parameters here.
/// </summary>
public sealed class LicenseSpringBackend : ILicenseBackend
{
    private static Log log = new ();

    /// <summary>
    /// Each backend owns one LicenseManager for its lifetime, and every handle it returns wraps
    /// licenses from that manager.
    /// </summary>
    private readonly ILicenseManager _licenseManager = new LicenseManager();
    private Configuration? _configuration;

    /// <summary>Ciphertext of the SDK <c>CryptoProvider.Salt</c>, assembled from
    /// its shipped pieces.</summary>
    public static byte[] SaltEncrypted => KeyAssembler.AssembleSaltCiphertext();

    /// <summary>Ciphertext of the LicenseSpring API key, assembled from its
    /// shipped pieces.</summary>
    public static byte[] ApiKeyEncrypted => KeyAssembler.AssembleApiKeyCiphertext();

    /// <summary>Ciphertext of the LicenseSpring shared key, assembled from its
    /// shipped pieces.</summary>
    public static byte[] SharedKeyEncrypted => KeyAssembler.AssembleSharedKeyCiphertext();

    /// <inheritdoc />
    public string? HardwareId => _configuration?.HardwareID;

    private static Configuration CreateConfiguration(
        string productCode, string appName, string appVersion, ExtendedOptions options, bool contactsServer)
    {
        // Decrypted per call into locals.
        var apiKey = DataProtection.Decrypt(ApiKeyEncrypted);
        // Both keys are decrypted afresh on each call and are held only in locals until they reach
        // the Configuration.
        var sharedKey = DataProtection.Decrypt(SharedKeyEncrypted);

        return new Configuration(apiKey, sharedKey, productCode, appName, appVersion, options);
    }

    /// <summary>
    /// Reads the hardware ID the SDK produces with its default options,
    /// without configuring the backend.
    /// </summary>
    public static string ReadDefaultHardwareId(string productCode, string appName, string appVersion) =>
        CreateConfiguration(productCode, appName, appVersion, new ExtendedOptions(), false).HardwareID;

    /// <summary>
    /// Reads the machine-GUID-based hardware ID without configuring the backend.
    /// </summary>
    public static string ReadMachineBindingId(string productCode, string appName, string appVersion)
    {
        // This selects the machine-GUID device ID algorithm. The result can differ from
        // ReadDefaultHardwareId on the same machine.
        var options = new ExtendedOptions { DeviceIdAlgorithm = DeviceIDAlgorithm.GetMachineGuid };
        return CreateConfiguration(productCode, appName, appVersion, options, false).HardwareID;
    }

    /// <inheritdoc />
    public void Configure(LicenseBackendSettings settings, Action<string>? phase = null)
    {
        // The hardware ID is computed with the default ExtendedOptions. Configure must run before
        // SetHardwareIdOverride or Initialize, since both use _configuration, and the override
        // dereferences it with the null-forgiving operator.
        _configuration = CreateConfiguration(
            settings.ProductCode, settings.AppName, settings.AppVersion, new ExtendedOptions(), contactsServer: true);
        phase?.Invoke("Configuration built");

        _configuration.CustomerAccount = settings.CustomerAccount;
        _configuration.ProductCode = settings.ProductCode;

        // The hardware ID keys the SDK's crypto provider.
        _configuration.CryptoProvider.Key = _configuration.HardwareID;
        // Salt is decrypted on every Configure call and assigned after the key. The key is the
        // HardwareID read on the line above.
        phase?.Invoke("HardwareID fingerprint resolved");
        _configuration.CryptoProvider.Salt = DataProtection.Decrypt(SaltEncrypted);
        _configuration.ExtendedOptions.EnableLogging = true;
        // The grace period is passed through in hours, as the settings name says.
        _configuration.ExtendedOptions.GracePeriod = settings.LocalGracePeriodHours;
        // The license file location comes only from settings. LicenseFilePath() later reads it
        // back through the manager.
        _configuration.ExtendedOptions.LicenseFilePath = settings.LicenseFilePath;
    }

    /// <inheritdoc />
    public void SetHardwareIdOverride(string hardwareId) =>
        _configuration!.ExtendedOptions.HardwareID = hardwareId;

    /// <inheritdoc />
    public void Initialize() => Guard(() => _licenseManager.Initialize(_configuration));

    /// <inheritdoc />
    public string LicenseFilePath() => _licenseManager.LicenseFilePath();

    /// <inheritdoc />
    public ILicenseHandle? CurrentLicense()
    {
        // A null SDK license maps to a null handle, never to a handle that wraps null.
        var license = Guard(() => _licenseManager.CurrentLicense());
        return license == null ? null : new SdkLicenseHandle(license);
    }

    /// <inheritdoc />
    public ILicenseHandle ActivateLicense(LicenseActivationRequest request) =>
        new SdkLicenseHandle(Guard(() => _licenseManager.ActivateLicense(ToLicenseId(request))));

    /// <inheritdoc />
    public IReadOnlyList<long> GetUserLicenseIds(string email, string password) => Guard<List<long>>(() =>
        [.. _licenseManager.GetUserLicenses(email, password).Select(userLicense => userLicense.License.Id)]);

    /// <inheritdoc />
    public IReadOnlyList<UserLicenseInfo> GetUserLicenses(string email, string password) => Guard<IReadOnlyList<UserLicenseInfo>>(() =>
        [.. _licenseManager.GetUserLicenses(email, password).Select(ToUserLicenseInfo)]);

    /// <inheritdoc />
    public IReadOnlyList<long> GetCustomerLicenseIds(string email) =>
        Guard<IReadOnlyList<long>>(() => [.. _licenseManager.GetCustomerLicenseUsers(new Customer(email)).Select(user => (long)user.LicenseId).Distinct()]);

    private static UserLicenseInfo ToUserLicenseInfo(UserLicensesData data)
    {
        var license = data.License;
        // Only perpetual and time-limited licenses can be reported expired here. Any other type is
        // never flagged expired by this method, whatever its ValidityPeriod.
        var isLicenseType = license.LicenseType is LicenseType.Perpetual or LicenseType.TimeLimited;
        // Expiry is checked against the current UTC time. ValidityPeriod is normalised first so
        // that a Local value is not compared raw.
        return new UserLicenseInfo(
            license.Id,
            license.IsTrial,
            license.LicenseActive,
            license.LicenseEnabled,
            isLicenseType && AsUtc(license.ValidityPeriod) < System.DateTime.UtcNow,
            [.. (license.LicenseFeatures ?? System.Array.Empty<LicenseFeature>()).Select(feature => feature.Code)]);
    }

    /// <summary>
    /// Converts a <c>Local</c>-kind value to UTC; any other kind is taken
    /// as UTC as it stands.
    /// </summary>
    private static System.DateTime AsUtc(System.DateTime value) =>
        value.Kind == System.DateTimeKind.Local ? value.ToUniversalTime() : System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc);

    /// <inheritdoc />
    public LicenseActivationRequest? GetTrialLicense(string? email, string policyName)
    {
        // A null email requests a trial with no customer attached.
        var licenseId = Guard(() => _licenseManager.GetTrialLicense(email == null ? null : new Customer(email), policyName));
        return licenseId == null
            ? null
            : new LicenseActivationRequest(licenseId.Key, licenseId.User, licenseId.Password, licenseId.ServerId);
    }

    /// <inheritdoc />
    public void ClearLocalStorage() => Guard(() => _licenseManager.ClearLocalStorage());

    /// <summary>
    /// When both a key and user credentials are present, the key takes precedence.
    /// </summary>
    private static LicenseID ToLicenseId(LicenseActivationRequest request) => request.Key != null
        ? LicenseID.FromKey(request.Key, request.ServerId)
        : LicenseID.FromUser(request.User, request.ServerId, request.Password);

    // --- boundary exception translation: nothing leaks past here ---

    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e) when (Translate(e) is { } translated)
        {
            throw translated;
        }
    }

    internal static T Guard<T>(Func<T> func)
    {
        try
        {
            return func();
        }
        catch (Exception e) when (Translate(e) is { } translated)
        {
            throw translated;
        }
    }

    /// <summary>
    /// Maps an SDK exception to a <see cref="LicenseBackendException"/>. A
    /// <see cref="NetworkException"/> anywhere in the inner-exception chain is a
    /// network failure; otherwise the SDK exception type decides, and the
    /// generic SDK exception falls back to its error code and then to its message.
    /// Returns null for exceptions that are not translated.
    /// </summary>
    private static Exception? Translate(Exception e)
    {
        // An exception that is already translated gets null, so the catch filter fails and it
        // propagates unchanged instead of being wrapped a second time.
        if (e is LicenseBackendException)
        {
            return null;
        }

        // The walk starts at e itself and follows InnerException to the end, so a NetworkException
        // wrapped at any depth wins over the type switch below. The message and inner exception
        // come from the outermost exception, not from the network one.
        for (var inner = e; inner != null; inner = inner.InnerException)
        {
            if (inner is NetworkException)
            {
                return new LicenseBackendException(LicenseFailureKind.Network, e.Message, e);
            }
        }

        // Arms are tried top to bottom and the first match wins. A broader type such as
        // LicenseSpringException must stay below the specific ones, or it would capture them.
        LicenseFailureKind? kind = e switch
        {
            DeviceNotLicensedException => LicenseFailureKind.DeviceNotFound,
            LicenseDisabledException => LicenseFailureKind.Disabled,
            LicenseExpiredException => LicenseFailureKind.Expired,
            LicenseInactiveException => LicenseFailureKind.Inactive,
            LicenseActivationException => LicenseFailureClassifier.ClassifyActivation(e.Message),
            UserNotFoundException or CustomerNotFoundException => LicenseFailureKind.InvalidCredentials,
            LicenseSpringException => ClassifyBySdkCase(e) ?? LicenseFailureClassifier.Classify(e.Message),
            _ => null
        };

        return kind.HasValue ? new LicenseBackendException(kind.Value, e.Message, e) : null;
    }

    /// <summary>
    /// Classifies an SDK exception by its error code rather than its message text.
    /// Returns null when the code is missing or not one of the handled cases.
    /// </summary>
    private static LicenseFailureKind? ClassifyBySdkCase(Exception e)
    {
        var code = LicenseSpringErrorCodes.FromException(e);
        // A missing code, or this particular code, yields null so the message-based classifier
        // decides instead.
        if (code is null || code == "L-L2W6")
        {
            return null;
        }

        // Both the clock and date-header cases map to ClockTampered.
        if (code == LicenseSpringErrorCodes.ForCase("clockTampered") || code == LicenseSpringErrorCodes.ForCase("dateHeaderInvalid"))
        {
            return LicenseFailureKind.ClockTampered;
        }

        if (code == LicenseSpringErrorCodes.ForCase("hardwareIDMismatch"))
        {
            return LicenseFailureKind.DeviceNotFound;
        }

        // Each entry in TransportCases is compared through ForCase. A case added to that array is
        // classified as Transport with no other change.
        foreach (var transport in TransportCases)
        {
            if (code == LicenseSpringErrorCodes.ForCase(transport))
            {
                return LicenseFailureKind.Transport;
            }
        }

        return null;
    }

    private static readonly string[] TransportCases =
    [
        "badResponse", "internalError", "unknown",
        "hmacRequired", "missingHeaders", "missingParameters",
        "authorizationInvalidHeaders", "authorizationMissingParams"
    ];

    /// <summary>
    /// The SDK license instance behind a handle. Every accessor body runs
    /// inside <see cref="Guard{T}(Func{T})"/>, so SDK failures are translated
    /// at the accessor. Dates are read from the SDK's UTC accessors.
    /// </summary>
    private sealed class SdkLicenseHandle(ILicense license) : ILicenseHandle
    {
        /// <summary>
        /// Mapping is by enum name. An SDK type name with no matching LicenseKind member becomes
        /// Unknown instead of throwing.
        /// </summary>
        public LicenseKind Type() => Guard(() =>
            Enum.TryParse<LicenseKind>(license.Type().ToString(), out var kind) ? kind : LicenseKind.Unknown);

        public bool IsStatusActive() => Guard(() => license.Status().IsActive());

        public bool IsStatusExpired() => Guard(() => license.Status().IsExpired());

        public bool IsTrial() => Guard(() => license.IsTrial());

        public bool IsExpired() => Guard(() => license.IsExpired());

        public bool IsValid() => Guard(() => license.IsValid());

        public int DaysPassedSinceLastCheck() => Guard(() => license.DaysPassedSinceLastCheck());

        public string OrderStoreId() => Guard(() => license.OrderStoreId());

        public string Metadata() => Guard(() => license.Metadata());

        /// <summary>The licence user's login (e-mail).</summary>
        public string User() => Guard(() => license.Id().User);

        public void LocalCheck() => Guard(() => license.LocalCheck());

        /// <summary>
        /// AsUtc also stamps the Utc kind on values the SDK returns as Unspecified. For example, an
        /// Unspecified 10:00 becomes 10:00 UTC with no shift.
        /// </summary>
        public DateTime ValidityPeriod() => Guard(() => AsUtc(license.ValidityPeriodUTC()));

        public DateTime ValidityWithGracePeriod() => Guard(() => AsUtc(license.ValidityWithGracePeriodUTC()));

        public DateTime GracePeriodEndDateTime() => Guard(() => AsUtc(license.GracePeriodEndDateTimeUTC()));

        public LicenseUserInfo? LicenseUser() => Guard(() =>
        {
            var user = license.LicenseUser();
            // A missing license user maps to null rather than an empty LicenseUserInfo.
            return user == null ? null : new LicenseUserInfo(user.FirstName, user.LastName, user.Email);
        });

        public long? ServerId() => Guard(() => license.Id().ServerId);

        /// <summary>
        /// A missing owner yields a null reference instead of an exception.
        /// </summary>
        public string? OwnerReference() => Guard(() => license.Owner()?.Reference);

        public IReadOnlyList<LicenseFeatureInfo> Features() => Guard<IReadOnlyList<LicenseFeatureInfo>>(() =>
            [.. license.Features().Select(feature => new LicenseFeatureInfo(feature.Code))]);

        public IReadOnlyList<LicenseCustomField> CustomFields() => Guard<IReadOnlyList<LicenseCustomField>>(() =>
            [.. license.CustomFields().Select(field => new LicenseCustomField(field.Name, field.Value))]);

        public void Check() => Guard(() => license.Check());

        /// <summary>
        /// The deleteLocalFile flag is passed straight to the SDK deactivation call.
        /// </summary>
        public void Deactivate(bool deleteLocalFile) => Guard(() => license.Deactivate(deleteLocalFile));

        public void Release() => Guard(() => license.Release());
    }
}
