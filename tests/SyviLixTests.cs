/*
 * Checks the SyviLix helpers: AES string encryption with an optional salt, text that is not base64
 * passing through, argument checks, parameter-string formatting, the PBKDF2 routine against a
 * known vector, and length-prefixed compression.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SyviLix;
using Xunit;

public class SyviLixTests
{
    [Fact]
    public void AesRoundTripWithDefaultAndGivenSalt()
    {
        string cipher = EncryptionTool.EncryptStringAES("Tegoedbon 25 EUR", "hunter2");
        // Encrypting the same text twice gives different ciphertexts, so each call mixes in fresh
        // data. Decryption still recovers the text.
        Assert.NotEqual(cipher, EncryptionTool.EncryptStringAES("Tegoedbon 25 EUR", "hunter2"));
        Assert.Equal("Tegoedbon 25 EUR", EncryptionTool.DecryptStringAES(cipher, "hunter2"));

        string salted = EncryptionTool.EncryptStringAES("Tegoedbon 25 EUR", "hunter2", "store-salt");
        Assert.Equal("Tegoedbon 25 EUR", EncryptionTool.DecryptStringAES(salted, "hunter2", "store-salt"));
        // Text encrypted with a given salt does not decrypt without that salt, and a wrong
        // password fails in the same way.
        Assert.Throws<CryptographicException>(() => EncryptionTool.DecryptStringAES(salted, "hunter2"));
        Assert.Throws<CryptographicException>(() => EncryptionTool.DecryptStringAES(cipher, "wrong"));
    }

    [Fact]
    public void TextThatIsNotBase64PassesThrough()
    {
        // Input that is not valid base64 is returned unchanged instead of raising an error.
        Assert.Equal("legacy value!", EncryptionTool.DecryptStringAES("legacy value!", "hunter2"));
    }

    [Fact]
    public void MalformedIvLengthIsRefused()
    {
        string cipher = Convert.ToBase64String(new byte[] { 0xFF, 0xFF, 0, 0, 1, 2, 3 });
        // Assert.Throws matches the exact type, so this requires SystemException itself and not a
        // subclass.
        Assert.Throws<SystemException>(() => EncryptionTool.DecryptStringAES(cipher, "hunter2"));
    }

    [Fact]
    public void EmptyArgumentsAreRefused()
    {
        // Empty strings are refused with ArgumentNullException, not ArgumentException.
        Assert.Throws<ArgumentNullException>(() => EncryptionTool.EncryptStringAES("", "hunter2"));
        Assert.Throws<ArgumentNullException>(() => EncryptionTool.EncryptStringAES("text", ""));
        Assert.Throws<ArgumentNullException>(() => EncryptionTool.EncryptStringAES("text", "hunter2", ""));
        Assert.Throws<ArgumentNullException>(() => EncryptionTool.DecryptStringAES("", "hunter2"));
        Assert.Throws<ArgumentNullException>(() => EncryptionTool.GetDerivedKey(""));
        // A null params array is refused too.
        Assert.Throws<ArgumentNullException>(() => EncryptionTool.CreateParameterString("key", null));
    }

    [Fact]
    public void ParameterStringFlattensAndFormats()
    {
        // Values are joined with semicolons. Decimals get two places with a dot, the DateTime is
        // in sortable form, null becomes the word null, and a nested object array is flattened in
        // place.
        string s = EncryptionTool.CreateParameterString("key", "a", 12.5m, new DateTime(2026, 12, 13, 9, 30, 5), null, new object[] { 7, null, 1.5m });
        Assert.Equal("key;a;12.50;2026-12-13T09:30:05;null;7;null;1.50", s);
    }

    [Fact]
    public void Pbkdf2MatchesPublishedVector()
    {
        // RFC 7914, section 11: PBKDF2-HMAC-SHA-256, P = "passwd", S = "salt", c = 1, dkLen = 64.
        byte[] ab = EncryptionTool.PBKDF2.GetBytes("passwd", System.Text.Encoding.ASCII.GetBytes("salt"), 1, 64);
        Assert.Equal("55ac046e56e3089fec1691c22544b605f94185216dde0465e68b9d57c20dacbc49ca9cccf179b645991664b39d77ef317c71b845b1e30bd509112041d3a19783",
            BitConverter.ToString(ab).Replace("-", "").ToLowerInvariant());
        // 88 characters is the base64 length of 64 bytes: four characters for each of 22
        // three-byte groups.
        Assert.Equal(88, EncryptionTool.GetDerivedKey("hunter2").Length);
    }

    [Fact]
    public void CompressedTextComesBack()
    {
        string text = "Grüße; 12.50; 2026-12-13";
        string compressed = GenericTool.Compress(text);
        // The first four decoded bytes hold the UTF-8 byte count of the original. ü and ß take two
        // bytes each, so the 24-character text gives 26.
        Assert.Equal(System.Text.Encoding.UTF8.GetByteCount(text), BitConverter.ToInt32(Convert.FromBase64String(compressed), 0));
        Assert.Equal(text, GenericTool.Decompress(compressed));
    }

    [Fact]
    public void NegativeLengthPrefixIsRefused()
    {
        byte[] ab = Convert.FromBase64String(GenericTool.Compress("text"));
        // Overwriting that count with -1 must be rejected as invalid data.
        BitConverter.GetBytes(-1).CopyTo(ab, 0);
        Assert.Throws<InvalidDataException>(() => GenericTool.Decompress(Convert.ToBase64String(ab)));
    }
}
