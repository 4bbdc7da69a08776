using System.Security.Claims;
using System.Security.Principal;

namespace TypinatorExpansion.Diagnostics;

public static class UserUtils
{
    private static bool? _isElevated;
    private static bool? _isAdministratorAccount;

    /// <summary>
    /// Worked out once and cached; later calls return the first result.
    /// </summary>
    public static bool IsElevated => _isElevated ??= RunningAsAdmin();

    /// <summary>
    /// Shows whether the process token has the Administrator role, which is elevation, not just
    /// membership.
    /// </summary>
    public static bool RunningAsAdmin()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static bool IsAdministratorAccount => _isAdministratorAccount ??= CheckAdministratorAccount();

    /// <summary>
    /// Checks group membership of the Administrators SID, which can be true even when the process
    /// is not elevated.
    /// </summary>
    private static bool CheckAdministratorAccount()
    {
        using WindowsIdentity currentUser = System.Security.Principal.WindowsIdentity.GetCurrent();
        IdentityReferenceCollection? roles = currentUser.Groups;
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Groups can be null, and it leaves out deny-only groups, which is how a filtered
        // (non-elevated) token holds Administrators; those are read from the deny-only SID claims.
        return (roles is not null && roles.Contains(administrators)) ||
               currentUser.FindAll(ClaimTypes.DenyOnlySid).Any(claim => claim.Value == administrators.Value);
    }
}
