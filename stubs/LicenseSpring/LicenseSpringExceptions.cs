// Stands in for the LicenseSpring SDK's exceptions: one flat hierarchy, each directly under LicenseSpringException.
namespace LicenseSpring;

public class LicenseSpringException(string message, Exception? inner = null) : Exception(message, inner);

public class OAuthException(string message, string errorCode = "") : LicenseSpringException(message)
{
    public string ErrorCode { get; } = errorCode;
}

public class NetworkException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class TrialLicenseExpiredException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseExpiredException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseDisabledException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseInactiveException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseStateException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseNotFoundException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class DeviceNotLicensedException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class DeviceBlacklistedException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class VMIsNotAllowedException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class NotEnoughConsumptionException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class NegativeConsumptionsNotAllowedException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class CannotBeActivatedNowException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class BorrowLicenseException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseActivationException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ProductNotFoundException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ProductMismatchException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class AppVersionNotFoundException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ProductVersionNotSupported(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ProductNotBundleException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class BundleMismatchException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class InvalidLicenseFeatureException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class InvalidLicenseFeatureCodeException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class MaxFloatingReachedException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class FeatureNotFloatingException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class FloatingFeatureDeviceNotInUseException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class SignatureMismatchException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class DateTimeCheatingException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class DateHeaderInvalidException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class RequestDateInvalidException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class UserNotFoundException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class CustomerNotFoundException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class MissingEmailException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class PasswordChangeNotAllowedException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class MissingParametersException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class InvalidAuthMethodException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ApiKeyException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class APINotFoundException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ConfigurationException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LocalLicenseException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class ActivationFileException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class AirGapActivationException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class HardwareKeyException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class LicenseServerException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
public class UnknownLicenseSpringException(string message, Exception? inner = null) : LicenseSpringException(message, inner);
