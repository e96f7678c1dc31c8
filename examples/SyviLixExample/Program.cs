/*
 * Feeds one text and password, taken from the arguments or from fixed defaults, through SyviLix's
 * EncryptionTool and GenericTool and prints each output beside its round trip. It covers AES with
 * the default salt and with a given salt, a parameter string, a derived key, and compression with
 * decompression.
 */
using System;
using SyviLix;

// Runs SyviLix's jobs on the text and password given: SyviLixExample "text" "password" [salt]
// SignText, VerifyText, SignParameters and VerifyParameters need the owner's RSA key material
// and are not called here.
internal static class Program
{
    private static void Main(string[] args)
    {
        string text = args.Length > 0 ? args[0] : "Gift certificate 0042";
        string password = args.Length > 1 ? args[1] : "secret";
        string salt = args.Length > 2 ? args[2] : "store-salt";

        string encrypted = EncryptionTool.EncryptStringAES(text, password);
        Console.WriteLine("AES (default salt): " + encrypted);
        Console.WriteLine("  decrypted:        " + EncryptionTool.DecryptStringAES(encrypted, password));
        string salted = EncryptionTool.EncryptStringAES(text, password, salt);
        Console.WriteLine("AES (salt " + salt + "): " + salted);
        Console.WriteLine("  decrypted:        " + EncryptionTool.DecryptStringAES(salted, password, salt));
        // Appending '!' puts a character outside the Base64 alphabet into the input, so this line
        // prints whatever DecryptStringAES gives for text it cannot decode.
        Console.WriteLine("Not Base64 passes:  " + EncryptionTool.DecryptStringAES(text + "!", password));

        // The trailing object array holds a null on purpose, so the printed string shows how
        // CreateParameterString renders a missing value.
        string parameters = EncryptionTool.CreateParameterString(password, text, 12.5m, new DateTime(2026, 12, 13, 9, 30, 0), new object[] { 7, null });
        Console.WriteLine("Parameter string:   " + parameters);
        Console.WriteLine("Derived key:        " + EncryptionTool.GetDerivedKey(password));

        string compressed = GenericTool.Compress(text);
        Console.WriteLine("Compressed:         " + compressed);
        Console.WriteLine("  decompressed:     " + GenericTool.Decompress(compressed));
    }
}
