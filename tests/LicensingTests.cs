/*
 * Checks the licence class against two backends. One is the backend from the one-argument
 * constructor, with nothing in the temporary directory. The other is FailingLicenceBackend, which
 * reports an installed expired licence whose checks throw errors chosen per test. The tests cover
 * the not-registered start, a refused login, an unavailable trial, order id file handling and
 * logout, wiping an unusable licence file, the offline grace period, and the two message
 * classifiers. Every test runs inside a LicenseScope, so the static base path, the published
 * validity and the dispatcher return to their earlier values afterwards.
 */
using System.Windows.Forms;
using ExpanderApp;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Interfaces;
using TypinatorExpansion.LicenseSpring;
using TypinatorExpansion.Licensing;
using Xunit;

namespace ExpansionEngine.Tests;

public class LicensingTests
{
    /// <summary>Temp LocalAppBasePath for one test; restores it, the published validity and the dispatcher, and unsets the tray afterwards.</summary>
    private sealed class LicenseScope : IDisposable
    {
        /// <summary>
        /// These are read when the scope is created, before the test changes anything, so that
        /// Dispose can restore them.
        /// </summary>
        private readonly string? _previousBase = ExpansionConfig.LocalAppBasePath;
        private readonly bool _previousValid = ExpansionConfig.IsLicenseValid;
        private readonly System.Windows.Threading.Dispatcher? _previousDispatcher = ExpansionConfig.AppDispatcher;
        /// <summary>
        /// The directory is unique per scope and is not created here.
        /// </summary>
        public string BaseDir { get; } = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
        public string LicenseDir => Path.Combine(BaseDir, "License");

        public LicenseScope() => ExpansionConfig.LocalAppBasePath = BaseDir;

        public void Dispose()
        {
            // Passing null as the tray unsets it while the saved dispatcher is restored.
            ExpansionConfig.Init(_previousDispatcher, null);
            ExpansionConfig.PublishLicenseValidity(_previousValid);
            ExpansionConfig.LocalAppBasePath = _previousBase;
            // An IOException on delete is ignored; a directory that was never created throws
            // DirectoryNotFoundException, which is an IOException.
            try { Directory.Delete(BaseDir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void Initialize_without_licence_ends_not_registered_and_blocks_expansions()
    {
        using var scope = new LicenseScope();
        using var tray = new TrayIcon();
        using var license = new CymedorLicense(tray);
        // Validity is published as true first, so the asserts show that Initialize turns it false.
        ExpansionConfig.PublishLicenseValidity(true);

        license.Initialize();
        // MigrationIdentityTask may be null, in which case there is nothing to wait for and the
        // assert passes.
        Assert.True(license.MigrationIdentityTask?.Wait(5000) ?? true);

        Assert.Equal(LicenseState.NotRegistered, license.CurrentState());
        Assert.False(license.IsValid());
        Assert.False(ExpansionConfig.IsLicenseValid);
        // ToAngularCode maps a state to its string code, here "notRegistered".
        Assert.Equal("notRegistered", license.CurrentState().ToAngularCode());
        // With the tray set and the licence invalid, expansions are blocked.
        ExpansionConfig.Init(null, tray);
        Assert.True(ExpansionConfig.BlockExpansions);
    }

    [Fact]
    public void Login_is_refused_with_its_error_code()
    {
        using var scope = new LicenseScope();
        using var tray = new TrayIcon();
        using var license = new CymedorLicense(tray);
        license.Initialize();

        // A refused login returns LoginFailed and keeps the error code for the "userNotFound" case
        // for CurrentErrorCode to report.
        Assert.Equal(LicenseState.LoginFailed, license.LoginState("user@example.com", "secret"));
        Assert.Equal(LicenseSpringErrorCodes.ForCase("userNotFound"), license.CurrentErrorCode());
        Assert.False(ExpansionConfig.IsLicenseValid);
        Assert.False(license.IsValid());
    }

    [Fact]
    public void Trial_request_is_not_available()
    {
        using var scope = new LicenseScope();
        using var tray = new TrayIcon();
        using var license = new CymedorLicense(tray);
        license.Initialize();

        // A trial request is answered NotAvailable, and the state stays NotRegistered.
        var result = license.RequestTrial("user@example.com");

        Assert.Equal(TrialRequestResult.NotAvailable, result);
        Assert.Equal("notOffered", result.ToAngularCode());
        Assert.False(license.IsTrialMode());
        Assert.Equal(LicenseState.NotRegistered, license.CurrentState());
    }

    /// <summary>
    /// Cases are tried in the classifier's order and the first match wins. A message with both
    /// "DISABLED" and "expired" therefore gives Disabled, and a null or unrecognised message gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("License is DISABLED and expired", LicenseFailureKind.Disabled)]
    [InlineData("License has expired", LicenseFailureKind.Expired)]
    [InlineData("License not activated", LicenseFailureKind.Inactive)]
    [InlineData("License activated max times", LicenseFailureKind.TooManyActivations)]
    [InlineData("License transferred max times", LicenseFailureKind.TooManyTransfers)]
    [InlineData("License not found", LicenseFailureKind.NotFound)]
    [InlineData("Server busy", null)]
    public void Classifier_maps_messages_in_its_order(string? message, LicenseFailureKind? expected)
        => Assert.Equal(expected, LicenseFailureClassifier.Classify(message));

    /// <summary>
    /// ClassifyActivation looks for activation limits before "disabled", so "disabled: activated
    /// too many times" gives TooManyActivations; anything unmatched, including null, becomes
    /// Activation rather than null.
    /// </summary>
    [Theory]
    [InlineData("License disabled: activated too many times", LicenseFailureKind.TooManyActivations)]
    [InlineData("License not activated", LicenseFailureKind.Inactive)]
    [InlineData("License is disabled", LicenseFailureKind.Disabled)]
    [InlineData("Something else", LicenseFailureKind.Activation)]
    [InlineData(null, LicenseFailureKind.Activation)]
    public void Activation_classifier_checks_limits_first_and_falls_back_to_activation(string? message, LicenseFailureKind expected)
        => Assert.Equal(expected, LicenseFailureClassifier.ClassifyActivation(message));

    [Fact]
    public void Order_id_file_is_read_trimmed_blank_counts_as_absent_and_logout_removes_the_local_state()
    {
        using var scope = new LicenseScope();
        using var tray = new TrayIcon();
        using var license = new CymedorLicense(tray);
        license.Initialize();
        // These are files in the scope's License directory that the licence class reads and that
        // logout removes.
        var orderFile = Path.Combine(scope.LicenseDir, "OrderStoreId.key");
        var lastCheckFile = Path.Combine(scope.LicenseDir, "LastOnlineCheck.key");

        // A file holding only whitespace counts as having no order id.
        File.WriteAllText(orderFile, "   \r\n");
        Assert.Null(license.OrderId());
        // The surrounding spaces and the newline are trimmed off.
        File.WriteAllText(orderFile, " ORD-42\n");
        Assert.Equal("ORD-42", license.OrderId());

        // A last-check file is written here so the test can see logout delete it.
        File.WriteAllText(lastCheckFile, DateTime.UtcNow.ToString("o"));
        // Logout returns NotRegistered and deletes both files.
        Assert.Equal(LicenseState.NotRegistered, license.LogoutState());
        Assert.False(File.Exists(orderFile));
        Assert.False(File.Exists(lastCheckFile));
        Assert.Null(license.OrderId());
    }

    // The next tests give the licence class a backend whose installed licence fails its checks; no licence here is valid.

    [Fact]
    public void Unusable_local_licence_file_is_wiped_and_reported_corrupted()
    {
        using var scope = new LicenseScope();
        // LocalCheck throws a Disabled failure, so Initialize clears local storage and reports
        // CorruptedLicense.
        var backend = new FailingLicenceBackend(scope.LicenseDir)
        {
            Handle = { LocalCheckError = new LicenseBackendException(LicenseFailureKind.Disabled, "License file is disabled") }
        };
        using var tray = new TrayIcon();
        using var license = new CymedorLicense(tray, backend);
        license.Initialize();

        Assert.Equal(LicenseState.CorruptedLicense, license.CurrentState());
        Assert.Equal("corruptedLicense", license.CurrentState().ToAngularCode());
        // Cleared counts ClearLocalStorage calls, and the licence file is wiped exactly once.
        Assert.Equal(1, backend.Cleared);
        Assert.False(ExpansionConfig.IsLicenseValid);
    }

    /// <summary>
    /// The online check fails with a network error. At 61 days since the last check this gives
    /// InternetRequired; at 10 days it gives Expired, because the handle reports an expired
    /// licence.
    /// </summary>
    [Theory]
    [InlineData(61, LicenseState.InternetRequired)]
    [InlineData(10, LicenseState.Expired)]
    public void Offline_grace_ends_after_sixty_days_without_server_contact(int daysSinceCheck, LicenseState expected)
    {
        using var scope = new LicenseScope();
        var backend = new FailingLicenceBackend(scope.LicenseDir)
        {
            Handle = { DaysSinceCheck = daysSinceCheck, CheckError = new LicenseBackendException(LicenseFailureKind.Network, "offline") }
        };
        using var tray = new TrayIcon();
        using var license = new CymedorLicense(tray, backend);
        license.Initialize();

        // The forced online check meets the network error that was set on the handle.
        Assert.Equal(expected, license.RefreshState(forceOnlineCheck: true));
        Assert.False(license.IsValid());
        Assert.False(ExpansionConfig.IsLicenseValid);
    }

    /// <summary>An installed, expired licence whose checks fail as set.</summary>
    private sealed class ExpiredLicenceHandle : ILicenseHandle
    {
        /// <summary>
        /// When set, these are thrown by LocalCheck and Check; null lets that check pass.
        /// </summary>
        public Exception? LocalCheckError { get; set; }
        public Exception? CheckError { get; set; }
        public int DaysSinceCheck { get; set; }

        public LicenseKind Type() => LicenseKind.Perpetual;
        public bool IsTrial() => false;
        public bool IsExpired() => true;
        public bool IsValid() => false;
        public int DaysPassedSinceLastCheck() => DaysSinceCheck;
        public DateTime ValidityPeriod() => DateTime.UtcNow.AddDays(-100);
        /// <summary>
        /// MinValue puts every grace date in the past.
        /// </summary>
        public DateTime ValidityWithGracePeriod() => DateTime.MinValue;
        public DateTime GracePeriodEndDateTime() => DateTime.MinValue;
        public string OrderStoreId() => "";
        public string Metadata() => "";
        public string User() => "user@example.com";
        public LicenseUserInfo? LicenseUser() => null;
        public long? ServerId() => 1;
        public string? OwnerReference() => null;
        public bool IsStatusActive() => true;
        public bool IsStatusExpired() => true;
        public IReadOnlyList<LicenseFeatureInfo> Features() => [new LicenseFeatureInfo("WIN")];
        public IReadOnlyList<LicenseCustomField> CustomFields() => [];
        public void LocalCheck() { if (LocalCheckError != null) throw LocalCheckError; }
        public void Check() { if (CheckError != null) throw CheckError; }
        public void Deactivate(bool deleteLocalFile) { }
        public void Release() { }
    }

    private sealed class FailingLicenceBackend(string licenseDir) : ILicenseBackend
    {
        /// <summary>
        /// There is a single handle, which tests configure through the object initializer.
        /// </summary>
        public ExpiredLicenceHandle Handle { get; } = new();
        public int Cleared { get; private set; }
        /// <summary>
        /// The licence starts installed; ClearLocalStorage uninstalls it, after which
        /// CurrentLicense returns null.
        /// </summary>
        private bool _installed = true;

        public string? HardwareId => "";
        public void Configure(LicenseBackendSettings settings, Action<string>? phase = null) { }
        public void SetHardwareIdOverride(string hardwareId) { }
        public void Initialize() { }
        public string LicenseFilePath() => Path.Combine(licenseDir, "License.key");
        public ILicenseHandle? CurrentLicense() => _installed ? Handle : null;
        /// <summary>
        /// Every activation is refused with InvalidCredentials, so no licence here can become
        /// valid.
        /// </summary>
        public ILicenseHandle ActivateLicense(LicenseActivationRequest request) => throw new LicenseBackendException(LicenseFailureKind.InvalidCredentials, "refused");
        public IReadOnlyList<long> GetUserLicenseIds(string email, string password) => [];
        public IReadOnlyList<UserLicenseInfo> GetUserLicenses(string email, string password) => [];
        public IReadOnlyList<long> GetCustomerLicenseIds(string email) => [];
        public LicenseActivationRequest? GetTrialLicense(string? email, string policyName) => null;
        /// <summary>
        /// Each call uninstalls the handle and adds one to Cleared.
        /// </summary>
        public void ClearLocalStorage() { _installed = false; Cleared++; }
    }
}
