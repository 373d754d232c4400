using System.IO;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace iDeal.Api.Common.Utils
{
    /// <summary>  
    /// Used for Hybrid Decryption through the shared RSA and AES operations
    /// </summary>  
    public class CommonModel
    {
        /// <summary>  
        /// This method is used to Decrypt the Encrypted Text
        /// </summary>  
        public static string DecryptMixedEncryption(IConfiguration config, string encryptedMessage)
        {
            // Split the encrypted message into encrypted data and encrypted key.
            string[] data = encryptedMessage.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            // Expects exactly "aesData::rsaKey". Empty pieces are dropped before counting, so
            // "a::" fails.
            if (data.Length != 2)
            {
                throw new InvalidDataException("Encrypted message not received in correct format.");
            }

            string encryptedKey = data[1];
            // The RSA-decrypted bytes are read as UTF-8 and used as the AES passphrase, so they
            // must pass the 32-character check.
            string aesKey = Encoding.UTF8.GetString(new RsaEncryption(Serilog.Log.Logger, config).Decrypt(Convert.FromBase64String(encryptedKey))); //Decrypt key rsa
            return AesEncryption.Decrypt(data[0], aesKey); //Decrypt text by aes decrypted key
        }
    }
}
