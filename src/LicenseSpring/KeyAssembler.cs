// Holds NO key material and no decoder: the project's licence keys are not part of this tree, so every assembler
// returns empty material, the backend has no keys, and the licence stays invalid.
namespace TypinatorExpansion.LicenseSpring;

internal static class KeyAssembler
{
    public static byte[] AssembleSaltCiphertext() => Array.Empty<byte>();

    public static byte[] AssembleApiKeyCiphertext() => Array.Empty<byte>();

    public static byte[] AssembleSharedKeyCiphertext() => Array.Empty<byte>();
}
