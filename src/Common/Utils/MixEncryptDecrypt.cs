using System;
using System.Text;
using iDeal.Api.Common.Exceptions;
using Serilog;
using Microsoft.Extensions.Configuration;

namespace iDeal.Api.Common.Utils
{
    /// <summary>  
    /// Used for Hybrid Encryption/Decryption
    /// </summary>  
    public static class MixEncryptDecrypt
    {
        /// <summary>  
        /// This method is used to Decrypt the Encrypted Text
        /// </summary>  
        /// <param name="encryptedMessage">Encrypted Text</param>  
        /// <returns></returns>  
        public static string DecryptMixedEncryption(string encryptedMessage, IConfiguration configuration, ILogger logger)
        {
            // Null or empty throws here instead of failing inside Split.
            if (string.IsNullOrEmpty(encryptedMessage))
            {
                throw new NullValueException("EXCP_NULL_VALUE");

            }
            // Split the encrypted message (base64 encoded) into encrypted data and encrypted key.
            string[] data = encryptedMessage.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            // Format is "aesCipher::rsaKeyBase64". Empty segments are removed, so exactly two
            // non-empty parts are required.
            if (data.Length != 2)
            {
                throw new InvalidFormatException("EXCP_INVALID_ENCRYPTION_MSG");

            }
            string signature = data[0];
            string key = data[1];
            // Bad Base64 in the key part throws FormatException from here. AesEncryption only
            // catches it for the data part.
            byte[] encryptedKeyByte = Convert.FromBase64String(key);

            // The constructor reads the key file, so every call here loads the keys from disk.
            RsaEncryption rsa = new RsaEncryption(logger, configuration);

            byte[] decryptedKey = rsa.Decrypt(encryptedKeyByte); //Decrypt key rsa
            string aesKey = Encoding.UTF8.GetString(decryptedKey); //aes key in byteArray convert to string

            // AesEncryption.Decrypt returns empty on its handled errors, so an empty result can
            // mean failure.
            return AesEncryption.Decrypt(signature, aesKey); //Decrypt text by aes decrypted key


        }

        /// <summary>  
        /// This method is used to Encrypt the plain Text
        /// </summary>  
        /// <param name="textToEncrypt">Text to Encrypt</param>  
        /// <returns></returns>  
        /// This method will be used when we doing encrypting in our application as AES Encrypt
        public static string? EncryptAes(string textToEncrypt, string passPhrase, IConfiguration configuration,ILogger logger)
        {

            //Encrypting text with AES technique            
            string signature = AesEncryption.Encrypt(textToEncrypt, passPhrase);
            
            // Returns empty, not null, when the text is empty or the passphrase is under 32
            // characters.
            return signature;
        }


    }
}
