/*
 * Translates the licensing enums into the short camelCase codes a front end keys on, with one
 * extension method per enum; each is a switch that rejects any value it does not list.
 */
using TypinatorExpansion.LicenseSpring;

namespace TypinatorExpansion.Licensing
{
    public static class LicenseStateExtensions
    {
        /// <summary>
        /// Each LicenseState maps to its own name in camelCase, so LicenseState.MaxActivations
        /// gives "maxActivations". A value outside the listed cases, such as a cast integer, throws
        /// ArgumentOutOfRangeException rather than returning a fallback code, so every new enum
        /// member needs a case here.
        /// </summary>
        public static string ToAngularCode(this LicenseState state)
        {
            return state switch
            {
                LicenseState.Ok => "ok",
                LicenseState.Invalid => "invalid",
                LicenseState.Expired => "expired",
                LicenseState.MaxActivations => "maxActivations",
                LicenseState.MaxTransfers => "maxTransfers",
                LicenseState.InGracePeriod => "inGracePeriod",
                LicenseState.InternetRequired => "internetRequired",
                LicenseState.NotRegistered => "notRegistered",
                LicenseState.LoginFailed => "loginFailed",
                LicenseState.CheckError => "checkError",
                LicenseState.WrongFeature => "wrongFeature",
                LicenseState.UpdateRequired => "updateRequired",
                LicenseState.LoginFailedTooManyTimes => "loginFailedTooManyTimes",
                LicenseState.DeviceNotFound => "deviceNotFound",
                LicenseState.ClockTampered => "clockTampered",
                LicenseState.NoLicense => "noLicense",
                LicenseState.CorruptedLicense => "corruptedLicense",
                _ => throw new System.ArgumentOutOfRangeException(nameof(state), state, "Unknown LicenseState")
            };
        }

        /// <summary>
        /// Failed is reported as "checkError", the same code as LicenseState.CheckError, and
        /// InternetRequired shares its code with the license state, so a consumer can handle both
        /// kinds of result with one set of codes.
        /// </summary>
        public static string ToAngularCode(this TrialRequestResult result)
        {
            return result switch
            {
                TrialRequestResult.Sent => "sent",
                TrialRequestResult.NotOffered => "notOffered",
                TrialRequestResult.InternetRequired => "internetRequired",
                TrialRequestResult.Failed => "checkError",
                _ => throw new System.ArgumentOutOfRangeException(nameof(result), result, "Unknown TrialRequestResult")
            };
        }

        /// <summary>
        /// OtherLicenseCheckResult.Failed likewise collapses onto "checkError", while the other
        /// five outcomes each get a code of their own.
        /// </summary>
        public static string ToAngularCode(this OtherLicenseCheckResult result)
        {
            return result switch
            {
                OtherLicenseCheckResult.Switched => "switched",
                OtherLicenseCheckResult.NoOtherLicense => "noOtherLicense",
                OtherLicenseCheckResult.NotATrial => "notATrial",
                OtherLicenseCheckResult.WrongPassword => "wrongPassword",
                OtherLicenseCheckResult.InternetRequired => "internetRequired",
                OtherLicenseCheckResult.Failed => "checkError",
                _ => throw new System.ArgumentOutOfRangeException(nameof(result), result, "Unknown OtherLicenseCheckResult")
            };
        }
    }
}
