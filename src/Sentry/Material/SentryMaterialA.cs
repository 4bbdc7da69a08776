namespace TypinatorExpansion.Sentry.Material;

/// <summary>
/// Obfuscated Sentry DSN fragment.
/// </summary>
internal static class SentryMaterialA
{
    /// <summary>
    /// A readonly field still allows writes to its elements; the length here is fixed at 76.
    /// </summary>
    internal static readonly byte[] DsnBytes = new byte[76];
}
