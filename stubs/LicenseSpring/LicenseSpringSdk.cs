// Stands in for the LicenseSpring .NET SDK (LicenseManager and its types): a licence server that always refuses, no network.
using System.Security.Cryptography;
using System.Text;

namespace LicenseSpring;

public enum DeviceIDAlgorithm { Default, GetMachineGuid }

public enum LicenseType { Perpetual, TimeLimited, Consumption, Subscription }

public class ExtendedOptions
{
    public DeviceIDAlgorithm DeviceIdAlgorithm { get; set; }
    public bool EnableLogging { get; set; }
    public uint GracePeriod { get; set; }
    public string LicenseFilePath { get; set; } = "";
    public string? HardwareID { get; set; }
}

public class CryptoProvider
{
    public string Key { get; set; } = "";
    public string Salt { get; set; } = "";
}

public class Configuration(string apiKey, string sharedKey, string productCode, string appName, string appVersion, ExtendedOptions options)
{
    public string ApiKey { get; } = apiKey;
    public string SharedKey { get; } = sharedKey;
    public string ProductCode { get; set; } = productCode;
    public string AppName { get; } = appName;
    public string AppVersion { get; } = appVersion;
    public string CustomerAccount { get; set; } = "";
    public ExtendedOptions ExtendedOptions { get; } = options ?? new ExtendedOptions();
    public CryptoProvider CryptoProvider { get; } = new();

    /// <summary>Device id: the override if set, else a hash of the machine name under the chosen algorithm.</summary>
    public string HardwareID => ExtendedOptions.HardwareID is { Length: > 0 } id ? id
        : string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes($"{ExtendedOptions.DeviceIdAlgorithm}|{Environment.MachineName}")).Select(b => b.ToString("x2")));
}

public class Customer(string email)
{
    public string Email { get; } = email;
    public string? Reference { get; set; }
}

public class LicenseID
{
    public string? Key { get; private set; }
    public string? User { get; private set; }
    public string? Password { get; private set; }
    public long? ServerId { get; private set; }

    public static LicenseID FromKey(string key, long? serverId) => new() { Key = key, ServerId = serverId };

    public static LicenseID FromUser(string user, long? serverId, string? password) =>
        new() { User = user, ServerId = serverId, Password = password };
}

public class LicenseFeature { public string Code { get; set; } = ""; }

public class CustomField { public string Name { get; set; } = ""; public string Value { get; set; } = ""; }

public class LicenseUser { public string FirstName { get; set; } = ""; public string LastName { get; set; } = ""; public string Email { get; set; } = ""; }

public class UserLicense
{
    public long Id { get; set; }
    public LicenseType LicenseType { get; set; }
    public bool IsTrial { get; set; }
    public bool LicenseActive { get; set; }
    public bool LicenseEnabled { get; set; }
    public DateTime ValidityPeriod { get; set; }
    public LicenseFeature[]? LicenseFeatures { get; set; }
}

public class UserLicensesData { public UserLicense License { get; set; } = new(); }

public class CustomerLicenseUser { public long LicenseId { get; set; } }

public interface ILicenseStatus
{
    bool IsActive();
    bool IsExpired();
}

/// <summary>An activated licence; this server never issues one.</summary>
public interface ILicense
{
    LicenseType Type();
    ILicenseStatus Status();
    bool IsTrial();
    bool IsExpired();
    bool IsValid();
    int DaysPassedSinceLastCheck();
    DateTime ValidityPeriodUTC();
    DateTime ValidityWithGracePeriodUTC();
    DateTime GracePeriodEndDateTimeUTC();
    string OrderStoreId();
    string Metadata();
    LicenseUser? LicenseUser();
    LicenseID Id();
    Customer? Owner();
    IEnumerable<LicenseFeature> Features();
    IEnumerable<CustomField> CustomFields();
    void LocalCheck();
    void Check();
    void Deactivate(bool deleteLocalFile);
    void Release();
}

public interface ILicenseManager
{
    void Initialize(Configuration configuration);
    string LicenseFilePath();
    ILicense? CurrentLicense();
    ILicense ActivateLicense(LicenseID licenseId);
    IEnumerable<UserLicensesData> GetUserLicenses(string email, string password);
    IEnumerable<CustomerLicenseUser> GetCustomerLicenseUsers(Customer customer);
    LicenseID? GetTrialLicense(Customer? customer, string policyName);
    void ClearLocalStorage();
}

/// <summary>The manager over a server that refuses every request: no licence is ever issued or stored.</summary>
public class LicenseManager : ILicenseManager
{
    private Configuration? _configuration;

    public void Initialize(Configuration configuration) =>
        _configuration = configuration ?? throw new ConfigurationException("Configuration is missing");

    public string LicenseFilePath() => Configured().ExtendedOptions.LicenseFilePath;

    // Nothing was ever activated here, so there is no local licence.
    public ILicense? CurrentLicense()
    {
        Configured();
        return null;
    }

    /// <summary>
    /// Throws without contacting any server. A key gives LicenseNotFoundException, and a user login
    /// gives MissingEmailException or UserNotFoundException. The SDK instead sends an activation
    /// request to the licence server and returns the activated licence.
    /// </summary>
    public ILicense ActivateLicense(LicenseID licenseId)
    {
        Configured();
        if (licenseId.Key == null)
            throw RefuseUser(licenseId.User);
        throw new LicenseNotFoundException("License not found");
    }

    /// <summary>
    /// Always throws here, while the SDK asks the licence server for the user's licences.
    /// </summary>
    public IEnumerable<UserLicensesData> GetUserLicenses(string email, string password)
    {
        Configured();
        throw RefuseUser(email);
    }

    /// <summary>
    /// Always throws here, while the SDK asks the licence server for the customer's licence users.
    /// </summary>
    public IEnumerable<CustomerLicenseUser> GetCustomerLicenseUsers(Customer customer)
    {
        Configured();
        throw new CustomerNotFoundException("Customer not found");
    }

    // No trial is offered.
    public LicenseID? GetTrialLicense(Customer? customer, string policyName)
    {
        Configured();
        return null;
    }

    public void ClearLocalStorage()
    {
        var path = Configured().ExtendedOptions.LicenseFilePath;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
            File.Delete(path);
    }

    private static LicenseSpringException RefuseUser(string? email) => string.IsNullOrEmpty(email)
        ? new MissingEmailException("Email is missing")
        : new UserNotFoundException("License user not found");

    private Configuration Configured() =>
        _configuration ?? throw new ConfigurationException("LicenseManager is not initialized");
}
