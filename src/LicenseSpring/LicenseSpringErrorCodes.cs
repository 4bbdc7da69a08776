/*
 * Translates licensing SDK exceptions, license states and typed backend failures into fixed short
 * identifier strings, all drawn from one case-name table through ForCase. FromException is the
 * main entry: it walks an exception and its InnerException chain up to three times, in turn for
 * connectivity faults, for the first exception the type switch recognises, and for a typed backend
 * fault when the result is still empty or only Unmapped. Several helpers pick a case by looking
 * for keywords in exception text, so the order of their checks decides ties. The table is static
 * and read-only, and every method is a pure function of its input.
 */
using System.Net.Http;
using LicenseSpring;
using TypinatorExpansion.Licensing;

namespace TypinatorExpansion.LicenseSpring;

/// <summary>
/// Maps faults raised by the LicenseSpring SDK and by the licensing backend onto the stable L-XXXX identifiers in
/// https://docs.licensespring.com/integration/errors/common-errors. Anything that has no mapping
/// stays on the neutral <see cref="Unmapped"/> identifier rather than being guessed.
/// </summary>
public static class LicenseSpringErrorCodes
{
    /// <summary>
    /// Sentinel for a fault with no specific mapping: ForCase returns it for any case name missing
    /// from the table, and FromException treats it like null when deciding whether to search for a
    /// typed backend fault.
    /// </summary>
    public const string Unmapped = "L-L2W6";

    // SDK case name -> L-XXXX code.
    private static readonly IReadOnlyDictionary<string, string> ByCase = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unknown"] = "L-6ME8",
        ["emptyApiKey"] = "L-J99B",
        ["emptySharedKey"] = "L-6TP9",
        ["emptyProductCode"] = "L-Q2EG",
        ["inaccessibleLicensePath"] = "L-3AY4",
        ["requestFailed"] = "L-4QZ3",
        ["badResponse"] = "L-PY86",
        ["hardwareIDMismatch"] = "L-Q68T",
        ["productCodeMismatch"] = "L-2QWX",
        ["licenseKeyMismatch"] = "L-9ENX",
        ["userMismatch"] = "L-SVZ3",
        ["fileCorrupted"] = "L-Z8WM",
        ["invalidServiceURL"] = "L-K298",
        ["invalidAirGapKey"] = "L-BG7Q",
        ["policyIDMismatch"] = "L-MXZ2",
        ["invalidArgument"] = "L-Z43J",
        ["emptyClientId"] = "L-G4G9",
        ["emptyClientSecret"] = "L-TR6G",
        ["clockTampered"] = "L-XH5C",
        ["hardwareKeyNotFound"] = "L-B57A",
        ["activeLicenseRequired"] = "L-D2JF",
        ["authenticationFailure"] = "L-3EHA",
        ["authorizationInvalidHeaders"] = "L-U5LV",
        ["authorizationMissingParams"] = "L-X54R",
        ["blacklisted"] = "L-6YTT",
        ["changePasswordNotAllowed"] = "L-6ZWB",
        ["deviceNotFound"] = "L-7MVR",
        ["emailMissing"] = "L-V2XE",
        ["floatingNotAvailable"] = "L-7BKZ",
        ["hmacRequired"] = "L-5PYV",
        ["internalError"] = "L-G3E8",
        ["invalidApiKey"] = "L-85RK",
        ["invalidProductAuthMethod"] = "L-8QTR",
        ["licenseActivatedMaxTimes"] = "L-YXV7",
        ["licenseStartDateError"] = "L-74BW",
        ["licenseTransferredMaxTimes"] = "L-Q6JU",
        ["licenseExpired"] = "L-3XL5",
        ["licenseKeyOrLicenseUserRequired"] = "L-A7DP",
        ["licenseKeyExists"] = "L-876A",
        ["licenseDeviceExists"] = "L-FP3W",
        ["licenseKeyRequired"] = "L-SAB9",
        ["licenseNotActive"] = "L-X2ZR",
        ["licenseNotConsumption"] = "L-9DKR",
        ["loginFailedTooManyTimes"] = "L-M8LS",
        ["licenseNotEnabled"] = "L-M9LS",
        ["licenseNotEnoughConsumptions"] = "L-2EMF",
        ["featureNotEnoughConsumptions"] = "L-ML39",
        ["licenseNotFound"] = "L-CG3C",
        ["licenseUserNotFound"] = "L-3WJ9",
        ["licenseUserActivatedMaxTimes"] = "L-WSY3",
        ["missingHardwareId"] = "L-5RER",
        ["missingHeaders"] = "L-6T67",
        ["missingParameters"] = "L-RDH6",
        ["offlineSignatureMismatch"] = "L-55ZS",
        ["offlineFloatingCloudNotSupported"] = "L-L8NY",
        ["orderIdExists"] = "L-L37N",
        ["ssoCustomerAccountTokenError"] = "L-W59L",
        ["ssoCustomerAccountUrlError"] = "L-M6V2",
        ["signatureMismatch"] = "L-V3T7",
        ["subscriptionNotFound"] = "L-T9YZ",
        ["trialExpired"] = "L-6WLN",
        ["licenseBorrowNotAllowed"] = "L-W2PZ",
        ["borrowUntilNotValid"] = "L-3HDZ",
        ["unknownProduct"] = "L-5XAN",
        ["unknownProductCode"] = "L-V4DQ",
        ["unsupportedProductFeature"] = "L-N6R2",
        ["versionNotFound"] = "L-73UH",
        ["vmNotAllowed"] = "L-633K",
        ["trialNotAllowed"] = "L-SP2K",
        ["dateHeaderInvalid"] = "L-7Q4J",
        ["oAuthProductNotAllowed"] = "L-KVL4",
        ["oAuthRequired"] = "L-SJR3",
        ["oAuthExpired"] = "L-7DGN",
        ["oAuthMalformed"] = "L-8TDV",
        ["jwtMalformed"] = "L-ZN2E",
        ["productNotBundle"] = "L-E8EH",
        ["negativeConsumptionsNotAllowed"] = "L-W634",
        ["userNotFound"] = "L-46X3",
        ["productVersionNotSupported"] = "L-JW7M",
        ["invalidRedirectUri"] = "L-ST3R",
        ["emptyCryptoProviderKey"] = "L-Q4QE",
    };

    /// <summary>Every SDK case this table knows about, for pinning it to the installed SDK version.</summary>
    public static IReadOnlyCollection<string> Cases => ByCase.Keys.ToArray();

    /// <summary>
    /// Maps an exception (or one in its inner-exception chain) onto an identifier. Connectivity faults anywhere
    /// in the chain win; otherwise the first classifiable exception decides, and when that leaves the fault
    /// unmapped a typed backend fault in the chain may still name the cause. Returns null when nothing matches.
    /// </summary>
    public static string? FromException(Exception exception)
    {
        // A null argument yields null, the same "nothing matched" result as a chain with no
        // recognised exception.
        if (exception == null) return null;

        // Connectivity faults are reachable through InnerException when the SDK wraps them.
        for (Exception? e = exception; e != null; e = e.InnerException)
        {
            // Checked over the whole chain before any type mapping, so a network fault nested
            // under a more specific SDK exception still reports requestFailed.
            if (e is NetworkException or TimeoutException or HttpRequestException or System.Net.WebException or System.Net.Sockets.SocketException
                || e is LicenseBackendException { Kind: LicenseFailureKind.Network })
                return ForCase("requestFailed");
        }

        // Stays null when no exception in the chain is recognised, and null is what the method
        // then returns unless the backend pass below finds something.
        string? mapped = null;
        for (Exception? e = exception; e != null; e = e.InnerException)
        {
            // FromSingleException returns null for unrecognised types, so the walk goes on to the
            // inner exception; it stops at the first non-null result, which may be Unmapped.
            mapped = FromSingleException(e);
            // Example: a catch-all SDK wrapper around a backend fault of kind Expired that itself
            // has an inner exception stops here with Unmapped, because the wrapper arm matches
            // first; the backend pass below then returns the licenseExpired code.
            if (mapped != null)
                break;
        }

        // Nothing classified, or only the SDK's catch-all wrapper: the first typed backend fault decides.
        if (mapped == null || mapped == Unmapped)
        {
            // Only a null or Unmapped result reaches this pass, so a specific mapping from the
            // type switch is never overridden.
            for (Exception? e = exception; e != null; e = e.InnerException)
            {
                // Activation-kind faults are passed over here. They get a code only through the
                // type switch, which maps a backend fault only when it has no inner exception.
                if (e is LicenseBackendException typed && typed.Kind != LicenseFailureKind.Activation)
                {
                    // The first non-Activation backend fault in the chain decides; later ones are
                    // not looked at.
                    string byKind = ForBackendKind(typed);
                    // A kind with no mapping ends the search, and the method returns the earlier
                    // result, null or Unmapped, instead of looking deeper.
                    if (byKind == Unmapped)
                        break;
                    // A specific code from the backend kind replaces the null or Unmapped result
                    // of the earlier pass.
                    return byKind;
                }
            }
        }

        // Null means nothing in the chain was recognised. Unmapped means only the catch-all
        // wrapper, or a backend fault with an unmapped kind, was found.
        return mapped;
    }

    /// <summary>
    /// The switch arms are tested in order, so a base type listed above one of its subtypes would
    /// take that subtype's cases. The catch-all wrapper arm therefore sits near the end. A backend
    /// fault matches only when it has no inner exception; otherwise the switch returns null and
    /// FromException moves on to the inner exception.
    /// </summary>
    private static string? FromSingleException(Exception e) => e switch
    {
        // Most-derived first.
        TrialLicenseExpiredException => ForCase("trialExpired"),
        LicenseExpiredException => ForCase("licenseExpired"),
        LicenseDisabledException => ForCase("licenseNotEnabled"),
        LicenseInactiveException or LicenseStateException => ForCase("licenseNotActive"),
        LicenseNotFoundException => ForCase("licenseNotFound"),
        DeviceNotLicensedException => ForCase("deviceNotFound"),
        DeviceBlacklistedException => ForCase("blacklisted"),
        VMIsNotAllowedException => ForCase("vmNotAllowed"),
        NotEnoughConsumptionException => ForCase("licenseNotEnoughConsumptions"),
        NegativeConsumptionsNotAllowedException => ForCase("negativeConsumptionsNotAllowed"),
        CannotBeActivatedNowException => ForCase("licenseStartDateError"),
        BorrowLicenseException => ForCase("licenseBorrowNotAllowed"),
        LicenseActivationException a => ForActivation(a),
        ProductNotFoundException => ForCase("unknownProduct"),
        ProductMismatchException => ForCase("productCodeMismatch"),
        AppVersionNotFoundException => ForCase("versionNotFound"),
        ProductVersionNotSupported => ForCase("productVersionNotSupported"),
        ProductNotBundleException or BundleMismatchException => ForCase("productNotBundle"),
        InvalidLicenseFeatureException or InvalidLicenseFeatureCodeException => ForCase("unsupportedProductFeature"),
        MaxFloatingReachedException or FeatureNotFloatingException or FloatingFeatureDeviceNotInUseException => ForCase("floatingNotAvailable"),
        SignatureMismatchException => ForCase("signatureMismatch"),
        DateTimeCheatingException => ForCase("clockTampered"),
        DateHeaderInvalidException or RequestDateInvalidException => ForCase("dateHeaderInvalid"),
        UserNotFoundException or CustomerNotFoundException => ForCase("userNotFound"),
        MissingEmailException => ForCase("emailMissing"),
        PasswordChangeNotAllowedException => ForCase("changePasswordNotAllowed"),
        MissingParametersException => ForCase("missingParameters"),
        InvalidAuthMethodException => ForCase("invalidProductAuthMethod"),
        ApiKeyException => ForCase("invalidApiKey"),
        OAuthException o => ForOAuth(o),
        APINotFoundException => ForCase("invalidServiceURL"),
        ConfigurationException c => ForConfiguration(c),
        LocalLicenseException l => ForLocalLicense(l),
        ActivationFileException => ForCase("inaccessibleLicensePath"),
        AirGapActivationException => ForCase("invalidAirGapKey"),
        HardwareKeyException => ForCase("hardwareKeyNotFound"),
        LicenseServerException => ForCase("internalError"),
        UnknownLicenseSpringException => ForCase("unknown"),
        LicenseSpringException => Unmapped, // the SDK's catch-all wrapper; its cause may be classifiable
        LicenseBackendException { InnerException: null } t => ForBackendKind(t),
        _ => null,
    };

    /// <summary>
    /// Invalid and NoLicense both give licenseNotEnabled. Any state not listed gives null rather
    /// than Unmapped, so callers can tell "no error code" apart from "unknown error".
    /// </summary>
    public static string? ForState(LicenseState state) => state switch
    {
        LicenseState.Invalid => ForCase("licenseNotEnabled"),
        LicenseState.Expired => ForCase("licenseExpired"),
        LicenseState.MaxActivations => ForCase("licenseActivatedMaxTimes"),
        LicenseState.MaxTransfers => ForCase("licenseTransferredMaxTimes"),
        LicenseState.InternetRequired => ForCase("requestFailed"),
        LicenseState.CheckError => ForCase("unknown"),
        LicenseState.WrongFeature => ForCase("unsupportedProductFeature"),
        LicenseState.LoginFailedTooManyTimes => ForCase("loginFailedTooManyTimes"),
        LicenseState.DeviceNotFound => ForCase("deviceNotFound"),
        LicenseState.ClockTampered => ForCase("clockTampered"),
        LicenseState.NoLicense => ForCase("licenseNotEnabled"),
        _ => null,
    };

    /// <param name="sdkCase">An SDK case name; unknown cases yield <see cref="Unmapped"/>.</param>
    public static string ForCase(string sdkCase) => ByCase.TryGetValue(sdkCase, out string? code) ? code : Unmapped;

    /// <summary>
    /// Picks a case from the exception text alone, so a change in the SDK's wording moves a fault
    /// to the unknown code.
    /// </summary>
    private static string ForActivation(LicenseActivationException e)
    {
        // Matching ignores case, so "Transferred" and "TRANSFERRED" both count.
        string message = e.Message;
        // Tested before "activated", so a message that names both words, such as one saying the
        // license was activated and transferred too often, maps to licenseTransferredMaxTimes.
        if (message.Contains("transferred", StringComparison.OrdinalIgnoreCase))
            return ForCase("licenseTransferredMaxTimes");
        // Reached only when "transferred" is absent; any text containing "activated", even
        // "deactivated", gives licenseActivatedMaxTimes.
        if (message.Contains("activated", StringComparison.OrdinalIgnoreCase))
            return ForCase("licenseActivatedMaxTimes");
        // Any other activation failure text has no stable mapping.
        return ForCase("unknown");
    }

    /// <summary>
    /// Keyword tests run from the most specific remedy to the general one; text that matches none
    /// of them falls through to oAuthRequired.
    /// </summary>
    private static string ForOAuth(OAuthException e)
    {
        // The error code and message are searched together, so a keyword in either field counts; a
        // null ErrorCode becomes an empty string in the interpolation.
        string text = $"{e.ErrorCode} {e.Message}";
        // expired first: a malformed token is a distinct remediation from an expired one
        if (text.Contains("expired", StringComparison.OrdinalIgnoreCase))
            return ForCase("oAuthExpired");
        // Only reached when "expired" is absent: the text "token expired and malformed" maps to
        // oAuthExpired.
        if (text.Contains("malformed", StringComparison.OrdinalIgnoreCase))
            return ForCase("oAuthMalformed");
        // The broad word "product" is tested last among the keywords, so text that also mentions
        // expiry or a malformed token keeps those codes.
        if (text.Contains("product", StringComparison.OrdinalIgnoreCase))
            return ForCase("oAuthProductNotAllowed");
        return ForCase("oAuthRequired");
    }

    /// <summary>
    /// The first keyword found wins, and anything unrecognised becomes invalidArgument, so the
    /// order of the tests below sets precedence.
    /// </summary>
    private static string ForConfiguration(ConfigurationException e)
    {
        // All tests ignore case and match substrings, so "URL" also matches inside longer words.
        string message = e.Message;
        // Tested first: "Shared key is empty" gives emptySharedKey even though it also contains
        // "key".
        if (message.Contains("shared", StringComparison.OrdinalIgnoreCase))
            return ForCase("emptySharedKey");
        // Needs both words: "API key missing for product X" gives emptyApiKey because this test
        // comes before the product test.
        if (message.Contains("api", StringComparison.OrdinalIgnoreCase) && message.Contains("key", StringComparison.OrdinalIgnoreCase))
            return ForCase("emptyApiKey");
        // Any message naming "product" that mentions no shared key or API key lands here, whatever
        // the actual fault.
        if (message.Contains("product", StringComparison.OrdinalIgnoreCase))
            return ForCase("emptyProductCode");
        // Reached only when none of "shared", "api"+"key" or "product" appear.
        if (message.Contains("url", StringComparison.OrdinalIgnoreCase))
            return ForCase("invalidServiceURL");
        // Last keyword before the fallback; a message containing both "url" and "path" maps to
        // invalidServiceURL.
        if (message.Contains("path", StringComparison.OrdinalIgnoreCase))
            return ForCase("inaccessibleLicensePath");
        // Fallback for configuration text with none of the keywords.
        return ForCase("invalidArgument");
    }

    // offline verdicts on the locally stored license
    private static string ForLocalLicense(LocalLicenseException e)
    {
        // Checks run in a fixed order and the first keyword found wins, with fileCorrupted as the
        // fallback.
        string message = e.Message;
        // Tested first: "License key does not match hardware" gives hardwareIDMismatch, not
        // licenseKeyMismatch.
        if (message.Contains("hardware", StringComparison.OrdinalIgnoreCase))
            return ForCase("hardwareIDMismatch");
        // Ahead of "user" and "key", so a message naming a product and a key maps to
        // productCodeMismatch.
        if (message.Contains("product", StringComparison.OrdinalIgnoreCase))
            return ForCase("productCodeMismatch");
        // Plain substring, so "username" or "users" also select userMismatch.
        if (message.Contains("user", StringComparison.OrdinalIgnoreCase))
            return ForCase("userMismatch");
        // Only reached when hardware, product and user are absent; a bare "key" mention gives
        // licenseKeyMismatch.
        if (message.Contains("key", StringComparison.OrdinalIgnoreCase))
            return ForCase("licenseKeyMismatch");
        // Any text without these keywords, including an empty message, is reported as a corrupted
        // license file.
        return ForCase("fileCorrupted");
    }

    // Typed backend failure kinds map to the same identifiers as SDK faults.
    private static string ForBackendKind(LicenseBackendException e) => e.Kind switch
    {
        LicenseFailureKind.Network => ForCase("requestFailed"),
        // A lockout after too many authentication failures must not fall back to NotEnabled.
        LicenseFailureKind.Disabled => e.Message.Contains("too many authentication failures", StringComparison.OrdinalIgnoreCase)
            ? ForCase("loginFailedTooManyTimes")
            : ForCase("licenseNotEnabled"),
        LicenseFailureKind.Expired => ForCase("licenseExpired"),
        LicenseFailureKind.Inactive => ForCase("licenseNotActive"),
        LicenseFailureKind.TooManyActivations => ForCase("licenseActivatedMaxTimes"),
        LicenseFailureKind.TooManyTransfers => ForCase("licenseTransferredMaxTimes"),
        LicenseFailureKind.NotFound => ForCase("licenseNotFound"),
        LicenseFailureKind.DeviceNotFound => ForCase("deviceNotFound"),
        LicenseFailureKind.ClockTampered => ForCase("clockTampered"),
        LicenseFailureKind.Transport => ForCase("unknown"),
        // A rejected activation, not a validation verdict.
        LicenseFailureKind.Activation => e.Message.Contains("transferred", StringComparison.OrdinalIgnoreCase)
            ? ForCase("licenseTransferredMaxTimes")
            : ForCase("licenseActivatedMaxTimes"),
        _ => Unmapped,
    };
}
