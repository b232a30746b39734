/*
 * Turns a string into AES ciphertext encoded as Base64 and back, using a key and IV built from
 * ASCII strings. Decrypt recovers only text that was encrypted with the same key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace GroupsMonitorXCore
{
    class PasswordEncryptor
    {
        private readonly string encryptionKey;

        const string DefaultEncryptionKey = "REPLACE-WITH-32-CHAR-SECRET-KEY!";
        const string InitVector = "REPLACE-16CH-IV!";

        /// <summary>
        /// The key string must be 16, 24 or 32 ASCII characters, because AES rejects other key
        /// sizes when Key is set; the IV constant must likewise be 16 bytes.
        /// </summary>
        public PasswordEncryptor(string encryptionKey = DefaultEncryptionKey)
        {
            this.encryptionKey = encryptionKey;
        }

        public string Encrypt(string plainText)
        {
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.ASCII.GetBytes(encryptionKey);
                aesAlg.IV = Encoding.ASCII.GetBytes(InitVector);

                var encryptor = aesAlg.CreateEncryptor();

                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }

                        // The writer is disposed before the stream is read because that closes the
                        // CryptoStream and writes the final padded block; MemoryStream.ToArray
                        // still works after the stream is closed.
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
        }

        public string Decrypt(string cipherText)
        {
            if (cipherText == "") return "";
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.ASCII.GetBytes(encryptionKey);
                aesAlg.IV = Encoding.ASCII.GetBytes(InitVector); ;

                var decryptor = aesAlg.CreateDecryptor();

                using (var msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            // A different key usually fails the padding check and throws a
                            // CryptographicException; input that is not Base64 throws earlier in
                            // FromBase64String.
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
