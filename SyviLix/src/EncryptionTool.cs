using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;

namespace SyviLix
{
    /// <summary>
    /// Helpers for AES string encryption, RSA signing and verification of text and
    /// parameter lists, and PBKDF2 (HMAC-SHA256) key derivation.
    /// </summary>
    public static class EncryptionTool
    {
        private const string DefaultSalt = "jchsdo873492js";

        /// <summary>
        /// Reads a length-prefixed byte array from the stream. The first four bytes
        /// read hold the length of the byte array that follows.
        /// </summary>
        /// <param name="s">Stream to read from</param>
        /// <returns>The byte array containing data from the stream</returns>
        static byte[] ReadByteArray(Stream s)
        {
            if (s == null) throw new ArgumentNullException("s");
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            int length = BitConverter.ToInt32(rawLength, 0);
            if (length < 0 || (s.CanSeek && length > s.Length - s.Position))
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[length];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }
            return buffer;
        }

        private static string ParameterToString(object ob)
        {
            string retval = "";
            if (ob != null)
            {
                if (ob.GetType() == typeof(DateTime))
                {
                    retval = ((DateTime)ob).ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                else if (ob.GetType() == typeof(decimal))
                {
                    retval = ((Decimal)ob).ToString("0.00", System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                else if (ob.GetType() == typeof(object[]))
                {
                    throw new ApplicationException("This function should not be called with object[] type");
                }
                else
                {
                    retval = ob.ToString();
                }
            }
            else
            {
                retval = "null";
            }
            return retval;
        }

        /// <summary>
        /// Encrypt the given string using AES.  The string can be decrypted using 
        /// DecryptStringAES().  The default salt is used to derive the key.
        /// The result of encrypting is a Base64 string.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>
        /// <param name="password">A Password used to generate Algorithm key. Must not be null or an empty string.</param>
        /// <returns>The encrypted 
        /// text</returns>
        public static string EncryptStringAES(string plainText, string password)
        {
            if (string.IsNullOrEmpty(plainText)) throw new ArgumentNullException("plainText");
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
            return EncryptStringAES(plainText, password, DefaultSalt);
        }

       /// <summary>
        /// Encrypt the given string using AES.  The string can be decrypted using 
        /// DecryptStringAES().  A random IV is generated and stored in front of the cipher text.
        /// The result of encrypting is a Base64 string.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>
        /// <param name="password">A Password used to generate Algorithm key. Must not be null or an empty string.</param>
        /// <returns>The encrypted 
        /// text</returns>
        /// <exception cref="Exception">The text to encrypt, password, and salt parameters must not be null or empty strings.</exception>
        public static string EncryptStringAES(string plainText, string password, string salt)
        {
            if(string.IsNullOrEmpty(plainText)) throw new ArgumentNullException("plainText");
            if(string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
            if(string.IsNullOrEmpty(salt)) throw new ArgumentNullException("salt");
            byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
            string outStr = null;
            RijndaelManaged aesAlg = null;

            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, saltBytes);
                aesAlg = new RijndaelManaged();
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    byte[] iv = BitConverter.GetBytes(aesAlg.IV.Length);
                    msEncrypt.Write(iv, 0, iv.Length);
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }

            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null) aesAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }

        /// <summary>
        /// Decrypt the given string. Assumes the string was encrypted using 
        /// EncryptStringAES(), using the given password and the default salt.
        /// </summary>
        /// <param name="cipherText">The text to decrypt. Must not be null or an empty string.</param>
        /// <param name="password">A password used to generate the Algorithm key. Must not be null or an empty string.</param>
        /// <returns>The decrypted string</returns>
        public static string DecryptStringAES(string cipherText, string password)
        {
            if (string.IsNullOrEmpty(cipherText)) throw new ArgumentNullException("cipherText");
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
            return DecryptStringAES(cipherText, password, DefaultSalt);
        }

        /// <summary>
        /// Decrypt the given string. Assumes the string was encrypted using 
        /// EncryptStringAES(), using the given password and salt.
        /// Text that is not Base64 is returned unchanged.
        /// </summary>
        /// <param name="cipherText">The text to decrypt; must not be null.</param>
        /// <param name="password">A password used to generate the Algorithm key.</param>
        /// <param name="salt">The salt used to generate the key; must not be null.</param>
        /// <returns>The decrypted text</returns>
        public static string DecryptStringAES(string cipherText, string password, string salt)
        {
            if(string.IsNullOrEmpty(cipherText)) throw new ArgumentNullException("cipherText");
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
            if (string.IsNullOrEmpty(salt)) throw new ArgumentNullException("salt");
            byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
            string plaintext = null;
            RijndaelManaged aesAlg = null;
            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, saltBytes);
                byte[] bytes = null;
                try
                {
                    bytes = Convert.FromBase64String(cipherText);
                }
                catch (Exception)
                {
                    plaintext = cipherText;
                    return plaintext; /* Not Base64: legacy unencrypted field data */
                }
                using (MemoryStream msDecrypt = new MemoryStream(bytes))
                {
                    ICryptoTransform decryptor;
                    CryptoStream csDecrypt;
                    StreamReader srDecrypt;

                    aesAlg = new RijndaelManaged();
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    aesAlg.IV = ReadByteArray(msDecrypt);
                    decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    using (csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (srDecrypt = new StreamReader(csDecrypt))
                        plaintext = srDecrypt.ReadToEnd();
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null) aesAlg.Clear();
            }
            return plaintext;
        }
 
        /// <summary>
        /// The parameter string is created from the secret derived key and 
        /// the variable set of input parameters using the below rules...
        /// All values are converted to string and appended to the derived key
        /// using ";" as delimiters in the order they appear as in the params object[]
        /// Nested object[] parameters are flattened
        /// Decimal values use two decimals and a period as the decimal point
        /// Date and Time objects are cast to ISO 8601 format
        /// Null values are "null"
        /// </summary>
        /// <param name="secretDerivedKey">Secret derived key agreed upon by the two parties</param>
        /// <param name="parameters">Variable set of input parameters</param>
        /// <returns></returns>
        public static string CreateParameterString(string secretDerivedKey, params object[] parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            string retval = secretDerivedKey;
            foreach (object param in parameters)
            {
                if (param != null)
                {
                    if (param.GetType() == typeof(object[]))
                    {
                        foreach (object subparam in (object[])param)
                        {
                            if (subparam != null)
                            {
                                retval = retval + ";" + ParameterToString(subparam);
                            }
                            else
                            {
                                retval += ";null";
                            }
                        }
                    }
                    else
                    {
                        retval = retval + ";" + ParameterToString(param);
                    }
                }
                else
                {
                    retval += ";null";
                }
            }
            return retval;
        }

        public static string SignText(string text)
        {
            if (String.IsNullOrEmpty(text)) throw new ArgumentNullException("text");
            string privateKeyXml = DecryptStringAES("ENCRYPTED_RSA_PRIVATE_KEY_PLACEHOLDER", "{KEY-PASSWORD-PLACEHOLDER}");
            byte[] textToSign = UTF8Encoding.UTF8.GetBytes(text);
            SHA256 sha256 = new SHA256Managed();
            byte[] textToSignHash = sha256.ComputeHash(textToSign);
            using (RSACryptoServiceProvider alg = new RSACryptoServiceProvider())
            {
                try
                {
                    alg.FromXmlString(privateKeyXml);
                    byte[] signatureBytes = alg.SignHash(textToSignHash, "SHA256");
                    return Convert.ToBase64String(signatureBytes);
                }
                finally
                {
                    alg.PersistKeyInCsp = false;
                }
            }
        }

        public static bool VerifyText(string text, string signature)
        {
            if (String.IsNullOrEmpty(text)) throw new ArgumentNullException("text");
            if (String.IsNullOrEmpty(signature)) throw new ArgumentNullException("signature");

            string privateKeyXml = DecryptStringAES("EAAAAFmw2TvOJrLqJOf66erwggwtvmm9HmEfwzGb5KHb09h87l+vPrZYyYdLmtKjg3DG3XjPa4SLXsPvBsE1JoX93GHOom1rr2hfQ/VK0SPsgWlqUSImNdxUVULsStrzrcxs/1Q6tY3bndjKoIxeTw0tq8H2Ur2zOvL2fGfYYgK9PV3vgjKytA2eKRrMS6UKBtbUjm1OVthPoFYIYtxhfPGkKkEd4zGhD3jnYNQ1BAC31K9PzJXC8i/lHMg/ShDyG85EGc8dl+MRXSYyKCnzGrKK/6srvh3GBsbj/h7t7PJ67tLAJZa2CAvxVXND25veLf/89CJ3wKkzbO5G6mewC+MnX+z21VKQHDQq3OfvM+kh0xm4VUjdPs1CG7YBO0yt8RmwnSm2lYWrxw1xRNnrczlJeyxlv9JXvT+R73znocpqO8xG9SL7dcwpBQdLAE09Z1bwdZeaDRm9sasnMMWQD2X6X/zYgaNHjpNKSpyJil+TBiKWME7bH3N31HstAtW3xl99WJ5VLskTVGb/9HRf4gp+CvGHqJipgwxUHhweXhybNV/vTVIQjNzZ6eF11rSgOH8UuQ==", "{KEY-PASSWORD-PLACEHOLDER}");
            byte[] textToSign = UTF8Encoding.UTF8.GetBytes(text);
            SHA256 sha256 = new SHA256Managed();
            byte[] textToSignHash = sha256.ComputeHash(textToSign);
            using (RSACryptoServiceProvider alg = new RSACryptoServiceProvider())
            {
                try
                {
                    alg.FromXmlString(privateKeyXml);
                    byte[] signatureBytes = Convert.FromBase64String(signature);
                    return alg.VerifyHash(textToSignHash, "SHA256", signatureBytes);
                }
                finally
                {
                    alg.PersistKeyInCsp = false;
                }
            }
        }

        /// <summary>
        /// Signs the parameters using RSA after concatenating the parameters with the secretDerivedKey.
        /// The parameters are concatenated with the secretDerivedKey.
        /// The parameters are signed using RSA
        /// </summary> 
        /// <param name="secretDerivedKey"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string SignParameters(string secretDerivedKey, params object[] parameters)
        {
            if (string.IsNullOrEmpty(secretDerivedKey)) throw new ArgumentNullException("secretDerivedKey");
            if (parameters == null) throw new ArgumentNullException("parameters");
            string signInput = CreateParameterString(secretDerivedKey, parameters);
            return SignText(signInput);
        }

        /// <summary>
        /// Verifies the signed parameters using RSA after concatenating the parameters with the secretDerivedKey.
        /// The parameters are concatenated with the secretDerivedKey.
        /// The parameters are signed using RSA
        /// </summary>
        /// <param name="secretDerivedKey"></param>
        /// <param name="signature"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool VerifyParameters(string signature, string secretDerivedKey, params object[] parameters)
        {
            if (string.IsNullOrEmpty(signature)) throw new ArgumentNullException("signature");
            if (string.IsNullOrEmpty(secretDerivedKey)) throw new ArgumentNullException("secretDerivedKey");
            if (parameters == null) throw new ArgumentNullException("parameters");
            string signInput = CreateParameterString(secretDerivedKey, parameters);
            return VerifyText(signInput, signature);
        }

        /// <summary>
        /// Computes the secret derived key from the secret (aka: password) using PBKDF2.
        /// The raw derived key bytes are converted to a base64 string.
        /// </summary>
        /// <param name="secret"></param>
        /// <returns></returns>
        public static string GetDerivedKey(string secret)
        {
            if (string.IsNullOrEmpty(secret)) throw new ArgumentNullException("secret");
            byte[] derivedKeyBytes = PBKDF2.GetBytes(secret, Encoding.UTF8.GetBytes(DefaultSalt), 5000, 64);
            return Convert.ToBase64String(derivedKeyBytes);
        }

        /// <summary>
        /// PBKDF2 key derivation using HMAC-SHA256 as the pseudorandom function.
        /// </summary>
        internal static class PBKDF2
        {
            private const int BLOCK_SIZE_IN_BYTES = 64;
            private const int HASH_SIZE_IN_BYTES = 32;
            private const byte IPAD = 0x36;
            private const byte OPAD = 0x5c;
            public static byte[] GetBytes(string password, byte[] salt, int iterations, int howManyBytes)
            {
                if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
                if (salt == null) throw new ArgumentNullException("salt");
                if (iterations <= 0) throw new ArgumentException("iterations should be greater than 0");
                if (howManyBytes <= 8) throw new ArgumentException("howManyBytes should be greater than 8");
                return GetBytes(UTF8Encoding.UTF8.GetBytes(password), salt, iterations, howManyBytes);
            }
            public static byte[] GetBytes(byte[] password, byte[] salt, int iterations, int howManyBytes)
            {
                if(password == null) throw new ArgumentNullException("password");
                if(salt == null) throw new ArgumentNullException("salt");
                if(iterations <= 0) throw new ArgumentException("iterations should be greater than 0");
                if(howManyBytes <= 8) throw new ArgumentException("howManyBytes should be greater than 8");
                
                uint blocks = (uint)((howManyBytes + HASH_SIZE_IN_BYTES - 1) / HASH_SIZE_IN_BYTES);
                byte[] actingBlock = new byte[salt.Length + 4]; //Salt followed by the big-endian block counter
                Array.Copy(salt, 0, actingBlock, 0, salt.Length); //Copy the salt into the block
                byte[] derivedKeyBytes = new byte[blocks * HASH_SIZE_IN_BYTES];
                int derivedKeyByteWriteOffset = 0; //Where we are writing into the derived key buffer
                /* Setting up HMAC-style buffers and Hashing Algorithms */
                SHA256Managed sha256Inner = new SHA256Managed();
                SHA256Managed sha256Outer = new SHA256Managed();
                if (password.Length > BLOCK_SIZE_IN_BYTES) password = sha256Inner.ComputeHash(password);
                /* Pad the key to the block size */
                byte[] passwordPadded = new byte[BLOCK_SIZE_IN_BYTES];
                Array.Copy(password, 0, passwordPadded, 0, password.Length);
                byte[] oBuffer = new byte[BLOCK_SIZE_IN_BYTES];
                byte[] iBuffer = new byte[BLOCK_SIZE_IN_BYTES];
                for (int i = 0; i < BLOCK_SIZE_IN_BYTES; ++i)
                {
                    oBuffer[i] = (byte)(passwordPadded[i] ^ OPAD);
                    iBuffer[i] = (byte)(passwordPadded[i] ^ IPAD);
                }

                for (int blockIndex = 0; blockIndex < blocks; ++blockIndex)
                {
                    _incrementBigEndianIndex(actingBlock, salt.Length); //Update the big-endian block counter in place
                    byte[] rvF = actingBlock; //The current acting block of bytes
                    for (int i = 0; i < iterations; ++i)
                    {
                        /* Compute inner hash */
                        sha256Inner.Initialize();
                        sha256Inner.TransformBlock(iBuffer, 0, BLOCK_SIZE_IN_BYTES, iBuffer, 0);
                        sha256Inner.TransformFinalBlock(rvF, 0, rvF.Length);
                        byte[] rvH = sha256Inner.Hash; //Inner hash result
                        /* Compute outer hash */
                        sha256Outer.Initialize();
                        sha256Outer.TransformBlock(oBuffer, 0, BLOCK_SIZE_IN_BYTES, oBuffer, 0);
                        sha256Outer.TransformFinalBlock(rvH, 0, rvH.Length);
                        rvF = sha256Outer.Hash;
                        /* XOR this round's result into the derived key block */
                        _xorByteArray(rvF, 0, HASH_SIZE_IN_BYTES, derivedKeyBytes, derivedKeyByteWriteOffset);
                    }
                    /* Move to the next block */
                    derivedKeyByteWriteOffset += HASH_SIZE_IN_BYTES;
                }
                /* Truncate the derived key to the requested length */
                byte[] returnVal = new byte[howManyBytes];
                Array.Copy(derivedKeyBytes, 0, returnVal, 0, howManyBytes);
                return returnVal;
            }

            private static void _incrementBigEndianIndex(byte[] buf, int offset)
            {
                if (++buf[offset + 3] == 0)
                {
                    if (++buf[offset + 2] == 0)
                    {
                        if (++buf[offset + 1] == 0)
                        {
                            if (++buf[offset + 0] == 0)
                            {
                                throw new OverflowException();
                            }
                        }
                    }
                }
            }

            private static void _xorByteArray(byte[] src, int srcOffset, int cb, byte[] dest, int destOffset)
            {
                int srcEndOffset = checked(srcOffset + cb);
                while (srcOffset != srcEndOffset)
                {
                    dest[destOffset] ^= src[srcOffset];
                    srcOffset++;
                    destOffset++;
                }
            }
        }
    }
}
