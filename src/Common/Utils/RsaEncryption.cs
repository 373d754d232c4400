/*
 * Wraps one RSA instance whose keys are loaded from the active RsaKeyPair row of IdealKeys.xml
 * under the configured RepositoryPath when the object is constructed. It encrypts and decrypts
 * with OAEP-SHA256 padding and can export or import the private key as password-protected PKCS#8,
 * using the configured RsaKeyPassword, and the public key as PKCS#1. If no usable row is found,
 * the instance keeps the random 3072-bit pair created by RSA.Create, so data encrypted elsewhere
 * will not decrypt with it.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using iDeal.Api.Common.Exceptions;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System;
using System.Security.Cryptography;
using System.Text;

namespace iDeal.Api.Common.Utils
{
    public class RsaEncryption
    {
        private readonly RSA _rsa;
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;
        /// <summary>
        /// This size applies only to the key generated at creation; keys imported from XML keep
        /// their own size.
        /// </summary>
        private readonly int _keySize = 3072;
        /// <summary>
        /// This is the PBKDF2 iteration count used when the private key is exported with a
        /// password.
        /// </summary>
        private readonly int _iteration = 10000;
        private readonly string _rsaKeyPwd;

        /// <summary>  
        /// Constructor
        /// </summary>  
        public RsaEncryption(ILogger logger, IConfiguration configuration)
        {
            _configuration = configuration;
            _logger = logger.ForContext<RsaEncryption>();
            // If the setting is missing, the password is an empty string, and export and import
            // then use an empty password.
            _rsaKeyPwd = configuration["RsaKeyPassword"] ?? string.Empty;
            _rsa = RSA.Create(_keySize);
            // Construction fails with the exception rethrown from here if the repository path is
            // unset or the XML file cannot be loaded.
            LoadKeysFromXml();
        }

        private void LoadKeysFromXml()
        {
            try
            {
                var repositoryPath = _configuration["RepositoryPath"];
                if (string.IsNullOrEmpty(repositoryPath))
                {
                    throw new NullValueException("EXCP_REPOSITORY_PATH_NOT_FOUND");

                }
                string masterXmlPath = Path.Combine(repositoryPath, "IdealKeys.xml");
                var doc = XDocument.Load(masterXmlPath);
                // Attribute values are compared with ordinal, case-sensitive Equals, so IsActive
                // must be exactly "true", and the first matching Row in document order wins.
                var rsaRow = doc.Descendants("Row")?.Where(e =>
                    e.Attribute("IsActive")?.Value.Equals("true") == true &&
                    e.Attribute("Name")?.Value.Equals("RsaKeyPair") == true)?.FirstOrDefault();

                if (rsaRow != null)
                {
                    string publicKey = rsaRow.Attribute("RsaPublicKey")?.Value ?? string.Empty;
                    string privateKey = rsaRow.Attribute("RsaPrivateKey")?.Value ?? string.Empty;

                    // If either key attribute is missing or empty, no import happens and the
                    // generated key pair stays in place.
                    if (!string.IsNullOrEmpty(publicKey) && !string.IsNullOrEmpty(privateKey))
                    {
                        _rsa.FromXmlString(publicKey);
                        // Each FromXmlString replaces the whole key, so the parameters left in
                        // _rsa are those from the private-key XML.
                        _rsa.FromXmlString(privateKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged before the exception is rethrown unchanged to the
                // constructor's caller.
                _logger.Error("Error:{Ex} ", ex.Message);
                throw;
            }
        }

        /// <summary>  
        /// This method is used to Encrypt the Data
        /// </summary>  
        public byte[] Encrypt(string dataToEncrypt)
        {
            // With a 3072-bit key and OAEP-SHA256, the input can be at most 384 - 2*32 - 2 = 318
            // bytes after UTF-8 encoding; longer input throws a CryptographicException.
            return _rsa.Encrypt(Encoding.UTF8.GetBytes(dataToEncrypt), RSAEncryptionPadding.OaepSHA256);
        }

        public byte[] Encrypt(byte[] dataToEncrypt)
        {
            return _rsa.Encrypt(dataToEncrypt, RSAEncryptionPadding.OaepSHA256);
        }

        /// <summary>  
        /// This method is used to Decrypt the Data
        /// </summary>  
        public byte[] Decrypt(byte[] dataToDecrypt)
        {
            // This needs the private key and throws a CryptographicException if the ciphertext was
            // made with a different key or padding.
            return _rsa.Decrypt(dataToDecrypt, RSAEncryptionPadding.OaepSHA256);
        }

        /// <summary>  
        /// Exporting PrivateKey
        /// </summary>  
        public string ExportPrivateKey()
        {
            // The private key is wrapped with AES-256-CBC, using a key derived through SHA-256
            // over 10000 iterations.
            var pbeParameters = new PbeParameters(
                            PbeEncryptionAlgorithm.Aes256Cbc,
                            HashAlgorithmName.SHA256,
                            _iteration);
            // The password is passed as UTF-8 bytes, so an import must use the same configured
            // password to open this output.
            var encryptedPrivateKey = _rsa.ExportEncryptedPkcs8PrivateKey(Encoding.UTF8.GetBytes(_rsaKeyPwd), pbeParameters);
            return Convert.ToBase64String(encryptedPrivateKey);
        }

        /// <summary>  
        /// Importing PrivateKey
        /// </summary>  
        public void ImportEncryptedPrivateKey(byte[] encryptedKey)
        {
            // The count of bytes read is discarded; a wrong password or corrupt data throws a
            // CryptographicException.
            _rsa.ImportEncryptedPkcs8PrivateKey(Encoding.UTF8.GetBytes(_rsaKeyPwd), encryptedKey, out _);
        }

        public void ImportEncryptedPrivateKey(string encryptedKey)
        {
            // The Base64 decode throws a FormatException before any import if the string is not
            // valid Base64.
            _rsa.ImportEncryptedPkcs8PrivateKey(Encoding.UTF8.GetBytes(_rsaKeyPwd), Convert.FromBase64String(encryptedKey), out _);
        }

        /// <summary>  
        /// Exporting PublicKey
        /// </summary>  
        public byte[] ExportPublicKey()
        {
            // The key is exported in PKCS#1 RSAPublicKey format, which matches ImportPublicKey
            // below.
            return _rsa.ExportRSAPublicKey();
        }

        /// <summary>  
        /// Importing PublicKey
        /// </summary>  
        public void ImportPublicKey(byte[] publicKey)
        {
            // Importing only a public key replaces the whole key, so Decrypt and ExportPrivateKey
            // will fail afterwards.
            _rsa.ImportRSAPublicKey(publicKey, out _);
        }
    }
}
