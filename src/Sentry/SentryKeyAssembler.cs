using System.Security.Cryptography;
using System.Text;
using TypinatorExpansion.Sentry.Material;

namespace TypinatorExpansion.Sentry;

/// <summary>
/// Reassembles the obfuscated Sentry DSN ciphertext from its three material classes:
/// the parts are concatenated (A + B + C) and XORed with a mask derived from a seed
/// string, yielding the ciphertext that DataProtection.Decrypt consumes.
/// </summary> 
internal static class SentryKeyAssembler
{
    private const string MaskSeed = "TypWinKeyAssembler:Typinator";

    public static byte[] AssembleDsnCiphertext()
    {
        return Assemble(
            SentryMaterialA.DsnBytes,
            SentryMaterialB.DsnBytes,
            SentryMaterialC.DsnBytes);
    }
    
    /// <summary>
    /// Concatenates the three parts and XORs the result with the mask.
    /// </summary>
    private static byte[] Assemble(byte[] a, byte[] b, byte[] c)
    {
        byte[] mask = DeriveMask();
        
        // The parts are concatenated in A, B, C order, and the mask indexes the combined buffer,
        // so reordering the parts changes every byte after the first part.
        byte[] assembled = new byte[a.Length + b.Length + c.Length];
        Buffer.BlockCopy(a, 0, assembled, 0, a.Length);
        Buffer.BlockCopy(b, 0, assembled, a.Length, b.Length);
        Buffer.BlockCopy(c, 0, assembled, a.Length + b.Length, c.Length);
        
        for (int i = 0; i < assembled.Length; i++)
        {
            // The mask is a 32-byte SHA-256 digest reused cyclically. For example, byte 40 is
            // XORed with mask[8].
            assembled[i] ^= mask[i % mask.Length];
        }
        return assembled;
    }

    private static byte[] DeriveMask()
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(MaskSeed));
    }
}
