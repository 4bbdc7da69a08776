/*
 * Maps free-text backend error messages to a LicenseFailureKind by case-insensitive substring
 * search, where the first matching keyword wins. For example, "License disabled and expired"
 * yields Disabled because that check comes first. Classify returns null when nothing matches.
 * ClassifyActivation ranks activation and transfer limits higher and falls back to Activation.
 */
namespace TypinatorExpansion.Licensing;

public static class LicenseFailureClassifier
{
    public static LicenseFailureKind? Classify(string? message)
    {
        if(string.IsNullOrEmpty(message))
        {
            return null;
        }

        if(Has(message, "disabled"))
        {
            return LicenseFailureKind.Disabled;
        }

        if(Has(message, "expired"))
        {
            return LicenseFailureKind.Expired;
        }

        // This check must stay before the "activated" check: "not activated" contains "activated",
        // so moving it would turn an inactive license into TooManyActivations.
        if(IsNotActive(message))
        {
            return LicenseFailureKind.Inactive;
        }

        if(Has(message, "activated"))
        {
            return LicenseFailureKind.TooManyActivations;
        }

        if(Has(message, "transferred"))
        {
            return LicenseFailureKind.TooManyTransfers;
        }

        if(Has(message, "not found"))
        {
            return LicenseFailureKind.NotFound;
        }

        return null;
    }

    public static LicenseFailureKind ClassifyActivation(string? message)
    {
        // Activation-limit keywords are checked before disabled and expired here, so "activated on
        // too many devices and disabled" gives TooManyActivations. Messages meaning not active
        // skip this block and fall through to Classify.
        if(!string.IsNullOrEmpty(message) && !IsNotActive(message))
        {
            if(Has(message, "activated"))
            {
                return LicenseFailureKind.TooManyActivations;
            }

            if(Has(message, "transferred"))
            {
                return LicenseFailureKind.TooManyTransfers;
            }
        }

        // An empty, null or unmatched message becomes the generic Activation kind, so this method
        // never returns null.
        return Classify(message) ?? LicenseFailureKind.Activation;
    }

    private static bool IsNotActive(string message)
    {
        return Has(message, "not active") || Has(message, "not activated");
    }

    private static bool Has(string message, string keyword)
    {
        return message.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }
}
