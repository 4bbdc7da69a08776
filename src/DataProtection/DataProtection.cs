// Decodes NOTHING: no decoder and no key material are in this tree; Decrypt returns an empty string for any input.
namespace TypinatorWindows.App.DataProtection;

public static class DataProtection
{
    public static string Decrypt(byte[] ciphertext) => "";
}
