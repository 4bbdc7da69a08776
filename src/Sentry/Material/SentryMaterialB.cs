namespace TypinatorExpansion.Sentry.Material;

/// <summary>
/// Obfuscated Sentry DSN fragment; see <see cref="SentryMaterialA"/>.
/// </summary>
internal static class SentryMaterialB
{
    /// <summary>
    /// A readonly field still allows writes to its elements; the length here is fixed at 57.
    /// </summary>
    internal static readonly byte[] DsnBytes = new byte[57];
}
