/*
 * Encrypts text with one pass phrase, then decrypts it with that phrase and with another, and
 * expects the original text back only with the matching phrase.
 */
using System.Security.Cryptography;
using Dorvara.Licensing;
using Xunit;

public class StringCipherTests
{
    private const string Salt = "test salt";
    /// <summary>
    /// Sixteen ASCII characters give the 16-byte IV that the default 128-bit Rijndael block needs.
    /// </summary>
    private const string InitVector = "0123456789abcdef";

    [Fact]
    public void DecryptReturnsTheTextOnlyWithTheSamePassPhrase()
    {
        string cipherText = StringCipher.Encrypt("START 12/18/2026", "pass phrase", Salt, "SHA1", 2, InitVector, 128);
        string otherText;
        // A wrong key usually fails the padding check with CryptographicException; if it happens
        // to decrypt, the resulting text must still differ.
        try
        {
            otherText = StringCipher.Decrypt(cipherText, "other phrase", Salt, "SHA1", 2, InitVector, 128);
        }
        catch (CryptographicException)
        {
            otherText = null;
        }

        Assert.Equal("START 12/18/2026", StringCipher.Decrypt(cipherText, "pass phrase", Salt, "SHA1", 2, InitVector, 128));
        Assert.NotEqual("START 12/18/2026", otherText);
    }
}
