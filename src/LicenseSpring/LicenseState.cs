/*
 * Lists the license check outcomes as named states; Ok is the first member with value zero, so
 * default(LicenseState) and any unset field read as Ok.
 */
namespace TypinatorExpansion.LicenseSpring
{
    public enum LicenseState
    {
        Ok,
        Invalid,
        Expired,
        MaxActivations,
        MaxTransfers,
        InGracePeriod,
        InternetRequired,
        NotRegistered,
        LoginFailed,
        CheckError,
        WrongFeature, 
        UpdateRequired,
        LoginFailedTooManyTimes,
        DeviceNotFound,
        ClockTampered,
        NoLicense,
        CorruptedLicense,
    }
}
