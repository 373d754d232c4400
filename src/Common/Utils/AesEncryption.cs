using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace iDeal.Api.Common.Utils
{

    /// <summary>  
    /// Used for AES encryption and decryption
    /// </summary>  
    public static class AesEncryption
    {
        /// <summary>
        /// Key size in bits. The derived key is keySize / 8 = 32 bytes.
        /// </summary>
        private static readonly int keySize = 256;
        private static readonly int blockSize = 128;
        private static ILogger logger = Log.Logger;
        /// <summary>
        /// The one-argument overloads use this value, so it must meet the 32-character minimum in
        /// GetSaltAndIv.
        /// </summary>
        private static readonly string passPhrase = "YOUR-AES-PASSPHRASE-PLACEHOLDER!";

        /// <summary>  
        /// This method is used to Encrypt the string with the class's own passphrase
        /// </summary>  
        public static string Encrypt(string text) => Encrypt(text, passPhrase);

        /// <summary>  
        /// This method is used to Decrypt the string with the class's own passphrase
        /// </summary>  
        public static string Decrypt(string encryptedText) => Decrypt(encryptedText, passPhrase);

        /// <summary>  
        /// This method is used to Encrypt the string
        /// </summary>  
        public static string Encrypt(string text, string passphrase)
        {
            logger.Verbose($"Inside Encrypt() method.");
            try
            {
                // Null or empty input returns empty, so an empty result does not by itself signal
                // failure.
                if (string.IsNullOrEmpty(text))
                {
                    logger.Verbose($"Encrypt(): text = null/empty.");
                    return string.Empty;
                }

                using (var aes = Aes.Create())
                {
                    aes.KeySize = keySize;
                    aes.BlockSize = blockSize;
                    byte[] salt, iv;
                    // Salt and IV come from the passphrase bytes, so the same text and passphrase
                    // always produce the same output.
                    bool isValid = GetSaltAndIv(passphrase, out salt, out iv);
                    if (!isValid)
                    {
                        logger.Error($"Encrypt(): Error while getting salt and iv value from passphrase.");
                        return string.Empty;
                    }
                    logger.Debug($"Encrypt(): salt and iv generated successfully.");

                    // Using the SHA512 hashing algorithm makes it more secure. The iterations parameters is used to create more iterations to produce a stronger resulting output. The key and IV can also be created with the GetBytes() function instead; therefore, the salt variable is duplicated in both.
                    int iterations = 1000;  // Creating the Rfc2898 object using the SHA512 has algorithm.
                    // Encrypt and Decrypt must use the same iteration count and hash, or the keys
                    // differ and decryption fails.
                    var key = new Rfc2898DeriveBytes(passphrase, salt, iterations, HashAlgorithmName.SHA512);  // Creates the 256-bit key.
                    logger.Debug($"Encrypt(): Derived key generated successfully.");

                    // The key must be set after KeySize, because setting KeySize clears any key
                    // already assigned.
                    aes.Key = key.GetBytes(aes.KeySize / 8);  //generate key from known values.
                    aes.IV = iv;

                    using (var encryptStream = new MemoryStream())
                    {
                        using (var encryptor = new CryptoStream(encryptStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            using (var writer = new StreamWriter(encryptor))
                            {
                                // StreamWriter writes UTF-8, which matches the StreamReader in
                                // Decrypt.
                                writer.Write(text);
                            }
                        }
                        // Read only after the CryptoStream is disposed, since disposing it writes
                        // the final padded block.
                        return Convert.ToBase64String(encryptStream.ToArray());
                    }
                }
            }
            catch (ArgumentException ex)
            {
                logger.Error(ex, $"Encrypt(): Argument error while encrypting.");

            }
            // Reached only after an ArgumentException was caught. Other exceptions propagate to
            // the caller.
            return string.Empty;
        }


        /// <summary>  
        /// This method is used to Decrypt the string
        /// </summary>  

        public static string Decrypt(string encryptedText, string passphrase)
        {
            logger.Verbose($"Inside Decrypt() method.");
            try
            {
                if (string.IsNullOrEmpty(encryptedText))
                {
                    logger.Verbose($"Decrypt(): text = null/empty.");
                    return string.Empty;
                }

                byte[] salt, iv;
                bool isValid = GetSaltAndIv(passphrase, out salt, out iv);
                if (!isValid)
                {
                    logger.Error($"Decrypt(): Error while getting value for salt and iv and so unable to decrypt.");
                    return string.Empty;
                }
                logger.Debug($"Decrypt(): salt and iv calculated successfully.");

                // Invalid Base64 throws FormatException, which is caught below and turned into an
                // empty result.
                byte[] cipherText = Convert.FromBase64String(encryptedText);
                logger.Debug($"Decrypt(): encrypted text converted to byte array successfully.");

                using (var aes = Aes.Create())
                {
                    aes.KeySize = keySize;
                    aes.BlockSize = blockSize;

                    int iterations = 1000;  // Creating the Rfc2898 object using the SHA512 has algorithm.
                    var key = new Rfc2898DeriveBytes(passphrase, salt, iterations, HashAlgorithmName.SHA512);  // Creates the 256-bit key.
                    aes.Key = key.GetBytes(aes.KeySize / 8);  //generate key from known values.
                    aes.IV = iv;

                    using (var msDecrypt = new MemoryStream(cipherText))
                    {
                        using (var decryptor = new CryptoStream(msDecrypt, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (var reader = new StreamReader(decryptor))
                            {
                                logger.Debug($"Decrypt(): Decrypting text.");
                                // A wrong passphrase can raise CryptographicException on padding,
                                // and this method does not catch it.
                                string text = reader.ReadToEnd();
                                logger.Debug($"Decrypt(): Text decrypted successfully.");
                                return text;
                            }
                        }
                    }
                }
            }
            catch (ArgumentException ex)
            {
                logger.Error(ex, "Decrypt(): Argument error while decrypting. encryptedText={encryptedText}", encryptedText);

            }
            catch (FormatException ex)
            {
                logger.Error(ex, "Decrypt(): Format error while generating derived key. encryptedText={encryptedText}", encryptedText);
            }
            return string.Empty;
        }


        /// <summary>
        /// Returns false for a null, blank or under-32-character passphrase, leaving salt and IV as
        /// empty arrays.
        /// </summary>
        private static bool GetSaltAndIv(string passphrase, out byte[] salt, out byte[] iv)
        {
            // Both outs share one empty array until real values are assigned.
            salt = iv = new byte[0];
            try
            {
                // At least 32 characters gives at least 32 UTF-8 bytes, enough for both 16-byte
                // copies.
                if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 32)
                {
                    return false;
                }

                byte[] passphrasekey = Encoding.UTF8.GetBytes(passphrase);

                // Salt must be atleast 8 bytes long to comply with RFC2898.
                salt = new byte[16];
                // Bytes 0–15 of the passphrase become the salt.
                Buffer.BlockCopy(passphrasekey, 0, salt, 0, 16);

                // Initialization vector must be either 8 or 16 bytes for AES.
                iv = new byte[16];
                // Bytes 16–31 become the IV. Anything after byte 31 affects only the derived key.
                Buffer.BlockCopy(passphrasekey, 16, iv, 0, 16);
                return true;
            }
            catch (ArgumentNullException ex)
            {
                logger.Error(ex, $"GetSaltAndIv(): ArgumentNull error while assigning salt and iv value.");

            }
            catch (ArgumentOutOfRangeException ex)
            {
                logger.Error(ex, $"GetSaltAndIv(): OutOfRange error while assigning salt and iv value.");

            }

            return false;
        }


    }
}
